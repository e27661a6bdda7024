using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>
/// State of one mailbox backup: the delta link per folder, the stored messages (id → sha256),
/// the folder paths (id → path) and the newest runs.
/// </summary>
public sealed class MailboxManifest
{
    public Dictionary<string, string> DeltaLinks { get; set; } = new();
    public Dictionary<string, string> Messages { get; set; } = new();
    public Dictionary<string, string> Folders { get; set; } = new();
    public List<RunRecord> Runs { get; set; } = new();

    public sealed record RunRecord(string At, int New, int Removed);

    /// <summary>A missing or unreadable file gives an empty manifest, so the next run starts afresh.</summary>
    public static MailboxManifest Load(string path)
    {
        var data = AtomicJson.Read(path);
        var m = new MailboxManifest
        {
            DeltaLinks = StringMap(data.Obj("deltaLinks")),
            Messages = StringMap(data.Obj("messages")),
            Folders = StringMap(data.Obj("folders")),
        };
        foreach (var r in data.Arr("runs").Objects())
            m.Runs.Add(new RunRecord(r.Str("at") ?? "", r.Int("new") ?? 0, r.Int("removed") ?? 0));
        return m;
    }

    public void Save(string path) => AtomicJson.Write(path, new JsonObject
    {
        ["deltaLinks"] = ToJson(DeltaLinks),
        ["messages"] = ToJson(Messages),
        ["folders"] = ToJson(Folders),
        ["runs"] = RunsJson(Runs.Select(r => (r.At, r.New, r.Removed))),
    });

    /// <summary>The string members of an object; others are passed over.</summary>
    public static Dictionary<string, string> StringMap(JsonObject? obj)
    {
        var map = new Dictionary<string, string>();
        foreach (var (key, _) in obj ?? []) if (obj.Str(key) is { } value) map[key] = value;
        return map;
    }

    public static JsonObject ToJson(Dictionary<string, string> map) =>
        new(map.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));

    internal static JsonArray RunsJson(IEnumerable<(string At, int New, int Removed)> runs) =>
        new(runs.Select(r => (JsonNode?)new JsonObject { ["at"] = r.At, ["new"] = r.New, ["removed"] = r.Removed }).ToArray());
}
