/*
 * Builds the start page: one bordered row per configured project, or a centered welcome card when
 * the configuration has no projects. The constructor stores the main window and calls Build once.
 * Build reads the window's AppState at that moment, so the content reflects the state at
 * construction time. Each row combines the project's first history entry, its last successful run,
 * its job entry and its quarantine record into a badge, tags, a status column and a border colour.
 * The restore, cloud, edit and run buttons call back into MainWindow, while the quarantine banner
 * calls AppState directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Velveren.App;

/// <summary>
/// Startseite: alle Projekte mit Betriebsstatus und den drei Aktionen aus der Mockup-Zeile
/// (Wiederherstellen → Bearbeiten → Sichern).
/// </summary>
public sealed class ProjectsView : ContentControl
{
    readonly MainWindow _window;
    /// <summary>
    /// State is fetched through the window on every access, so it always follows whichever AppState
    /// the window currently holds.
    /// </summary>
    AppState State => _window.State;

    public ProjectsView(MainWindow window)
    {
        _window = window;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Build();
    }

    void Build()
    {
        // With zero projects the whole content is replaced by the welcome card, so neither the
        // section title nor the add button is shown.
        if (State.Config.Projects.Count == 0) { Content = EmptyState(); return; }
        var stack = Ui.VStack(12, Ui.SectionTitle("Projekte"));
        foreach (var p in State.Config.Projects) stack.Children.Add(ProjectRow(p));
        var add = Ui.RaisedButton("Projekt hinzufügen", _window.NewProject);
        add.HorizontalAlignment = HorizontalAlignment.Center;
        add.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(add);
        Content = stack;
    }

    FrameworkElement EmptyState()
    {
        var stack = Ui.VStack(18, Ui.LogoMark(46),
                              Ui.VStack(5, Ui.Label("Noch nichts eingerichtet", 16, bold: true),
                                           Ui.Label("Ein Projekt verbindet einen Ordner auf dem PC mit einem Zielordner auf dem NAS.",
                                                    13, color: Ui.MutedColor, wrap: true)),
                              Ui.PaperButton("Erstes Projekt anlegen", _window.NewProject));
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        // This only centres the direct children. The nested text stack at index 1 needs the extra
        // pass below, and that pass depends on the order of arguments passed to VStack above.
        foreach (var child in stack.Children.OfType<FrameworkElement>())
            child.HorizontalAlignment = HorizontalAlignment.Center;
        // Untertitel mittig zeilenumbrechen.
        if (stack.Children[1] is StackPanel info)
            foreach (var child in info.Children.OfType<FrameworkElement>())
            {
                child.HorizontalAlignment = HorizontalAlignment.Center;
                // Element alignment alone centres the block, but the wrapped subtitle lines would
                // still sit left inside it, so TextAlignment is set as well.
                if (child is TextBlock tb) tb.TextAlignment = TextAlignment.Center;
            }
        var card = Ui.Card(stack, 16);
        card.Padding = new Thickness(40, 64, 40, 64);
        card.MaxWidth = 560;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.Margin = new Thickness(0, 48, 0, 0);
        return card;
    }

    FrameworkElement ProjectRow(Project project)
    {
        // The first history entry, or null when there is none, drives the badge colour, the error
        // tag and the status line. lastOk separately supplies the version tag, size and file
        // count.
        var last = State.History(project.Id).FirstOrDefault();
        var lastOk = State.LastOk(project.Id);
        var job = State.Jobs.GetValueOrDefault(project.Id);
        // A project with no job entry counts as idle, just like one whose job reports that it is
        // not running.
        var running = job?.IsRunning == true;

        var grid = new Grid { ColumnSpacing = 14 };
        // Seven columns: badge, stretching name and paths, status, restore, cloud, edit and run.
        // Column 4 is Auto and stays empty when the cloud button is absent, so the other buttons
        // keep fixed column indices.
        foreach (var width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star),
                                      GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });

        // Status-Plakette.
        var damaged = last?.State == RunState.Error;
        // Only an Error state on the latest entry counts as damaged; any other state, or no
        // history at all, keeps the accent colour.
        var badge = damaged ? Ui.BadColor : Ui.AccentColor;
        // The badge shows the upper-cased first character of the name, so "archiv" gives "A"; an
        // empty name shows "?".
        var badgeBorder = new Border
        {
            Width = 44, Height = 44,
            Background = Ui.With(badge, 0.13),
            BorderBrush = Ui.With(badge, 0.3), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = project.Name.Length > 0 ? project.Name[..1].ToUpperInvariant() : "?",
                FontSize = 16, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(badge),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        grid.Children.Add(badgeBorder);

        // Name + Pfad.
        var label = Ui.HStack(8, Ui.Label(project.Name, 14.5, bold: true));
        // The version tag appears only when the last successful run carries a label.
        if (lastOk?.Label is { } version) label.Children.Add(Ui.Tag(version, Ui.TagKind.Version));
        if (project.Auto) label.Children.Add(Ui.Tag(AutoLabel(project), Ui.TagKind.Auto));
        if (damaged) label.Children.Add(Ui.Tag("Fehler", Ui.TagKind.Error));
        foreach (var child in label.Children.OfType<FrameworkElement>())
            child.VerticalAlignment = VerticalAlignment.Center;

        // Microsoft 365 sources have no path, so a mailbox summary replaces Source. A Vault Agent
        // target likewise shows a fixed label instead of Target.
        var paths = Ui.VStack(5, label,
            PathLine("Von", project.Type == SourceKind.M365 ? M365SourceLabel(project) : project.Source),
            PathLine("Nach", project.TargetKind == TargetKind.VaultAgent ? "Vault Agent (Mein NAS)" : project.Target));
        paths.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(paths, 1);
        grid.Children.Add(paths);

        // Betriebsstatus.
        FrameworkElement status;
        // The pattern rebinds job as non-null, so the progress bar and job message are shown only
        // while a run is active.
        if (running && job is { } jobState)
        {
            var bar = Ui.ProgressBar(jobState.Fraction);
            bar.Width = 160;
            status = Ui.VStack(6, Ui.Label(jobState.Message, 11.5, color: Ui.MutedColor), bar);
            status.HorizontalAlignment = HorizontalAlignment.Right;
        }
        else
        {
            var info = Ui.VStack(4);
            if (last is not null)
            {
                var statusLine = Ui.HStack(7, Ui.Dot(Ui.StateColor(last.State), 8),
                                            Ui.Label(Fmt.Ago(last.At), 12.5, color: Ui.MutedColor, bold: true));
                foreach (var child in statusLine.Children.OfType<FrameworkElement>())
                    child.VerticalAlignment = VerticalAlignment.Center;
                statusLine.HorizontalAlignment = HorizontalAlignment.Right;
                info.Children.Add(statusLine);
            }
            else info.Children.Add(Ui.Label("noch nie gesichert", 12.5, color: Ui.DimColor));
            // The detail line appears only when a size label exists. The file count is appended
            // when Files is set, with the unit chosen by source type, for example "2,1 GB" and 340
            // on a file project give "2,1 GB · 340 Dateien".
            if (lastOk?.SizeLabel is { } size)
            {
                var unit = project.Type == SourceKind.M365 ? "Nachrichten" : "Dateien";
                var detail = Ui.Label(size + (lastOk.Files is { } n ? $" · {n} {unit}" : ""),
                                      10.5, color: Ui.DimColor, mono: true);
                detail.HorizontalAlignment = HorizontalAlignment.Right;
                info.Children.Add(detail);
            }
            status = info;
            info.HorizontalAlignment = HorizontalAlignment.Right;
        }
        status.VerticalAlignment = VerticalAlignment.Center;
        // The minimum width of 170 is wider than the 160-wide progress bar, so the column keeps a
        // stable size when switching between the running and idle layouts.
        status.MinWidth = 170;
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);

        // Aktionen: Wiederherstellen → Bearbeiten → Sichern.
        var restore = Ui.IconButton("\uE81C", () => _window.RestoreProject(project),
            project.Type == SourceKind.M365
                ? "Wiederherstellen (Postfächer, OneDrive, Teams)" : "Wiederherstellen (einzelne Dateien oder alles)");
        restore.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(restore, 3);
        grid.Children.Add(restore);
        // The cloud restore button exists only for projects with CloudBackup; otherwise column 4
        // stays empty.
        if (project.CloudBackup)
        {
            var cloud = Ui.IconButton("\uE753", () => _window.CloudRestoreProject(project),
                "Aus der Velveren Cloud wiederherstellen");
            cloud.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cloud, 4);
            grid.Children.Add(cloud);
        }
        var edit = Ui.IconButton("\uE713", () => _window.EditProject(project), "Projekt bearbeiten");
        edit.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(edit, 5);
        grid.Children.Add(edit);
        var run = Ui.PaperButton(running ? "Läuft …" : "Sichern", () => _window.RunProject(project));
        // The run button is disabled while a job runs, so this row cannot start the same project
        // again until the view is built anew.
        run.IsEnabled = !running;
        run.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(run, 6);
        grid.Children.Add(run);

        // Zugehörige Quarantäne-Prüfung unter der Zeile.
        var quarantine = State.QuarantineFor(project.Id);
        // Border colour priority: a running job wins over a pending quarantine, which wins over a
        // damaged last run; otherwise the default border is used.
        var borderColor = running ? Ui.With(Ui.AccentColor, 0.4)
            : quarantine is not null ? Ui.With(Ui.WarnColor, 0.45)
            : damaged ? Ui.With(Ui.BadColor, 0.3) : Ui.Border;
        FrameworkElement content = grid;
        // The banner is stacked under the grid inside the same rounded border, so the border
        // colour covers both.
        if (quarantine is not null)
            content = Ui.VStack(12, grid, QuarantineBanner(project, quarantine));
        return new Border
        {
            Background = Ui.Surface,
            CornerRadius = new CornerRadius(18),
            BorderBrush = borderColor, BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            Child = content,
        };
    }

    /// <summary>Das Prüfband in einer betroffenen Projektzeile: erklärt, was passiert ist, und bietet
    /// eine bewusste Freigabe an. Die Version ist da (System, Verlauf), bevor irgendwer etwas drückt.</summary>
    FrameworkElement QuarantineBanner(Project project, QuarantineRecord record)
    {
        var text = Ui.VStack(3,
            Ui.Label("Ungewöhnliche Änderungen erkannt", 12, bold: true),
            Ui.Label(record.Summary, 11, color: Ui.MutedColor, wrap: true),
            Ui.Label("Die Sicherung wurde erstellt. Ältere Versionen bleiben erhalten und es geht nichts " +
                     "in die Cloud, bis Sie bestätigen.", 11, color: Ui.DimColor, wrap: true));
        // Releasing goes straight to AppState by project id rather than through the main window
        // like the other actions.
        var release = Ui.PaperButton("Änderungen waren gewollt", () => State.ReleaseQuarantine(project.Id));
        release.VerticalAlignment = VerticalAlignment.Top;
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Ui.Label("\uE730", 13, color: Ui.WarnColor);
        // The glyph is only drawn as an icon because of this symbol font; with the default font
        // the private-use character would not render as intended.
        icon.FontFamily = new FontFamily("Segoe MDL2 Assets");
        icon.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(icon, 0); Grid.SetColumn(text, 1); Grid.SetColumn(release, 2);
        grid.Children.Add(icon); grid.Children.Add(text); grid.Children.Add(release);
        return new Border
        {
            Background = Ui.With(Ui.WarnColor, 0.1),
            BorderBrush = Ui.With(Ui.WarnColor, 0.35), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = grid,
        };
    }

    string AutoLabel(Project project)
    {
        var hours = project.AutoIntervalHours;
        // Whole hours print without decimals, so 6.0 gives "6 h". Fractional values get one
        // decimal in the current culture's format, so 1.5 gives "1.5 h" or "1,5 h".
        var interval = hours == Math.Floor(hours) ? $"{(int)hours} h" : $"{hours:0.0} h";
        var label = $"auto · alle {interval}";
        // The server name is appended only when ServerId is non-empty and matches a configured
        // server; an unknown id is silently left out.
        if (project.ServerId.Length > 0)
            if (State.Config.Settings.Servers.FirstOrDefault(s => s.Id == project.ServerId) is { } server)
                label += " · " + server.Name;
        return label;
    }

    /// <summary>Postfächer und Mandant – die Quelle ist kein Pfad.</summary>
    static string M365SourceLabel(Project project)
    {
        // A missing M365 section falls back to a fresh config. An empty mailbox list reads as all
        // mailboxes, and an empty tenant adds nothing, so three mailboxes with tenant "t" give
        // "Microsoft 365 · 3 Postfächer · t".
        var m = project.M365 ?? new M365ProjectConfig();
        var mailboxes = m.Mailboxes.Count == 0 ? "alle Postfächer" : $"{m.Mailboxes.Count} Postfächer";
        var tenant = m.TenantId.Length == 0 ? "" : " · " + m.TenantId;
        return "Microsoft 365 · " + mailboxes + tenant;
    }

    static FrameworkElement PathLine(string label, string path)
    {
        // The fixed width of 34 lines up the values of the "Von" and "Nach" lines under each
        // other, whatever the length of the key.
        var key = new TextBlock { Text = label.ToUpperInvariant(), FontSize = 9, CharacterSpacing = 80,
                                  Foreground = Ui.Dim, Width = 34, VerticalAlignment = VerticalAlignment.Center };
        // An empty path shows an em dash, so the line keeps its height and never looks missing.
        var value = Ui.Label(path.Length == 0 ? "—" : path, 11, color: Ui.MutedColor, mono: true);
        value.VerticalAlignment = VerticalAlignment.Center;
        return Ui.HStack(8, key, value);
    }
}
