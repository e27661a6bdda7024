/*
 * Converts the application configuration between its object model and indented JSON text, using
 * the mutable node model of System.Text.Json. Parse walks the root object one section at a time
 * (version, settings, projects, history, quarantine). Small typed getters give null for a missing
 * or mistyped value, so each field falls back to its own default instead of failing, while
 * malformed JSON or a non-object root raises a JsonException. Serialize writes the same sections
 * back. Enums pass through the same token dictionaries on both paths, so a written token reads
 * back to the same member.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core;

/// <summary>
/// Liest und schreibt die Konfiguration als JSON. Lesen ist tolerant, Schreiben immer vollstaendig.
/// </summary>
public static class ConfigJson
{
    /// <summary>
    /// Each map pairs an enum member with its JSON token. ParseEnum searches the values when
    /// reading, and the Serialize methods index by key when writing, so an enum member absent from
    /// its map makes Serialize throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<VersioningMode, string> VersioningModes = new()
    {
        [VersioningMode.Version] = "version",
        [VersioningMode.Single] = "single",
        [VersioningMode.Timestamp] = "timestamp",
    };

    private static readonly Dictionary<CompressionChoice, string> Compressions = new()
    {
        [CompressionChoice.Fast] = "fast",
        [CompressionChoice.Normal] = "normal",
        [CompressionChoice.Max] = "max",
    };

    private static readonly Dictionary<RunState, string> RunStates = new()
    {
        [RunState.Ok] = "ok",
        [RunState.Error] = "error",
        [RunState.Cancelled] = "cancelled",
    };

    private static readonly Dictionary<SourceKind, string> SourceKinds = new()
    {
        [SourceKind.Folder] = "folder",
        [SourceKind.M365] = "m365",
    };

    private static readonly Dictionary<FolderFormat, string> FolderFormats = new()
    {
        [FolderFormat.Snapshot] = "snapshot",
        [FolderFormat.Zip] = "zip",
    };

    /// <summary>
    /// Tokens are matched exactly, so only "vaultAgent" in this spelling reads back as VaultAgent.
    /// </summary>
    private static readonly Dictionary<TargetKind, string> TargetKinds = new()
    {
        [TargetKind.Folder] = "folder",
        [TargetKind.VaultAgent] = "vaultAgent",
    };

    public static AppConfig Parse(string json)
    {
        // A valid document whose root is an array, a scalar or the literal null is not a
        // JsonObject, and becomes the same JsonException that JsonNode.Parse raises for malformed
        // text.
        var root = (JsonNode.Parse(json) as JsonObject)
                   ?? throw new JsonException("Config ist kein JSON-Objekt");

        // A missing or non-numeric version gives 1. For example, "version": "2" written as a
        // string makes GetInt return null.
        var cfg = new AppConfig { Version = GetInt(root, "version") ?? 1 };
        // ParseSettings returns a default AppSettings when the section is absent, so Settings is
        // always assigned.
        cfg.Settings = ParseSettings(root["settings"] as JsonObject);

        if (root["projects"] is JsonArray projects)
        {
            // Non-object entries and projects that ParseProject rejects are dropped silently, and
            // the remaining projects keep their order.
            foreach (var node in projects)
                if (node is JsonObject o && ParseProject(o) is { } project)
                    cfg.Projects.Add(project);
        }

        if (root["history"] is JsonObject history)
        {
            // History is keyed by project id, and the keys are not checked against the parsed
            // projects. A key whose value is not an array is skipped.
            foreach (var (id, value) in history)
            {
                if (value is not JsonArray entries) continue;
                var list = new List<HistoryEntry>();
                foreach (var node in entries)
                    if (node is JsonObject o) list.Add(ParseHistoryEntry(o));
                cfg.History[id] = list;
            }
        }

        if (root["quarantine"] is JsonObject quarantine)
        {
            foreach (var (id, value) in quarantine)
                if (value is JsonObject o)
                    cfg.Quarantine[id] = ParseQuarantine(o);
        }

        return cfg;
    }

    /// <summary>
    /// If the timestamp is missing or Fmt.ParseISO gives null, the record is dated at the Unix
    /// epoch, and missing ratios and counts become 0.
    /// </summary>
    private static QuarantineRecord ParseQuarantine(JsonObject o) => new()
    {
        At = (GetString(o, "at") is { } at ? Fmt.ParseISO(at) : null) ?? System.DateTimeOffset.FromUnixTimeSeconds(0),
        RunId = GetString(o, "runId") ?? "",
        Reasons = GetStringList(o, "reasons") ?? new List<string>(),
        ChangedRatio = GetDouble(o, "changedRatio") ?? 0,
        DeletedRatio = GetDouble(o, "deletedRatio") ?? 0,
        EntropyJumps = GetInt(o, "entropyJumps") ?? 0,
    };

    /// <summary>
    /// Returns null when the id is absent or empty, which tells Parse to skip the entry. Other
    /// fields fall back to defaults, e.g. a 6-hour auto interval, Zip format and Normal
    /// compression. Excludes become a new list built from BackupEngine.DefaultExcludes.
    /// </summary>
    private static Project? ParseProject(JsonObject o)
    {
        var id = GetString(o, "id");
        if (string.IsNullOrEmpty(id)) return null;
        return new Project
        {
            Id = id!,
            Name = GetString(o, "name") ?? "Unbenannt",
            Type = ParseEnum(GetString(o, "type"), SourceKinds, SourceKind.Folder),
            M365 = ParseM365(o["m365"] as JsonObject),
            Source = GetString(o, "source") ?? "",
            Target = GetString(o, "target") ?? "",
            TargetKind = ParseEnum(GetString(o, "targetKind"), TargetKinds, TargetKind.Folder),
            SourceBookmark = GetBase64(o, "sourceBookmark"),
            TargetBookmark = GetBase64(o, "targetBookmark"),
            ArchiveName = GetString(o, "archiveName") ?? "",
            FolderFormat = ParseEnum(GetString(o, "folderFormat"), FolderFormats, FolderFormat.Zip),
            SnapshotEncrypted = GetBool(o, "snapshotEncrypted") ?? false,
            Versioning = ParseEnum(GetString(o, "versioning"), VersioningModes, VersioningMode.Version),
            VersionFolders = GetBool(o, "versionFolders") ?? false,
            Compression = ParseEnum(GetString(o, "compression"), Compressions, CompressionChoice.Normal),
            Excludes = GetStringList(o, "excludes") ?? new List<string>(BackupEngine.DefaultExcludes),
            Auto = GetBool(o, "auto") ?? false,
            AutoIntervalHours = GetDouble(o, "autoIntervalHours") ?? 6,
            ServerId = GetString(o, "serverId") ?? "",
            KeepVersions = GetInt(o, "keepVersions") ?? 0,
            CloudBackup = GetBool(o, "cloudBackup") ?? false,
        };
    }

    /// <summary>
    /// An absent m365 block leaves the project's M365 null, and SerializeProject then omits the
    /// block.
    /// </summary>
    private static M365ProjectConfig? ParseM365(JsonObject? o)
    {
        if (o == null) return null;
        var m = new M365ProjectConfig
        {
            TenantId = GetString(o, "tenantId") ?? "",
            ClientId = GetString(o, "clientId") ?? "",
            SecretKeychain = GetString(o, "secretKeychain") ?? "",
            Mailboxes = GetStringList(o, "mailboxes") ?? new List<string>(),
        };
        // The ["mail"] default applies only when "sources" is missing or not an array. An empty
        // array present in the file stays an empty list.
        m.Sources = GetStringList(o, "sources") ?? new List<string> { "mail" };
        return m;
    }

    /// <summary>
    /// An unknown or missing state reads as Ok. Every other optional field stays null when absent
    /// or mistyped, and SerializeHistoryEntry writes a field only when it is non-null, so a round
    /// trip keeps its absence.
    /// </summary>
    private static HistoryEntry ParseHistoryEntry(JsonObject o) => new()
    {
        At = (GetString(o, "at") is { } at ? Fmt.ParseISO(at) : null) ?? System.DateTimeOffset.FromUnixTimeSeconds(0),
        State = ParseEnum(GetString(o, "state"), RunStates, RunState.Ok),
        Label = GetString(o, "label"),
        Version = GetInt(o, "version"),
        Path = GetString(o, "path"),
        Size = GetLong(o, "size"),
        Files = GetInt(o, "files"),
        Seconds = GetDouble(o, "seconds"),
        Auto = GetBool(o, "auto") ?? false,
        Pruned = GetInt(o, "pruned"),
        Message = GetString(o, "message"),
        Anomaly = GetString(o, "anomaly"),
    };

    private static AppSettings ParseSettings(JsonObject? o)
    {
        var s = new AppSettings();
        if (o == null) return s;

        if (o["servers"] is JsonArray servers)
        {
            // A present "servers" array replaces the list. Without the key, the list AppSettings
            // starts with is kept.
            s.Servers = new List<ServerLocation>();
            // A server without an id gets 8 hex characters from a new Guid, so its id changes on
            // every load until the configuration is saved.
            foreach (var node in servers)
                if (node is JsonObject so)
                    s.Servers.Add(new ServerLocation
                    {
                        Id = GetString(so, "id") ?? System.Guid.NewGuid().ToString("N")[..8],
                        Name = GetString(so, "name") ?? "",
                        Host = GetString(so, "host") ?? "",
                    });
        }

        // NotifyAuto defaults to true, unlike the other flags.
        s.NotifyAuto = GetBool(o, "notifyAuto") ?? true;
        s.LaunchAtLogin = GetBool(o, "launchAtLogin") ?? false;
        s.DefaultExcludes = GetStringList(o, "defaultExcludes")
                            ?? new List<string>(BackupEngine.DefaultExcludes);
        // Without this key, M365App keeps the value AppSettings was constructed with.
        if (o["m365App"] is JsonObject app)
            s.M365App = new M365AppSettings
            {
                ClientId = GetString(app, "clientId") ?? "",
                RedirectUri = GetString(app, "redirectUri") ?? "",
            };
        return s;
    }

    /// <summary>
    /// Every section is written even when it is empty, so the output always holds all five keys.
    /// </summary>
    public static string Serialize(AppConfig cfg)
    {
        var root = new JsonObject
        {
            ["version"] = cfg.Version,
            ["projects"] = new JsonArray(cfg.Projects.Select(SerializeProject).ToArray()),
            ["history"] = SerializeHistory(cfg.History),
            ["quarantine"] = SerializeQuarantine(cfg.Quarantine),
            ["settings"] = SerializeSettings(cfg.Settings),
        };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonNode SerializeQuarantine(Dictionary<string, QuarantineRecord> records)
    {
        var obj = new JsonObject();
        // The timestamp goes through Fmt.Iso, the counterpart of the Fmt.ParseISO call used on
        // reading.
        foreach (var (id, r) in records)
            obj[id] = new JsonObject
            {
                ["at"] = Fmt.Iso(r.At),
                ["runId"] = r.RunId,
                ["reasons"] = ToArray(r.Reasons),
                ["changedRatio"] = r.ChangedRatio,
                ["deletedRatio"] = r.DeletedRatio,
                ["entropyJumps"] = r.EntropyJumps,
            };
        return obj;
    }

    /// <summary>
    /// All scalar fields are always written. The m365 block and the bookmarks are added only when
    /// they are non-null, which Parse reads back as null.
    /// </summary>
    private static JsonNode SerializeProject(Project p)
    {
        var o = new JsonObject
        {
            ["id"] = p.Id,
            ["name"] = p.Name,
            ["type"] = SourceKinds[p.Type],
            ["source"] = p.Source,
            ["target"] = p.Target,
            ["targetKind"] = TargetKinds[p.TargetKind],
            ["archiveName"] = p.ArchiveName,
            ["folderFormat"] = FolderFormats[p.FolderFormat],
            ["snapshotEncrypted"] = p.SnapshotEncrypted,
            ["versioning"] = VersioningModes[p.Versioning],
            ["versionFolders"] = p.VersionFolders,
            ["compression"] = Compressions[p.Compression],
            ["excludes"] = ToArray(p.Excludes),
            ["auto"] = p.Auto,
            ["autoIntervalHours"] = p.AutoIntervalHours,
            ["serverId"] = p.ServerId,
            ["keepVersions"] = p.KeepVersions,
            ["cloudBackup"] = p.CloudBackup,
        };
        if (p.M365 is { } m)
            o["m365"] = new JsonObject
            {
                ["tenantId"] = m.TenantId,
                ["clientId"] = m.ClientId,
                ["secretKeychain"] = m.SecretKeychain,
                ["mailboxes"] = ToArray(m.Mailboxes),
                ["sources"] = ToArray(m.Sources),
            };
        // Bookmarks are stored as Base64 strings, and GetBase64 reverses this on reading.
        if (p.SourceBookmark is { } sb) o["sourceBookmark"] = System.Convert.ToBase64String(sb);
        if (p.TargetBookmark is { } tb) o["targetBookmark"] = System.Convert.ToBase64String(tb);
        return o;
    }

    private static JsonNode SerializeHistory(Dictionary<string, List<HistoryEntry>> history)
    {
        var obj = new JsonObject();
        foreach (var (id, entries) in history)
            obj[id] = new JsonArray(entries.Select(SerializeHistoryEntry).ToArray());
        return obj;
    }

    /// <summary>
    /// Only at, state and auto are always present. The nullable fields follow below and are written
    /// only when set.
    /// </summary>
    private static JsonNode SerializeHistoryEntry(HistoryEntry e)
    {
        var o = new JsonObject
        {
            ["at"] = Fmt.Iso(e.At),
            ["state"] = RunStates[e.State],
            ["auto"] = e.Auto,
        };
        if (e.Label is { } label) o["label"] = label;
        if (e.Version is { } version) o["version"] = version;
        if (e.Path is { } path) o["path"] = path;
        if (e.Size is { } size) o["size"] = size;
        if (e.Files is { } files) o["files"] = files;
        if (e.Seconds is { } seconds) o["seconds"] = seconds;
        if (e.Pruned is { } pruned) o["pruned"] = pruned;
        if (e.Message is { } message) o["message"] = message;
        if (e.Anomaly is { } anomaly) o["anomaly"] = anomaly;
        return o;
    }

    /// <summary>
    /// The m365App object is written unconditionally, even though Parse accepts its absence.
    /// </summary>
    private static JsonNode SerializeSettings(AppSettings s) => new JsonObject
    {
        ["servers"] = new JsonArray(s.Servers.Select(sv => (JsonNode)new JsonObject
        {
            ["id"] = sv.Id, ["name"] = sv.Name, ["host"] = sv.Host,
        }).ToArray()),
        ["notifyAuto"] = s.NotifyAuto,
        ["launchAtLogin"] = s.LaunchAtLogin,
        ["defaultExcludes"] = ToArray(s.DefaultExcludes),
        ["m365App"] = new JsonObject
        {
            ["clientId"] = s.M365App.ClientId,
            ["redirectUri"] = s.M365App.RedirectUri,
        },
    };

    // ---------- Lese-Helfer ----------

    private static TEnum ParseEnum<TEnum>(string? raw, Dictionary<TEnum, string> map, TEnum fallback) where TEnum : struct
    {
        // Scans the map for an exact ordinal match. A null or unknown token gives the fallback,
        // e.g. "Max" for compression reads as Normal, not Max.
        if (raw == null) return fallback;
        foreach (var (key, value) in map)
            if (value == raw) return key;
        return fallback;
    }

    /// <summary>
    /// Each getter returns null when the key is missing, holds JSON null, holds an object or array,
    /// or holds a value of the wrong kind. For example, "auto": "true" as a string makes GetBool
    /// null, so the flag becomes false.
    /// </summary>
    private static string? GetString(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool? GetBool(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// A fractional number such as 3.5, or one beyond int range, fails TryGetValue&lt;int&gt; and
    /// yields null.
    /// </summary>
    private static int? GetInt(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    private static long? GetLong(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<long>(out var l) ? l : null;

    /// <summary>
    /// Integer literals are accepted too, so "autoIntervalHours": 6 reads as 6.0.
    /// </summary>
    private static double? GetDouble(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>
    /// Null is returned only when the key is not an array, and that triggers the callers' defaults.
    /// Non-string elements are skipped rather than failing the list.
    /// </summary>
    private static List<string>? GetStringList(JsonObject o, string key)
    {
        if (o[key] is not JsonArray arr) return null;
        var list = new List<string>();
        foreach (var node in arr)
            if (node is JsonValue v && v.TryGetValue<string>(out var s)) list.Add(s);
        return list;
    }

    /// <summary>
    /// Text that is not valid Base64 yields null, the same as a missing key, instead of an
    /// exception.
    /// </summary>
    private static byte[]? GetBase64(JsonObject o, string key)
    {
        if (GetString(o, key) is not { } s) return null;
        try { return System.Convert.FromBase64String(s); }
        catch (System.FormatException) { return null; }
    }

    /// <summary>
    /// Each element is cast to JsonNode so that the array matches the element type the JsonArray
    /// constructor takes.
    /// </summary>
    private static JsonNode ToArray(IEnumerable<string> values) =>
        new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray());
}
