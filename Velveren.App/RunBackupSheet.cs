/*
 * Builds the dialog that starts a backup for one project and then follows its progress, recreating
 * its whole element tree in Build whenever its own fields change or RefreshFromState is called
 * through IRefreshable. The constructor renders once and starts ScanAsync, which connects a
 * network target if needed, checks that the target folder exists and, for versioned ZIP folders,
 * finds the latest version so the next number can be proposed. Until Start is called or the
 * project has an entry in State.Jobs, it shows setup text chosen by source kind and format, plus a
 * connect card when the target is unreachable; after that it shows phase, progress bar, mailbox
 * rows and result. Background work in ScanAsync and ConnectShare hands its results to the UI
 * thread through DispatcherQueue before it changes fields and rebuilds.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Velveren.Core;
using static Velveren.App.Ui;

namespace Velveren.App;

/// <summary>Dialog zum Starten eines Backups eines Projekts samt Fortschrittsanzeige.</summary>
public sealed class RunBackupSheet : ContentControl, IRefreshable
{
    /// <summary>
    /// Owning window: its State supplies the job table and agent pairing, and CloseSheet closes
    /// this dialog.
    /// </summary>
    private readonly MainWindow _window;
    private readonly Project _project;
    /// <summary>
    /// Highest existing version found by the scan; null when none was found, the target was
    /// unreachable, or the project is not a versioned ZIP folder.
    /// </summary>
    private int? _latest;
    /// <summary>
    /// Version as typed. ScanAsync seeds it as latest + 1, and Start and VersionExists parse it.
    /// </summary>
    private string _versionText = "";
    /// <summary>
    /// Set by the overwrite checkbox and passed as is to StartBackup.
    /// </summary>
    private bool _overwrite;
    /// <summary>
    /// Starts true because the constructor always launches a scan. It is set true again before the
    /// rescan that follows a successful connect.
    /// </summary>
    private bool _scanning = true;
    /// <summary>
    /// Set by Start so the progress view replaces the setup view at once, whether or not State.Jobs
    /// already holds the job.
    /// </summary>
    private bool _started;
    private bool _targetUnreachable;
    /// <summary>
    /// True while a ConnectShare attempt runs; it disables the connect button and adds a spinner.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Error text shown on the connect card. Null means no error, and each new attempt clears it.
    /// </summary>
    private string _connectError;

    private AppState State => _window.State;
    /// <summary>
    /// Null when State.Jobs has no entry for this project id; GetValueOrDefault returns null
    /// instead of throwing.
    /// </summary>
    private JobState Job => State.Jobs.GetValueOrDefault(_project.Id);
    // NAS-Anmeldung für die Verbindungs-Karte bei unerreichbarem Ziel.
    private string _smbUser = "";
    private string _smbPassword = "";

    /// <summary>
    /// Builds once so the dialog has content immediately, then starts the scan without awaiting it;
    /// the scan's result arrives later through the dispatcher and triggers another Build.
    /// </summary>
    public RunBackupSheet(MainWindow window, Project project)
    {
        _window = window;
        _project = project;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Build();
        ScanAsync();
        // Einen fertigen Lauf wieder freigeben, wenn das Fenster geschlossen
        // wird.
        Unloaded += (_, _) => State.DismissJob(_project.Id);
    }

    /// <summary>
    /// Recomputes everything from the current fields and State; nothing else is cached between
    /// builds.
    /// </summary>
    public void RefreshFromState()
    {
        Build();
    }

    /// <summary>
    /// Each call replaces Content, so every text box and button is created anew. Typed values
    /// survive only because their change handlers copy them into fields that the next build reads
    /// back.
    /// </summary>
    private void Build()
    {
        var rows = VStack(16);
        // Either condition is enough. _started covers the moment after Start, and Job covers a run
        // that was already going when the dialog opened.
        if (_started || Job is not null)
        {
            rows.Children.Add(ProgressSection());
        }
        else
        {
            // Nicht erreichbares Ziel: Die Karte bietet an, das Share direkt
            // zu verbinden – mit eingegebenen oder gespeicherten Anmeldedaten.
            if (_targetUnreachable && !_scanning)
            {
                // The card waits for the scan to finish, so an unreachable flag left from the
                // previous scan stays hidden during the rescan after a connect.
                rows.Children.Add(UnreachableHint());
            }

            rows.Children.Add(SetupSection());
        }
        // For agent targets the subtitle names the paired agent and falls back to "Mein NAS" when
        // there is no pairing or name; otherwise it shows the target path.
        Content = Sheet.Chrome(
            $"Backup: {_project.Name}",
            _project.TargetKind == TargetKind.VaultAgent
                ? $"Vault Agent „{State.AgentPairing?.AgentName ?? "Mein NAS"}“"
                : _project.Target,
            rows,
            FooterButtons());
    }

    /// <summary>Der Rechnername des (UNC-/smb-)Ziels – Schlüssel für die gespeicherten NAS-Anmeldedaten.</summary>
    private string ShareHost => Mounter.HostOf(_project.Target);

    /// <summary>Warn-Karte für ein nicht erreichbares Netzlaufwerk.
    /// Sind Anmeldedaten gespeichert, genügt ein Klick zum Verbinden; sonst lassen sich welche eingeben.</summary>
    private FrameworkElement UnreachableHint()
    {
        var vs = VStack(10, Label("Zielordner zurzeit nicht erreichbar – das NAS-Share ist nicht verbunden.", 12, WarnColor, wrap: true));

        // Without a host there is nothing to connect, so the card offers only the generic hint
        // further down.
        var host = ShareHost;
        if (host is not null)
        {
            // With stored credentials a single button is enough; without them, the user types a
            // name and password first.
            if (Mounter.HasCredentials(host))
            {
                var connect = PaperButton(_connecting ? "Verbinde …" : "Jetzt verbinden", ConnectShare);
                connect.IsEnabled = !_connecting;
                var row = HStack(10, connect);
                if (_connecting) row.Children.Add(Spinner());
                vs.Children.Add(row);
            }
            else
            {
                vs.Children.Add(Label("Einmalig die NAS-Anmeldung eingeben – Velveren merkt sie sich im " +
                                      "Credential Manager und verbindet das Share künftig automatisch, auch für automatische Backups.",
                                      11, DimColor, wrap: true));
                // Filled from _smbUser because Build recreates the box on every refresh.
                var user = DarkTextBox("Benutzername", _smbUser);
                user.Width = 150;
                user.TextChanged += (_, _) => _smbUser = user.Text;
                var password = new PasswordBox { PlaceholderText = "Passwort" };
                password.Width = 150;
                // Restored from the field for the same reason; ConnectShare clears _smbPassword
                // after each attempt, so the box comes back empty then.
                password.Password = _smbPassword;
                password.PasswordChanged += (_, _) => _smbPassword = password.Password;
                var connect = PaperButton(_connecting ? "Verbinde …" : "Verbinden", ConnectShare);
                // A user name is required, but the password may be empty.
                connect.IsEnabled = !_connecting && _smbUser.Length > 0;
                var row = HStack(10, user, password, connect);
                if (_connecting) row.Children.Add(Spinner());
                foreach (var el in row.Children.OfType<FrameworkElement>()) el.VerticalAlignment = VerticalAlignment.Center;
                vs.Children.Add(row);
            }
        }
        else
        {
            vs.Children.Add(Label("Bitte das Ziel im Projekt neu wählen oder das Laufwerk verbinden.", 11, DimColor, wrap: true));
        }

        // The error line appears under either variant and also when no host was found.
        if (_connectError is not null)
        {
            vs.Children.Add(Label(_connectError, 11.5, BadColor, wrap: true));
        }
        return new Border
        {
            Background = Ui.With(WarnColor, 0.06),
            BorderBrush = Ui.With(WarnColor, 0.25),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Child = vs,
        };
    }

    /// <summary>
    /// Sets _connecting and rebuilds first so the spinner shows, then stores and mounts on a
    /// thread-pool task. Every later field change and Build is sent back through DispatcherQueue.
    /// </summary>
    private void ConnectShare()
    {
        var host = ShareHost;
        if (host is null) return;
        _connecting = true;
        _connectError = null;
        Build();
        _ = Task.Run(async () =>
        {
            // Eingegebene Daten zuerst persistieren (-> EnsureMountedAsync prüft sie),
            // danach re-scannen oder eine verständliche Meldung zeigen.
            var enteredNew = _smbUser.Length > 0 && _smbPassword.Length > 0;
            try
            {
                // enteredNew needs both fields to be non-empty. Otherwise nothing is stored, and
                // the mount relies on whatever credentials are already kept for the host.
                if (enteredNew) Mounter.StoreCredentials(host, _smbUser, _smbPassword);
                var ok = await Mounter.EnsureMountedAsync(_project.Target, auto: true);
                DispatcherQueue.TryEnqueue(() =>
                {
                    _connecting = false;
                    // The password field is cleared after every completed attempt, whether it
                    // succeeded or failed.
                    _smbPassword = "";
                    if (ok)
                    {
                        // On success the scanning flag hides the warning card while the rescan
                        // rereads reachability and the latest version.
                        _scanning = true;
                        Build();
                        _ = ScanAsync();
                    }
                    else
                    {
                        // Verweigerte Daten nicht speichern – sonst läuft der Fehler in Schleife.
                        if (enteredNew) Mounter.DeleteCredentials(host);
                        _connectError = "Verbinden fehlgeschlagen – Benutzername/Passwort prüfen und erneut versuchen.";
                        Build();
                    }
                });
            }
            catch (Exception e)
            {
                // An exception from storing or mounting ends the attempt and shows the exception's
                // message on the card.
                DispatcherQueue.TryEnqueue(() =>
                {
                    _connecting = false;
                    _connectError = e.Message;
                    Build();
                });
            }
        });
    }

    /// <summary>
    /// Picks one block by precedence: a message-archive source first, then the snapshot format,
    /// then version mode, and finally a single line for single or timestamped archives.
    /// </summary>
    private FrameworkElement SetupSection()
    {
        // Nachrichtenarchiv: immer inkrementell (Delta).
        if (_project.Type == SourceKind.M365)
        {
            return VStack(8,
                Label("Gesichert wird inkrementell (Delta): nur neue und geänderte Nachrichten seit dem letzten Lauf.", 13, MutedColor, wrap: true),
                Label("Gleiche Nachrichten werden über alle Postfächer nur einmal gespeichert (_store im Zielordner).", 11, DimColor, wrap: true));
        }

        // Snapshot-Format: neuer Snapshot je Lauf, kein Versionszähler.
        if (_project.FolderFormat == FolderFormat.Snapshot)
        {
            // With KeepVersions 5 the second line reads "Die neuesten 5 Snapshots bleiben
            // erhalten…"; a value of 0 or less says that all snapshots are kept.
            var vs = VStack(8, Label("Es wird ein neuer Snapshot erstellt – unveränderte Dateien belegen keinen zusätzlichen Platz.", 13, MutedColor, wrap: true),
                Label(_project.KeepVersions > 0
                    ? $"Die neuesten {_project.KeepVersions} Snapshots bleiben " + "erhalten, ältere werden aufgeräumt."
                    : "Alle Snapshots bleiben erhalten (kein Aufräumen eingestellt).", 11, DimColor, wrap: true));
            if (_project.SnapshotEncrypted)
                vs.Children.Add(Label("Das Ziel wird verschlüsselt – ohne Recovery-Code keine Wiederherstellung auf anderen Geräten.", 11, WarnColor, wrap: true));
            return vs;
        }

        // Only this branch depends on the scan result, which is why the start button waits for it
        // here.
        if (_project.Versioning == VersioningMode.Version)
        {
            StackPanel inner;
            if (_scanning)
            {
                // Noch kein Scan-Ergebnis: nicht „Versionen nicht prüfbar (Ziel offline)“
                // behaupten, solange wir gar nicht wissen, ob das Ziel erreichbar ist.
                inner = HStack(10, Spinner(), Label("Vorhandene Versionen werden gesucht …", 12.5, MutedColor));
                foreach (var el in inner.Children.OfType<FrameworkElement>()) el.VerticalAlignment = VerticalAlignment.Center;
            }
            else
            {
                // Three cases. A found version 4 gives "Aktuell: v4"; no version on an unreachable
                // target gives the offline text; no version on a reachable target gives "noch
                // keine".
                var latestLabel = _latest is int l
                    ? $"Aktuell: v{l}"
                    : _targetUnreachable ? "Versionen nicht prüfbar (Ziel offline)" : "Noch keine Version vorhanden";
                // Kept in a local so the TextChanged handler can update its text in place.
                var next = Label("Neu: v" + _versionText, 12.5, AccentColor, bold: true, mono: true);
                var current = HStack(12, Label(latestLabel, 12.5, MutedColor, mono: true),
                    Label("→", 12.5, DimColor), next);
                var versionBox = DarkTextBox("1", _versionText);
                versionBox.Width = 110;
                var fields = HStack(14,
                    VStack(7, FieldLabel("Version"), versionBox));
                // The overwrite checkbox shows only for a colliding version number; typing updates
                // it and the new version label in place, so the box keeps its focus.
                var overwrite = DarkCheck("v" + _versionText + " überschreiben", _overwrite, v => _overwrite = v);
                overwrite.Margin = new Thickness(0, 20, 0, 0);
                // Shown only when the typed number collides with an existing version.
                overwrite.Visibility = VersionExists ? Visibility.Visible : Visibility.Collapsed;
                fields.Children.Add(overwrite);
                // Updates only the next-version label, the checkbox caption and its visibility;
                // _overwrite keeps its value while the checkbox is hidden.
                versionBox.TextChanged += (_, _) =>
                {
                    _versionText = versionBox.Text;
                    next.Text = "Neu: v" + _versionText;
                    ((TextBlock)overwrite.Content).Text = "v" + _versionText + " überschreiben";
                    overwrite.Visibility = VersionExists ? Visibility.Visible : Visibility.Collapsed;
                };
                inner = VStack(12, current, fields);
            }
            return new Border
            {
                Background = Shade(0.02),
                BorderBrush = Ui.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16),
                Child = inner,
            };
        }

        // Single mode names the ZIP that gets replaced; every other mode that reaches this point
        // creates a new timestamped archive.
        return Label(_project.Versioning == VersioningMode.Single
            ? $"Das bestehende Archiv „{_project.ArchiveBase}.zip“ wird ersetzt."
            : "Es wird ein neues Archiv mit Zeitstempel erstellt.", 13, MutedColor, wrap: true);
    }

    /// <summary>
    /// True only when a latest version exists and the text parses to a number at or below it. With
    /// latest 4, "4" and "2" give true; "5" and "abc" give false.
    /// </summary>
    private bool VersionExists => _latest is int l && int.TryParse(_versionText, out var t) && t <= l;

    private FrameworkElement ProgressSection()
    {
        var job = Job;
        // An empty Grid covers the case where _started is set but State.Jobs has no entry yet.
        if (job is null) return new Grid();

        var section = VStack(12);

        // Phase-Titel + Prozentanzeige
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(Label(PhaseTitle(job), 13.5, TextColor, bold: true));
        // The percentage is shown only while running with a known total. The int cast truncates,
        // so 0.437 shows "43 %".
        if (job.IsRunning && job.TotalBytes > 0)
        {
            var pct = Label($"{(int)(job.Fraction * 100)} %", 12, DimColor, mono: true);
            Grid.SetColumn(pct, 1);
            titleRow.Children.Add(pct);
        }
        section.Children.Add(titleRow);

        // Progress bar: while running it shows the fraction; when finished it is filled 100% in the phase color
        section.Children.Add(Ui.ProgressBar(job.IsRunning ? job.Fraction : 1.0, BarColor(job), 7));

        // Current file name
        if (job.IsRunning && job.CurrentFile is not null)
        {
            var file = Label(job.CurrentFile, 11, MutedColor, mono: true);
            // Long paths are cut with an ellipsis instead of wrapping, so the row height stays
            // fixed.
            file.TextTrimming = TextTrimming.CharacterEllipsis;
            section.Children.Add(file);
        }

        // Status per mailbox
        if (job.Mailboxes.Count > 0)
        {
            section.Children.Add(MailboxRows(job));
        }

        // The result block appears only once the job has stopped running.
        if (!job.IsRunning)
        {
            section.Children.Add(ResultText(job));
        }
        return section;
    }

    /// <summary>Per-account list with status markers.</summary>
    private static FrameworkElement MailboxRows(JobState job)
    {
        var rows = VStack(5);
        foreach (var m in job.Mailboxes)
        {
            // Three columns: status dot, account name taking the remaining width, and count or
            // state.
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var dot = Dot(MailboxColor(m.State));
            dot.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(dot);
            var name = Label(m.Upn, 11.5, TextColor, mono: true);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);
            // Shows "12/40" once a total is known, and the state label before that.
            var stat = Label(m.Total > 0 ? $"{m.Done}/{m.Total}" : m.StateLabel, 11, DimColor, mono: true);
            Grid.SetColumn(stat, 2);
            grid.Children.Add(stat);
            rows.Children.Add(grid);
        }
        // Height is capped at 260 so a long mailbox list scrolls instead of pushing the footer
        // away.
        return new Border
        {
            Background = Shade(0.02),
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = new ScrollViewer { Content = rows, MaxHeight = 260 },
        };
    }

    /// <summary>
    /// Any state not listed, such as waiting ones, falls back to the dim color.
    /// </summary>
    private static Windows.UI.Color MailboxColor(MailboxProgress.MailboxState s) => s switch
    {
        MailboxProgress.MailboxState.Running => AccentColor,
        MailboxProgress.MailboxState.Finished => GoodColor,
        MailboxProgress.MailboxState.Skipped => WarnColor,
        MailboxProgress.MailboxState.Failed => BadColor,
        _ => DimColor,
    };

    /// <summary>
    /// During scanning with item units, the job's own message is shown; the copy phase falls back
    /// to a fixed text when the message is empty.
    /// </summary>
    private static string PhaseTitle(JobState job) => job.Phase switch
    {
        BackupPhase.Scan => job.Unit == ProgressUnit.Items ? job.Message : "Dateien werden gezählt …",
        BackupPhase.Zip or BackupPhase.Download => job.Message,
        BackupPhase.Copy => job.Message.Length > 0 ? job.Message : "Übertragung auf das NAS …",
        BackupPhase.Done => "Backup abgeschlossen",
        BackupPhase.Error => "Backup fehlgeschlagen",
        BackupPhase.Cancelled => "Abgebrochen",
        _ => job.Message,
    };

    private static Windows.UI.Color BarColor(JobState job) => job.Phase switch
    {
        BackupPhase.Done => GoodColor,
        BackupPhase.Error => BadColor,
        BackupPhase.Cancelled => WarnColor,
        _ => AccentColor,
    };

    /// <summary>
    /// Precedence: a result for a message-archive project, then any other result, then the message
    /// of a cancelled or failed job, else nothing.
    /// </summary>
    private FrameworkElement ResultText(JobState job)
    {
        if (job.Result is { } r && _project.Type == SourceKind.M365)
        {
            // A missing file count or size falls back to 0 and "0 B"; the duration is appended
            // only when seconds are known.
            var lines = VStack(5, Label($"{r.Label} gesichert · {r.Files ?? 0} Nachrichten", 13, GoodColor, bold: true),
                Label($"{r.SizeLabel ?? "0 B"} neu gespeichert" + (r.Seconds is { } sd ? " · " + Fmt.Duration(sd) : ""), 11.5, MutedColor, mono: true));
            return lines;
        }
        if (job.Result is { } res)
        {
            var panel = VStack(5,
                Label($"{res.Label} · {res.SizeLabel} · " +
                        (res.Seconds is { } s0 ? Fmt.Duration(s0) : ""), 13, GoodColor, bold: true));
            // The speed line needs both size and seconds.
            if (res.Size is { } size && res.Seconds is { } secs)
            {
                panel.Children.Add(Label($"{res.Files ?? 0} Dateien · {Fmt.Speed(size, secs)}", 11.5, MutedColor, mono: true));
            }
            // Files that could not be read are named, so a run that left some out does not pass as complete.
            if (res.Message is { } note) panel.Children.Add(Label(note, 11.5, WarnColor, wrap: true));
            if (res.Pruned is { } pruned && pruned > 0)
            {
                // Singular for one: 1 gives "1 alte Version aufgeräumt", 3 gives "3 alte
                // Versionen".
                panel.Children.Add(Label($"{pruned} alte Version{(pruned > 1 ? "en" : "")} aufgeräumt", 11.5, DimColor));
            }
            return panel;
        }
        if (job.Phase is BackupPhase.Cancelled or BackupPhase.Error)
        {
            return Label(job.Message, 12.5, job.Phase == BackupPhase.Error ? BadColor : WarnColor, wrap: true);
        }
        return new Grid();
    }

    /// <summary>
    /// Running job gives a cancel button, finished job gives close, and with no job there are
    /// cancel and start.
    /// </summary>
    private FrameworkElement FooterButtons()
    {
        if (Job is { IsRunning: true })
        {
            return Sheet.Footer(DangerButton("Abbrechen", () => State.CancelBackup(_project.Id)));
        }
        if (Job is not null)
        {
            return Sheet.Footer(PaperButton("Schliessen", _window.CloseSheet));
        }
        var start = PaperButton("Backup starten", Start);
        // Only versioned ZIP folders need the scan's version number, so only they stay disabled
        // while scanning; every other project can start at once.
        start.IsEnabled = !_scanning
                          || _project.Type != SourceKind.Folder
                          || _project.FolderFormat != FolderFormat.Zip
                          || _project.Versioning != VersioningMode.Version;
        return Sheet.Footer(RaisedButton("Abbrechen", _window.CloseSheet), start);
    }

    private async Task ScanAsync()
    {
        var p = _project;
        // Agent-Ziel: kein lokales Laufwerk prüfen/mounten – der Lauf wird auf dem
        // NAS ausgeführt (agent). Scan-Status direkt als „erreichbar“ setzen.
        if (p.TargetKind == TargetKind.VaultAgent)
        {
            // Agent targets skip mounting and the directory check; they count as reachable with no
            // latest version.
            _ = DispatcherQueue.TryEnqueue(() => { _targetUnreachable = false; _scanning = false; Build(); });
            return;
        }
        // Netzwerkpfad ggf. selbst verbinden.
        await Mounter.EnsureMountedAsync(p.Target, auto: true);
        // File system access runs on a thread-pool thread so the dialog stays responsive during
        // slow network lookups.
        var (found, reachable) = await Task.Run(() =>
        {
            var r = Directory.Exists(p.Target);
            if (p.Type != SourceKind.Folder || p.FolderFormat != FolderFormat.Zip
                || p.Versioning != VersioningMode.Version || !r)
            {
                // Projects that are not versioned ZIP folders report reachability only; an
                // unreachable versioned target also yields null.
                return ((int?)null, r);
            }
            return (BackupEngine.LatestVersion(p.Target, p.ArchiveBase), true);
        });
        // „Ziel offline“ nur melden, wenn der Scan das Ziel als unerreichbar sah.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            _targetUnreachable = !reachable;
            _latest = found;
            // The version text is reset on every scan: found 7 gives "8", and null gives "1".
            _versionText = ((found ?? 0) + 1).ToString();
            _scanning = false;
            Build();
        });
    }

    /// <summary>
    /// A version is passed only for versioned ZIP folders with parseable text. Otherwise null is
    /// sent, and the overwrite flag is always passed unchanged.
    /// </summary>
    private void Start()
    {
        int? version = null;
        if (_project is { Type: SourceKind.Folder, FolderFormat: FolderFormat.Zip, Versioning: VersioningMode.Version }
            && int.TryParse(_versionText, out var t))
        {
            version = t;
        }
        _started = true;
        // The Build that follows shows the progress section, because _started is now true.
        State.StartBackup(_project, version, _overwrite);
        Build();
    }
}
