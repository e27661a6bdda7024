/*
 * Holds the Teams backup index, made of a "since" string, channel and message string maps, and a
 * list of run records, and reads and writes it as JSON. Load never throws for a missing or
 * unreadable file; it returns an empty manifest instead.
 */
using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>Index (Teams): Kanäle, Nachrichten und Läufe.</summary>
public sealed class TeamsManifest
{
    public string Since { get; set; } = "";
    public Dictionary<string, string> Channels { get; set; } = new();
    public Dictionary<string, string> Messages { get; set; } = new();
    public List<RunRecord> Runs { get; set; } = new();

    public const int RunsLimit = 20;

    public static TeamsManifest Load(string path)
    {
        JsonObject? data = null;
        try
        { if (File.Exists(path)) data = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch { }
        // A missing file, invalid JSON or a root that is not an object all lead here.
        if (data is null) return new TeamsManifest();
        var m = new TeamsManifest
        {
            Since = data.Str("since") ?? "",
            Channels = MailboxManifest.StringMap(data.Obj("channels")),
            Messages = MailboxManifest.StringMap(data.Obj("messages")),
        };
        foreach (var r in data.Arr("runs").Objects())
            m.Runs.Add(new RunRecord(r.Str("at") ?? "", r.Int("new") ?? 0, r.Int("removed") ?? 0));
        return m;
    }

    public void Save(string path)
    {
        // The keys match those Load reads, so a saved manifest loads back with the same content.
        var root = new JsonObject
        {
            ["since"] = Since,
            ["channels"] = MailboxManifest.ToJson(Channels),
            ["messages"] = MailboxManifest.ToJson(Messages),
            ["runs"] = new JsonArray(Runs.Select(r => (JsonNode?)new JsonObject
            {
                ["at"] = r.At, ["new"] = r.New, ["removed"] = r.Removed,
            }).ToArray()),
        };
        AtomicJson.Write(path, root);
    }

    /// <summary>
    /// One backup run: its "at" text plus counts of new and removed items.
    /// </summary>
    public sealed record RunRecord(string At, int New, int Removed);
}
