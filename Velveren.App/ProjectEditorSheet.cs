/*
 * Creates or edits a backup project in a dialog sheet, working on a private copy of the given
 * project. Build rebuilds the whole sheet from that copy plus a set of editor fields: the excludes
 * text, the Microsoft 365 tenant, client and keychain values, the mailbox selection and the source
 * flags. Handlers write into these and call Build whenever the layout depends on the change. The
 * Microsoft 365 setup, the connection check and the Vault Agent check run asynchronously, set busy
 * and hint fields and rebuild. Save validates everything, folds the editor fields back into the
 * project, passes it to State.Save and closes the sheet.
 */
using Velveren.Core;
using Velveren.Core.Cloud;
using Velveren.Core.M365;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Velveren.App;

/// <summary>Erstellen und Bearbeiten eines Projekts im Inspector. Für M365: ein Klick,
/// Microsoft-Anmeldung im Browser.</summary>
public sealed class ProjectEditorSheet : ContentControl
{
    /// <summary>
    /// Supplies the shared AppState and the ShowSheet and CloseSheet calls that open and close
    /// dialogs.
    /// </summary>
    private readonly MainWindow _window;
    private AppState State => _window.State;
    /// <summary>
    /// A deep copy of the incoming project; every edit lands here, and only Save hands it on.
    /// </summary>
    private readonly Project _project;
    /// <summary>
    /// Decided once from the original argument; it controls whether the source-type combo appears
    /// and whether the footer offers Delete.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Raw comma-separated text from the excludes box; it is split into the Excludes list only in
    /// Save.
    /// </summary>
    private string _excludesText;
    /// <summary>
    /// Set by Save when a validation fails and shown in red near the bottom of the sheet on the
    /// next Build.
    /// </summary>
    private string? _error;

    // Ziel und Optionen
    private readonly List<VolumeUsage> _volumes;

    // M365
    private string _tenantInput;
    /// <summary>
    /// True means no explicit mailbox list, which the stored config expresses as an empty Mailboxes
    /// list.
    /// </summary>
    private bool _mailboxAll;
    /// <summary>
    /// UPNs ticked in the picker; it may hold UPNs that the last fetched mailbox list does not
    /// contain.
    /// </summary>
    private readonly HashSet<string> _mailboxSelection;
    private string _m365ClientId;
    private string _m365Keychain;
    /// <summary>
    /// While true, the Microsoft 365 buttons are disabled and a spinner is shown; it is cleared at
    /// the end of both async runs.
    /// </summary>
    private bool _m365Busy;
    private string? _m365Hint;
    private bool _m365HintIsError;
    /// <summary>
    /// Empty until RunSetupAsync or RunCheckAsync succeeds; the mailbox picker and the count label
    /// are derived from it.
    /// </summary>
    private List<M365Engine.MailboxInfo> _mailboxList = new();
    /// <summary>
    /// Kept in a field so the search text survives a full Build.
    /// </summary>
    private string _mailboxFilter = "";

    // Quellen (M365)
    private bool _sourceMail, _sourceOneDrive, _sourceSharePoint, _sourceTeams;

    // Vault Agent
    private string? _agentStatusLine;
    /// <summary>
    /// Chooses red or green for _agentStatusLine.
    /// </summary>
    private bool _agentStatusIsError;
    /// <summary>
    /// Disables the agent check button and changes its caption while a check is running.
    /// </summary>
    private bool _agentChecking;

    public ProjectEditorSheet(MainWindow window, Project project)
    {
        _window = window;
        // Working on a clone means Cancel can just close the sheet; the caller's object is not
        // written by this class.
        _project = Clone(project);
        // Joined with ", " because Save splits on commas and trims, so the text round-trips to the
        // same list.
        _excludesText = string.Join(", ", _project.Excludes);
        // A missing M365 config is replaced by a default instance so the field setup below needs
        // no null checks.
        var m = _project.M365 ?? new M365ProjectConfig();
        _tenantInput = m.TenantId;
        // An empty stored list is read as "all mailboxes", so the picker starts on "Alle sichern".
        _mailboxAll = m.Mailboxes.Count == 0;
        _mailboxSelection = new HashSet<string>(m.Mailboxes);
        _m365ClientId = m.ClientId;
        _m365Keychain = m.SecretKeychain;
        // With no stored sources, Mail is preselected; for example, a Sources list of ["teams"]
        // ticks only Teams.
        var sources = m.Sources.Count > 0 ? m.Sources : ["mail"];
        _sourceMail = sources.Contains("mail");
        _sourceOneDrive = sources.Contains("onedrive");
        _sourceSharePoint = sources.Contains("sharepoint");
        _sourceTeams = sources.Contains("teams");
        // A project counts as new only when the original has no name, no source path and no M365
        // config.
        _isNew = project.Name.Length == 0 && project.Source.Length == 0 && project.M365 is null;
        // External volumes are read once per sheet and reused by every Build for the quick-pick
        // buttons.
        _volumes = VolumeInfo.ExternalVolumes();
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // Build must run before CheckConnection, because CheckConnection calls Build again to show
        // the spinner.
        Build();
        // When an M365 project opens with a stored tenant and client ID, its mailbox list is
        // fetched at once so the picker can be filled.
        if (_project.Type == SourceKind.M365 && M365Configured && _mailboxList.Count == 0)
            CheckConnection();
    }

    /// <summary>
    /// Mailboxes, Sources and Excludes are copied into new lists so the picker and Save can change
    /// them without touching the original project's lists.
    /// </summary>
    private static Project Clone(Project p) => new()
    {
        Id = p.Id, Name = p.Name, Type = p.Type,
        M365 = p.M365 is null ? null : new M365ProjectConfig
        {
            TenantId = p.M365.TenantId, ClientId = p.M365.ClientId, SecretKeychain = p.M365.SecretKeychain,
            Mailboxes = new List<string>(p.M365.Mailboxes), Sources = new List<string>(p.M365.Sources)
        },
        Source = p.Source, Target = p.Target, TargetKind = p.TargetKind,
        SourceBookmark = p.SourceBookmark, TargetBookmark = p.TargetBookmark,
        ArchiveName = p.ArchiveName, FolderFormat = p.FolderFormat,
        SnapshotEncrypted = p.SnapshotEncrypted, Versioning = p.Versioning,
        VersionFolders = p.VersionFolders, Compression = p.Compression, Excludes = new List<string>(p.Excludes),
        Auto = p.Auto, AutoIntervalHours = p.AutoIntervalHours, ServerId = p.ServerId,
        KeepVersions = p.KeepVersions, CloudBackup = p.CloudBackup
    };

    /// <summary>
    /// Replaces the sheet's Content with freshly created controls. Text boxes therefore write their
    /// value into a field on each keystroke without calling Build, so that focus is not lost while
    /// typing.
    /// </summary>
    private void Build()
    {
        var body = Ui.VStack(18);

        // === Sektion 1: Was sichern? ===========================
        var s1 = Ui.VStack(12, Ui.SectionTitle("Was sichern?"));
        // Only a new project may switch between a folder source and Microsoft 365; an existing
        // project keeps its type.
        if (_isNew)
        {
            var kind = Ui.DarkCombo();
            kind.Items.Add("Ordner auf dem PC");
            kind.Items.Add("Microsoft 365 (Postfächer)");
            // Index 1 is Microsoft 365 and index 0 is a folder; the handler below uses the same
            // mapping.
            kind.SelectedIndex = _project.Type == SourceKind.M365 ? 1 : 0;
            kind.SelectionChanged += (_, _) =>
            {
                // Switching type rebuilds, which swaps the folder source picker for the Microsoft
                // 365 section and hides the folder-only sections.
                _project.Type = kind.SelectedIndex == 1 ? SourceKind.M365 : SourceKind.Folder;
                Build();
            };
            s1.Children.Add(Field("Art der Quelle", kind));
        }
        var nameBox = Ui.DarkTextBox(_project.Type == SourceKind.M365 ? "z. B. Kunde X Postfächer" : "z. B. Website-Projekt", _project.Name);
        // No Build here, so the name box keeps focus; the sheet title picks up the new name on the
        // next rebuild.
        nameBox.TextChanged += (_, _) => _project.Name = nameBox.Text;
        s1.Children.Add(Field("Name", nameBox));

        // The local source folder picker exists only for non-M365 projects; Save clears Source for
        // M365 projects.
        if (_project.Type != SourceKind.M365)
            s1.Children.Add(Field("Ordner auf diesem PC", FolderPicker(_project.Source, path =>
            {
                _project.Source = path;
                // The name is suggested from the last path segment only when it is still empty.
                // For example, "D:\Work\Site\" is trimmed to "D:\Work\Site" and becomes "Site".
                if (_project.Name.Length == 0)
                    _project.Name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
                Build();
            })));
        body.Children.Add(Ui.Inset(s1));

        // Without the Microsoft365 feature, a locked notice takes the place of the connection
        // controls.
        if (_project.Type == SourceKind.M365)
            body.Children.Add(State.HasFeature(Feature.Microsoft365) ? M365Section() : M365LockedSection());

        // === Ziel ===============================================
        var s2 = Ui.VStack(8, Ui.SectionTitle("Wohin sichern?"));
        // The target kind choice appears only for folder sources; M365 projects keep their current
        // TargetKind.
        if (_project.Type == SourceKind.Folder)
            s2.Children.Add(SegmentPicker(["Ordner (NAS-Freigabe, Festplatte)", "Mein NAS (Velveren Vault Agent)"], _project.TargetKind == TargetKind.VaultAgent ? 1 : 0, i =>
            {
                _project.TargetKind = i == 1 ? TargetKind.VaultAgent : TargetKind.Folder;
                // A Vault Agent target always stores snapshots, so the format is forced here, and
                // Save forces it again.
                if (_project.TargetKind == TargetKind.VaultAgent) _project.FolderFormat = FolderFormat.Snapshot;
                Build();
            }));
        if (_project.TargetKind == TargetKind.VaultAgent)
        {
            s2.Children.Add(AgentTargetSection());
        }
        else
        {
            s2.Children.Add(FolderPicker(_project.Target, path => { _project.Target = path; Build(); }));
            // The quick-pick row appears when at least one configured server or external volume
            // exists.
            var servers = State.Config.Settings.Servers;
            if (servers.Count > 0 || _volumes.Count > 0)
            {
                var quick = Ui.HStack(6, Ui.Label("Direkt wählen:", 10.5, Ui.DimColor));
                foreach (var server in servers)
                {
                    // A per-iteration copy of the server for the click lambda.
                    var captured = server;
                    // The dialog task is not awaited; PickOnServerAsync catches its own exceptions
                    // and rebuilds on success.
                    var b = Ui.RaisedButton(string.IsNullOrWhiteSpace(server.Name) ? server.Host : server.Name, () => _ = PickOnServerAsync(captured));
                    b.FontSize = 10.5;
                    b.Padding = new Thickness(9, 3, 9, 4);
                    ToolTipService.SetToolTip(b, $"Freigabe von \\\\{server.Host} wählen");
                    quick.Children.Add(b);
                }
                // At most the first three external volumes get a button.
                foreach (var vol in _volumes.Take(3))
                {
                    var b = Ui.RaisedButton(vol.Name, () =>
                    {
                        // A volume button sets the volume's root path as the target directly, with
                        // no further dialog.
                        _project.Target = vol.Path;
                        Build();
                    });
                    b.FontSize = 10.5;
                    b.Padding = new Thickness(9, 3, 9, 4);
                    ToolTipService.SetToolTip(b, $"{vol.Path} · {Fmt.Volume(vol.Free)} frei");
                    quick.Children.Add(b);
                }
                // Centers the label and buttons on a shared line, since they differ in height.
                foreach (var child in quick.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;
                s2.Children.Add(quick);
            }
        }
        body.Children.Add(Ui.Inset(s2));

        // === Ablage & Ausschlüsse (nur Ordner-Ziel) ==============
        if (_project.Type == SourceKind.Folder)
        {
            // Format, retention, encryption and excludes apply only to folder sources.
            var s3 = Ui.VStack(12, Ui.SectionTitle("Ablage & Ausschlüsse"));
            BuildFolderOptions(s3);
            body.Children.Add(Ui.Inset(s3));
        }

        body.Children.Add(AutoSection());
        body.Children.Add(CloudSection());

        // Only the latest validation message from Save is shown.
        if (_error is not null) body.Children.Add(Ui.Label(_error, 12.5, Ui.BadColor, wrap: true));

        // New projects get an empty Grid in the left slot, so the footer layout stays the same
        // without a Delete button.
        var footer = Sheet.FooterSplit(
            _isNew ? new Grid() : (FrameworkElement)Ui.DangerButton("Löschen", ConfirmDelete),
            Ui.RaisedButton("Abbrechen", _window.CloseSheet),
            Ui.PaperButton("Speichern", Save));

        // The title shows the current name of an existing project, so it follows name edits on the
        // next rebuild.
        Content = Sheet.Chrome(
            _isNew ? "Neues Projekt" : _project.Name,
            _project.Type == SourceKind.M365 ? "Postfächer eines Microsoft-365-Tenants, Ziel auf dem NAS" : "Quelle auf dem PC, Ziel auf dem NAS",
            body,
            footer,
            true,
            "Projekt");
    }

    // Ziel mit Ordner-Format: Snapshot-Store, ZIP-Archiv, Verschlüsselung, Kompression.
    private void BuildFolderOptions(StackPanel body)
    {
        // The snapshot/ZIP choice is offered only for a plain folder target; for an agent target,
        // Snapshot has already been forced.
        if (_project.TargetKind == TargetKind.Folder)
        {
            var format = SegmentPicker(
                ["Snapshots (platzsparend, empfohlen)", "ZIP-Archive (ohne Velveren lesbar)"],
                _project.FolderFormat == FolderFormat.Snapshot ? 0 : 1,
                i => { _project.FolderFormat = i == 0 ? FolderFormat.Snapshot : FolderFormat.Zip; Build(); });
            // The explanation below the picker changes with the selected format, which is why the
            // picker's handler rebuilds.
            body.Children.Add(Field("Speicherformat", Ui.VStack(6, format,
                Ui.Label(_project.FolderFormat == FolderFormat.Snapshot
                    ? "Jeder Lauf ist ein Wiederherstellungspunkt; unveränderte Dateien belegen keinen zusätzlichen Platz. Wiederherstellen (auch einzelner Dateien) über Velveren."
                    : "Jeder Lauf erzeugt ein vollständiges ZIP – auf jedem System ohne Velveren lesbar, braucht aber pro Version den vollen Platz.",
                    11, Ui.DimColor, wrap: true))));
        }

        // Snapshot storage shows retention and encryption; ZIP storage shows archive name,
        // versioning mode and compression.
        if (_project.FolderFormat == FolderFormat.Snapshot)
        {
            body.Children.Add(Field("Snapshots behalten", KeepPicker(_project.KeepVersions, v => _project.KeepVersions = v)));
            // Toggling encryption rebuilds so the recovery-code warning appears or disappears.
            var enc = Ui.DarkCheck("Ziel verschlüsseln (Zero-Knowledge)", _project.SnapshotEncrypted, v => { _project.SnapshotEncrypted = v; Build(); });
            var encStack = Ui.VStack(6, enc);
            if (_project.SnapshotEncrypted)
                encStack.Children.Add(Ui.Label(
                    "Ohne den Recovery-Code (Einstellungen → Velveren Cloud) gibt es KEINE Wiederherstellung, wenn dieser PC ausfällt. Für NAS-Backups ohne Cloud-Konto empfehlen wir unverschlüsselt.",
                    11, Ui.WarnColor, wrap: true));
            body.Children.Add(encStack);
        }
        else
        {
            // ArchiveBase is shown as the placeholder, so an empty ArchiveName still shows which
            // name applies.
            var archiveBox = Ui.DarkTextBox(_project.ArchiveBase, _project.ArchiveName);
            archiveBox.TextChanged += (_, _) => _project.ArchiveName = archiveBox.Text;
            body.Children.Add(Field("Archivname (optional)", archiveBox));

            var versioning = Ui.DarkCombo();
            versioning.Items.Add("Versionen (v1, v2, …)");
            versioning.Items.Add("Eine Datei (ersetzen)");
            versioning.Items.Add("Zeitstempel im Namen");
            // Any mode other than Single or Timestamp, that is Version, maps to index 0. This
            // matches the reverse mapping in the handler.
            versioning.SelectedIndex = _project.Versioning switch { VersioningMode.Single => 1, VersioningMode.Timestamp => 2, _ => 0 };
            // Changing the mode rebuilds, because the per-version folder and retention options
            // exist only in Version mode.
            versioning.SelectionChanged += (_, _) =>
            {
                _project.Versioning = versioning.SelectedIndex switch { 1 => VersioningMode.Single, 2 => VersioningMode.Timestamp, _ => VersioningMode.Version };
                Build();
            };
            var compression = Ui.DarkCombo();
            compression.Items.Add("Schnell");
            compression.Items.Add("Normal");
            compression.Items.Add("Maximal");
            // The enum value is used directly as the item index, so CompressionChoice must list
            // its members in the order Schnell, Normal, Maximal.
            compression.SelectedIndex = (int)_project.Compression;
            // The reverse cast has the same order requirement; no rebuild is needed because
            // nothing else depends on compression.
            compression.SelectionChanged += (_, _) => _project.Compression = (CompressionChoice)compression.SelectedIndex;
            body.Children.Add(Ui.HStack(14, Field("Ablage", versioning), Field("Kompression", compression)));

            // Version folders and "keep old versions" apply only in Version mode; Single and
            // Timestamp hide them.
            if (_project.Versioning == VersioningMode.Version)
            {
                var sub = Ui.DarkCheck("Jede Version in eigenem Ordner (v1/, v2/, …)", _project.VersionFolders, v => _project.VersionFolders = v);
                sub.Margin = new Thickness(0, 18, 0, 0);
                body.Children.Add(Ui.HStack(14, Field("Alte Versionen behalten", KeepPicker(_project.KeepVersions, v => _project.KeepVersions = v)), sub));
            }
        }

        // The box is seeded from _excludesText rather than from the project list, so unsaved text
        // survives a rebuild.
        var excludesBox = Ui.DarkTextBox("", _excludesText);
        excludesBox.TextChanged += (_, _) => _excludesText = excludesBox.Text;
        body.Children.Add(Field("Ausgeschlossen (durch Komma getrennt)", excludesBox));
    }

    // === Automatik =============================================

    private FrameworkElement AutoSection()
    {
        // Builds the automatic backup section; the interval and the precondition appear only when
        // Auto is on.
        var col = Ui.VStack(12, Ui.SectionTitle("Automatisches Backup"));
        col.Children.Add(Ui.DarkCheck("Automatisch sichern, wenn der Server erreichbar ist", _project.Auto,
            v => { _project.Auto = v; Build(); }));
        if (_project.Auto)
        {
            var interval = Ui.DarkCombo();
            // Each entry pairs an interval in hours with its label; the combo index maps directly
            // into this array.
            var choices = new[] { (1.0, "stündlich"), (2.0, "alle 2 h"), (4.0, "alle 4 h"), (6.0, "alle 6 h"), (12.0, "alle 12 h"), (24.0, "täglich") };
            foreach (var (_, label) in choices) interval.Items.Add(label);
            // Matches the stored interval within 0.01 hours. An interval that matches no entry,
            // such as 3, yields -1 and is clamped to index 0, showing "stündlich" while the stored
            // value stays 3 until the user picks one.
            interval.SelectedIndex = Math.Max(0, Array.FindIndex(choices, c => Math.Abs(c.Item1 - _project.AutoIntervalHours) < 0.01));
            // Writes the chosen interval back as a number; no rebuild is needed.
            interval.SelectionChanged += (_, _) => _project.AutoIntervalHours = choices[interval.SelectedIndex].Item1;

            var server = Ui.DarkCombo();
            server.Items.Add("keine – Ziel muss nur verbunden sein");
            var servers = State.Config.Settings.Servers;
            foreach (var s in servers) server.Items.Add($"Server „{s.Name}“ erreichbar");
            // Combo index 0 is "keine", so a server at list position i sits at combo index i + 1.
            var idx = servers.FindIndex(s => s.Id == _project.ServerId);
            server.SelectedIndex = idx >= 0 ? idx + 1 : 0;
            // Index 0 (or -1) clears ServerId to an empty string; any other index maps back to
            // servers[index - 1].
            server.SelectionChanged += (_, _) => _project.ServerId = server.SelectedIndex <= 0 ? "" : servers[server.SelectedIndex - 1].Id;
            col.Children.Add(Ui.HStack(14, Field("Intervall", interval), Field("Voraussetzung", server)));
            // The hint text is chosen from ServerId when the sheet is built; changing the server
            // combo does not rebuild.
            col.Children.Add(Ui.Label(
                _project.ServerId.Length == 0
                    ? "Sichert im Intervall, sobald das Ziel verbunden ist – ideal für externe Festplatten. Läuft nur, solange Velveren geöffnet ist."
                    : "Sichert im Intervall, sobald dieser Server im Netz erreichbar ist (Standort-Erkennung). Läuft nur, solange Velveren geöffnet ist.",
                11, Ui.DimColor, wrap: true));
        }
        return Ui.Inset(col);
    }

    // === Velveren Cloud (Zero-Knowledge-Spiegel) ==============

    private FrameworkElement CloudSection()
    {
        // Builds the cloud mirror section.
        var col = Ui.VStack(12, Ui.SectionTitle("Velveren Cloud"));
        // The mirror checkbox requires both the CloudBackup feature and an existing cloud pairing.
        if (State.HasFeature(Feature.CloudBackup) && State.CloudPairing is not null)
        {
            col.Children.Add(Ui.DarkCheck("Nach jedem Lauf verschlüsselt in die Velveren Cloud spiegeln", _project.CloudBackup,
                v => _project.CloudBackup = v));
            col.Children.Add(Ui.Label(
                "Zero-Knowledge: Die Daten werden auf diesem PC mit Ihrem Master-Key verschlüsselt, bevor sie den Rechner verlassen. Recovery-Code in den Einstellungen sichern!",
                11, Ui.DimColor, wrap: true));
        }
        else
        {
            // When both are missing, the pairing message takes precedence over the plan message.
            col.Children.Add(Ui.Label(
                State.CloudPairing is null
                    ? "Zuerst in den Einstellungen mit Ihrem velveren.example-Konto koppeln."
                    : "Cloud-Backup ist im aktuellen Plan nicht enthalten – Pläne auf velveren.example/preise.",
                11.5, Ui.DimColor, wrap: true));
        }
        return Ui.Inset(col);
    }

    // === Microsoft 365 =========================================

    private bool M365Configured => _m365ClientId.Trim().Length > 0 && _tenantInput.Trim().Length > 0;

    // Fester Keychain-Eintrag, falls keiner hinterlegt ist.
    private string EffectiveKeychain => string.IsNullOrWhiteSpace(_m365Keychain) ? "velveren-m365-app" : _m365Keychain.Trim();

    /// <summary>
    /// Shown instead of the connection controls when the Microsoft365 feature is not unlocked.
    /// </summary>
    private FrameworkElement M365LockedSection()
    {
        var col = Ui.HStack(8,
            new FontIcon { Glyph = "\uE72E", FontSize = 12, Foreground = Ui.Accent },
            Ui.Label("Microsoft 365 ist nicht freigeschaltet", 13, bold: true));
        return new Border
        {
            Background = Ui.With(Ui.AccentColor, 0.05),
            BorderBrush = Ui.With(Ui.AccentColor, 0.35),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Child = Ui.VStack(8,
                col,
                Ui.Label("Postfach-, SharePoint- und Teams-Backups sind Teil der Business-Pläne. Koppeln Sie das Gerät in den Einstellungen mit Ihrem velveren.example-Konto oder hinterlegen Sie einen Lizenzschlüssel.",
                    11.5, Ui.DimColor, wrap: true)),
        };
    }

    /// <summary>
    /// Its content depends on M365Configured, which is true once both the tenant and the client ID
    /// are non-empty after trimming, for example after a successful setup.
    /// </summary>
    private FrameworkElement M365Section()
    {
        var col = Ui.VStack(12, Ui.SectionTitle("Microsoft 365"));

        // Once configured, the section shows the tenant and offers re-check and re-setup;
        // otherwise it shows the single connect button.
        if (M365Configured)
        {
            var status = Ui.HStack(8,
                Ui.Dot(Ui.GoodColor, 7),
                Ui.Label("Verbunden · Tenant " + _tenantInput, 12, Ui.TextColor, bold: true, mono: true));
            // Centers the status dot and the tenant label on a shared line.
            foreach (var child in status.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;
            col.Children.Add(status);
            var actions = Ui.HStack(10,
                Ui.PaperButton("Verbindung prüfen", CheckConnection),
                Ui.RaisedButton("Neu verbinden …", StartSetup));
            // While an operation runs, both buttons are disabled so that no second setup or check
            // can start.
            if (_m365Busy)
            {
                foreach (var b in actions.Children.OfType<Button>()) b.IsEnabled = false;
                actions.Children.Add(Ui.Spinner());
            }
            col.Children.Add(actions);
        }
        else
        {
            col.Children.Add(Ui.Label(
                "Ein Klick genügt: Es öffnet sich die Microsoft-Anmeldung im Browser. Dort als Global Admin des Kunden anmelden und zustimmen – Velveren richtet den Zugriff automatisch ein (nur Leserechte auf Postfächer).",
                12, Ui.MutedColor, wrap: true));
            var connect = Ui.PaperButton("Mit Microsoft 365 verbinden", StartSetup);
            // The connect button is disabled while busy for the same reason.
            connect.IsEnabled = !_m365Busy;
            var actions = Ui.HStack(10, connect);
            if (_m365Busy) actions.Children.Add(Ui.Spinner());
            col.Children.Add(actions);
        }

        // The hint shows progress messages during setup and the result or error message
        // afterwards.
        if (_m365Hint is not null)
            col.Children.Add(Ui.Label(_m365Hint, 11.5, _m365HintIsError ? Ui.BadColor : Ui.GoodColor, wrap: true));

        // Source choices and the mailbox picker appear only once a tenant and client ID are known.
        if (M365Configured)
        {
            // Quellen: welche Dienste gesichert werden (SharePoint/Teams: Business-Pläne).
            var src = Ui.VStack(6);
            src.Children.Add(Ui.DarkCheck("Mail (Postfächer)", _sourceMail, v => _sourceMail = v));
            var oneDrive = Ui.DarkCheck("OneDrive (persönliche Dateien)", _sourceOneDrive, v => _sourceOneDrive = v);
            // OneDrive is gated by the SharePoint feature flag, not by a separate one.
            oneDrive.IsEnabled = State.HasFeature(Feature.M365SharePoint);
            src.Children.Add(oneDrive);
            var sharePoint = Ui.DarkCheck("SharePoint (Team-Websites, Dokumentbibliotheken)", _sourceSharePoint, v => _sourceSharePoint = v);
            sharePoint.IsEnabled = State.HasFeature(Feature.M365SharePoint);
            src.Children.Add(sharePoint);
            var teams = Ui.DarkCheck("Teams (Kanal- und Chat-Nachrichten)", _sourceTeams, v => _sourceTeams = v);
            teams.IsEnabled = State.HasFeature(Feature.M365Teams);
            src.Children.Add(teams);
            // The business-plan note appears when either the SharePoint or the Teams feature is
            // missing.
            if (!State.HasFeature(Feature.M365SharePoint) || !State.HasFeature(Feature.M365Teams))
                src.Children.Add(Ui.Label("OneDrive/SharePoint- und Teams-Backup sind Teil der Business-Pläne.", 11, Ui.DimColor, wrap: true));
            col.Children.Add(Field("Quellen", src));

            // Selecting "Nur ausgewählte" sets _mailboxAll to false and rebuilds, which adds the
            // mailbox picker.
            col.Children.Add(Field("Postfächer", SegmentPicker(
                ["Alle sichern (auch künftig neue)", "Nur ausgewählte"],
                !_mailboxAll ? 1 : 0,
                i => { _mailboxAll = i == 0; Build(); })));

            if (!_mailboxAll) col.Children.Add(MailboxPicker());
        }
        return Ui.Inset(col);
    }

    /// <summary>
    /// Returns the full list when the trimmed filter is empty; otherwise it returns a new list of
    /// mailboxes whose UPN or display name contains the filter, ignoring case.
    /// </summary>
    private List<M365Engine.MailboxInfo> FilteredMailboxes
    {
        get
        {
            var needle = _mailboxFilter.Trim();
            return needle.Length == 0
                ? _mailboxList
                : _mailboxList.Where(m => m.Upn.Contains(needle, StringComparison.OrdinalIgnoreCase)
                    || m.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    /// <summary>
    /// Lists the fetched mailboxes plus any selected UPNs that are missing from them, with search
    /// and bulk select.
    /// </summary>
    private FrameworkElement MailboxPicker()
    {
        // The UPNs of the fetched mailboxes, used to find selected entries that the tenant no
        // longer reports.
        var known = _mailboxList.Select(m => m.Upn).ToHashSet();
        // Selected UPNs that are not in the fetched list; they are sorted so they appear in a
        // stable order.
        var missing = _mailboxSelection.Where(m => !known.Contains(m)).OrderBy(m => m).ToList();

        var search = Ui.DarkTextBox("Suchen …", _mailboxFilter);
        search.Width = 200;
        // The total counts fetched and missing entries. For example, 10 fetched, 2 missing and 5
        // ticked gives "5 von 12 ausgewählt".
        var count = Ui.Label($"{_mailboxSelection.Count} von {_mailboxList.Count + missing.Count} " +
                             "ausgewählt", 11, Ui.DimColor, mono: true);
        count.VerticalAlignment = VerticalAlignment.Center;
        var all = Ui.RaisedButton("Alle", () =>
        {
            // "Alle" adds only the mailboxes that match the current filter, so a search narrows a
            // bulk selection.
            foreach (var mb in FilteredMailboxes) _mailboxSelection.Add(mb.Upn);
            Build();
        });
        // Disabled until a mailbox list has been fetched.
        all.IsEnabled = _mailboxList.Count > 0;
        var none = Ui.RaisedButton("Keine", () =>
        {
            // "Keine" removes only the filtered mailboxes; missing UPNs are not in
            // FilteredMailboxes and stay selected.
            foreach (var mb in FilteredMailboxes) _mailboxSelection.Remove(mb.Upn);
            Build();
        });
        // Enabled state and counts are computed once per Build; individual checkbox ticks do not
        // rebuild, so they do not update these.
        none.IsEnabled = _mailboxSelection.Count > 0;
        var top = Ui.HStack(10, search, count, all, none);

        var list = Ui.VStack(6);
        // Every keystroke refills only the list to apply the filter, so the search box keeps its
        // focus. The filter text is kept in a field so it survives a rebuild.
        void Fill()
        {
            list.Children.Clear();
            // The placeholder depends on _m365Busy, so it reads "wird geladen" while a check or
            // setup is running.
            if (_mailboxList.Count == 0 && missing.Count == 0)
                list.Children.Add(Ui.Label(_m365Busy ? "Postfachliste wird geladen …" : "Keine Postfächer gefunden – „Verbindung prüfen“ versuchen.", 11.5, Ui.DimColor, wrap: true));
            foreach (var mb in FilteredMailboxes)
            {
                var label = Ui.HStack(8,
                    Ui.Label(mb.Upn, 12, Ui.TextColor, mono: true),
                    Ui.Label(mb.Name, 11, Ui.DimColor));
                if (!mb.Enabled) label.Children.Add(Ui.Label("deaktiviert", 9.5, Ui.WarnColor, mono: true));
                // Ticking a checkbox edits the selection set directly, without a rebuild.
                var cb = new CheckBox { Content = label, IsChecked = _mailboxSelection.Contains(mb.Upn), MinWidth = 0 };
                // A per-iteration copy of the UPN for the two handlers.
                var upn = mb.Upn;
                cb.Checked += (_, _) => _mailboxSelection.Add(upn);
                cb.Unchecked += (_, _) => _mailboxSelection.Remove(upn);
                list.Children.Add(cb);
            }
            // Missing UPNs are always listed, whatever the filter, and can still be unticked.
            foreach (var upn in missing)
            {
                // Im Projekt gewählt, im aktuellen Tenant aber nicht gefunden – nicht stillschweigend verlieren.
                var label = Ui.HStack(8,
                    Ui.Label(upn, 12, Ui.MutedColor, mono: true),
                    Ui.Label("nicht mehr im Tenant gefunden", 9.5, Ui.WarnColor));
                var cb = new CheckBox { Content = label, IsChecked = _mailboxSelection.Contains(upn), MinWidth = 0 };
                var captured = upn;
                cb.Checked += (_, _) => _mailboxSelection.Add(captured);
                cb.Unchecked += (_, _) => _mailboxSelection.Remove(captured);
                list.Children.Add(cb);
            }
        }
        // Search is wired after the first Fill so the initial fill does not depend on a
        // TextChanged event.
        search.TextChanged += (_, _) => { _mailboxFilter = search.Text; Fill(); };
        Fill();
        // The list scrolls once it grows past 220 pixels.
        var scroll = new ScrollViewer
        {
            Content = list,
            MaxHeight = 220,
            Padding = new Thickness(10),
            Background = new SolidColorBrush(Ui.FieldColor),
            CornerRadius = new CornerRadius(10),
            BorderBrush = Ui.BorderStrong,
            BorderThickness = new Thickness(1),
        };

        return Ui.VStack(8, top, scroll);
    }

    // === M365-Aktionen =========================================

    private void StartSetup()
    {
        // Sets the busy state and the first hint and rebuilds before the async work starts, so the
        // spinner shows at once.
        _m365Busy = true;
        _m365HintIsError = false;
        _m365Hint = "Microsoft-Anmeldung wird im Browser geöffnet – dort als Global Admin anmelden und zustimmen …";
        Build();
        // The task is not awaited; RunSetupAsync catches its exceptions and rebuilds when done.
        _ = RunSetupAsync();
    }

    private async Task RunSetupAsync()
    {
        try
        {
            // Uses the app-level client ID from the settings, opens URLs through Sheet.OpenUrl,
            // and marshals progress messages to the UI thread through the DispatcherQueue before
            // rebuilding.
            var result = await M365Setup.OneClickSetupAsync(
                State.Config.Settings.M365App.ClientId,
                null,
                Sheet.OpenUrl,
                message => DispatcherQueue.TryEnqueue(() => { _m365Hint = message; Build(); }));

            // The setup result goes into the editor fields only; the project's M365 config is
            // written in Save.
            _tenantInput = result.TenantId;
            _m365ClientId = result.ClientId;
            _m365Keychain = result.SecretItem;
            // A name is suggested only while the name is still empty.
            if (_project.Name.Length == 0) _project.Name = "Microsoft 365 Postfächer";
            _m365Hint = "Zugriff eingerichtet – Verbindung wird geprüft …";
            // This rebuild already shows the connected state, because the tenant and client ID now
            // make M365Configured true.
            Build();

            // Tenant steht erst online, wenn die Admin-Zustimmung angekommen ist (alle 10 s versuchen).
            var mailboxes = await M365Setup.WaitUntilReadyAsync(
                result.TenantId, result.ClientId, result.SecretItem, null, 15, 10,
                message => DispatcherQueue.TryEnqueue(() => { _m365Hint = message; Build(); }));

            // A successful wait fills the picker's list on the Build below.
            _mailboxList = mailboxes;
            _m365Hint = $"Microsoft 365 verbunden · {mailboxes.Count} Postfächer gefunden.";
            _m365HintIsError = false;
        }
        catch (Exception ex)
        {
            // On failure, the exception message is shown as a red hint; any tenant and client
            // values set before the failure remain.
            _m365Hint = ex.Message;
            _m365HintIsError = true;
        }
        // Busy is cleared after success and after failure alike, so the buttons are enabled again.
        _m365Busy = false;
        Build();
    }

    private void CheckConnection()
    {
        // Clears the previous hint so that an old result is not shown next to the spinner.
        _m365Busy = true;
        _m365Hint = null;
        Build();
        _ = RunCheckAsync();
    }

    private async Task RunCheckAsync()
    {
        try
        {
            // Trimmed values are used so stray spaces in stored IDs do not break the check.
            var tenant = _tenantInput.Trim();
            var clientId = _m365ClientId.Trim();
            // Falls back to the fixed keychain entry name when no keychain value is stored.
            var item = EffectiveKeychain;
            // The secret is read on the thread pool so the UI thread is not blocked.
            var secret = await Task.Run(() => M365Admin.LoadSecret(item));
            // A successful verification returns the tenant's mailboxes, which replace the picker's
            // list.
            var mailboxes = await M365Engine.VerifyConnectionAsync(tenant, clientId, secret, null);
            _mailboxList = mailboxes;
            _m365Hint = $"Verbindung ok · {mailboxes.Count} Postfächer gefunden.";
            _m365HintIsError = false;
        }
        catch (Exception ex)
        {
            // Errors are shown in the hint area in red, like setup errors.
            _m365Hint = ex.Message;
            _m365HintIsError = true;
        }
        _m365Busy = false;
        Build();
    }

    // === Vault Agent ===========================================

    private FrameworkElement AgentTargetSection()
    {
        var col = Ui.VStack(8);
        // With a pairing, the section shows its name, server and a check button; without one, it
        // offers the setup wizard.
        var pairing = State.AgentPairing;
        if (pairing is not null)
        {
            // The caption and enabled state come from _agentChecking when the sheet is built,
            // which CheckAgent refreshes by rebuilding.
            var check = Ui.RaisedButton(_agentChecking ? "Prüft …" : "Verbindung prüfen", CheckAgent);
            check.IsEnabled = !_agentChecking;
            var status = Ui.HStack(8,
                Ui.Label($"Gekoppelt mit „{pairing.AgentName}“", 12.5, Ui.TextColor),
                Ui.Label(pairing.Server.Replace("https://", ""), 11, Ui.DimColor, mono: true),
                check);
            foreach (var child in status.Children.OfType<FrameworkElement>())
                child.VerticalAlignment = VerticalAlignment.Center;
            col.Children.Add(status);
            // The last check result, green or red.
            if (_agentStatusLine is { } line)
                col.Children.Add(Ui.Label(line, 11, _agentStatusIsError ? Ui.BadColor : Ui.GoodColor, wrap: true));
            col.Children.Add(Ui.Label(
                "Der Agent ist der einzige Schreiber auf dem NAS – ein befallener PC kann bestehende Sicherungen nicht verändern oder löschen.",
                11, Ui.DimColor, wrap: true));
        }
        else
        {
            col.Children.Add(Ui.Label(
                "Dieser PC ist noch mit keinem Vault Agent gekoppelt. Der Assistent findet das NAS, installiert den Agent bei Bedarf und führt durch die Kopplung.",
                11.5, Ui.MutedColor, wrap: true));
            // Replaces this sheet with the agent setup wizard, passing a callback for when the
            // wizard finishes.
            col.Children.Add(Ui.PaperButton("NAS einrichten und koppeln …", () =>
                _window.ShowSheet(new AgentSetupWizard(_window,
                    () =>
                    {
                        // Zurück zum Projekt-Dialog (mit dem neuen Kopplungszustand).
                        _window.ShowSheet(this, 660, 720);
                        // Rebuilding after the sheet is shown again makes the section read the new
                        // AgentPairing and show the paired state.
                        Build();
                    }), 580, 680)));
        }
        return col;
    }

    /// <summary>
    /// async void because it is a button handler; every exception from the status call is caught,
    /// so none escapes.
    /// </summary>
    private async void CheckAgent()
    {
        _agentChecking = true;
        _agentStatusLine = null;
        Build();
        try
        {
            // Returns the agent status plus whether it was reached through the relay.
            var (status, viaRelay) = await State.AgentStatusAsync();
            _agentStatusIsError = false;
            var devices = status.PairedDevices;
            // The relay suffix is appended only when the status came through the relay.
            var via = viaRelay ? " · über velveren.example (Relay)" : "";
            // The plural follows the device count: 1 gives "Gerät", and 0 or 2 give "Geräte".
            _agentStatusLine = $"Erreichbar · {Fmt.Volume(status.FreeBytes)} " +
                               $"frei · {devices} Gerät{(devices == 1 ? "" : "e")} " +
                               $"gekoppelt{via}";
        }
        catch (Exception ex)
        {
            _agentStatusIsError = true;
            _agentStatusLine = ex.Message;
        }
        // The check state is reset after success and after failure alike, re-enabling the button.
        _agentChecking = false;
        Build();
    }

    // === Speichern / Löschen ===================================

    private void Save()
    {
        // Validation runs in a fixed order, and the first failure sets _error, rebuilds and
        // returns without saving anything.
        var name = _project.Name.Trim();
        if (name.Length == 0) { _error = "Bitte einen Namen angeben."; Build(); return; }
        // An agent target needs an existing pairing; the folder target and its bookmark are
        // cleared, and the format is forced to Snapshot.
        if (_project.TargetKind == TargetKind.VaultAgent)
        {
            // Das Agent-Ziel kommt aus der Kopplung – ein vorgewählter Ordner wird nicht genutzt.
            if (State.AgentPairing is null)
            { _error = "Bitte zuerst mit dem Vault Agent koppeln."; Build(); return; }
            _project.FolderFormat = FolderFormat.Snapshot;
            _project.Target = "";
            _project.TargetBookmark = null;
        }
        else if (_project.Target.Length == 0)
        {
            _error = "Bitte einen Zielordner wählen."; Build(); return;
        }

        // M365 projects need the feature, a configured tenant and client ID, at least one mailbox
        // unless "all" is chosen, and at least one source.
        if (_project.Type == SourceKind.M365)
        {
            if (!State.HasFeature(Feature.Microsoft365))
            { _error = "Microsoft-365-Backup ist Teil der Business-Pläne. Bitte in den Einstellungen einen Plan freischalten."; Build(); return; }
            if (!M365Configured)
            { _error = "Zuerst „Mit Microsoft 365 verbinden“ ausführen (ein Klick, Anmeldung als Global Admin des Kunden)."; Build(); return; }
            if (!_mailboxAll && _mailboxSelection.Count == 0)
            { _error = "Mindestens ein Postfach auswählen – oder auf „Alle sichern“ umstellen."; Build(); return; }
            var sources = new List<string>();
            if (_sourceMail) sources.Add("mail");
            if (_sourceOneDrive) sources.Add("onedrive");
            if (_sourceSharePoint) sources.Add("sharepoint");
            if (_sourceTeams) sources.Add("teams");
            if (sources.Count == 0)
            { _error = "Mindestens eine Quelle auswählen (Mail, OneDrive, SharePoint oder Teams)."; Build(); return; }
            // M365 projects have no local source path.
            _project.Source = "";
            // A new config is built from the trimmed editor fields; an empty Mailboxes list stores
            // "all mailboxes", and an explicit selection is saved in sorted order.
            _project.M365 = new M365ProjectConfig
            {
                TenantId = _tenantInput.Trim(),
                ClientId = _m365ClientId.Trim(),
                SecretKeychain = _m365Keychain.Trim(),
                Mailboxes = _mailboxAll ? new List<string>() : _mailboxSelection.OrderBy(s => s).ToList(),
                Sources = sources,
            };
        }
        else
        {
            // Folder projects need a source, and any leftover M365 config is removed.
            if (_project.Source.Length == 0)
            { _error = "Bitte einen Quellordner wählen."; Build(); return; }
            _project.M365 = null;
        }

        // The trimmed name is stored only once every check has passed.
        _project.Name = name;
        // Empty entries are dropped. For example, "*.tmp, ,node_modules" becomes ["*.tmp",
        // "node_modules"].
        _project.Excludes = _excludesText.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        State.Save(_project);
        _window.CloseSheet();
    }

    /// <summary>
    /// Asks for confirmation before deleting the project.
    /// </summary>
    private async void ConfirmDelete()
    {
        // Close is the default button, so pressing Enter cancels the deletion.
        var dialog = new ContentDialog
        {
            Title = $"Projekt „{_project.Name}“ löschen?",
            Content = "Bereits erstellte Backups bleiben erhalten.",
            PrimaryButtonText = "Löschen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        // Only the primary button deletes by project ID and closes the sheet; any other result
        // leaves everything unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            State.Delete(_project.Id);
            _window.CloseSheet();
        }
    }

    // === Bausteine =============================================

    private static StackPanel Field(string label, FrameworkElement content)
        => Ui.VStack(7, Ui.FieldLabel(label), content);

    // „Jüngste behalten“-Auswahl (0/3/5/10/20).
    private static ComboBox KeepPicker(int current, Action<int> onChange)
    {
        // Builds the combo for how many recent versions to keep.
        var combo = Ui.DarkCombo();
        // 0 stands for "keep all" and maps to the first item; the other values become "letzte n".
        int[] values = [0, 3, 5, 10, 20];
        combo.Items.Add("alle behalten");
        foreach (var v in values.Skip(1)) combo.Items.Add($"letzte {v}");
        // A stored count that is not in the list, such as 7, shows "alle behalten" until the user
        // picks a value.
        var idx = Array.IndexOf(values, current);
        combo.SelectedIndex = idx >= 0 ? idx : 0;
        // Math.Max guards against index -1 when the selection is cleared.
        combo.SelectionChanged += (_, _) => onChange(values[Math.Max(0, combo.SelectedIndex)]);
        return combo;
    }

    /// <summary>
    /// Lets the user complete a UNC path on a configured server in a dialog.
    /// </summary>
    private async Task PickOnServerAsync(ServerLocation server)
    {
        // Prefills the UNC root of the server and puts the caret at the end so the user can type
        // the share path.
        var field = Ui.DarkTextBox("", $"\\\\{server.Host}\\");
        field.FontFamily = Ui.Mono;
        field.SelectionStart = field.Text.Length;

        var name = string.IsNullOrWhiteSpace(server.Name) ? server.Host : server.Name;
        var browseLink = new HyperlinkButton
        {
            Content = Ui.Label("Freigaben im Explorer ansehen", 12, Ui.MutedColor),
            Padding = new Thickness(0),
        };
        // Opens Explorer on the server root so the user can look up available shares.
        browseLink.Click += (_, _) => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\\\\{server.Host}") { UseShellExecute = true });

        var dialog = new ContentDialog
        {
            Title = $"Sicherungsordner auf „{name}“",
            Content = Ui.VStack(10,
                Ui.Label($"Pfad auf „{name}“ vervollständigen – z. B. \\\\{server.Host}\\backups\\velveren.",
                    12, Ui.MutedColor, wrap: true),
                field,
                browseLink),
            PrimaryButtonText = "Übernehmen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // Any exception while the dialog is shown is caught, leaving the target unchanged.
        try
        {
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // Trailing backslashes are removed before the length check.
                var path = field.Text.Trim().TrimEnd('\\');
                // The path must be longer than the bare server root. For example, "\\nas\" trims
                // to "\\nas" and is ignored, while "\\nas\backups" is accepted.
                if (path.Length > $"\\\\{server.Host}".Length)
                {
                    _project.Target = path;
                    Build();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a two-column row: the current path, or a placeholder, in a stretching box, and a
    /// fixed-width choose button.
    /// </summary>
    private Grid FolderPicker(string path, Action<string> onPick)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var pathBox = new Border
        {
            Background = new SolidColorBrush(Ui.FieldColor),
            BorderBrush = Ui.BorderStrong,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 7, 12, 8),
            Child = Ui.Label(path.Length == 0 ? "kein Ordner gewählt" : path, 12, path.Length == 0 ? Ui.DimColor : Ui.TextColor, mono: true),
        };
        grid.Children.Add(pathBox);
        var choose = Ui.RaisedButton("Wählen …", async () =>
        {
            var picked = await Sheet.PickFolderAsync(_window);
            // The callback runs only when a folder was actually picked; cancelling leaves
            // everything unchanged.
            if (picked is not null) onPick(picked);
        });
        Grid.SetColumn(choose, 1);
        grid.Children.Add(choose);
        return grid;
    }

    /// <summary>
    /// Builds a row of toggle-style buttons; each click reports its index, and the caller rebuilds
    /// to move the highlight.
    /// </summary>
    private static FrameworkElement SegmentPicker(string[] options, int selected, Action<int> onSelect)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        for (int i = 0; i < options.Length; i++)
        {
            // A per-iteration copy, so each button's click reports its own index rather than the
            // loop's final value.
            var index = i;
            var isSelected = i == selected;
            var b = new Button
            {
                Content = new TextBlock
                {
                    Text = options[i],
                    FontSize = 12,
                    FontWeight = isSelected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                    Foreground = isSelected ? Ui.Text : Ui.Dim,
                },
                Background = isSelected ? Ui.Shade(0.10) : new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(11, 5, 11, 6),
            };
            // Overriding these resources gives the segments their own hover and pressed shades
            // instead of the default button backgrounds.
            b.Resources["ButtonBackgroundPointerOver"] = Ui.Shade(0.13);
            b.Resources["ButtonBackgroundPressed"] = Ui.Shade(0.18);
            b.Click += (_, _) => onSelect(index);
            row.Children.Add(b);
        }
        // Left alignment keeps the segmented control only as wide as its buttons.
        return new Border
        {
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(2),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }
}
