/*
 * Builds the dashboard snapshot from the local AppConfig. It holds each project's latest run, the
 * 90 newest runs across all projects, the running jobs, optional storage figures, and events for
 * runs newer than a caller-supplied epoch marker. Build returns the snapshot together with an
 * advanced marker, and the caller must pass that marker back on the next call so runs already
 * reported do not reappear as events. Project info, history and events share the formatting
 * helpers Raw, TargetKind and DetailText.
 */
using System.Globalization;

namespace Velveren.Core.Cloud;

/// <summary>
/// Baut den Dashboard-Stand aus dem lokalen Zustand: je Projekt der jüngste Lauf,
/// neue Läufe seit dem letzten Schub als Ereignisse, plus serverweiter Speicherplatz.
/// </summary>
public static class SnapshotBuilder
{
    /// <summary>Ein laufender Vorgang (Teil der laufenden Jobs im Stand).</summary>
    public sealed record RunningJob(string ProjectId, string Label, double Progress);

    /// <summary>Speicherplatz des Ziels (Gesamt / Frei in Bytes).</summary>
    public sealed record StorageStat(string Name, long Total, long Free);

    /// <summary>Ergebnis: der Stand plus der neue Lauf-Epochen-Schalter.</summary>
    public sealed record Result(CloudSnapshot Snapshot, double NewEventMarker);

    /// <summary>Das Lauf-Ergebnis (ok / error / cancelled) als Kleinbuchstabe.</summary>
    internal static string Raw(this RunState state) => state switch
    {
        RunState.Ok => "ok",
        RunState.Error => "error",
        RunState.Cancelled => "cancelled",
        _ => state.ToString().ToLowerInvariant(),
    };

    /// <summary>Erkennt den Standort-Typ eines Zielpfads.</summary>
    public static string TargetKind(string path)
    {
        // UNC paths such as \\server\share count as "nas" without querying the drive.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return "nas";
        try
        {
            // GetFullPath resolves relative paths against the current directory so that a root can
            // be found; for example "D:\Backup" gives the root "D:\".
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return "lokal";
            var drive = new DriveInfo(root);
            return drive.DriveType switch
            {
                DriveType.Removable => "hdd",
                DriveType.Network => "nas",
                _ => "lokal",
            };
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // If resolving the path or looking up the drive throws, a drive-letter path such as
            // "E:\x" falls back to "lokal" and anything else to "nas".
            return path.Length >= 2 && path[1] == ':' ? "lokal" : "nas";
        }
    }

    /// <summary>Baut den Schub-Snapshot und den neuen Lauf-Epochen-Schalter.</summary>
    public static Result Build(
        AppConfig config,
        IReadOnlyList<RunningJob> jobs,
        StorageStat? storage,
        double lastEventMarker,
        string appVersion,
        string osLabel,
        DateTimeOffset? now = null)
    {
        // The time is converted to local time and formatted with fixed day.month.year hour:minute
        // digits, independent of the current culture.
        string Stamp(DateTimeOffset at) => at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

        // Returns the project's history newest first, or an empty list when the project has no
        // history key; it is called once for the project info and once more for allEntries.
        List<HistoryEntry> Entries(string projectId) =>
            config.History.TryGetValue(projectId, out var list)
                ? [.. list.OrderByDescending(e => e.At)]
                : [];

        // Grouping by Id keeps the first name for duplicate server ids, where a plain ToDictionary
        // would throw on the duplicate key.
        var serverNames = config.Settings.Servers
            .GroupBy(s => s.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);

        CloudSnapshot.ProjectInfo ProjectInfo(Project project)
        {
            // The list is newest first, so its first element is the latest run; it is null when
            // there is no history.
            var last = Entries(project.Id).FirstOrDefault();
            // An unknown server id gives null, and a name that is empty after trimming becomes a
            // null TargetName below.
            var serverName = serverNames.GetValueOrDefault(project.ServerId)?.Trim();
            return new CloudSnapshot.ProjectInfo
            {
                Id = project.Id,
                Name = project.Name,
                Type = project.Type == SourceKind.M365 ? "Microsoft 365" : "Ordner",
                LastRun = last is null
                    ? null
                    : new CloudSnapshot.LastRun(last.State.Raw(), Stamp(last.At), DetailText(last)),
                Source = project.Type == SourceKind.M365 ? "Microsoft 365" : project.Source,
                Target = project.TargetKind == Velveren.Core.TargetKind.VaultAgent ? "Vault Agent (Mein NAS)" : project.Target,
                TargetKind = project.TargetKind == Velveren.Core.TargetKind.VaultAgent ? "nas" : TargetKind(project.Target),
                TargetName = string.IsNullOrEmpty(serverName) ? null : serverName,
                Mailboxes = project.Type == SourceKind.M365 ? project.M365?.Mailboxes : null,
                CloudBackup = project.CloudBackup,
            };
        }

        var projectInfos = config.Projects.Select(ProjectInfo).ToList();

        var runningJobs = jobs
            .Select(job => new CloudSnapshot.JobInfo(job.ProjectId, job.Label, job.Progress))
            .ToList();

        // Jüngste 90 Läufe über alle Projekte.
        var allEntries = config.Projects
            .SelectMany(p => Entries(p.Id).Select(e => (p, e)))
            .OrderByDescending(t => t.e.At)
            .ToList();
        // allEntries is sorted newest first, so Take(90) keeps the 90 most recent runs; AtEpoch is
        // in seconds with a millisecond fraction.
        var history = allEntries.Take(90).Select(t => new CloudSnapshot.HistoryItem
        {
            ProjectName = t.p.Name,
            State = t.e.State.Raw(),
            When = Stamp(t.e.At),
            Detail = DetailText(t.e),
            AtEpoch = t.e.At.ToUnixTimeMilliseconds() / 1000.0,
            ProjectId = t.p.Id,
            SizeBytes = t.e.Size,
            Seconds = t.e.Seconds,
            Files = t.e.Files,
            Auto = t.e.Auto,
            Anomaly = t.e.Anomaly,
        }).ToList();

        // Starting from the old marker leaves it unchanged when no newer run exists.
        var newMarker = lastEventMarker;
        var events = new List<CloudSnapshot.Event>();
        void AddEvent(string kind, string text, DateTimeOffset at)
        {
            var epoch = at.ToUnixTimeMilliseconds() / 1000.0;
            // Only runs strictly later than the previous marker become events; with a marker of
            // 1000.5, a run at 1000.5 is skipped, while one at 1000.6 is added and raises the
            // marker to 1000.6.
            if (epoch <= lastEventMarker) return;
            events.Add(new CloudSnapshot.Event(kind, text));
            if (epoch > newMarker) newMarker = epoch;
        }

        // This loop walks all entries, not just the 90 kept in history, and goes newest first, so
        // events are newest first as well.
        foreach (var (project, entry) in allEntries)
        {
            var ok = entry.State == RunState.Ok;
            var extra = DetailText(entry);
            // Every state other than Ok, including Cancelled, becomes an "error" event; a success
            // appends its detail in parentheses only when the detail is not empty.
            AddEvent(
                ok ? "backup" : "error",
                ok
                    ? project.Name + " erfolgreich gesichert" + (extra.Length == 0 ? "" : " (" + extra + ")")
                    : project.Name + ": " + (entry.Message ?? "Backup fehlgeschlagen"),
                entry.At);
        }

        // Only the 20 newest events are sent, but newMarker already covers every new run, so runs
        // beyond those 20 will not show up as events later.
        var snapshot = new CloudSnapshot
        {
            App = new CloudSnapshot.AppInfo(appVersion, osLabel),
            Storage = storage is null ? null : new CloudSnapshot.StorageInfo(storage.Name, storage.Total, storage.Free),
            Projects = projectInfos,
            Jobs = runningJobs,
            History = history,
            Events = events.Take(20).ToList(),
        };

        return new Result(snapshot, newMarker);
    }

    /// <summary>Der Detailtext eines Laufs: die Meldung oder Dateianzahl und Größe.</summary>
    internal static string DetailText(HistoryEntry entry)
    {
        // A message takes precedence; otherwise the file count and the size label are joined by ",
        // ", and the result is empty when neither is set.
        if (!string.IsNullOrEmpty(entry.Message)) return entry.Message;
        var parts = new List<string>();
        if (entry.Files is { } files) parts.Add($"{files} Dateien");
        if (entry.SizeLabel is { } size) parts.Add(size);
        return string.Join(", ", parts);
    }
}
