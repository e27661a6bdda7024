/*
 * Restores one project's encrypted cloud backups. When no vault key is stored, it asks for a
 * recovery code to get one; otherwise it lists the backup manifests that key decrypts. The user
 * picks a backup, optionally a subset of its files, and a destination folder, then runs the
 * restore. Each change of state (loading, selection, progress, completion, error) is written to
 * fields and followed by Build, which rebuilds the whole sheet content from them. Listing and
 * restore run on thread-pool tasks and post their results back through DispatcherQueue before
 * touching fields or controls.
 */
using Velveren.Core;
using Velveren.Core.Cloud;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Velveren.App;

/// <summary>
/// Restore from the cloud mirror. Two entry paths for key material:
/// <list type="bullet">
/// <item><description>Master-Key on this machine: pick a backup, pick files or the whole
/// tree, restore to a folder.</description></item>
/// <item><description>No key here yet: enter the recovery code, which unlocks the
/// backups on this machine.</description></item>
/// </list>
/// Restores run off the UI thread with cancel and reach the whole tree, not just the
/// current view.
/// </summary>
public sealed class CloudRestoreSheet : ContentControl
{
    private readonly MainWindow _window;
    private readonly Project _project;

    /// <summary>
    /// Null means no key on this machine, and Build then shows only the recovery section.
    /// </summary>
    private CloudVault? _vault;
    /// <summary>
    /// True while the background listing from LoadManifests is in flight, so Build shows a spinner
    /// instead of the backup list.
    /// </summary>
    private bool _loading;
    private List<CloudBackupRef> _refs = [];
    /// <summary>
    /// The chosen backup is held by key and resolved against the current _refs through SelectedRef;
    /// null keeps the restore button disabled.
    /// </summary>
    private string? _selectedKey;

    /// <summary>
    /// Holds every file of the selected backup, while _selection holds the chosen paths and is
    /// shared by reference with the browser; an empty selection means the whole backup.
    /// </summary>
    private List<RestoreFileItem> _flatFiles = [];
    private readonly HashSet<string> _selection = [];
    private RestoreFileBrowser? _browser;
    private string? _destination;

    private bool _running;
    /// <summary>
    /// Replaced with a fresh flag on each restore start, and the running task captures its own
    /// instance, so a cancel from an earlier run cannot stop a later one.
    /// </summary>
    private CancelFlag _cancelFlag = new CancelFlag();
    private string _progressText = "";
    /// <summary>
    /// Restore progress from 0 to 1, taken from DoneBytes divided by TotalBytes.
    /// </summary>
    private double _fraction;
    private string? _doneMessage;

    private string _recoveryInput = "";
    private string? _error;

    // temp space for remote file previews, wiped when the sheet closes
    private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "velveren-cloudrestore-" + Guid.NewGuid().ToString("N")[..8]);

    private AppState State => _window.State;
    private CloudBackupRef? SelectedRef => _refs.FirstOrDefault(r => r.Key == _selectedKey);

    public CloudRestoreSheet(MainWindow window, Project project)
    {
        _window = window;
        _project = project;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;

        // LoadManifests sets _loading before Build runs, so the first render already shows the
        // spinner rather than the empty-list text.
        _vault = State.VaultStore.Load();
        if (_vault is not null)
            LoadManifests();

        Build();
        Unloaded += (_, _) =>
        {
            // Removes every preview download recursively; exceptions are swallowed, which also
            // covers the case where no preview ever created the folder.
            try { Directory.Delete(_tempDir, true); } catch { }
        };
    }

    // ---------- build ----------

    private void Build()
    {
        // The body is chosen in order of precedence: recovery entry without a vault, spinner while
        // loading, explanatory text for an empty list, otherwise the backup and file view.
        FrameworkElement body;
        if (_vault is null)
            body = RecoverySection();
        else if (_loading)
        {
            var spinner = Ui.HStack(10, Ui.Spinner(16), Ui.Label("Sicherungen werden geladen …", 12.5, Ui.MutedColor));
            foreach (var child in spinner.Children.OfType<FrameworkElement>())
                child.VerticalAlignment = VerticalAlignment.Center;
            body = spinner;
        }
        else if (_refs.Count == 0)
        {
            // A failed listing also ends here, so its error is shown below the text.
            var empty = Ui.VStack(8, Ui.Label("Keine Cloud-Sicherungen gefunden. Nach dem nächsten Backup-Lauf mit aktiviertem Cloud-Spiegel erscheint hier die erste Sicherung.",
                12.5, Ui.MutedColor, wrap: true));
            if (_error is not null)
                empty.Children.Add(Ui.Label(_error, 12.5, Ui.BadColor, wrap: true));
            body = empty;
        }
        else
            body = MainContent();

        // One footer button serves both roles; while running it only sets the flag, and the engine
        // stops when it polls isCancelled.
        var cancel = Ui.RaisedButton(_running ? "Abbrechen" : "Schliessen",
            () =>
            {
                if (_running) _cancelFlag.Cancel();
                else _window.CloseSheet();
            });
        // An empty selection restores everything, which is why the label switches on the selection
        // count.
        var restore = Ui.PaperButton(_selection.Count == 0 ? "Alles wiederherstellen" : "Auswahl wiederherstellen",
            StartRestore);
        // StartRestore repeats these checks, so a stale enabled button still cannot start a
        // restore without a vault, backup and destination.
        restore.IsEnabled = !_running && _selectedKey is not null && _destination is not null;

        Content = Sheet.Chrome("Cloud-Wiederherstellung: " + _project.Name,
            "Verschlüsselte Sicherungen aus der Velveren Cloud",
            body, Sheet.Footer([cancel, restore]));
    }

    private FrameworkElement MainContent()
    {
        // Rows are the backup/file split taking the remaining height, then the destination picker,
        // then the status area.
        var grid = new Grid { RowSpacing = 12 };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var split = new Grid { ColumnSpacing = 16 };
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.Children.Add(BackupList());
        // The browser is created once and reused across rebuilds so it keeps its state; it shares
        // the _selection set, so checkbox changes land here directly. A new browser gets the files
        // of the backup selected before it existed, and the reused one leaves the previous grid.
        if (_browser is null)
        {
            _browser = new RestoreFileBrowser(_selection,
                FetchForPreview,
                () => Build());
            _browser.SetFiles(_flatFiles);
        }
        (_browser.Parent as Panel)?.Children.Remove(_browser);
        Grid.SetColumn(_browser, 1);
        split.Children.Add(_browser);
        grid.Children.Add(split);

        var dest = DestinationPicker();
        Grid.SetRow(dest, 1);
        grid.Children.Add(dest);

        // Progress appears only while running; the done message and the error are shown
        // independently after it.
        var status = Ui.VStack(6);
        if (_running)
        {
            var line = Ui.Label(_progressText, 11.5, Ui.MutedColor);
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            status.Children.Add(line);
            status.Children.Add(Ui.ProgressBar(_fraction, height: 6));
        }
        if (_doneMessage is not null)
            status.Children.Add(Ui.Label(_doneMessage, 12.5, Ui.GoodColor, wrap: true));
        if (_error is not null)
            status.Children.Add(Ui.Label(_error, 12.5, Ui.BadColor, wrap: true));
        Grid.SetRow(status, 2);
        grid.Children.Add(status);
        return grid;
    }

    private FrameworkElement RecoverySection()
    {
        var input = Ui.DarkTextBox("XXXX-XXXX-…", _recoveryInput);
        input.FontFamily = Ui.Mono;
        // The text is mirrored into a field because each Build recreates the box from
        // _recoveryInput, and typing would otherwise be lost.
        input.TextChanged += (_, _) => _recoveryInput = input.Text;
        var unlock = Ui.PaperButton("Freischalten", () =>
        {
            // A null result means the code is unusable, so the error is set and the rebuild keeps
            // the recovery section.
            var vault = CloudVault.FromRecoveryCode(_recoveryInput);
            if (vault is not null)
            {
                // A failed save is ignored, and the unlocked vault is still used for this sheet.
                try { State.VaultStore.Save(vault); } catch { }
                _vault = vault;
                _error = null;
                LoadManifests();
            }
            else
                _error = "Der Recovery-Code ist nicht vollständig oder enthält Tippfehler.";
            Build();
        });

        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(input);
        Grid.SetColumn(unlock, 1);
        row.Children.Add(unlock);

        var panel = Ui.VStack(10,
            Ui.Label("Master-Key nicht auf diesem PC", 13.5, bold: true),
            Ui.Label("Geben Sie den Recovery-Code ein, den Sie beim Einrichten des Cloud-Backups gesichert haben. Er entschlüsselt Ihre Sicherungen auf diesem Gerät.",
                11.5, Ui.DimColor, wrap: true),
            row);
        if (_error is not null)
            panel.Children.Add(Ui.Label(_error, 12.5, Ui.BadColor, wrap: true));
        return panel;
    }

    private FrameworkElement BackupList()
    {
        var listing = Ui.VStack(6);
        foreach (var backupRef in _refs)
        {
            var selected = _selectedKey == backupRef.Key;
            var manifest = backupRef.Manifest;

            var icon = new FontIcon
            {
                Glyph = selected ? "\uEC61" : "\uEA3A",
                FontSize = 14,
                Foreground = selected ? Ui.Accent : Ui.Dim,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var labels = Ui.VStack(2,
                Ui.Label(manifest.Label.Length == 0 ? manifest.ProjectId : manifest.Label, 12.5, bold: true),
                Ui.Label($"{DateTimeOffset.FromUnixTimeSeconds((long)manifest.CreatedAt).ToLocalTime():dd.MM.yyyy HH:mm} · {manifest.Files.Count} Dateien · {Fmt.HumanSize(manifest.TotalBytes)}",
                    10.5, Ui.DimColor, mono: true));
            var row = Ui.HStack(8, icon, labels);
            var item = new Button
            {
                Content = row,
                Background = selected ? Ui.With(Ui.AccentColor, 0.07) : Ui.Shade(0.02),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            var captured = backupRef;
            item.Click += (_, _) => { Select(captured); Build(); };
            listing.Children.Add(item);
        }

        return Ui.VStack(8,
            Ui.SectionTitle("Sicherung wählen"),
            new ScrollViewer { Content = listing });
    }

    /// <summary>
    /// Switching backups clears the shared selection in place, not by replacement, because the
    /// browser holds the same set and old paths would not apply to the new backup.
    /// </summary>
    private void Select(CloudBackupRef backupRef)
    {
        _selectedKey = backupRef.Key;
        _selection.Clear();
        _flatFiles = [.. backupRef.Manifest.Files.Select(f => new RestoreFileItem(f.Path, f.Size))];
        // The browser may not exist yet; MainContent then seeds a newly created one from
        // _flatFiles.
        _browser?.SetFiles(_flatFiles);
    }

    /// <summary>
    /// Download one file of the selected backup to a temp path and hand it back for the
    /// preview (the temp space is wiped when the sheet closes).
    /// </summary>
    private async Task<string> FetchForPreview(string path)
    {
        if (_vault is null || SelectedRef is null)
            throw new BackupException("Keine Sicherung gewählt.");
        // Copied to locals before awaiting, so a backup switch during the download does not change
        // which backup the file comes from.
        var vault = _vault;
        var selectedRef = SelectedRef;
        // Each preview gets its own six-character subfolder so files with equal names do not
        // overwrite each other, e.g. "docs/a.txt" becomes _tempDir/3f9a1c/a.txt; the trailing
        // slash is trimmed so the file name is not empty.
        var temp = Path.Combine(_tempDir, Guid.NewGuid().ToString("N")[..6], Path.GetFileName(path.TrimEnd('/')));
        await new SnapshotEngine(State.CloudStore, vault).FetchFileAsync(selectedRef, path, temp);
        return temp;
    }

    private FrameworkElement DestinationPicker()
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var path = Ui.Label(_destination ?? "Zielordner für die Wiederherstellung wählen",
            11.5, _destination is null ? Ui.DimColor : Ui.TextColor, mono: true);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        path.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(path);

        var choose = Ui.RaisedButton("Ordner wählen …", async () =>
        {
            // A null result means the picker was dismissed, and the previous destination stays.
            var folder = await Sheet.PickFolderAsync(_window);
            if (folder is not null)
            {
                _destination = folder;
                Build();
            }
        });
        Grid.SetColumn(choose, 1);
        grid.Children.Add(choose);
        return grid;
    }

    // ---------- load ----------

    private void LoadManifests()
    {
        if (_vault is null)
            return;
        _loading = true;
        // The vault is captured so the background listing uses the key that started it.
        var loadVault = _vault;
        _ = Task.Run(async () =>
        {
            List<CloudBackupRef>? found = null;
            string? error = null;
            try
            {
                // Lists manifests under this project first and, only when none are found, every
                // manifest the key decrypts.
                found = await State.CloudStore.ListManifestsAsync(loadVault, _project.Id);
                // nothing under this project -> fall back to listing everything the key decrypts
                if (found.Count == 0)
                    found = await State.CloudStore.ListManifestsAsync(loadVault, null);
            }
            catch (Exception ex)
            {
                // On failure _refs becomes an empty list, so Build shows the empty-list text with
                // this error below it.
                error = ex.Message;
            }

            // Fields are written only on the UI thread, after the listing finishes.
            DispatcherQueue.TryEnqueue(() =>
            {
                _error = error;
                _refs = found ?? [];
                _loading = false;
                // select the first backup right away
                if (_refs.FirstOrDefault() is { } first)
                    Select(first);
                Build();
            });
        });
    }

    // ---------- restore ----------

    private void StartRestore()
    {
        if (_vault is null || _destination is null || SelectedRef is null) return;
        var vault = _vault;
        var backupRef = SelectedRef;
        var dest = _destination;
        _running = true;
        _error = null;
        _doneMessage = null;
        // The new flag is stored for the cancel button and captured for this run.
        var flag = _cancelFlag = new CancelFlag();
        // The selection is copied so checkbox changes during the restore do not alter the running
        // set; null asks the engine for all files.
        var paths = _selection.Count == 0 ? null : new HashSet<string>(_selection);
        // The count for the done message is computed up front, with the engine's own selection
        // rule against the flat file list.
        var restoredCount = _flatFiles.Count(f => SnapshotEngine.IsSelected(f.Path, paths));
        Build();

        _ = Task.Run(async () =>
        {
            string? error = null;
            try
            {
                await new SnapshotEngine(State.CloudStore, vault).RestoreAsync(backupRef, dest, paths,
                    isCancelled: () => flag.IsCancelled,
                    progress: p => DispatcherQueue.TryEnqueue(() =>
                    {
                        _progressText = p.CurrentFile.Length == 0 ? p.Message : $"{p.Message}: {p.CurrentFile}";
                        // Guards against division by zero, e.g. 512 of 2048 bytes gives 0.25, and
                        // a zero total shows 0.
                        _fraction = p.TotalBytes > 0 ? (double)p.DoneBytes / p.TotalBytes : 0;
                        Build();
                    }));
            }
            catch (Exception ex)
            {
                // Cancellation is reported as a short notice instead of the exception message.
                error = ex is BackupCancelledException ? "Abgebrochen." : ex.Message;
            }

            DispatcherQueue.TryEnqueue(() =>
            {
                _running = false;
                _error = error;
                if (error is null)
                    _doneMessage = $"Wiederherstellung abgeschlossen – {restoredCount} Datei{(restoredCount == 1 ? "" : "en")} in {Path.GetFileName(dest.TrimEnd('\\', '/'))}";
                Build();
            });
        });
    }
}
