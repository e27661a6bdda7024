/*
 * Renders the dashboard page as a WinUI content control, and Build rebuilds its whole visual tree
 * from the window's AppState on every call. Build reads the run history once and passes that same
 * list to the KPI row, the volume chart, the duration trend, the per-project share, the
 * recent-runs list and the activity table, and each of these derives its own figures from it.
 * VolBuckets supplies the time slots for the volume chart. The selected range is stored in the
 * saved preferences, so it survives a rebuild. Clicking a range pill or confirming an agent unpair
 * changes state and then calls Build again instead of updating individual controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Velveren.Core;
using Velveren.Core.Cloud;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace Velveren.App;

/// <summary>The time range of the dashboard's volume chart.</summary>
public enum VolRange { H24, D3, W1, M1, M12 }

/// <summary>
/// One time slot of the volume chart: VolBuckets fills in its span and label, and ChartCard then
/// adds the run totals.
/// </summary>
public sealed class VolBucket
{
    /// <summary>
    /// Position in the list, equal to the number of slots added before this one.
    /// </summary>
    public int Index;
    /// <summary>
    /// Half-open interval: a run belongs here when From &lt;= At &lt; To, so a run exactly on a
    /// boundary lands in the later slot.
    /// </summary>
    public DateTimeOffset From, To;
    /// <summary>
    /// Whether the axis prints Label under this column; the tooltip uses Label either way.
    /// </summary>
    public bool Show;
    public string Label = "";
    /// <summary>
    /// Vol sums the sizes of successful runs from this PC's history, VolMobile those of successful
    /// mobile backups; the chart stacks the two.
    /// </summary>
    public long Vol, VolMobile;
    /// <summary>
    /// Runs counts every run from both sources that falls in the slot, and Err counts the ones that
    /// did not succeed.
    /// </summary>
    public int Runs, Err;
}

/// <summary>Übersicht: Kennzahlen, Diagramme, Verbindungen, Speicher und die letzten Läufe.</summary>
public sealed class DashboardView : ContentControl
{
    /// <summary>
    /// Five colours for the project share card: indices 0–3 go to the four largest projects in
    /// order, and index 4 goes to the "Andere" remainder.
    /// </summary>
    private static readonly Color[] SharePalette =
    {
        Ui.AccentColor, Ui.Rgb(0xB9E86F), Ui.Rgb(0xF4D06F), Ui.Rgb(0x8FBBD9), Ui.Rgb(0x847F72),
    };

    private readonly MainWindow _window;
    /// <summary>
    /// Read from the preferences at the start of each Build, so changing the range means writing
    /// PrefsRange and rebuilding.
    /// </summary>
    private VolRange _range;
    /// <summary>
    /// Loaded lazily through StatePrefs on first access and then reused for the lifetime of this
    /// view instance.
    /// </summary>
    private AppState.Prefs _prefs;

    private AppState State => _window.State;

    /// <summary>
    /// Builds the content immediately, so the window's state must already be available when the
    /// view is constructed.
    /// </summary>
    public DashboardView(MainWindow window)
    {
        _window = window;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Build();
    }

    /// <summary>
    /// Maps the stored preference key to a range, using the same raw keys as the range pills in
    /// ChartCard; any unknown or missing key falls back to the twelve-month view.
    /// </summary>
    private static VolRange RangeFromPrefs(string raw) => raw switch
    {
        "h24" => VolRange.H24,
        "d3" => VolRange.D3,
        "w1" => VolRange.W1,
        "m1" => VolRange.M1,
        _ => VolRange.M12,
    };

    /// <summary>
    /// Replaces Content entirely on every call. The grids below put the chart and the duration
    /// trend in flexible left columns and the side cards in a fixed 330-pixel right column.
    /// </summary>
    private void Build()
    {
        _range = RangeFromPrefs(PrefsRange);
        var runs = State.AllRuns;
        // The empty card is shown only when neither this PC's history nor the mobile backups have
        // any runs. It is optionally followed by the connections card, and no charts are built.
        if (runs.Count == 0 && State.MobileRuns.Count == 0)
        {
            var empty = Ui.VStack(12, EmptyState());
            if (HasConnections)
                empty.Children.Add(ConnectionsCard());
            Content = empty;
            return;
        }

        // Zweispaltig: links das Volumen-Diagramm, rechts die schlanke Leiste.
        var main = new Grid { ColumnSpacing = 12 };
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        var chart = ChartCard(runs);
        Grid.SetColumn(chart, 0);
        main.Children.Add(chart);
        var side = Ui.VStack(12);
        if (HasConnections)
            side.Children.Add(ConnectionsCard());
        side.Children.Add(RecentCard(runs));
        // The storage card is left out when no volumes are known, so the side column may hold only
        // the recent-runs card.
        if (State.Storage.Count > 0)
            side.Children.Add(StorageCard());
        Grid.SetColumn(side, 1);
        main.Children.Add(side);

        // Dauer pro Backup und Volumen nach Projekt in derselben Spaltenaufteilung darunter.
        var analysis = new Grid { ColumnSpacing = 12 };
        analysis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        analysis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        var trend = TrendCard(runs);
        Grid.SetColumn(trend, 0);
        analysis.Children.Add(trend);
        var share = ShareCard(runs);
        Grid.SetColumn(share, 1);
        analysis.Children.Add(share);

        // The same runs list feeds every card, so all figures on the page come from one snapshot
        // of the history.
        Content = Ui.VStack(12, Ui.SectionTitle("Übersicht"), Kpis(runs), main, analysis, ActivityCard(runs));
    }

    /// <summary>
    /// Writing the range saves the preferences immediately, so the choice survives a restart as
    /// well as the rebuild that follows.
    /// </summary>
    private string PrefsRange
    {
        get => StatePrefs.VolRange;
        set { StatePrefs.VolRange = value; StatePrefs.Save(); }
    }

    private AppState.Prefs StatePrefs => _prefs ??= AppState.Prefs.Load();

    // --- Empty state ----------------------------------------------------------------------

    private FrameworkElement EmptyState()
    {
        // With no projects configured, the card shows onboarding text and a button that creates a
        // project. Otherwise projects exist but have no runs yet, and the button leads to the
        // project list.
        bool isNew = State.Config.Projects.Count == 0;
        var card = Ui.VStack(18,
            Ui.LogoMark(46),
            Ui.VStack(5,
                Ui.Label(isNew ? "Willkommen bei Velveren" : "Noch keine Backups", 16, bold: true),
                Ui.Label(isNew ? "Lege ein Projekt an, um Ordner auf dein NAS zu sichern." : "Sobald das erste Backup gelaufen ist, erscheinen hier Kennzahlen und Verlauf.", 13, Ui.MutedColor, false, false, false, true)),
            Ui.PaperButton(isNew ? "Erstes Projekt anlegen" : "Zu den Projekten", () => { if (isNew) _window.NewProject(); else _window.GoProjects(); }));
        card.HorizontalAlignment = HorizontalAlignment.Center;
        foreach (var child in card.Children.OfType<FrameworkElement>()) child.HorizontalAlignment = HorizontalAlignment.Center;
        // Children[1] is the inner stack holding the two labels built above, so its lines are
        // centred too, not just the outer children.
        if (card.Children[1] is StackPanel texts)
            foreach (var child in texts.Children.OfType<FrameworkElement>())
            {
                child.HorizontalAlignment = HorizontalAlignment.Center;
                if (child is TextBlock tb) tb.TextAlignment = TextAlignment.Center;
            }
        var panel = Ui.Card(card, 16);
        panel.Padding = new Thickness(40, 64, 40, 64);
        panel.MaxWidth = 560;
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Margin = new Thickness(0, 48, 0, 0);
        return panel;
    }

    /// <summary>Gekoppelter Agent oder eingetragene Server? Dann gehört die Verbindungs-Kachel auf die Startseite.</summary>
    private bool HasConnections => State.AgentPairing != null || State.Config.Settings.Servers.Count > 0;

    /// <summary>Der gekoppelte Vault Agent plus jeder Server, jeweils mit Ampel aus dem Erreichbarkeits-Check.</summary>
    private FrameworkElement ConnectionsCard()
    {
        var column = Ui.VStack(10, Ui.SectionTitle("Verbindungen"));
        var pairing = State.AgentPairing;
        if (pairing != null)
        {
            // The agent's reachability comes from the status entry with the fixed id
            // "vault-agent". A missing entry counts as unreachable, the same as Reachable being
            // false.
            var reach = State.ServerStatus.FirstOrDefault(s => s.Id == "vault-agent");
            bool reachable = reach?.Reachable == true;
            var name = string.IsNullOrWhiteSpace(pairing.AgentName) ? "Mein NAS" : pairing.AgentName;
            var row = ConnectionRow(reachable, name, "Vault Agent · " + pairing.Server.Replace("https://", ""));
            // The unpair handler receives the display name, so the confirmation dialog names the
            // same agent shown in the row.
            var unpair = Ui.RaisedButton("Entkoppeln", () => ConfirmAgentUnpairAsync(name));
            unpair.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(unpair, 2);
            row.Children.Add(unpair);
            column.Children.Add(row);
        }
        foreach (var server in State.Config.Settings.Servers)
        {
            // Servers are matched to status entries by Id; a server without a status entry shows
            // as not reachable.
            bool reachable = State.ServerStatus.FirstOrDefault(s => s.Id == server.Id)?.Reachable == true;
            var name = string.IsNullOrWhiteSpace(server.Name) ? server.Host : server.Name;
            var row = ConnectionRow(reachable, name, "Server · " + server.Host);
            // Server rows put a text state in the third column, where the agent row has its unpair
            // button.
            var state = Ui.Label(reachable ? "erreichbar" : "nicht im Netz", 10.5, reachable ? Ui.GoodColor : Ui.DimColor);
            state.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(state, 2);
            row.Children.Add(state);
            column.Children.Add(row);
        }
        return Ui.Card(column, 16);
    }

    /// <summary>
    /// Three columns: a status dot, the stretching title and detail stack, and an auto-sized third
    /// column that callers fill with a button or a state label.
    /// </summary>
    private static Grid ConnectionRow(bool reachable, string title, string detail)
    {
        var row = new Grid { ColumnSpacing = 9 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dot = Ui.Dot(reachable ? Ui.GoodColor : Ui.DimColor, 7);
        dot.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(dot);
        var texts = Ui.VStack(1, Ui.Label(title, 12.5, bold: true), Ui.Label(detail, 10.5, Ui.DimColor, mono: true));
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);
        return row;
    }

    /// <summary>Bewusst als Dialog und nicht still am Knopf: Was auf dem NAS liegt, bleibt; nur der Zugriff von diesem PC geht.</summary>
    private async System.Threading.Tasks.Task ConfirmAgentUnpairAsync(string name)
    {
        // Close is the default button, so pressing Enter cancels instead of unpairing.
        var dialog = new ContentDialog
        {
            Title = "Vault Agent „" + name + "“ entkoppeln?",
            Content = "Nur das Zugriffstoken auf diesem PC wird gelöscht – die Sicherungen auf dem NAS bleiben erhalten. Danach lässt sich ein neues NAS koppeln (Projekteditor → Ziel „Mein NAS“).",
            PrimaryButtonText = "Entkoppeln",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        try
        {
            // Only the primary button unpairs. After that a reachability refresh is started and
            // the page is rebuilt, so the connections card reflects the removed pairing.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                State.AgentUnpair();
                State.RefreshReachabilityAsync();
                Build();
            }
        }
        catch { }
    }

    // --- KPIs -----------------------------------------------------------------------------

    private FrameworkElement Kpis(List<(Project Project, HistoryEntry Entry)> runs)
    {
        // The 30-day window runs back exactly 30 days from the current UTC instant, not from local
        // midnight.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-30);
        var recent = runs.Where(r => r.Entry.At >= cutoff).ToList();
        var successes = runs.Where(r => r.Entry.State == RunState.Ok).ToList();
        // The success rate covers all runs, not just the last 30 days, and an empty list counts as
        // 100 %. Example: 9 successful runs out of 12 give round(75.0) = 75.
        int rate = runs.Count == 0 ? 100 : (int)Math.Round(100.0 * successes.Count / runs.Count);
        // Volume adds up only successful runs inside the window; a missing size counts as 0.
        long volume = recent.Where(r => r.Entry.State == RunState.Ok).Sum(r => r.Entry.Size ?? 0);
        int errors = runs.Count(r => r.Entry.State == RunState.Error);
        int auto = recent.Count(r => r.Entry.Auto);
        // Taking the first successful run as the latest relies on runs being ordered newest first.
        // With no successes this yields the default tuple, whose null Entry the cells below check
        // for.
        var latest = successes.FirstOrDefault();

        var grid = new Grid { ColumnSpacing = 12 };
        var cells = new[]
        {
            Kpi($"{recent.Count}", "Läufe · 30 Tage", $"{auto} auto · {recent.Count - auto} manuell", true),
            Kpi($"{rate} %", "Erfolgsquote", errors > 0 ? $"{errors} Fehler gesamt" : "keine Fehler"),
            Kpi(Fmt.Volume(volume), "Volumen · 30 Tage", latest.Entry != null ? "zuletzt " + latest.Entry.SizeLabel : ""),
            Kpi(latest.Entry != null ? Fmt.Ago(latest.Entry.At) : "nie", "Letzte Sicherung", latest.Project?.Name ?? ""),
        };
        // Each KPI gets an equal star column, so the four cells share the width evenly.
        for (int i = 0; i < cells.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    /// <summary>
    /// Only the highlighted KPI uses the accent colour for its value and a 40 % accent border. An
    /// empty sub text adds no third line.
    /// </summary>
    private static Border Kpi(string value, string label, string sub, bool highlight = false)
    {
        var panel = Ui.VStack(3,
            Ui.Label(value, 22, highlight ? Ui.AccentColor : Ui.TextColor, true),
            new TextBlock { Text = label.ToUpperInvariant(), FontSize = 9, FontWeight = FontWeights.SemiBold, CharacterSpacing = 110, Foreground = Ui.Dim });
        if (sub.Length > 0)
        {
            var subText = Ui.Label(sub, 11, Ui.MutedColor, mono: true);
            subText.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(subText);
        }
        return new Border
        {
            Background = Ui.Surface,
            CornerRadius = new CornerRadius(18),
            BorderBrush = highlight ? Ui.With(Ui.AccentColor, 0.4) : Ui.Border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Child = panel,
        };
    }

    // --- Volumen pro Zeitraum -------------------------------------------------------------

    public static List<VolBucket> VolBuckets(VolRange range, DateTimeOffset? nowOverride = null)
    {
        // Als Tage in lokaler Zeit, denn ein „Dienstag“ soll auch der eigene Dienstag sein – mit UTC
        // wären das gegen Tagesende schon die Zahlen von morgen.
        var now = (nowOverride ?? DateTimeOffset.Now).ToLocalTime();
        var buckets = new List<VolBucket>();
        // The Swiss German culture supplies the weekday and month abbreviations regardless of the
        // user's system language.
        var de = new CultureInfo("de-CH");

        // Kompaktes Wochentag-Kürzel (de, ohne Punkt) für die Zeitreihen-Achse.
        string Weekday(DateTimeOffset d)
            => de.DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek).Replace(".", "");

        // Legt einen Slot an (`show` steuert, ob darunter eine Beschriftung steht).
        void Add(DateTimeOffset from, DateTimeOffset to, string label, bool show)
            => buckets.Add(new VolBucket { Index = buckets.Count, From = from, To = to, Label = label, Show = show });

        // Day ranges produce 7 or 30 slots, oldest first, each running from local midnight to the
        // next midnight and ending with today.
        if (range is VolRange.W1 or VolRange.M1)
        {
            int days = range == VolRange.M1 ? 30 : 7;
            var today = new DateTimeOffset(now.Date, now.Offset);
            for (int n = days - 1; n >= 0; n--)
            {
                var d = today.AddDays(-n);
                // The week range labels every weekday. The month range labels day.month only every
                // fifth day counting back from today, so today's column (n = 0) is always
                // labelled, then the days 5, 10, … 25 days ago.
                Add(d, d.AddDays(1), range == VolRange.W1 ? Weekday(d) : $"{d.Day}.{d.Month}.", range == VolRange.W1 || n % 5 == 0);
            }
        }
        else if (range == VolRange.M12)
        {
            // Twelve calendar months, ending with the current one, each labelled with its month
            // abbreviation.
            var first = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
            for (int n = 11; n >= 0; n--)
            {
                var m = first.AddMonths(-n);
                Add(m, m.AddMonths(1), de.DateTimeFormat.GetAbbreviatedMonthName(m.Month).Replace(".", ""), true);
            }
        }
        else
        {
            int step = range == VolRange.H24 ? 1 : 4; // Stunden über einen Tag / 4-Stunden-Blöcke über 3 Tage
            int count = range == VolRange.H24 ? 24 : 18;
            // Rounding the hour down to the step lines the last slot up with the one that contains
            // now. Example at 14:37: for 24h the last slot is 14:00–15:00 and the first starts at
            // 15:00 yesterday. For 3 days baseHour is 12, so the last slot is 12:00–16:00 and the
            // 18 slots reach back to 16:00 three days earlier.
            int baseHour = now.Hour / step * step;
            var end = new DateTimeOffset(now.Year, now.Month, now.Day, baseHour, 0, 0, now.Offset);
            for (int n = count - 1; n >= 0; n--)
            {
                var from = end.AddHours(-n * step);
                int hour = from.Hour;
                // 3 Tage: zu Beginn jedes Tages dessen Wochentag einblenden, sonst die Stunde.
                string label = range == VolRange.D3 && hour == 0 ? Weekday(from) : $"{hour:00}";
                // For 24h, every third slot counted back from the current one is labelled. For
                // three days, only the slots starting at 00, 08 and 16 o'clock are labelled, with
                // 00 showing the weekday.
                bool show = range == VolRange.H24 ? n % 3 == 0 : hour % 8 == 0;
                Add(from, from.AddHours(step), label, show);
            }
        }
        return buckets;
    }

    private FrameworkElement ChartCard(List<(Project Project, HistoryEntry Entry)> runs)
    {
        // Each run is placed in the slot whose half-open interval contains its time; runs outside
        // all slots are ignored.
        var buckets = VolBuckets(_range);
        foreach (var run in runs)
        {
            var entry = run.Entry;
            int idx = buckets.FindIndex(b => entry.At >= b.From && entry.At < b.To);
            if (idx < 0) continue;
            buckets[idx].Runs++;
            // Only successful runs add volume; every other state counts as an error for the
            // tooltip.
            if (entry.State == RunState.Ok) buckets[idx].Vol += entry.Size ?? 0;
            else buckets[idx].Err++;
        }
        // Mobilgeräte tragen ihr Backup als Ganzes bei.
        foreach (var run in State.MobileRuns)
        {
            int idx = buckets.FindIndex(b => run.At >= b.From && run.At < b.To);
            if (idx < 0) continue;
            buckets[idx].Runs++;
            if (run.Ok) buckets[idx].VolMobile += run.Size;
            else buckets[idx].Err++;
        }

        bool hasMobile = buckets.Any(b => b.VolMobile > 0);
        // The last slot is the one containing the present; its bar is drawn in the accent colour
        // and its label in bold.
        int nowBucket = buckets.Count - 1;
        // The scale uses the tallest combined PC plus mobile volume. The floor of 1 prevents
        // division by zero when every slot is empty.
        long max = Math.Max(1, buckets.Max(b => b.Vol + b.VolMobile));

        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var options = new (VolRange Id, string Raw, string Label)[]
        {
            (VolRange.H24, "h24", "24h"), (VolRange.D3, "d3", "3T"), (VolRange.W1, "w1", "1W"), (VolRange.M1, "m1", "1M"), (VolRange.M12, "m12", "12M"),
        };
        foreach (var (id, raw, label) in options)
        {
            // Aktiver Zeitraum ohne Akzent-Hintergrund, nur leicht schattiert; Text mono, der aktive fett.
            bool on = id == _range;
            var button = new Button
            {
                Content = new TextBlock { Text = label, FontSize = 10, FontFamily = Ui.Mono, FontWeight = on ? FontWeights.Bold : FontWeights.Normal, Foreground = on ? Ui.Text : Ui.Dim },
                Background = on ? Ui.Shade(0.10) : new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 3, 9, 4),
            };
            // Overriding these resources replaces this button's default hover and pressed
            // backgrounds with the same neutral shade family as the active pill.
            button.Resources["ButtonBackgroundPointerOver"] = Ui.Shade(0.13);
            button.Resources["ButtonBackgroundPressed"] = Ui.Shade(0.18);
            // The pill stores its raw key and rebuilds the whole page, because _range is only
            // re-read in Build.
            button.Click += (_, _) => { PrefsRange = raw; Build(); };
            pills.Children.Add(button);
        }
        var pillHost = new Border
        {
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(2),
            Child = pills,
        };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Ui.SectionTitle("Gesichertes Volumen");
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);
        Grid.SetColumn(pillHost, 1);
        head.Children.Add(pillHost);

        // Eine Spalte je Zeitraum über die volle Kartenbreite; Mobilanteil oben auf dem Balken dieses PCs.
        var cells = new Grid { Height = 210, ColumnSpacing = 3 };
        for (int n = 0; n < buckets.Count; n++)
        {
            cells.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bucket = buckets[n];
            var cell = new Grid { VerticalAlignment = VerticalAlignment.Bottom, MaxWidth = 26 };
            var stack = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Bottom, Spacing = 1 };
            // Heights are scaled to 200 pixels within the 210-pixel cell grid. Example: with max 4
            // GB, a slot with 3 GB from this PC and 1 GB mobile gets bars of 150 and 50 pixels,
            // with the mobile part stacked on top.
            double height = 200.0 * bucket.Vol / max;
            double mobileHeight = 200.0 * bucket.VolMobile / max;
            // Mobile bars are at least 3 pixels high, so small nonzero volumes stay visible.
            if (bucket.VolMobile > 0)
                stack.Children.Add(new Border { Height = Math.Max(3, mobileHeight), Background = new SolidColorBrush(Ui.MobileColor), CornerRadius = new CornerRadius(5) });
            // Eine Farbe in Abstufungen: die letzte Spalte (aktueller Zeitraum) in Akzentfarbe,
            // übrige als Verlauf der Textfarbe, leere Spalten gedimmt.
            Brush colorBrush;
            if (n == nowBucket)
                colorBrush = Ui.Accent;
            else if (bucket.Vol <= 0)
                colorBrush = Ui.Shade(0.06);
            else
            {
                colorBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops = { new GradientStop { Color = Color.FromArgb(0xD9, Ui.TextColor.R, Ui.TextColor.G, Ui.TextColor.B), Offset = 0 },
                                      new GradientStop { Color = Color.FromArgb(0x38, Ui.TextColor.R, Ui.TextColor.G, Ui.TextColor.B), Offset = 1 } },
                };
            }
            // Slots without PC volume still get a 3-pixel stub, so every column stays visible even
            // when empty.
            var colorBar = new Border { Height = Math.Max(3, bucket.Vol > 0 ? height : 3), Background = colorBrush, CornerRadius = new CornerRadius(5) };
            stack.Children.Add(colorBar);
            cell.Children.Add(stack);
            // The tooltip shows the combined volume and adds the run and error counts only when
            // they are nonzero.
            string tip = $"{bucket.Label}: {Fmt.Volume(bucket.Vol + bucket.VolMobile)}{(bucket.Runs > 0 ? $" · {bucket.Runs} Läufe" : "")}{(bucket.Err > 0 ? $" · {bucket.Err} Fehler" : "")}";
            ToolTipService.SetToolTip(cell, tip);
            Grid.SetColumn(cell, n);
            cells.Children.Add(cell);
        }

        // Beschriftung nur in den dafür vorgesehenen Spalten; die aktuelle Spalte fett.
        var labels = new Grid { ColumnSpacing = 3 };
        // The labels use a grid with the same column count and spacing as the bars, so each label
        // sits under its column. Columns with Show false get no text but still take their width.
        for (int n = 0; n < buckets.Count; n++)
        {
            labels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (!buckets[n].Show) continue;
            var label = new TextBlock
            {
                Text = buckets[n].Label,
                FontSize = 9.5,
                FontFamily = Ui.Mono,
                FontWeight = n == nowBucket ? FontWeights.Bold : FontWeights.Normal,
                Foreground = n == nowBucket ? Ui.Text : Ui.Dim,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Grid.SetColumn(label, n);
            labels.Children.Add(label);
        }

        var chart = Ui.VStack(14, head, cells, labels);
        // The legend appears only when at least one slot holds mobile volume.
        if (hasMobile)
            chart.Children.Add(Ui.HStack(16,
                LegendDot(Color.FromArgb(0xCC, Ui.TextColor.R, Ui.TextColor.G, Ui.TextColor.B), "Dieser PC"),
                LegendDot(Ui.MobileColor, "Mobilgeräte")));
        return Ui.Card(chart, 16);
    }

    /// <summary>
    /// Both the dot and the text are centred vertically so they line up inside the horizontal
    /// stack.
    /// </summary>
    private static FrameworkElement LegendDot(Color color, string label)
    {
        var dot = Ui.Dot(color, 8);
        var text = Ui.Label(label, 10.5, Ui.DimColor);
        var legend = Ui.HStack(6, dot, text);
        legend.VerticalAlignment = VerticalAlignment.Center;
        foreach (var child in legend.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;
        return legend;
    }

    // --- Dauer pro Backup -------------------------------------------------------------------

    /// <summary>Wie lange jedes erfolgreiche Backup (manuell wie auto) gedauert hat: letzte 20, neueste rechts.</summary>
    private FrameworkElement TrendCard(List<(Project Project, HistoryEntry Entry)> runs)
    {
        // Takes the first 20 successful runs that have a recorded duration and reverses them,
        // which with newest-first input puts the newest point at the right end.
        var points = runs
            .Where(r => r.Entry.State == RunState.Ok && r.Entry.Seconds.HasValue)
            .Take(20).Reverse().ToList();
        long totalBytes = points.Sum(p => p.Entry.Size ?? 0);
        // The header shows the average throughput over these points, total bytes divided by total
        // seconds, and is left out when no time was recorded.
        double totalSeconds = points.Sum(p => p.Entry.Seconds ?? 0);
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Ui.SectionTitle("Dauer pro Backup"));
        if (totalSeconds > 0)
        {
            var total = Ui.Label("Ø " + Fmt.Speed(totalBytes, totalSeconds), 10.5, Ui.DimColor, mono: true);
            Grid.SetColumn(total, 1);
            head.Children.Add(total);
        }

        FrameworkElement body;
        // With fewer than two points no line can be drawn, so a placeholder text is shown instead.
        if (points.Count < 2)
        {
            var empty = new Grid { MinHeight = 150 };
            var text = Ui.Label("Noch zu wenige erfolgreiche Läufe für einen Trend.", 12, Ui.DimColor);
            empty.Children.Add(text);
            body = empty;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            // The slowest run sets the scale. The 0.001 floor prevents division by zero when every
            // duration is zero.
            double maxSecs = Math.Max(0.001, points.Max(p => p.Entry.Seconds ?? 0));
            var canvas = new Canvas { Height = 150 };
            var line = new Polyline { Stroke = Ui.Accent, StrokeThickness = 2 };
            canvas.Children.Add(line);
            var dots = new List<Ellipse>();
            for (int n = 0; n < points.Count; n++)
            {
                // The newest point is drawn larger and in paper colour to mark the latest run.
                var dot = new Ellipse { Width = n == points.Count - 1 ? 8 : 5, Height = n == points.Count - 1 ? 8 : 5, Fill = n == points.Count - 1 ? Ui.Paper : Ui.Accent };
                ToolTipService.SetToolTip(dot, $"{points[n].Entry.At.ToLocalTime():d.M.} · {Fmt.Duration(points[n].Entry.Seconds ?? 0)}");
                dots.Add(dot);
                canvas.Children.Add(dot);
            }
            // Positions depend on the canvas width, which is only known after layout. Drawing is
            // therefore repeated on Loaded and on every size change, and a zero width is skipped.
            void Draw(double w)
            {
                if (w <= 0) return;
                line.Points.Clear();
                for (int n = 0; n < points.Count; n++)
                {
                    double x = points.Count == 1 ? w / 2 : w * n / (points.Count - 1);
                    // Maps durations to 10–140 pixels in the 150-pixel canvas, with the longest at
                    // the top. Example: with maxSecs 120, a 60-second run gives y = 140 − 65 = 75,
                    // and the 3rd of 5 points in 400 pixels gets x = 400·2/4 = 200.
                    double y = 140 - 130 * (points[n].Entry.Seconds ?? 0) / maxSecs;
                    line.Points.Add(new Point(x, y));
                    // Dots are offset by half their size so their centres sit on the polyline
                    // points.
                    Canvas.SetLeft(dots[n], x - dots[n].Width / 2);
                    Canvas.SetTop(dots[n], y - dots[n].Height / 2);
                }
            }
            canvas.SizeChanged += (_, _) => Draw(canvas.ActualWidth);
            canvas.Loaded += (_, _) => Draw(canvas.ActualWidth);
            body = canvas;
        }
        return Ui.Card(Ui.VStack(14, head, body), 16);
    }

    // --- Projektanteil des Volumens ---------------------------------------------------------

    /// <summary>Verteilung der letzten 30 Tage nach Projekt: die vier grössten einzeln, der Rest als „Andere“,
    /// jeweils mit Anteilsbalken.</summary>
    private FrameworkElement ShareCard(List<(Project Project, HistoryEntry Entry)> runs)
    {
        // Uses the same 30-day UTC window as the KPIs and counts only successful runs. Runs are
        // grouped by project name, so projects that share a name are merged.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-30);
        var byName = new Dictionary<string, long>();
        foreach (var (project, entry) in runs)
        {
            if (entry.State != RunState.Ok || entry.At < cutoff) continue;
            byName[project.Name] = byName.GetValueOrDefault(project.Name) + (entry.Size ?? 0);
        }
        // Example: five projects with 50, 30, 10, 5 and 5 GB give four named segments plus
        // "Andere" with 5 GB. With four or fewer projects, no "Andere" segment is added.
        var buckets = byName.OrderByDescending(kv => kv.Value).ToList();
        var segments = buckets.Take(4).Select((kv, i) => (Name: kv.Key, Bytes: kv.Value, Color: SharePalette[i])).ToList();
        long rest = buckets.Skip(4).Sum(kv => kv.Value);
        if (rest > 0) segments.Add(("Andere", rest, SharePalette[4]));
        // The total equals the sum over all projects in the window, so the bars below are
        // fractions of the whole.
        long total = segments.Sum(s => s.Bytes);

        FrameworkElement body;
        // Zero occurs when no successful run lies in the window, or when all sizes are missing or
        // zero.
        if (total == 0)
        {
            var t = Ui.Label("Noch keine erfolgreichen Läufe in den letzten 30 Tagen.", 12, Ui.DimColor, false, false, false, true);
            t.VerticalAlignment = VerticalAlignment.Center;
            var empty = new Grid { MinHeight = 150 };
            empty.Children.Add(t);
            body = empty;
        }
        else
        {
            var legend = new StackPanel { Orientation = Orientation.Vertical, Spacing = 10 };
            legend.Children.Add(Ui.Label(Fmt.Volume(total) + " gesamt", 13, Ui.TextColor, true, mono: true));
            foreach (var segment in segments)
            {
                var line = new Grid { ColumnSpacing = 7 };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var dot = Ui.Dot(segment.Color, 7);
                dot.VerticalAlignment = VerticalAlignment.Center;
                line.Children.Add(dot);
                var name = Ui.Label(segment.Name, 11.5, Ui.MutedColor, bold: true);
                Grid.SetColumn(name, 1);
                line.Children.Add(name);
                var number = Ui.Label(Fmt.Volume(segment.Bytes), 10, Ui.DimColor, mono: true);
                Grid.SetColumn(number, 2);
                line.Children.Add(number);
                // The bar fill is the segment's share of the total; for example, 30 of 100 GB
                // gives 0.3.
                var bar = Ui.ProgressBar(total > 0 ? (double)segment.Bytes / total : 0, segment.Color, 5);
                legend.Children.Add(Ui.VStack(5, line, bar));
            }
            body = legend;
        }
        return Ui.Card(Ui.VStack(14, Ui.SectionTitle("Volumen nach Projekt · 30 Tage"), body), 16);
    }

    // --- Recent ---------------------------------------------------------------------------

    private FrameworkElement RecentCard(List<(Project Project, HistoryEntry Entry)> runs)
    {
        // Zeilen durch `Ui.Divider()` statt eigener Rahmen trennen; Grösse und Zeit in mono.
        var col = new StackPanel { Orientation = Orientation.Vertical };
        var items = new List<FrameworkElement>();
        // Shows the first eight runs of the list, with a divider between rows but none after the
        // last.
        var list = runs.Take(8).ToList();
        for (int n = 0; n < list.Count; n++)
        {
            var (project, entry) = list[n];
            var row = new Grid { ColumnSpacing = 9, Padding = new Thickness(0, 7, 0, 7) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Column 3 is an empty stretching column that pushes size and time to the right edge.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var dot = Ui.Dot(Ui.StateColor(entry.State), 8);
            dot.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(dot);
            var projectText = Ui.Label(project.Name, 12.5, bold: true);
            projectText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(projectText, 1);
            row.Children.Add(projectText);
            var tags = Ui.HStack(5);
            // The version tag is skipped when the label is null or the placeholder dash.
            if (entry.Label is { } tagLabel and not "—") tags.Children.Add(Ui.Tag(tagLabel, Ui.TagKind.Version));
            if (entry.Auto) tags.Children.Add(Ui.Tag("auto", Ui.TagKind.Auto));
            tags.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(tags, 2);
            row.Children.Add(tags);
            // The "vor " prefix is removed from the relative time to keep the column short, and
            // the size is prefixed only when known.
            var stats = Ui.Label((entry.SizeLabel != null ? entry.SizeLabel + " · " : "") + Fmt.Ago(entry.At).Replace("vor ", ""), 10, Ui.DimColor, mono: true);
            stats.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(stats, 4);
            row.Children.Add(stats);
            items.Add(row);
            if (n < list.Count - 1) items.Add(Ui.Divider());
        }
        foreach (var item in items) col.Children.Add(item);
        return Ui.Card(Ui.VStack(10, Ui.SectionTitle("Letzte Läufe"), col), 16);
    }

    // --- Storage --------------------------------------------------------------------------

    private FrameworkElement StorageCard()
    {
        var column = Ui.VStack(14, Ui.SectionTitle("Speicher"));
        foreach (var volume in State.Storage)
        {
            int percent = (int)Math.Round(volume.Fraction * 100);
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(Ui.Label(volume.Name, 13, bold: true));
            var label = Ui.Label($"{percent} %", 11, Ui.MutedColor, mono: true);
            Grid.SetColumn(label, 1);
            head.Children.Add(label);
            // Colour thresholds on the rounded percentage: for example, a fraction of 0.853 gives
            // 85 and the warning colour, and 95 or more gives the bad colour.
            var color = percent >= 95 ? Ui.BadColor : percent >= 85 ? Ui.WarnColor : Ui.GoodColor;
            var block = Ui.VStack(7, head,
                Ui.ProgressBar(volume.Fraction, color, 6),
                Ui.Label($"{Fmt.Volume(volume.Used)} von {Fmt.Volume(volume.Total)} belegt · {Fmt.Volume(volume.Free)} frei", 10.5, Ui.DimColor, mono: true));
            column.Children.Add(block);
        }
        return Ui.Card(column, 16);
    }

    // --- Activity log ---------------------------------------------------------------------

    private FrameworkElement ActivityCard(List<(Project Project, HistoryEntry Entry)> runs)
    {
        // Column headers use the same small uppercase style as the KPI labels, with slightly
        // tighter letter spacing.
        static TextBlock Header(string text) => new TextBlock { Text = text.ToUpperInvariant(), FontSize = 9, FontWeight = FontWeights.SemiBold, CharacterSpacing = 100, Foreground = Ui.Dim };

        // Seven columns: status, project (stretching), version, size, duration, date and time, and
        // type. Every row array must follow this order.
        var table = new Grid { ColumnSpacing = 18 };
        // Projekt flexibel, alle übrigen Spalten nach Inhalt.
        var widths = new[]
        {
            GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto,
        };
        foreach (var width in widths)
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        // Shared by Row and Divider. Each call appends one auto-height row definition and advances
        // the index, so headers, runs and dividers stack in call order.
        int rowIndex = 0;

        void Row(FrameworkElement[] cells)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cells.Length; c++)
            {
                var cell = cells[c];
                if (cell != null)
                {
                    // Cells get vertical padding and centring; divider rows are added without this
                    // margin.
                    cell.Margin = new Thickness(0, 8, 0, 8);
                    cell.VerticalAlignment = VerticalAlignment.Center;
                }
                Grid.SetRow(cell, rowIndex);
                Grid.SetColumn(cell, c);
                table.Children.Add(cell);
            }
            rowIndex++;
        }

        void Divider()
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var divider = Ui.Divider();
            Grid.SetRow(divider, rowIndex);
            // A divider spans all seven columns as a row of its own.
            Grid.SetColumnSpan(divider, widths.Length);
            table.Children.Add(divider);
            rowIndex++;
        }

        Row(new FrameworkElement[]
        {
            Header("Status"), Header("Projekt"), Header("Version"), Header("Grösse"), Header("Dauer"),
            Header("Datum & Zeit"), Header("Typ"),
        });
        Divider();
        // Laufende Backups oben, mit Fortschritt in Prozent.
        foreach (var job in State.Jobs.Values.Where(j => j.IsRunning))
        {
            // Running jobs come first, each followed by a divider. The project name is looked up
            // by id and shown as a dash when no project matches.
            var project = State.Config.Projects.FirstOrDefault(p => p.Id == job.ProjectId)?.Name ?? "—";
            // The progress cell shows the job fraction truncated to whole percent; for example,
            // 0.678 shows as 67 %.
            var active = new FrameworkElement[]
            {
                Ui.StatusPill(null, true), CellText(project, true), Ui.Label(job.Label.Length == 0 ? "…" : job.Label, 12, Ui.AccentColor, bold: true, mono: true),
                CellText($"{(int)(job.Fraction * 100)} %"), CellText("–"), CellText("gerade jetzt"),
                job.Auto ? Ui.Tag("auto", Ui.TagKind.Auto) : CellText(""),
            };
            Row(active);
            Divider();
        }
        // At most twelve finished runs follow, with dividers only between them and none after the
        // last.
        var runList = runs.Take(12).ToList();
        for (int n = 0; n < runList.Count; n++)
        {
            var (project, entry) = runList[n];
            var cells = new FrameworkElement[]
            {
                Ui.StatusPill(entry.State, false), CellText(project.Name, true), Ui.Label(entry.Label ?? "—", 12, Ui.AccentColor, bold: true, mono: true),
                CellText(entry.SizeLabel ?? "–"), CellText(entry.Seconds is { } s ? Fmt.Duration(s) : "–"),
                CellText(entry.At.ToLocalTime().ToString("dd.MM.yy, HH:mm")),
                entry.Auto ? Ui.Tag("auto", Ui.TagKind.Auto) : CellText("manuell"),
            };
            Row(cells);
            // For runs that did not succeed and carry a message, every cell in the row gets that
            // message as its tooltip, so hovering anywhere on the row shows it.
            if (entry.State != RunState.Ok && entry.Message is { } message)
                foreach (var element in cells) ToolTipService.SetToolTip(element, message);
            if (n < runList.Count - 1)
                Divider();
        }
        return Ui.Card(Ui.VStack(10, Ui.SectionTitle("Aktivitätsprotokoll"), table), 16);
    }

    /// <summary>
    /// Bold cells use the default font in full text colour, and normal cells use the monospace font
    /// in the muted colour. Long text ends in an ellipsis instead of wrapping.
    /// </summary>
    internal static TextBlock CellText(string text, bool bold = false)
        => new() { Text = text, FontSize = 12, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, FontFamily = bold ? null : Ui.Mono, Foreground = bold ? Ui.Text : Ui.Muted, TextTrimming = TextTrimming.CharacterEllipsis };
}
