/*
 * Builds and runs the main window. The constructor styles the title bar, sizes the window, applies
 * the saved appearance and creates the shared AppState. It then builds a shell grid with a header,
 * a divider, a license banner and a scrolling content area, and stacks a modal layer on top. Every
 * AppState change runs Refresh, which rebuilds the navigation, server badge, banner, subtitle and
 * current section view, and then lets an open sheet re-read state. ShowSheet shows one sheet at a
 * time and CloseSheet removes it. _modalFrame is the only record of whether a sheet is open, and a
 * theme change rebuilds the shell and recolors that sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velveren.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace Velveren.App;

/// <summary>
/// Fenster mit zwei Hauptbereichen: Dashboard (Start) und die Projektverwaltung — plus ein Modal für Einstellungen und Projekt-Editor.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly Grid _shell = new();
    /// <summary>
    /// Created once and refilled by RefreshNav, so the header can be rebuilt without losing the
    /// buttons' container.
    /// </summary>
    private readonly StackPanel _nav = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(22, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _subtitle;
    private readonly ContentControl _badgeHost = new();
    private readonly ContentControl _bannerHost = new();
    private readonly ScrollViewer _scroll = new();
    private readonly Grid _modalHost = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Non-null exactly while a sheet is shown; the update offer and the theme handler both check
    /// it.
    /// </summary>
    private Border? _modalFrame;
    /// <summary>
    /// Kept so Refresh can detach the previous resize handler before attaching a new one for the
    /// new content frame.
    /// </summary>
    private SizeChangedEventHandler? _fitHandler;
    private readonly MainViewModel vm = new();

    /// <summary>Öffentlich, damit die Ansichten den App-Zustand lesen und Aktionen anstoßen können.</summary>
    public AppState State { get; }

    /// <summary>
    /// Chosen by the nav buttons and GoProjects; Refresh reads it to decide which view to build.
    /// </summary>
    private Section _section = Section.Dashboard;

    public MainWindow()
    {
        InitializeComponent();
        var handle = WindowNative.GetWindowHandle(this);
        WindowStyler.RemoveSystemTitleBar(handle);
        TitleBarPanel.Loaded += (_, _) => WindowStyler.SetTitleBarBehavior(this, TitleBarPanel);

        // The inset plus 8, floored at zero, is multiplied by four to give the same margin on both
        // sides; an inset of 10 gives a margin of 72.
        var width = Math.Max(0, vm.TitlebarRightInset + 8) * 4;
        TitleAndSearch.Margin = new Microsoft.UI.Xaml.Thickness(width, 0, width, 0);
        Closed += OnClosed;
        // State must exist before BuildShell and Refresh, which both read it through the views and
        // the badge.
        State = new AppState(DispatcherQueue);
        // The saved appearance is applied before any brushes are built, so the shell picks up the
        // right colors.
        Theme.Apply(AppState.Prefs.Load().Appearance);
        AppWindow.Resize(new SizeInt32(1280, 860));
        AppWindow.Title = "Velveren";
        if (AppWindow.Presenter is OverlappedPresenter op) { op.PreferredMinimumWidth = 980; op.PreferredMinimumHeight = 640; }
        // Created here because BuildHeader places the same subtitle instance in every rebuilt
        // header.
        _subtitle = Ui.Label("", 11.5, Ui.DimColor, false, false, true, false);
        Root.Children.Add(_shell);
        Root.Children.Add(_modalHost);       // liegt über dem Shell
        BuildShell();
        // Subscribing before the first Refresh means no state change after startup is missed.
        State.Changed += Refresh;
        Refresh();
        if (Environment.GetCommandLineArgs().Contains("--settings")) ShowSettings();
        // The returned task is discarded, so the constructor finishes without waiting for the
        // update check.
        _ = OfferUpdateAsync();              // im Hintergrund, still — sie blockiert nie den Start
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Marking the close as handled cancels it, so the window is only hidden and the app keeps
        // running.
        args.Handled = true;
        AppWindow.Hide();
    }

    /// <summary>Meldet die mitgelieferte Version; gibt es eine neuere, wird sie angeboten, sofern kein Modal offen ist.</summary>
    private async Task OfferUpdateAsync()
    {
        var version = GetType().Assembly.GetName().Version;
        // Without an assembly version there is nothing to compare against, so no check is made.
        if (version is null) return;
        var available = await AppUpdate.CheckAsync(version, null, "https://backup-vendor.example/api/app-update");
        // The offer is dropped rather than queued if another sheet is already open when the check
        // returns.
        if (available is not null && _modalFrame is null)
            ShowSheet(new UpdateSheet(this, available), 470);
    }

    // ------------------------------------------------------------------ Shell (Header, Inhalt, Modal)
    private void BuildShell()
    {
        Root.RequestedTheme = Theme.ElementTheme;
        Root.Background = Ui.Bg;
        // Clearing the children and rows first lets the shell be rebuilt in place after a theme
        // change.
        _shell.Children.Clear();
        _shell.RowDefinitions.Clear();
        _shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // header
        _shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // divider
        _shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // license banner
        // The last row takes all remaining height, so only the content area scrolls.
        _shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = BuildHeader(); Grid.SetRow(header, 0); _shell.Children.Add(header);
        var divider = Ui.Divider(); Grid.SetRow(divider, 1); _shell.Children.Add(divider);
        Grid.SetRow(_bannerHost, 2); _shell.Children.Add(_bannerHost);
        _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _scroll.HorizontalScrollMode = ScrollMode.Disabled;
        Grid.SetRow(_scroll, 3); _shell.Children.Add(_scroll);
        // The scrim color is re-read on each build, so it follows the current theme.
        _modalHost.Background = new SolidColorBrush(Theme.Current.Scrim);
    }

    /// <summary>
    /// Wird nach einem Themawechsel aufgerufen: baut Shell und Inhalt mit den neuen Farben neu auf und zieht das offene Modal nach,
    /// da es nicht Teil des Frames ist.
    /// </summary>
    public void OnThemeChanged()
    {
        _subtitle.Foreground = Ui.Dim;
        BuildShell();
        Refresh();
        // The sheet lives in _modalHost rather than the rebuilt shell, so its colors are set here
        // by hand.
        if (_modalFrame is not null)
        {
            _modalFrame.Background = Ui.Overlay;
            _modalFrame.BorderBrush = Ui.BorderStrong;
            if (_modalFrame.Child is IRefreshable r) r.RefreshFromState();
        }
    }

    private Grid BuildHeader()
    {
        // After a theme change the reused subtitle, nav and badge host leave the old header first.
        foreach (var reused in new FrameworkElement[] { _subtitle, _nav, _badgeHost })
            (reused.Parent as Panel)?.Children.Remove(reused);
        var g = new Grid { Padding = new Thickness(24, 13, 24, 13) };
        g.Background = Ui.With(Ui.BgColor, 0.94);
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var homePill = new Border
        {
            Background = Ui.With(Ui.AccentColor, 0.08), BorderBrush = Ui.With(Ui.AccentColor, 0.35), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 1, 7, 2),
            Child = new TextBlock { Text = "HOME", FontSize = 9, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, CharacterSpacing = 100, Foreground = Ui.Accent },
        };
        var brandTitle = Ui.HStack(8, Ui.Label("Velveren", 16, null, true, false, false, false), homePill);
        // Navigation sits in the left column next to the brand, while the star column in the
        // middle only adds spacing.
        var left = Ui.HStack(12, Ui.LogoMark(34), Ui.VStack(1, brandTitle, _subtitle), _nav);
        Grid.SetColumn(left, 0); g.Children.Add(left);

        var right = Ui.HStack(10, _badgeHost,
            Ui.IconButton("\uE713", () => ShowSettings(), "Einstellungen"));
        right.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(right, 2); g.Children.Add(right);
        return g;
    }

    // ------------------------------------------------------------------ Navigation & Statusanzeige
    private void RefreshNav()
    {
        _nav.Children.Clear();
        // Each button's click handler captures its own sec value, because every loop iteration
        // gets a fresh variable.
        foreach (var (sec, label) in new[] { (Section.Dashboard, "Dashboard"), (Section.Projects, "Projekte") })
        {
            var active = _section == sec;
            var b = new Button
            {
                Content = new TextBlock
                {
                    Text = label, FontSize = 13,
                    FontWeight = active ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                    Foreground = active ? Ui.Text : Ui.Dim,
                },
                Background = active ? Ui.Shade(0.07) : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(15), Padding = new Thickness(14, 6, 14, 7),
            };
            // Local resource overrides give the hover and pressed states a neutral shade instead
            // of the default button brush.
            b.Resources["ButtonBackgroundPointerOver"] = Ui.Shade(0.10);
            b.Resources["ButtonBackgroundPressed"] = Ui.Shade(0.14);
            b.Click += (_, _) => { _section = sec; Refresh(); };
            _nav.Children.Add(b);
        }
    }

    private void RefreshBadge()
    {
        var live = State.ReachableServers;
        var any = live.Count > 0;
        var configured = State.Config.Settings.Servers.Count > 0 || State.AgentPairing is not null;
        // The checks run in order: nothing configured, then no status results yet, then none
        // reachable, then the reachable names. With servers A and B both reachable, the text is
        // "A, B · erreichbar".
        string text = !configured ? "Kein Server hinterlegt"
            : State.ServerStatus.Count == 0 ? "Server werden geprüft …"
            : !any ? "unterwegs"
            : string.Join(", ", live.Select(s => s.Name)) + " · erreichbar";
        var tint = any ? Ui.GoodColor : Ui.MutedColor;
        var b = new Border
        {
            Background = any ? Ui.With(Ui.GoodColor, 0.05) : Ui.Shade(0.05),
            BorderBrush = any ? Ui.With(Ui.GoodColor, 0.35) : Ui.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 5, 14, 6),
            Child = Ui.HStack(8, Ui.Dot(any ? Ui.GoodColor : Ui.DimColor, 7), Ui.Label(text, 12, tint, false, true, false, false)),
        };
        _badgeHost.Content = b;
        // The labels inside the pill are centered vertically so the dot and the text line up.
        if (b.Child is StackPanel sp)
        {
            sp.VerticalAlignment = VerticalAlignment.Center;
            foreach (var child in sp.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;
        }
    }

    private void RefreshLicenseBanner()
    {
        var reason = State.BackupBlockedReason;
        // With no blocking reason the banner row is emptied; because its height is Auto, it
        // collapses to nothing.
        if (reason is null) { _bannerHost.Content = null; return; }
        var text = new TextBlock { Text = reason, FontSize = 11.5, Foreground = Ui.Text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 0); row.Children.Add(text);
        var actions = Ui.HStack(8, Ui.RaisedButton("Preise ansehen", () =>
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://backup-vendor.example/preise") { UseShellExecute = true });
        }), Ui.PaperButton("Jetzt koppeln", () => ShowSettings(2)));
        actions.VerticalAlignment = VerticalAlignment.Center; actions.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(actions, 1); row.Children.Add(actions);
        _bannerHost.Content = new Border
        {
            Background = Ui.With(Ui.WarnColor, 0.08), BorderBrush = Ui.Border, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 10, 24, 10),
            Child = row,
        };
    }

    /// <summary>Einmaliger, nicht blockierender Hinweis, falls eine Sicherung nicht möglich war.</summary>
    private void ShowLicenseNoticeIfAny()
    {
        var notice = State.LicenseNotice;
        if (notice is null) return;
        // The notice is cleared before the dialog opens, because Refresh runs on every state
        // change and would otherwise show it again.
        State.LicenseNotice = null;
        var dialog = new ContentDialog
        {
            Title = "Sicherung nicht möglich",
            Content = notice,
            PrimaryButtonText = "Jetzt koppeln",
            CloseButtonText = "OK",
        };
        // A ContentDialog needs the window's XamlRoot before ShowAsync can place it.
        dialog.XamlRoot = Root.XamlRoot;
        dialog.RequestedTheme = Theme.ElementTheme;
        _ = ShowLicenseDialogAsync(dialog);
    }

    private async Task ShowLicenseDialogAsync(ContentDialog dialog)
    {
        try
        {
            var result = await dialog.ShowAsync();
            // Only the primary button leads on to settings; closing the dialog does nothing more.
            if (result == ContentDialogResult.Primary) ShowSettings(2);
        }
        catch
        {
            // Der Dialog kann nur einmal gleichzeitig offen sein — der Hinweis geht im Zweifel verloren, darf aber nichts abstürzen lassen.
        }
    }

    // ------------------------------------------------------------------ Hauptinhalt
    private enum Section { Dashboard, Projects }

    public void Refresh()
    {
        RefreshNav();
        RefreshBadge();
        RefreshLicenseBanner();
        ShowLicenseNoticeIfAny();
        var count = State.Config.Projects.Count;
        // With no runs, the default tuple gives a null second item and the "zuletzt" suffix is
        // dropped.
        var latest = State.AllRuns.FirstOrDefault().Item2;
        // The plural "e" is added only above one, so a count of 1 gives "1 Projekt" and 3 gives "3
        // Projekte".
        _subtitle.Text = count == 0
            ? "kein Projekt eingerichtet"
            : $"{count} Projekt{(count > 1 ? "e" : "")}" + (latest is null ? "" : " · zuletzt " + Fmt.Ago(latest.At));

        // A new view is built on every refresh, so views show current state without tracking
        // changes themselves.
        FrameworkElement frame = _section == Section.Projects ? new ProjectsView(this) : new DashboardView(this);
        frame.HorizontalAlignment = HorizontalAlignment.Center;
        frame.Margin = new Thickness(0, 26, 0, 26);
        // Der Scrollbereich misst seinen Inhalt nicht zuverlässig in die Breite; die Breite wird daher beim Rendern und bei jedem Resize nachgezogen.
        void FitContent() { var viewport = _scroll.ActualWidth - 56; if (viewport > 0) frame.Width = Math.Max(320, Math.Min(1180, viewport)); }
        // Without this removal, each refresh would add another handler that keeps resizing frames
        // that are no longer shown.
        if (_fitHandler is not null) _scroll.SizeChanged -= _fitHandler;
        _fitHandler = (_, _) => FitContent();
        _scroll.SizeChanged += _fitHandler;
        FitContent();
        _scroll.Content = frame;

        // A sheet that implements IRefreshable re-reads state, because it is not rebuilt along
        // with the content.
        if (_modalFrame?.Child is IRefreshable r) r.RefreshFromState();
    }

    // ------------------------------------------------------------------ Modal
    public void ShowSheet(FrameworkElement content, double width, double? height = null)
    {
        var frame = new Border
        {
            Background = Ui.Overlay, CornerRadius = new CornerRadius(16), BorderBrush = Ui.BorderStrong, BorderThickness = new Thickness(1),
            Width = width, MaxHeight = Math.Min(height ?? 720, 860),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        if (height is { } h) frame.Height = h;
        _modalFrame = frame;
        // Clearing the host first means a new sheet replaces any open one rather than stacking on
        // it.
        _modalHost.Children.Clear();
        _modalHost.Children.Add(frame);
        _modalHost.Visibility = Visibility.Visible;
    }

    public void CloseSheet()
    {
        _modalFrame = null;
        _modalHost.Children.Clear();
        _modalHost.Visibility = Visibility.Collapsed;
        // Refreshing after closing lets the main content show any changes the sheet made.
        Refresh();
    }

    public void ShowSettings() => ShowSheet(new SettingsSheet(this, 0), 880, 620);

    public void ShowSettings(int tab) => ShowSheet(new SettingsSheet(this, tab), 880, 620);

    public void EditProject(Project project) => ShowSheet(new ProjectEditorSheet(this, project), 660, 720);

    public void NewProject()
    {
        // The default excludes are copied into a new list, so editing the project's list leaves
        // the settings unchanged.
        var project = new Project { Excludes = new List<string>(State.Config.Settings.DefaultExcludes) };
        EditProject(project);
    }

    public void RunProject(Project project) => ShowSheet(new RunBackupSheet(this, project), 560);

    public void RestoreProject(Project project)
    {
        // M365 sources get their own larger restore sheet, and every other type uses the picker.
        if (project.Type == SourceKind.M365) ShowSheet(new M365RestoreSheet(this, project), 960, 760);
        else ShowSheet(new RestorePickerSheet(this, project), 820, 680);
    }

    public void CloudRestoreProject(Project project) => ShowSheet(new CloudRestoreSheet(this, project), 820, 680);

    /// <summary>
    /// This switches to the projects section the same way a nav button click does.
    /// </summary>
    public void GoProjects() { _section = Section.Projects; Refresh(); }
}
