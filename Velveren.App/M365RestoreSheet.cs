/*
 * Builds a WinUI sheet that restores one project's Microsoft 365 backup from its target folder. It
 * offers only the kinds of data found there: mail, either exported as .eml files or written back
 * to the mailbox through Graph; OneDrive/SharePoint drive files; and Teams archives exported as
 * HTML. The constructor draws a spinner and starts LoadAsync, which scans the target in the
 * background and then fills the lists and picks defaults on the dispatcher. Every user action
 * changes fields and calls Build, which throws away and recreates the whole content, so all UI
 * state must live in fields. Background work always returns through DispatcherQueue.TryEnqueue
 * before it touches state, and each run goes BeginRun, then ReportProgress, then FinishRun.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Velveren.Core;
using Velveren.Core.M365;
using static Velveren.App.Ui;
using static Velveren.Core.M365.M365Restore;

namespace Velveren.App;

// Stellt gesicherte Microsoft-365-Daten wieder her: Postfächer als .eml, OneDrive/
// SharePoint-Dateien mit Ordnerstruktur oder Teams-Archiv als HTML.
public sealed class M365RestoreSheet : ContentControl
{
    /// <summary>
    /// Owning window: supplies AppState, closes the sheet, and parents the folder picker.
    /// </summary>
    private readonly MainWindow _window;
    private readonly Project _project;
    /// <summary>
    /// Stays true until LoadAsync's dispatcher callback or ShowFailure clears it. While it is true,
    /// Build shows only the spinner and CanExport is false.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set when the target directory still does not exist after the mount attempt. Build then shows
    /// only the warning instead of any controls.
    /// </summary>
    private bool _targetUnreachable;
    /// <summary>
    /// Filled once by LoadAsync from ListMailboxes. The combo box in ControlsRow maps its item
    /// indexes one-to-one onto this list.
    /// </summary>
    private List<MailboxArchive> _mailboxes = new();
    /// <summary>
    /// Name of the chosen mailbox; empty means none. LoadMailboxContent compares against it to drop
    /// the results of a mailbox the user has already left.
    /// </summary>
    private string _selectedMailbox = "";

    private enum RestoreMode { Mail, Drives, Teams }
    /// <summary>
    /// The data kind being shown. LoadAsync moves it to the first available kind when Mail is not
    /// among them.
    /// </summary>
    private RestoreMode _mode = RestoreMode.Mail;

    private List<FolderSummary> _folders = new();
    private List<MessageInfo> _messages = new();
    /// <summary>
    /// Display name and root path per backed-up drive. Lookups by name use FirstOrDefault, whose
    /// default tuple has a null Root, so an unknown name reads as "no drive".
    /// </summary>
    private List<(string Name, string Root)> _driveArchives = new();
    private string _selectedDrive = "";
    private List<RestoreFileItem> _driveFiles = new();
    /// <summary>
    /// Created lazily on the first DriveSection and reused by later builds, so its navigation state
    /// outlives each rebuild.
    /// </summary>
    private RestoreFileBrowser? _driveBrowser;
    /// <summary>
    /// Shared with the file browser, which adds and removes paths in it directly. An empty set
    /// means the whole drive.
    /// </summary>
    private readonly HashSet<string> _driveSelection = new();
    /// <summary>
    /// Per-sheet scratch folder for drive file previews, named with the first 8 hex digits of a
    /// fresh GUID. The Unloaded handler deletes it.
    /// </summary>
    private readonly string _tempDir = Path.Combine(Path.GetTempPath(),
        "velveren-m365-preview-" + Guid.NewGuid().ToString("N")[..8]);
    private List<(string Name, string Dir)> _teamsArchives = new();
    private string _selectedTeamsScope = "";

    /// <summary>
    /// Content store under the target. It is passed to the drive and Teams routines, which resolve
    /// stored file contents from it.
    /// </summary>
    private string StoreRoot => Path.Combine(_project.Target, "_store");
    /// <summary>
    /// When null, FilteredMessages shows messages from all folders. After each mailbox load it is
    /// set to the first folder, or to null if there are none.
    /// </summary>
    private string? _activeFolder;      // linke Auswahl = Anzeigekriterium, keine Zusatzhürde
    /// <summary>
    /// Id of the message whose preview is being prepared. That row shows a spinner instead of the
    /// eye button, and ShowPreview ignores further clicks until it is cleared.
    /// </summary>
    private string? _previewBusyId;
    /// <summary>
    /// Search text kept across rebuilds, so the recreated text box shows it again. Loading another
    /// mailbox resets it.
    /// </summary>
    private string _search = "";
    private AppState State => _window.State;
    /// <summary>
    /// Folder paths checked in the Folders scope; cleared whenever a mailbox finishes loading.
    /// </summary>
    private readonly HashSet<string> _folderSelection = new();
    /// <summary>
    /// Message Ids checked in the Messages scope; cleared together with the folder selection.
    /// </summary>
    private readonly HashSet<string> _messageSelection = new();

    private enum ExportScope { All, Folders, Messages }
    /// <summary>
    /// Switching the scope keeps both selection sets. Only the set that matches the current scope
    /// feeds Filters and PlannedTotal.
    /// </summary>
    private ExportScope _scope = ExportScope.All;
    /// <summary>
    /// Stays null until the user picks a folder. Every mode needs it except mail sent back into the
    /// mailbox.
    /// </summary>
    private string? _destination;

    /// <summary>
    /// True between BeginRun and FinishRun. Build then shows the progress view, and the footer
    /// offers only the cancel button.
    /// </summary>
    private bool _exporting;
    private int _done;
    private int _total;
    /// <summary>
    /// Each run sets at most one of these four result fields. Once any of them is non-null, Build
    /// stays in the result view and the footer offers only closing the sheet.
    /// </summary>
    private ExportResult? _result;
    private RestoreResult? _mailboxResult;
    private int? _driveResult;
    private int? _teamsResult;
    /// <summary>
    /// Shown in red below whatever the body currently shows. BeginRun clears it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// BeginRun replaces this with a fresh instance for every run, so a cancel from an earlier run
    /// does not carry over. Each worker captures its own instance.
    /// </summary>
    private CancelFlag _cancelFlag = new();

    public M365RestoreSheet(MainWindow window, Project project)
    {
        _window = window;
        _project = project;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Build();
        // Fire-and-forget: Build has already run, so the sheet appears at once with the spinner.
        // LoadAsync switches back to the dispatcher before touching any state; a failure ends the
        // spinner with its message.
        _ = LoadAsync().ContinueWith(ShowFailure, TaskContinuationOptions.OnlyOnFaulted);
        // Removes the preview folder when the sheet leaves the tree. Exceptions are swallowed, for
        // example when no preview ever created the folder.
        Unloaded += (_, _) => { try { Directory.Delete(_tempDir, recursive: true); } catch { } };
    }

    /// <summary>
    /// Recreates the entire content from the fields. The branches are checked in order: loading,
    /// unreachable target, nothing backed up, run or result view, then the normal editing view.
    /// </summary>
    private void Build()
    {
        var body = VStack(14);
        if (_loading)
        {
            var row = HStack(10, Spinner(16), Label("Backup-Ablage wird gelesen …",
                12.5, MutedColor));
            foreach (var child in row.Children.OfType<FrameworkElement>())
                child.VerticalAlignment = VerticalAlignment.Center;
            body.Children.Add(row);
        }
        else if (_targetUnreachable)
            body.Children.Add(Label("Zielordner nicht erreichbar – bitte zuerst das "
                + "NAS-Share verbinden (z. B. über den Backup-Dialog).", 12.5,
                WarnColor, wrap: true));
        else if (_mailboxes.Count == 0 && _driveArchives.Count == 0 && _teamsArchives.Count == 0)
            body.Children.Add(Label("In dieser Ablage wurden noch keine gesicherten Postfächer, "
                + "Dateien oder Teams-Nachrichten gefunden. Zuerst ein Backup ausführen.",
                12.5, MutedColor, wrap: true));
        else if (_exporting || _result is not null || _mailboxResult is not null
            || _driveResult is not null || _teamsResult is not null)
            body.Children.Add(ProgressSection());
        else
        {
            // The segmented picker appears only when at least two data kinds exist. With a single
            // kind, _mode already points to it.
            if (AvailableModes.Count > 1) body.Children.Add(ModePicker());
            switch (_mode)
            {
                case RestoreMode.Mail:
                    body.Children.Add(ControlsRow());
                    body.Children.Add(Browser());
                    body.Children.Add(DeliveryRow());
                    break;
                case RestoreMode.Drives:
                    body.Children.Add(DriveSection());
                    break;
                case RestoreMode.Teams:
                    body.Children.Add(TeamsSection());
                    break;
            }
            // Ins Postfach zurückspielen braucht keinen Zielordner.
            if (_mode != RestoreMode.Mail || _delivery != MailDelivery.Mailbox)
                body.Children.Add(DestinationRow());
        }
        // Added after whichever branch ran, so an error stays visible during loading, results or
        // editing.
        if (_error is { } error) body.Children.Add(Label(error, 12,
            BadColor, wrap: true));
        // The hint follows the delivery choice: writing into the mailbox warns about duplicate
        // detection, every other path stresses that the backup stays untouched.
        var hint = Label(_mode == RestoreMode.Mail && _delivery == MailDelivery.Mailbox
            ? "Bereits vorhandene Nachrichten werden erkannt und übersprungen (kein Duplikat)."
            : "Das Backup selbst bleibt unverändert – wiederhergestellt wird immer eine Kopie.", 10.5, DimColor, wrap: true);
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.MaxWidth = 420;
        hint.HorizontalAlignment = HorizontalAlignment.Left;
        // Sheet.Chrome frames the body with the project name as title and the target path as
        // subtitle, and puts the split footer below.
        Content = Sheet.Chrome("Wiederherstellen: " + _project.Name, _project.Target, body,
            Sheet.FooterSplit(hint, FooterButtons()), false);
    }

    /// <summary>
    /// Footer has three states: Cancel during a run, Close once any result exists, otherwise Cancel
    /// plus a run button whose label and action depend on mode and delivery.
    /// </summary>
    private FrameworkElement[] FooterButtons()
    {
        if (_exporting) return new FrameworkElement[]
            { DangerButton("Abbrechen", () => _cancelFlag.Cancel()) };
        if (_result is not null || _mailboxResult is not null || _driveResult is not null
            || _teamsResult is not null)
            return new FrameworkElement[] { PaperButton("Schliessen", _window.CloseSheet) };
        string label = _mode switch
        {
            RestoreMode.Drives => _driveSelection.Count == 0
                ? "Alles wiederherstellen" : "Auswahl wiederherstellen",
            RestoreMode.Teams => "Archiv exportieren",    // Teams kennt keine Ins-Postfach-Variante
            _ => _delivery == MailDelivery.Mailbox ? "Ins Postfach zurückspielen" : "Exportieren",
        };
        var run = PaperButton(label, () =>
        {
            if (_mode == RestoreMode.Drives) StartDriveExport();
            else if (_mode == RestoreMode.Teams) StartTeamsExport();
            else if (_delivery == MailDelivery.Mailbox) StartMailboxRestore();
            else StartExport();
        });
        // Because every selection change calls Build, this button is recreated and CanExport is
        // evaluated again each time.
        run.IsEnabled = CanExport;
        return new FrameworkElement[]
        {
            RaisedButton("Abbrechen", _window.CloseSheet),
            run,
        };
    }

    /// <summary>
    /// In C#, &amp;&amp; binds tighter than ||, so a destination is needed unless the mode is Mail
    /// with Mailbox delivery. Example: mail in Folders scope, delivered as .eml, with a destination
    /// but no folder checked gives false; checking one folder makes it true.
    /// </summary>
    private bool CanExport => !_loading
        && (_mode == RestoreMode.Mail && _delivery == MailDelivery.Mailbox || _destination is not null)
        && _mode switch
        {
            RestoreMode.Drives => _selectedDrive.Length > 0,
            RestoreMode.Teams => _selectedTeamsScope.Length > 0,
            _ => _selectedMailbox.Length > 0 && _scope switch
            {
                ExportScope.All => _messages.Count > 0,
                ExportScope.Folders => _folderSelection.Count > 0,
                _ => _messageSelection.Count > 0,
            },
        };

    // Welche Datenarten im Speicher liegen – nur diese werden angeboten.
    private List<RestoreMode> AvailableModes
    {
        get
        {
            // Fixed order Mail, Drives, Teams. LoadAsync falls back to the first entry, and the
            // picker shows the kinds in this order. A new list is built on every call.
            var modes = new List<RestoreMode>();
            if (_mailboxes.Count > 0) modes.Add(RestoreMode.Mail);
            if (_driveArchives.Count > 0) modes.Add(RestoreMode.Drives);
            if (_teamsArchives.Count > 0) modes.Add(RestoreMode.Teams);
            return modes;
        }
    }

    /// <summary>
    /// Any mode that is neither Mail nor Drives gets the Teams label.
    /// </summary>
    private static string ModeLabel(RestoreMode mode) => mode switch
    {
        RestoreMode.Mail => "Postfächer",
        RestoreMode.Drives => "Dateien (OneDrive/SharePoint)",
        _ => "Teams",
    };

    /// <summary>
    /// Segmented control of the available kinds. A click switches _mode and rebuilds the sheet.
    /// </summary>
    private FrameworkElement ModePicker()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var mode in AvailableModes)
        {
            bool selected = mode == _mode;
            var capturedMode = mode;
            var choice = new Button
            {
                Content = new TextBlock
                {
                    Text = ModeLabel(mode), FontSize = 12,
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = selected ? Text : Dim,
                },
                Background = selected ? Shade(0.10)
                    : new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(14, 5, 14, 6),
            };
            choice.Click += (_, _) =>
            {
                _mode = capturedMode;
                // The first switch to Drives starts the file listing. DriveSection would start it
                // too if the list were still empty.
                if (_mode == RestoreMode.Drives && _driveFiles.Count == 0) LoadDriveFiles();
                Build();
            };
            row.Children.Add(choice);
        }
        return new Border
        {
            BorderBrush = Ui.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11), Padding = new Thickness(2),
            Child = row, HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// Mailbox combo box, scope segments and selection summary, laid out in a three-column grid.
    /// </summary>
    private FrameworkElement ControlsRow()
    {
        var mailbox = DarkCombo();
        foreach (var mb in _mailboxes)
            mailbox.Items.Add($"{mb.Name}  ·  {mb.Messages} Nachrichten");
        // FindIndex returns -1 for an unknown name, and Math.Max turns that into 0. Example: a
        // stored name that no longer exists shows the first mailbox.
        mailbox.SelectedIndex = Math.Max(0,
            _mailboxes.FindIndex(mb => mb.Name == _selectedMailbox));
        mailbox.Width = 300;
        // The handler is attached only after SelectedIndex is set, so filling the combo box does
        // not start a load. Picking the same mailbox again is also ignored.
        mailbox.SelectionChanged += (_, _) =>
        {
            if (mailbox.SelectedIndex < 0) return;
            string picked = _mailboxes[mailbox.SelectedIndex].Name;
            if (picked == _selectedMailbox) return;
            _selectedMailbox = picked;
            // LoadMailboxContent calls Build once the folders and messages arrive.
            LoadMailboxContent();
        };

        var scopePicker = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // One button per export scope. The selected one is drawn bold on a shaded background.
        foreach (var (scope, label) in new[]
        {
            (ExportScope.All, "Ganzes Postfach"),
            (ExportScope.Folders, "Ausgewählte Ordner"),
            (ExportScope.Messages, "Einzelne Nachrichten"),
        })
        {
            bool selected = _scope == scope;
            var choice = new Button
            {
                Content = new TextBlock
                {
                    Text = label, FontSize = 11.5,
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = selected ? Text : Dim,
                },
                Background = selected ? Shade(0.10)
                    : new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(11, 4, 11, 5),
            };
            var captured = scope;
            // Only the scope changes here; the checked folders and messages are kept for a later
            // switch back.
            choice.Click += (_, _) => { _scope = captured; Build(); };
            scopePicker.Children.Add(choice);
        }
        var scopeFrame = new Border
        {
            BorderBrush = Ui.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11), Padding = new Thickness(2),
            Child = scopePicker,
        };

        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(VStack(7, FieldLabel("Postfach"), mailbox));
        var scopeBlock = VStack(7, FieldLabel("Wiederherstellen"), scopeFrame);
        Grid.SetColumn(scopeBlock, 1);
        row.Children.Add(scopeBlock);
        // Right-aligned summary that matches the chosen scope, see SelectionSummary.
        var count = Label(SelectionSummary, 11, DimColor);
        count.VerticalAlignment = VerticalAlignment.Bottom;
        count.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(count, 2);
        row.Children.Add(count);
        return row;
    }

    /// <summary>
    /// In the Folders scope, only checked paths that still appear in _folders count toward the sum.
    /// Example: Inbox (120) and Sent (30) checked gives "150 Nachrichten in 2 Ordnern".
    /// </summary>
    private string SelectionSummary => _scope switch
    {
        ExportScope.All => $"{_messages.Count} Nachrichten",
        ExportScope.Folders =>
            $"{_folders.Where(f => _folderSelection.Contains(f.Path)).Sum(f => f.Count)} Nachrichten in {_folderSelection.Count} Ordnern",
        _ => $"{_messageSelection.Count} Nachrichten ausgewählt",
    };

    /// <summary>
    /// Fixed height of 380: the folder list takes 230 pixels and messages fill the rest.
    /// </summary>
    private FrameworkElement Browser()
    {
        var grid = new Grid { ColumnSpacing = 12, Height = 380 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(FolderColumn());
        var messages = MessageColumn();
        Grid.SetColumn(messages, 1);
        grid.Children.Add(messages);
        return grid;
    }

    /// <summary>
    /// Each folder row shows an optional checkbox, the path and the message count. Tapping a row
    /// filters the message list.
    /// </summary>
    private FrameworkElement FolderColumn()
    {
        var list = VStack(1);
        foreach (var folder in _folders)
        {
            var row = new Grid { ColumnSpacing = 6, Padding = new Thickness(4, 3, 4, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Checkboxes appear only in the Folders scope; in the other scopes the rows only
            // filter.
            if (_scope == ExportScope.Folders)
            {
                var check = new CheckBox
                {
                    IsChecked = _folderSelection.Contains(folder.Path), MinWidth = 0,
                    Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                };
                string captured = folder.Path;
                // Each check or uncheck rebuilds the sheet, so the summary and the run button's
                // enabled state follow at once.
                check.Checked += (_, _) => { _folderSelection.Add(captured); Build(); };
                check.Unchecked += (_, _) => { _folderSelection.Remove(captured); Build(); };
                row.Children.Add(check);
            }
            bool active = _activeFolder == folder.Path;
            var name = Label(folder.Path, 11.5, active ? AccentColor : TextColor,
                wrap: false);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var size = Label($"{folder.Count}", 10.5, DimColor);
            size.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(size, 2);
            row.Children.Add(size);
            row.Background = active ? Shade(0.06) : new SolidColorBrush(Colors.Transparent);
            string folderPath = folder.Path;
            // Tapping sets the active folder for display only. It is independent of the
            // checkboxes, so you can view one folder while exporting others.
            row.Tapped += (_, _) => { _activeFolder = folderPath; Build(); };
            list.Children.Add(row);
        }
        return VStack(6, FieldLabel("Ordner"), FramedList(list));
    }

    /// <summary>
    /// Filters by exact folder match, then by trimmed search text matched case-insensitively
    /// against subject or sender, and keeps at most 400 results. Example: " inv " matches the
    /// subject "Invoice".
    /// </summary>
    private List<MessageInfo> FilteredMessages
    {
        get
        {
            IEnumerable<MessageInfo> query = _messages;
            if (_activeFolder is { } folder)
                query = query.Where(m => m.Folder == folder);
            string needle = _search.Trim();
            if (needle.Length > 0)
                query = query.Where(m => m.Subject.Contains(needle,
                        StringComparison.OrdinalIgnoreCase)
                    || m.From.Contains(needle, StringComparison.OrdinalIgnoreCase));
            return query.Take(400).ToList();
        }
    }

    /// <summary>
    /// Header with optional select buttons, a search box and the scrolling list of message rows.
    /// </summary>
    private FrameworkElement MessageColumn()
    {
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = FieldLabel("Nachrichten (Auge = Vorschau)");
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        if (_scope == ExportScope.Messages)
        {
            // "Alle" adds only the messages currently listed, at most 400. "Keine" removes only
            // those, so selections in other folders or searches survive.
            var all = RaisedButton("Alle", () =>
            {
                foreach (var message in FilteredMessages) _messageSelection.Add(message.Id);
                Build();
            });
            Grid.SetColumn(all, 1);
            header.Children.Add(all);
            var none = RaisedButton("Keine", () =>
            {
                foreach (var message in FilteredMessages) _messageSelection.Remove(message.Id);
                Build();
            });
            Grid.SetColumn(none, 2);
            header.Children.Add(none);
        }
        var search = DarkTextBox("Suchen (Betreff, Absender) …", _search);
        var list = VStack(1);
        // Typing refills only the list, so the search box keeps its focus.
        void Fill()
        {
            list.Children.Clear();
            // Refills only the list panel from FilteredMessages and leaves the rest of the sheet
            // untouched.
            foreach (var message in FilteredMessages) list.Children.Add(MessageRow(message));
        }
        // Stores the text in _search so a later full Build restores the box content and the
        // filter.
        search.TextChanged += (_, _) => { _search = search.Text; Fill(); };
        Fill();
        return VStack(6, header, search, FramedList(list));
    }

    /// <summary>
    /// Row with an optional checkbox, subject (with a paperclip glyph for attachments), sender,
    /// local receive time and a preview button.
    /// </summary>
    private FrameworkElement MessageRow(MessageInfo message)
    {
        var row = new Grid { ColumnSpacing = 6, Padding = new Thickness(4, 3, 4, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (_scope == ExportScope.Messages)
        {
            var check = new CheckBox
            {
                IsChecked = _messageSelection.Contains(message.Id),
                MinWidth = 0, Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            string captured = message.Id;
            // Like folder checks, message checks rebuild the sheet so that the count in ControlsRow
            // and the run button's enabled state follow immediately.
            check.Checked += (_, _) => { _messageSelection.Add(captured); Build(); };
            check.Unchecked += (_, _) => { _messageSelection.Remove(captured); Build(); };
            row.Children.Add(check);
        }
        // Empty subjects and senders get placeholders so the row keeps its height.
        var subject = HStack(6, Label(message.Subject.Length == 0 ? "(Ohne Betreff)" : message.Subject,
            11.5, bold: true));
        if (message.HasAttachments)
            subject.Children.Add(new FontIcon
            { Glyph = "\uE723", FontSize = 9, Foreground = Dim, VerticalAlignment = VerticalAlignment.Center });
        // The time is converted to local time and shown as day.month.year hour:minute; messages
        // without a date show an empty label.
        var meta = HStack(6, Label(message.From.Length == 0 ? "–" : message.From, 10.5, MutedColor),
            Label(message.ReceivedDate?.ToLocalTime().ToString("dd.MM.yy HH:mm") ?? "",
                10, DimColor));
        var text = VStack(2, subject, meta);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        // The row whose preview is running shows a spinner in place of the eye button.
        FrameworkElement preview = _previewBusyId == message.Id
            ? Spinner(14)
            : IconButton("\uE7B3", () => ShowPreview(message), "Vorschau (.eml öffnen)");
        preview.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(preview, 2);
        row.Children.Add(preview);
        return row;
    }

    /// <summary>
    /// Wraps a list in a scroll viewer inside a shaded, rounded border.
    /// </summary>
    private static FrameworkElement FramedList(FrameworkElement list) => new Border
    {
        Background = Shade(0.02),
        BorderBrush = Ui.Border, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(6),
        Child = new ScrollViewer { Content = list },
    };

    /// <summary>
    /// Drive picker, the reused file browser and an explanation text.
    /// </summary>
    private FrameworkElement DriveSection()
    {
        var picker = DarkCombo();
        foreach (var drive in _driveArchives) picker.Items.Add(drive.Name);
        // Same clamping as the mailbox picker: an unknown name falls back to the first drive.
        picker.SelectedIndex = Math.Max(0,
            _driveArchives.FindIndex(a => a.Name == _selectedDrive));
        picker.MaxWidth = 420;
        picker.HorizontalAlignment = HorizontalAlignment.Left;
        // Choosing another drive reloads its files. LoadDriveFiles also clears the checked paths,
        // which belong to the old drive.
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedIndex < 0) return;
            string drive = _driveArchives[picker.SelectedIndex].Name;
            if (drive == _selectedDrive) return;
            _selectedDrive = drive;
            LoadDriveFiles();
        };

        // Dateibaum wie in Time Machine: navigieren, anhaken – die Auswahl (Haekchen)
        // praegt, was wiederhergestellt wird (leer = alles).
        _driveBrowser ??= new RestoreFileBrowser(_driveSelection,
            FetchDrivePreview, () => Build());
        // The reused browser leaves the panel of the previous build first.
        (_driveBrowser.Parent as Panel)?.Children.Remove(_driveBrowser);
        // Height is set again on every build for the reused browser.
        _driveBrowser.Height = 280;
        // Starts the listing the first time the section is shown for a drive.
        if (_driveFiles.Count == 0) LoadDriveFiles();

        return VStack(10,
            VStack(7, FieldLabel("Gesicherte Drives"), picker),
            _driveBrowser,
            Label("Stellt den letzten gesicherten Stand wieder her – alles oder nur die "
                + "ausgewählten Dateien/Ordner, jeweils mit Ordnerstruktur.", 11.5, DimColor, wrap: true));
    }

    // Inhalt des gewählten Drives im Hintergrund einlesen.
    private void LoadDriveFiles()
    {
        // An unknown name yields the default tuple's null Root, and the method returns without
        // loading.
        string? root = _driveArchives.FirstOrDefault(a => a.Name == _selectedDrive).Root;
        if (string.IsNullOrEmpty(root)) return;
        // Cleared at once on the UI thread, before the new listing arrives, so no stale paths stay
        // checked.
        _driveSelection.Clear();
        // Lists in the background, then stores and passes the files on the dispatcher. The browser
        // receives them through SetFiles, without a full Build.
        _ = Task.Run(() =>
        {
            var files = M365Drives.ListFiles(root)
                .Select(f => new RestoreFileItem(f.Path, f.Size)).ToList();
            DispatcherQueue.TryEnqueue(() => { _driveFiles = files; _driveBrowser?.SetFiles(files); });
        }).ContinueWith(ShowFailure, TaskContinuationOptions.OnlyOnFaulted);
    }

    // Vorschau einer Datei: aus dem Speicher in einen temporären Ordner kopieren
    // und den Pfad der Kopie liefern.
    private async Task<string> FetchDrivePreview(string path)
    {
        // Fails with a BackupException when no drive is selected, which the browser receives
        // through the awaited task.
        string? root = _driveArchives.FirstOrDefault(a => a.Name == _selectedDrive).Root;
        if (string.IsNullOrEmpty(root)) throw new BackupException("Kein Drive gewählt.");
        // A random 6-hex subfolder per preview lets two files with the same name coexist. Example:
        // "Docs/Report.pdf" becomes _tempDir/<random>/Report.pdf; trimming "/" keeps a name for
        // paths ending in a slash.
        string temp = Path.Combine(_tempDir, Guid.NewGuid().ToString("N")[..6],
            Path.GetFileName(path.TrimEnd('/')));
        await Task.Run(() =>
        {
            // BlobPath resolves where the stored content lies. Copying it means the opened file is
            // never the store's own file.
            string blob = M365Drives.BlobPath(root, StoreRoot, path);
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            File.Copy(blob, temp, overwrite: true);
        });
        return temp;
    }

    /// <summary>
    /// Teams scope picker plus an explanation that export produces HTML files only.
    /// </summary>
    private FrameworkElement TeamsSection()
    {
        var picker = DarkCombo();
        foreach (var team in _teamsArchives) picker.Items.Add(team.Name);
        picker.SelectedIndex = Math.Max(0,
            _teamsArchives.FindIndex(a => a.Name == _selectedTeamsScope));
        picker.MaxWidth = 420;
        picker.HorizontalAlignment = HorizontalAlignment.Left;
        picker.SelectionChanged += (_, _) =>
        {
            // Updates only the field, with no rebuild. The run button was already enabled from the
            // initial choice, because LoadAsync preselects the first scope.
            if (picker.SelectedIndex >= 0) _selectedTeamsScope = _teamsArchives[picker.SelectedIndex].Name;
        };
        return VStack(7,
            FieldLabel("Gesicherte Teams"), picker,
            Label("Erstellt ein durchsuchbares HTML-Archiv, eine Datei je Kanal bzw. Chat. "
                + "Ein 1:1-Rückspielen in bestehende Kanäle bietet Microsoft nicht an.", 11.5, DimColor, wrap: true));
    }

    /// <summary>
    /// Mail delivery target; defaults to .eml files in a folder.
    /// </summary>
    private MailDelivery _delivery = MailDelivery.Eml;

    private enum MailDelivery { Eml, Mailbox }

    /// <summary>
    /// Segmented toggle between .eml export and direct mailbox restore. In mailbox mode it adds a
    /// note naming the mailbox.
    /// </summary>
    private FrameworkElement DeliveryRow()
    {
        var toggle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var (mode, label) in new[]
        {
            (MailDelivery.Eml, ".eml-Dateien in Ordner"),
            (MailDelivery.Mailbox, "Direkt ins Postfach"),
        })
        {
            bool selected = _delivery == mode;
            var choice = new Button
            {
                Content = new TextBlock
                {
                    Text = label, FontSize = 11.5,
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = selected ? Text : Dim,
                },
                Background = selected ? Shade(0.10)
                    : new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(11, 4, 11, 5),
            };
            var captured = mode;
            choice.Click += (_, _) => { _delivery = captured; Build(); };
            toggle.Children.Add(choice);
        }
        var frame = new Border
        {
            BorderBrush = Ui.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11), Padding = new Thickness(2),
            Child = toggle, HorizontalAlignment = HorizontalAlignment.Left,
        };
        var row = HStack(12, frame);
        // The note warns that restored copies go back to their original folders and are flagged as
        // drafts.
        if (_delivery == MailDelivery.Mailbox)
        {
            var note = Label("Nachrichten landen im Original-Ordner von " + _selectedMailbox
                + ". Microsoft kennzeichnet importierte Kopien als Entwurf.", 11, DimColor, wrap: true);
            note.MaxWidth = 380;
            note.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(note);
        }
        return VStack(7, FieldLabel("Wiederherstellen als"), row);
    }

    /// <summary>
    /// Shows the chosen path (or a placeholder) with a button that opens the folder picker.
    /// </summary>
    private FrameworkElement DestinationRow()
    {
        var path = Label(_destination ?? "kein Zielordner gewählt", 12,
            _destination is null ? DimColor : MutedColor);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        path.VerticalAlignment = VerticalAlignment.Center;
        var pick = RaisedButton("Ordner wählen …", async () =>
        {
            // Cancelling the picker returns null and leaves the previous destination and the view
            // unchanged.
            string? folder = await Sheet.PickFolderAsync(_window);
            if (folder is not null) { _destination = folder; Build(); }
        });
        var inner = new Grid { ColumnSpacing = 8 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.Children.Add(path);
        Grid.SetColumn(pick, 1);
        inner.Children.Add(pick);
        var frame = new Border
        {
            Background = new SolidColorBrush(FieldColor),
            BorderBrush = BorderStrong, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 7, 12, 7),
            Child = inner,
        };
        // The caption states the output format of the current mode.
        string caption = _mode switch
        {
            RestoreMode.Drives => "Wiederherstellen nach (Dateien mit Ordnerstruktur)",
            RestoreMode.Teams => "Archiv exportieren nach (HTML-Datei je Kanal)",
            _ => "Exportieren nach (.eml-Dateien mit Ordnerstruktur)",
        };
        return VStack(7, FieldLabel(caption), frame);
    }

    /// <summary>
    /// Checks the result fields in the order Teams, drive, mailbox, .eml. With no result yet it
    /// shows the live counter and bar.
    /// </summary>
    private FrameworkElement ProgressSection()
    {
        var col = VStack(12);
        if (_teamsResult is { } teamsWritten)
        {
            col.Children.Add(Label($"{teamsWritten} Nachrichten als HTML-Archiv exportiert",
                13, GoodColor, bold: true));
            AddRevealButton(col);
            return col;
        }
        if (_driveResult is { } driveWritten)
        {
            col.Children.Add(Label($"{driveWritten} Dateien wiederhergestellt", 13,
                GoodColor, bold: true));
            AddRevealButton(col);
            return col;
        }
        // A mailbox result gets no Explorer button, since no destination was involved. It reports
        // skipped duplicates and entries missing from the store separately.
        if (_mailboxResult is { } restored)
        {
            col.Children.Add(Label($"{restored.Restored} Nachrichten ins Postfach zurückgespielt",
                13, GoodColor, bold: true));
            if (restored.Skipped > 0)
                col.Children.Add(Label($"{restored.Skipped} Nachrichten waren bereits im Postfach "
                    + "vorhanden und wurden übersprungen.", 11.5, MutedColor, wrap: true));
            if (restored.Missing > 0)
                col.Children.Add(Label($"{restored.Missing} Einträge ohne Datei im Speicher "
                    + "übersprungen – bitte melden.", 11.5, WarnColor, wrap: true));
            col.Children.Add(Label("Hinweis: Importierte Nachrichten tragen in Outlook die "
                + "Entwurfs-Markierung (Vorgabe von Microsoft Graph).", 11, DimColor, wrap: true));
            return col;
        }
        if (_result is { } done)
        {
            col.Children.Add(Label($"{done.Written} Nachrichten exportiert · "
                + Fmt.HumanSize(done.Bytes), 13, GoodColor, bold: true));
            if (done.Missing > 0)
                col.Children.Add(Label($"{done.Missing} Einträge ohne Datei im Speicher "
                    + "übersprungen – bitte melden.", 11.5, WarnColor, wrap: true));
            AddRevealButton(col);
            return col;
        }
        // Live view: title for the running mode, "done/total" counter, progress bar.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Label(_mode switch
        {
            RestoreMode.Drives => "Dateien werden wiederhergestellt …",
            RestoreMode.Teams => "HTML-Archiv wird erstellt …",
            _ => _delivery == MailDelivery.Mailbox ? "Nachrichten werden ins Postfach zurückgespielt …" : "Nachrichten werden exportiert …",
        }, 13.5, bold: true));
        var count = Label($"{_done}/{_total}", 12, DimColor);
        Grid.SetColumn(count, 1);
        row.Children.Add(count);
        col.Children.Add(row);
        // Guards against division by zero. Example: 25 of 100 gives 0.25. Drive and Teams runs
        // start with a total of 0, so the bar stays empty until the first report.
        col.Children.Add(Ui.ProgressBar(_total > 0 ? (double)_done / _total : 0));
        return col;
    }

    /// <summary>
    /// Adds nothing when no destination is set.
    /// </summary>
    private void AddRevealButton(StackPanel stack)
    {
        if (_destination is not { } dest) return;
        var button = RaisedButton("Im Explorer zeigen", () => Sheet.RevealInExplorer(dest));
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(button);
    }

    // ── Laden ───────────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // Mounting first lets a network share become reachable before the existence check.
        var project = _project;
        await Mounter.EnsureMountedAsync(project.Target);
        // One background task scans all three kinds. An unreachable target yields empty lists and
        // reachable=false.
        var (reachable, found, drives, teams) = await Task.Run(() => Directory.Exists(project.Target)
            ? (true, ListMailboxes(project.Target), M365Drives.BackedUpDrives(project.Target),
               M365Teams.BackedUpScopes(project.Target))
            : (false, new List<MailboxArchive>(),
               new List<(string, string)>(), new List<(string, string)>()));
        // All fields are written on the dispatcher because this continuation may run on a pool
        // thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            _targetUnreachable = !reachable;
            _mailboxes = found;
            _driveArchives = drives;
            _teamsArchives = teams;
            // Existing choices are kept; an empty choice takes the first found entry.
            if (_selectedMailbox.Length == 0 && found.Count > 0)
                _selectedMailbox = found[0].Name;
            if (_selectedDrive.Length == 0 && drives.Count > 0)
                _selectedDrive = _driveArchives[0].Name;
            if (_selectedTeamsScope.Length == 0 && teams.Count > 0)
                _selectedTeamsScope = _teamsArchives[0].Name;
            // If no kind is available, _mode stays as it was, and Build shows the "nothing backed
            // up" message instead.
            if (AvailableModes.Count > 0 && !AvailableModes.Contains(_mode))
                _mode = AvailableModes[0];
            // Loading ends here, but LoadMailboxContent builds at once only when no mailbox is
            // selected. Otherwise the spinner stays until the mailbox content arrives.
            _loading = false;
            LoadMailboxContent();
        });
    }

    /// <summary>
    /// Copies target and mailbox into locals so the worker does not read fields that may change
    /// meanwhile.
    /// </summary>
    private void LoadMailboxContent()
    {
        if (_selectedMailbox.Length == 0) { Build(); return; }
        string target = _project.Target;
        string mailbox = _selectedMailbox;
        _ = Task.Run(() =>
        {
            // Folder summaries and the message list are both read on the pool thread.
            var summaries = FolderSummaries(target, mailbox);
            var messages = ListMessages(target, mailbox);
            DispatcherQueue.TryEnqueue(() =>
            {
                // The load of a mailbox that is no longer selected is dropped.
                if (mailbox != _selectedMailbox) return;
                _folders = summaries;
                _messages = messages;
                _folderSelection.Clear();
                _messageSelection.Clear();
                // Resets the view for the new mailbox: both selections, the search text, and the
                // active folder set to the first folder.
                _activeFolder = summaries.FirstOrDefault()?.Path;
                _search = "";
                Build();
            });
        }).ContinueWith(ShowFailure, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Shows the error of a failed background load instead of letting it vanish.</summary>
    private void ShowFailure(Task failed) => DispatcherQueue.TryEnqueue(() =>
    {
        // Clears loading so the spinner is replaced. The message comes from the
        // AggregateException's first inner exception and can be null.
        _loading = false;
        _error = failed.Exception?.InnerException?.Message;
        Build();
    });

    /// <summary>
    /// Allows one preview at a time. It marks the row busy, rebuilds, and prepares the .eml file in
    /// the background.
    /// </summary>
    private void ShowPreview(MessageInfo message)
    {
        if (_previewBusyId is not null) return;
        _previewBusyId = message.Id;
        Build();
        string target = _project.Target;
        string mailbox = _selectedMailbox;
        _ = Task.Run(() =>
        {
            string? file = null;
            string? error = null;
            // Errors are caught on the worker and only assigned on the dispatcher together with
            // the result.
            try { file = PreviewFile(target, mailbox, message); }
            catch (Exception e) { error = e.Message; }
            DispatcherQueue.TryEnqueue(() =>
            {
                _previewBusyId = null;
                // A prepared file is opened with the shell's default handler. A null file without
                // an exception falls back to the "not found in store" message.
                if (file is not null)
                {
                    try { Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true }); }
                    catch (Exception openError) { _error = openError.Message; }
                }
                else _error = error ?? "Vorschau nicht möglich – Nachricht nicht im Speicher gefunden.";
                Build();
            });
        });
    }

    // ── Export ──────────────────────────────────────────────────────────────

    private (IReadOnlySet<string>? Folders, IReadOnlySet<string>? Ids) Filters =>
        _scope == ExportScope.Folders ? (new HashSet<string>(_folderSelection), null)
        : _scope == ExportScope.Messages ? (null, new HashSet<string>(_messageSelection))
        : (null, null);

    /// <summary>
    /// Initial total shown by BeginRun, counted the same way as SelectionSummary. ReportProgress
    /// overwrites it with the worker's own figures.
    /// </summary>
    private int PlannedTotal => _scope switch
    {
        ExportScope.All => _messages.Count,
        ExportScope.Folders => _folders.Where(f => _folderSelection.Contains(f.Path)).Sum(f => f.Count),
        _ => _messageSelection.Count,
    };

    /// <summary>
    /// Enters the run view and resets the error, the counter and the cancel flag before any worker
    /// starts.
    /// </summary>
    private void BeginRun()
    {
        _exporting = true;
        _error = null;
        _done = 0;
        _total = PlannedTotal;
        _cancelFlag = new CancelFlag();
        Build();
    }

    /// <summary>
    /// Called from worker threads; each report is queued to the dispatcher and rebuilds the
    /// progress view.
    /// </summary>
    private void ReportProgress(int current, int sum) => DispatcherQueue.TryEnqueue(() =>
    {
        _done = current;
        _total = sum;
        Build();
    });

    /// <summary>
    /// Applies the result or error on the dispatcher, then leaves the run state and rebuilds.
    /// </summary>
    private void FinishRun(Action apply) => DispatcherQueue.TryEnqueue(() =>
    {
        apply();
        _exporting = false;
        Build();
    });

    /// <summary>
    /// .eml export of the chosen mailbox into the destination folder, limited by the current scope.
    /// </summary>
    private void StartExport()
    {
        if (_destination is not { } dest) return;
        BeginRun();
        var flag = _cancelFlag;
        // Filters copies the checked sets into new HashSets, so later clicks cannot change a
        // running export. The All scope passes null for both, meaning no restriction.
        var (folders, ids) = Filters;
        string target = _project.Target;
        string mailbox = _selectedMailbox;
        _ = Task.Run(() =>
        {
            try
            {
                // Cancellation is polled through the captured flag. A BackupCancelledException
                // ends the run with a cancel message instead of a result.
                var exported = ExportEml(target, mailbox, folders, ids, dest,
                    () => flag.IsCancelled, ReportProgress);
                FinishRun(() => _result = exported);
            }
            catch (BackupCancelledException) { FinishRun(() => _error = "Export abgebrochen."); }
            catch (Exception failure) { FinishRun(() => _error = failure.Message); }
        });
    }

    /// <summary>
    /// Writes mail back through Microsoft Graph. It needs no destination, so unlike the other runs
    /// it has no guard.
    /// </summary>
    private void StartMailboxRestore()
    {
        BeginRun();
        var flag = _cancelFlag;
        var (folders, ids) = Filters;
        string target = _project.Target;
        string mailbox = _selectedMailbox;
        // Project credentials are resolved on the UI thread, before the worker starts.
        var m365 = State.ResolvedM365(_project);
        _ = Task.Run(async () =>
        {
            try
            {
                // The secret is loaded inside the worker, so a failure there ends up in the
                // generic error branch. The Graph client is disposed when the block ends.
                string secret = M365Admin.LoadSecret(m365.SecretKeychain);
                using var graph = new GraphClient(m365.TenantId, m365.ClientId, secret);
                var restored = await RestoreToMailboxAsync(target, mailbox, folders, graph,
                    ids, () => flag.IsCancelled, ReportProgress);
                FinishRun(() => _mailboxResult = restored);
            }
            catch (BackupCancelledException)
            {
                FinishRun(() => _error = "Wiederherstellung abgebrochen.");
            }
            catch (GraphException permission) when (permission.Status == 403)
            {
                // HTTP 403 from Graph is turned into guidance to rerun the Microsoft 365 setup so
                // write permission is added.
                FinishRun(() => _error = "Microsoft verweigert den Schreibzugriff "
                    + "(Mail.ReadWrite fehlt). Bitte die Microsoft-365-Einrichtung "
                    + "im Projekt einmal neu ausführen, damit die Berechtigung ergänzt wird.");
            }
            catch (Exception failure) { FinishRun(() => _error = failure.Message); }
        });
    }

    // Wiederherstellung eines OneDrive/SharePoint-Drives aus dem Speicher.
    private void StartDriveExport()
    {
        // Returns without starting when no destination is set or the selected drive has no root.
        if (_destination is not { } dest) return;
        string? root = _driveArchives.FirstOrDefault(a => a.Name == _selectedDrive).Root;
        if (string.IsNullOrEmpty(root)) return;
        BeginRun();
        // Zeroed after BeginRun because PlannedTotal counts mail. The real total arrives through
        // ReportProgress.
        _total = 0;
        var flag = _cancelFlag;
        // Leere Auswahl = Drive komplett; sonst nur die angehakten Dateien/Ordner.
        var paths = _driveSelection.Count == 0 ? null : new HashSet<string>(_driveSelection);
        string store = StoreRoot;
        _ = Task.Run(() =>
        {
            try
            {
                // Passes null paths for a full restore; otherwise only the checked files and
                // folders are restored. The count returned becomes the result.
                int count = M365Drives.ExportDrive(root, store, dest, paths,
                    () => flag.IsCancelled, ReportProgress);
                FinishRun(() => _driveResult = count);
            }
            catch (BackupCancelledException) { FinishRun(() => _error = "Wiederherstellung abgebrochen."); }
            catch (Exception failure) { FinishRun(() => _error = failure.Message); }
        });
    }

    /// <summary>
    /// Exports the chosen Teams scope as HTML. It has the same guards and zeroed total as the drive
    /// restore.
    /// </summary>
    private void StartTeamsExport()
    {
        if (_destination is not { } dest) return;
        string? dir = _teamsArchives.FirstOrDefault(a => a.Name == _selectedTeamsScope).Dir;
        if (string.IsNullOrEmpty(dir)) return;
        BeginRun();
        _total = 0;
        var flag = _cancelFlag;
        string store = StoreRoot;
        _ = Task.Run(() =>
        {
            try
            {
                // The returned count is shown as the number of exported messages.
                int count = M365Teams.ExportArchive(dir, store, dest,
                    () => flag.IsCancelled, ReportProgress);
                FinishRun(() => _teamsResult = count);
            }
            catch (BackupCancelledException) { FinishRun(() => _error = "Wiederherstellung abgebrochen."); }
            catch (Exception failure) { FinishRun(() => _error = failure.Message); }
        });
    }
}
