/*
 * Lists restore points, either snapshot manifests from the snapshot engine or ZIP archives found
 * in the project target, then loads the chosen point's file list, lets the user pick files and a
 * destination, and runs the restore on a background task. All state lives in fields, and the whole
 * sheet is rebuilt by Build after every change. Background work runs in Task.Run and hands its
 * results back through DispatcherQueue.TryEnqueue, where the fields are set and Build is called.
 * An encrypted snapshot project first needs a vault, from the store or from a recovery code.
 * Previews are extracted into a per-instance temp folder that is deleted when the sheet unloads.
 */
using Velveren.Core;
using Velveren.Core.Cloud;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Velveren.App;

/// <summary>
/// Restore dialog: pick a restore point (snapshot or ZIP archive), optionally select single files,
/// choose a destination folder and restore.
/// </summary>
public sealed class RestorePickerSheet : ContentControl
{
    private readonly MainWindow _window;
    private readonly Project _project;
    /// <summary>
    /// Stays null until it is loaded from the vault store or built from a recovery code. Listing
    /// encrypted snapshots waits for it.
    /// </summary>
    private CloudVault? _vault;
    /// <summary>
    /// Mirrors the recovery text box, so a rebuild recreates the box with what was already typed.
    /// </summary>
    private string _recoveryInput = "";

    /// <summary>
    /// Starts true, so the first Build shows the spinner unless Begin finds no vault and clears it.
    /// </summary>
    private bool _loading = true;
    private List<RestorePoint> _points = [];
    /// <summary>
    /// Points are matched by id, not by reference. The same id also tells LoadFiles whether its
    /// result is still wanted.
    /// </summary>
    private string? _selectedPointId;

    private bool _loadingFiles;
    /// <summary>
    /// Holds the flat file list of the selected point. StartRestore counts from it for the
    /// completion message.
    /// </summary>
    private List<RestoreFileItem> _flatFiles = [];
    /// <summary>
    /// Shared by reference with the file browser. Empty means everything; StartRestore turns that
    /// into a null path set.
    /// </summary>
    private readonly HashSet<string> _selection = new();

    private string? _destination;
    private bool _running;
    private double _fraction;
    private string _progressText = "";
    private string? _doneMessage;
    private string? _error;
    /// <summary>
    /// A new flag is made for each restore run. A running task keeps its own flag, so a later run
    /// never sees an earlier cancel.
    /// </summary>
    private CancelFlag _cancelFlag = new();

    /// <summary>
    /// Each sheet gets its own folder, suffixed with the first 8 hex digits of a GUID in "N"
    /// format.
    /// </summary>
    private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "velveren-restore-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// Created once and reused across rebuilds, so its tree state survives each Build.
    /// </summary>
    private RestoreFileBrowser? _browser;

    private AppState State => _window.State;
    private bool IsSnapshot => _project.FolderFormat == FolderFormat.Snapshot;
    private bool NeedsVault => IsSnapshot && _project.SnapshotEncrypted;
    private RestorePoint? SelectedPoint => _points.FirstOrDefault(p => p.Id == _selectedPointId);

    /// <summary>
    /// Begin runs before Build so the first layout already knows whether to show the recovery
    /// section or the spinner.
    /// </summary>
    public RestorePickerSheet(MainWindow window, Project project)
    {
        _window = window;
        _project = project;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Begin();
        Build();
        Unloaded += (_, _) =>
        {
            // Errors are swallowed, for example when no preview ever created the folder.
            try { Directory.Delete(_tempDir, recursive: true); } catch { }
        };
    }

    private void Build()
    {
        FrameworkElement body;
        // Order of checks: unlock first, then loading, then the empty message, then the full
        // layout.
        if (NeedsVault && _vault is null)
            body = RecoverySection();
        else if (_loading)
        {
            var searching = Ui.HStack(10, Ui.Spinner(16), Ui.Label(IsSnapshot ? "Snapshots werden gesucht …" : "Versionen werden gesucht …", 12.5, Ui.MutedColor));
            foreach (var c in searching.Children.OfType<FrameworkElement>()) c.VerticalAlignment = VerticalAlignment.Center;
            body = searching;
        }
        else if (_points.Count == 0)
            body = Ui.Label(IsSnapshot
                ? "Keine Snapshots gefunden. Nach dem ersten Backup-Lauf erscheint hier der erste Wiederherstellungspunkt."
                : "Keine ZIP-Backups im Zielordner gefunden. Ist das Ziel verbunden?",
                12.5, Ui.MutedColor, wrap: true);
        else
            body = MainContent();

        // While a restore runs, this button only sets the cancel flag and the sheet stays open.
        // Otherwise it closes the sheet.
        var close = Ui.RaisedButton(_running ? "Abbrechen" : "Schliessen", () =>
        {
            if (_running) _cancelFlag.Cancel();
            else _window.CloseSheet();
        });
        var restore = Ui.PaperButton(_selection.Count == 0 ? "Alles wiederherstellen" : "Auswahl wiederherstellen", StartRestore);
        // Restore needs a chosen point and destination, and no list load or restore may be
        // running.
        restore.IsEnabled = !_running && SelectedPoint is not null && _destination is not null
            && !_loading && !_loadingFiles;
        var footer = Sheet.Footer(close, restore);

        Content = Sheet.Chrome(
            "Wiederherstellen: " + _project.Name,
            IsSnapshot ? "Snapshot wählen, Dateien auswählen (Auge = Vorschau), Ziel bestimmen"
                       : "Version wählen, Dateien auswählen (Auge = Vorschau), Ziel bestimmen",
            body, footer);
    }

    // ==== main layout: version list + file tree side by side, destination below, status at the bottom ==========

    private FrameworkElement MainContent()
    {
        // Row 0 takes the free height for list and files. Rows 1 and 2 size to the destination
        // picker and the status area.
        var grid = new Grid { RowSpacing = 12 };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var split = new Grid { ColumnSpacing = 16 };
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.Children.Add(PointList());
        FrameworkElement filePane;
        if (_loadingFiles)
        {
            var loadingPane = Ui.HStack(10, Ui.Spinner(16), Ui.Label("Dateiliste wird geladen …", 12, Ui.MutedColor));
            loadingPane.HorizontalAlignment = HorizontalAlignment.Center;
            loadingPane.VerticalAlignment = VerticalAlignment.Center;
            filePane = loadingPane;
        }
        else
            filePane = _browser ??= new RestoreFileBrowser(_selection, FetchForPreview, () => Build());
        // The reused browser leaves the grid of the previous build first.
        (filePane.Parent as Panel)?.Children.Remove(filePane);
        Grid.SetColumn(filePane, 1);
        split.Children.Add(filePane);
        grid.Children.Add(split);

        var destination = DestinationPicker();
        Grid.SetRow(destination, 1);
        grid.Children.Add(destination);

        var tail = Ui.VStack(6);
        // The status area shows progress only while running. A done message and an error each add
        // their own line.
        if (_running)
        {
            var progress = Ui.Label(_progressText, 11.5, Ui.MutedColor);
            progress.TextTrimming = TextTrimming.CharacterEllipsis;
            tail.Children.Add(progress);
            tail.Children.Add(Ui.ProgressBar(_fraction));
        }
        if (_doneMessage is { } done) tail.Children.Add(Ui.Label(done, 12.5, Ui.GoodColor, wrap: true));
        if (_error is { } err) tail.Children.Add(Ui.Label(err, 12.5, Ui.BadColor, wrap: true));
        Grid.SetRow(tail, 2);
        grid.Children.Add(tail);
        return grid;
    }

    // ==== encrypted backup: recovery code first ============================================================

    private FrameworkElement RecoverySection()
    {
        // Seeded from _recoveryInput, because Build throws away the old box.
        var input = Ui.DarkTextBox("XXXX-XXXX-…", _recoveryInput);
        input.FontFamily = Ui.Mono;
        input.TextChanged += (_, _) => _recoveryInput = input.Text;
        var button = Ui.PaperButton("Freischalten", () =>
        {
            // A null result means the code was not accepted, and that sets the error text instead.
            var vault = CloudVault.FromRecoveryCode(_recoveryInput);
            if (vault is not null)
            {
                // Saving lets the next opening load the vault in Begin. If saving fails, the vault
                // is still used for this session.
                try { State.VaultStore.Save(vault); } catch { }
                _vault = vault;
                _error = null;
                // LoadPoints sets _loading, so the Build below shows the spinner instead of the
                // recovery section.
                LoadPoints();
            }
            else _error = "Der Recovery-Code ist nicht vollständig oder enthält Tippfehler.";
            Build();
        });
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(input);
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        var stack = Ui.VStack(10,
            Ui.Label("Dieses Backup ist verschlüsselt", 13.5, null, false, true),
            Ui.Label("Der Master-Key liegt nicht auf diesem PC. Geben Sie den Recovery-Code ein, den Sie beim Einrichten gesichert haben.", 11.5, Ui.DimColor, wrap: true),
            row);
        if (_error is { } err) stack.Children.Add(Ui.Label(err, 12.5, Ui.BadColor, wrap: true));
        return stack;
    }

    // ==== version list (left) =====================================================================

    private FrameworkElement PointList()
    {
        // Every version as a full-width block (no token/pill squeezing); the list scrolls, the selected one is highlighted
        var stack = Ui.VStack(6);
        foreach (var point in _points)
        {
            bool selected = _selectedPointId == point.Id;
            var captured = point;
            var button = new Button
            {
                Content = Ui.HStack(8,
                    new FontIcon { Glyph = selected ? "\uEC61" : "\uEA3A", FontSize = 14, Foreground = selected ? Ui.Accent : Ui.Dim, VerticalAlignment = VerticalAlignment.Center },
                    Ui.VStack(2,
                        Ui.Label(point.Title, 12, null, false, true),
                        Ui.Label(point.Date.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + " · " + Fmt.HumanSize(point.Size)
                                 + (point.FileCount is { } fc ? $" · {fc} Dateien" : ""), 10, Ui.DimColor, mono: true))),
                Background = selected ? Ui.With(Ui.AccentColor, 0.07) : Ui.Shade(0.02),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left
            };
            button.Click += (_, _) =>
            {
                // Clicking the selected point again does nothing, so the user's file selection is
                // not cleared.
                if (_selectedPointId == captured.Id) return;
                _selectedPointId = captured.Id;
                // LoadFiles resets the selection and rebuilds, which also moves the highlight.
                LoadFiles(captured);
            };
            stack.Children.Add(button);
        }
        return Ui.VStack(8, Ui.SectionTitle(IsSnapshot ? "Snapshot" : "Version"),
            new ScrollViewer { Content = stack });
    }

    private FrameworkElement DestinationPicker()
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Shows a dimmed placeholder until a destination is chosen.
        var path = Ui.Label(_destination ?? "Zielordner für die Wiederherstellung wählen", 11.5,
            _destination is null ? Ui.DimColor : Ui.TextColor, mono: true);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        path.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(path);
        // Restores into the project source. The button is disabled when the source is an empty
        // string.
        var folder = Ui.RaisedButton("Originalordner", () => { _destination = _project.Source; Build(); });
        folder.IsEnabled = _project.Source.Length > 0;
        ToolTipService.SetToolTip(folder, "Direkt in den Quellordner zurücklegen – vorhandene Dateien werden überschrieben.");
        Grid.SetColumn(folder, 1);
        grid.Children.Add(folder);
        var browse = Ui.RaisedButton("Ordner wählen …", async () =>
        {
            // A cancelled picker returns null and leaves the destination unchanged.
            if ((await Sheet.PickFolderAsync(_window)) is { } picked) { _destination = picked; Build(); }
        });
        Grid.SetColumn(browse, 2);
        grid.Children.Add(browse);
        return grid;
    }

    // ==== data ==================================================================================================

    private void Begin()
    {
        // A vault is only needed for encrypted snapshot projects. ZIP projects and plain snapshots
        // go straight to listing.
        if (NeedsVault)
        {
            _vault = State.VaultStore.Load();
            // With no stored vault, loading is cleared so Build shows the recovery section.
            // Listing then waits for the unlock button.
            if (_vault is null) { _loading = false; return; } // recovery section
        }
        LoadPoints();
    }

    /// <summary>
    /// Resolved on every access. When no engine is available it throws, and inside the try blocks
    /// that becomes the shown error.
    /// </summary>
    private SnapshotEngine Engine => State.SnapshotEngineFor(_project, _vault)
        ?? throw new BackupException("Dieser PC ist mit keinem Vault Agent gekoppelt.");

    private void LoadPoints()
    {
        _loading = true;
        _error = null;
        var project = _project; // capture – Task.Run must not read the field off the UI thread
        Task.Run(async () =>
        {
            // Ensure the target share is mounted
            if (project.TargetKind != TargetKind.VaultAgent) await Mounter.EnsureMountedAsync(project.Target);
            List<RestorePoint>? points = null;
            string? error = null;
            try
            {
                if (IsSnapshot)
                {
                    // Each manifest becomes one point. An empty label falls back to "Snapshot",
                    // and CreatedAt is read as Unix seconds.
                    var found = await Engine.ListManifestsAsync(project.Id);
                    points = found.Select(r => new RestorePoint(r.Key,
                        r.Manifest.Label.Length == 0 ? "Snapshot" : r.Manifest.Label,
                        DateTimeOffset.FromUnixTimeSeconds((long)r.Manifest.CreatedAt),
                        r.Manifest.TotalBytes, r.Manifest.Files.Count, Snapshot: r, Zip: null)).ToList();
                }
                else
                {
                    // ZIP points carry the archive path and no file count, because only the
                    // archive itself is scanned here.
                    var zips = ZipRestore.ScanArchives(project.Target, project.ArchiveBase);
                    points = zips.Select(item => new RestorePoint(item.Id, item.Name, item.Modified,
                        item.Size, null, Snapshot: null, Zip: item.Path)).ToList();
                }
            }
            catch (Exception ex) { error = ex.Message; }
            // Back on the UI thread, the fields are set together so the next Build sees a
            // consistent state.
            DispatcherQueue.TryEnqueue(() =>
            {
                _error = error;
                _points = points ?? [];
                _loading = false;
                // The first entry is selected automatically and its files loaded. LoadFiles does
                // the rebuild, and with no points Build shows the empty message.
                if (_points.FirstOrDefault() is { } newest)
                {
                    _selectedPointId = newest.Id;
                    LoadFiles(newest);
                }
                else Build();
            });
        });
    }

    /// <summary>Fetches the selected version's file list: the snapshot manifest (no network request)
    /// or the archive's central directory (local, no extraction).</summary>
    private void LoadFiles(RestorePoint point)
    {
        // Clearing selection and files and rebuilding shows the file-pane spinner right away and
        // disables restore.
        _loadingFiles = true;
        _selection.Clear();
        _flatFiles = [];
        _error = null;
        Build();
        Task.Run(() =>
        {
            List<RestoreFileItem>? files = null;
            string? error = null;
            try
            {
                // Snapshots take their list from the manifest already held in memory. ZIP points
                // list the archive's entries.
                files = point.Snapshot is { } snapshot
                    ? snapshot.Manifest.Files.Select(f => new RestoreFileItem(f.Path, f.Size)).ToList()
                    : ZipRestore.List(point.Zip).Select(e => new RestoreFileItem(e.Path, e.Size)).ToList();
            }
            catch (Exception ex) { error = ex.Message; }
            DispatcherQueue.TryEnqueue(() =>
            {
                // A list that arrives after another version was picked is dropped; that version's
                // own load ends the loading state.
                if (_selectedPointId != point.Id) return;
                _error = error;
                _flatFiles = files ?? [];
                _loadingFiles = false;
                // Build must come first: with loading cleared it creates the browser on the first
                // load, so SetFiles has a browser to fill.
                Build();
                _browser?.SetFiles(_flatFiles);
            });
        });
    }

    /// <summary>
    /// Each preview goes into its own random 6-character subfolder, so two files with the same name
    /// never collide. For example, "docs/report.pdf" lands in _tempDir/&lt;random&gt;/report.pdf.
    /// The trailing slash is trimmed before the name is taken.
    /// </summary>
    private async Task<string?> FetchForPreview(string path)
    {
        var point = SelectedPoint ?? throw new BackupException("Kein Wiederherstellungspunkt gewählt.");
        var temp = Path.Combine(_tempDir, Guid.NewGuid().ToString("N")[..6], Path.GetFileName(path.TrimEnd('/')));
        // Snapshots are fetched through the engine. ZIP entries are extracted on the thread pool
        // so the UI thread is not blocked.
        if (point.Snapshot is { } snapshot)
            await Engine.FetchFileAsync(snapshot, path, temp);
        else
            await Task.Run(() => ZipRestore.ExtractSingle(point.Zip!, path, temp));
        return temp;
    }

    /// <summary>
    /// LoadPoints sets exactly one of Snapshot or Zip per point. FileCount is null for ZIP points.
    /// </summary>
    private sealed record RestorePoint(string Id, string Title, DateTimeOffset Date, long Size, int? FileCount,
        CloudBackupRef? Snapshot, string? Zip);

    // ==== restore ================================================================================================

    private void StartRestore()
    {
        // Without a selected point or a destination, nothing starts.
        if (SelectedPoint is not { } point || _destination is not { } dest) return;
        _running = true;
        _error = null;
        _doneMessage = null;
        _cancelFlag = new CancelFlag();
        var flag = _cancelFlag;
        // The selection is copied so that changes in the browser during the run do not reach the
        // running restore. Null means restore everything.
        var paths = _selection.Count == 0 ? null : new HashSet<string>(_selection);
        // Counted before the run with the same path set and the same IsSelected test. The result
        // is only used in the completion message.
        var restoredCount = _flatFiles.Count(f => SnapshotEngine.IsSelected(f.Path, paths));
        Build();
        Task.Run(async () =>
        {
            string? error = null;
            try
            {
                if (point.Snapshot is { } snapshot)
                    await Engine.RestoreAsync(snapshot, dest, paths, () => flag.IsCancelled,
                        p => DispatcherQueue.TryEnqueue(() =>
                        {
                            // The progress text is the message alone, or the message plus the
                            // current file. The fraction is DoneBytes over TotalBytes, for example
                            // 250 of 1000 gives 0.25, and it stays 0 when the total is 0.
                            _progressText = p.CurrentFile.Length == 0 ? p.Message : $"{p.Message}: {p.CurrentFile}";
                            _fraction = p.TotalBytes > 0 ? (double)p.DoneBytes / p.TotalBytes : 0;
                            Build();
                        }));
                else
                    ZipRestore.Extract(point.Zip!, paths, dest, () => flag.IsCancelled,
                        p => DispatcherQueue.TryEnqueue(() =>
                        {
                            _progressText = p.CurrentFile.Length == 0 ? p.Message : $"{p.Message}: {p.CurrentFile}";
                            _fraction = p.TotalBytes > 0 ? (double)p.DoneBytes / p.TotalBytes : 0;
                            Build();
                        }));
            }
            catch (BackupCancelledException) { error = "Abgebrochen."; }
            catch (Exception ex) { error = ex.Message; }
            DispatcherQueue.TryEnqueue(() =>
            {
                _running = false;
                _error = error;
                // The message shows the file count, with "Datei" for exactly one and "Dateien"
                // otherwise. It ends with the destination's folder name after trailing separators
                // are trimmed, for example "D:\Restore\" gives "Restore".
                if (error is null) _doneMessage = $"Wiederherstellung abgeschlossen – {restoredCount} Datei{(restoredCount == 1 ? "" : "en")} in {Path.GetFileName(dest.TrimEnd('\\', '/'))}";
                Build();
            });
        });
    }
}
