/*
 * Builds the JSON body for the cloud API from an immutable snapshot of app, storage, projects,
 * jobs, history and events. ToJson passes each list through a static converter for its type and
 * collects the results into arrays. The four list keys are always written, even when the lists are
 * empty. Storage and the nullable members of projects and history are added only when set. The
 * nested records and classes hold the data and are filled through init properties.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>
/// Reduzierter Dashboard-Schnappschuss für die Cloud-API. Optionale Felder werden nur
/// geschrieben, wenn sie gesetzt sind.
/// </summary>
public sealed class CloudSnapshot
{
    /// <summary>
    /// The defaults keep ToJson free of null checks: an unset App writes empty version and os
    /// strings, and unset lists become empty arrays.
    /// </summary>
    public AppInfo App { get; init; } = new("", "");
    public StorageInfo? Storage { get; init; }
    public IReadOnlyList<ProjectInfo> Projects { get; init; } = Array.Empty<ProjectInfo>();
    public IReadOnlyList<JobInfo> Jobs { get; init; } = Array.Empty<JobInfo>();
    public IReadOnlyList<HistoryItem> History { get; init; } = Array.Empty<HistoryItem>();
    public IReadOnlyList<Event> Events { get; init; } = Array.Empty<Event>();

    public JsonObject ToJson()
    {
        var root = new JsonObject
        {
            ["app"] = new JsonObject { ["version"] = App.Version, ["os"] = App.Os }
        };
        // A null Storage is left out entirely rather than written as a JSON null.
        if (Storage is { } storage)
        {
            root["storage"] = new JsonObject
            {
                ["volume"] = storage.Volume,
                ["totalBytes"] = storage.TotalBytes,
                ["freeBytes"] = storage.FreeBytes
            };
        }
        // Each converter returns JsonNode? so the projected array matches the parameter type of
        // the JsonArray constructor.
        root["projects"] = new JsonArray(Projects.Select(ProjectToJson).ToArray());
        root["jobs"] = new JsonArray(Jobs.Select(JobToJson).ToArray());
        root["history"] = new JsonArray(History.Select(HistoryToJson).ToArray());
        root["events"] = new JsonArray(Events.Select(EventToJson).ToArray());
        return root;
    }

    /// <summary>
    /// The six string fields are always written. lastRun, targetName, mailboxes and cloudBackup
    /// appear only when non-null, so a false cloudBackup is still sent but an unset one is not.
    /// </summary>
    private static JsonNode? ProjectToJson(ProjectInfo p)
    {
        var obj = new JsonObject
        {
            ["id"] = p.Id,
            ["name"] = p.Name,
            ["type"] = p.Type,
            ["source"] = p.Source,
            ["target"] = p.Target,
            ["targetKind"] = p.TargetKind
        };
        if (p.LastRun is { } lastRun)
        {
            obj["lastRun"] = new JsonObject
            {
                ["state"] = lastRun.State,
                ["when"] = lastRun.When,
                ["detail"] = lastRun.Detail
            };
        }
        if (p.TargetName is { } targetName)
            obj["targetName"] = targetName;
        if (p.Mailboxes is { } mailboxes)
            obj["mailboxes"] = new JsonArray(mailboxes.Select(m => (JsonNode?)m).ToArray());
        if (p.CloudBackup is { } cloudBackup)
            obj["cloudBackup"] = cloudBackup;
        return obj;
    }

    /// <summary>
    /// Progress is written exactly as given, with no clamping or rounding.
    /// </summary>
    private static JsonNode? JobToJson(JobInfo j) => new JsonObject
    {
        ["projectId"] = j.ProjectId,
        ["label"] = j.Label,
        ["progress"] = j.Progress
    };

    /// <summary>
    /// For example, an item with only Files = 3 set produces projectName, state, when, detail and
    /// files, with the first four as empty strings.
    /// </summary>
    private static JsonNode? HistoryToJson(HistoryItem h)
    {
        var obj = new JsonObject
        {
            ["projectName"] = h.ProjectName,
            ["state"] = h.State,
            ["when"] = h.When,
            ["detail"] = h.Detail
        };
        // Each optional value is copied whenever it has a value, so zero values such as 0 seconds
        // or 0 files are still sent.
        if (h.AtEpoch is { } atEpoch)
            obj["atEpoch"] = atEpoch;
        if (h.ProjectId is { } projectId)
            obj["projectId"] = projectId;
        if (h.SizeBytes is { } sizeBytes)
            obj["sizeBytes"] = sizeBytes;
        if (h.Seconds is { } seconds)
            obj["seconds"] = seconds;
        if (h.Files is { } files)
            obj["files"] = files;
        if (h.Auto is { } auto)
            obj["auto"] = auto;
        if (h.Anomaly is { } anomaly)
            obj["anomaly"] = anomaly;
        return obj;
    }

    private static JsonNode? EventToJson(Event e) => new JsonObject
    {
        ["kind"] = e.Kind,
        ["text"] = e.Text
    };

    public sealed record AppInfo(string Version, string Os);

    /// <summary>
    /// Byte counts are longs and are written as plain JSON numbers without unit conversion.
    /// </summary>
    public sealed record StorageInfo(string Volume, long TotalBytes, long FreeBytes);

    /// <summary>Letzter Lauf eines Projekts.</summary>
    public sealed record LastRun(string State, string When, string Detail);

    public sealed class ProjectInfo
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Type { get; init; } = "";
        public string Source { get; init; } = "";
        public string Target { get; init; } = "";
        public string TargetKind { get; init; } = "";
        public LastRun? LastRun { get; init; }
        public string? TargetName { get; init; }
        /// <summary>
        /// A null list leaves mailboxes out of the JSON, while an empty list writes an empty array.
        /// </summary>
        public IReadOnlyList<string>? Mailboxes { get; init; }
        public bool? CloudBackup { get; init; }
    }

    /// <summary>Ein laufender Job mit Fortschritt.</summary>
    public sealed record JobInfo(string ProjectId, string Label, double Progress);

    public sealed class HistoryItem
    {
        public string ProjectName { get; init; } = "";
        public string State { get; init; } = "";
        public string When { get; init; } = "";
        public string Detail { get; init; } = "";
        public double? AtEpoch { get; init; }
        public string? ProjectId { get; init; }
        public long? SizeBytes { get; init; }
        public double? Seconds { get; init; }
        public int? Files { get; init; }
        public bool? Auto { get; init; }
        public string? Anomaly { get; init; }
    }

    public sealed record Event(string Kind, string Text);
}
