/*
 * Persists the incremental state of one drive backup as JSON through AtomicJson. Load rebuilds the
 * delta link, the items keyed by id and the run records, and Save writes the same shape back. Run
 * records go through MailboxManifest.RunsJson, so both manifest kinds store runs in one format.
 */
using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>State of one OneDrive or SharePoint drive backup: the delta link, the files and the newest runs.</summary>
public sealed class DriveManifest
{
    public string? DeltaLink { get; set; }
    public Dictionary<string, Item> Items { get; set; } = new();
    public List<RunRecord> Runs { get; set; } = new();

    public sealed record Item(string Sha256, string Path, int Size, string? Ctag);
    public sealed record RunRecord(string At, int New, int Removed);

    public static DriveManifest Load(string path)
    {
        var data = AtomicJson.Read(path);
        var m = new DriveManifest { DeltaLink = data.Str("deltaLink") };
        // A missing "items" object is treated as empty, so a manifest without it loads with no
        // items.
        foreach (var (id, node) in data.Obj("items") ?? [])
            if (node is JsonObject i && i.Str("sha256") is { } sha)
                m.Items[id] = new Item(sha, i.Str("path") ?? "", i.Int("size") ?? 0, i.Str("ctag"));
        foreach (var r in data.Arr("runs").Objects())
            m.Runs.Add(new RunRecord(r.Str("at") ?? "", r.Int("new") ?? 0, r.Int("removed") ?? 0));
        return m;
    }

    public void Save(string path) => AtomicJson.Write(path, new JsonObject
    {
        ["deltaLink"] = DeltaLink,
        ["items"] = new JsonObject(Items.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)new JsonObject
        {
            ["sha256"] = kv.Value.Sha256, ["path"] = kv.Value.Path, ["size"] = kv.Value.Size, ["ctag"] = kv.Value.Ctag,
        }))),
        ["runs"] = MailboxManifest.RunsJson(Runs.Select(r => (r.At, r.New, r.Removed))),
    });
}
