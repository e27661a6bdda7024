/*
 * Backs up Microsoft Teams messages through Graph and exports them again as HTML. ListScopesAsync
 * builds one scope per team and one for all chats. CollectMessagesAsync pages through each scope's
 * getAllMessages resource, filtered by a since timestamp when one is given. BackupTeamsScope
 * stores every message as canonical JSON in the content-addressed BlobStore, appends index lines
 * and updates the scope manifest, whose Since drives the next incremental run. ExportArchive reads
 * the manifest's id-to-hash map back from the blob directory, and BackedUpScopes finds such
 * manifests under a target directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>Teams — Chat-Nachrichten der Benutzerkonten + alle Nachrichten aller Kanäle aller
/// Teams. Bewegt sich auf der Microsoft-Graph-API.</summary>
public static class M365Teams
{
    /// <summary>Die zu sichernden Unterhaltungs-Knoten: je Team ein Knoten (alle Kanäle), einer für
    /// alle Chats. Der Kanal-Name steht als Anzeige-Wert bereit.</summary>
    internal sealed record TeamsScope(string Label, IReadOnlyList<string> RootComponents,
        string Resource, Dictionary<string, string> Channels);

    /// <summary>Arbeitsstand eines Knotens während eines Backup-Laufs.</summary>
    internal sealed class TeamsWork
    {
        public required TeamsScope Scope { get; init; }
        public required string Root { get; init; }
        public required TeamsManifest Manifest { get; init; }
        public required string ManifestPath { get; init; }
        public required List<JsonObject> Messages { get; init; }
        /// <summary>
        /// Position of this scope's row in the rows list that BackupTeamsScope increments once per
        /// stored message.
        /// </summary>
        public required int RowIndex { get; init; }
    }

    /// <summary>
    /// Teams without an id are skipped, and a missing displayName falls back to the id; the chats
    /// scope is always appended last, even when no team is returned.
    /// </summary>
    internal static async Task<List<TeamsScope>> ListScopesAsync(GraphClient graph)
    {
        var scopes = new List<TeamsScope>();
        foreach (var team in await graph.PagedAsync("/teams"))
        {
            var id = team.Str("id");
            if (id == null) continue;
            var name = team.Str("displayName") ?? id;
            // Maps channel id to display name, later merged into the manifest so the export can
            // name its files.
            var channels = new Dictionary<string, string>();
            // Kanäle liegen unter "channelIdentity.channelId" in den Nachrichten; der Name nur hier.
            foreach (var ch in await graph.PagedAsync($"/teams/{id}/channels"))
            {
                if (ch.Str("id") is { } cid)
                    channels[cid] = ch.Str("displayName") ?? cid;
            }
            scopes.Add(new TeamsScope($"Teams · {name}", ["Teams", M365Engine.SafeName(name, "unbenannt")],
                $"/teams/{id}/channels/getAllMessages", channels));
        }
        // The chats scope carries an empty channel map, so its export files are named after the
        // chat id.
        scopes.Add(new TeamsScope("Teams · Chats", ["Teams", "Chats"],
            "/chats/getAllMessages", new Dictionary<string, string>()));
        return scopes;
    }

    /// <summary>Sammelt alle Nachrichten eines Knotens, optional nur aktuelle (lastModifiedDateTime
    /// gt since — OData-Filter des getAllMessages-Endpunkts). Systemereignisse
    /// (messageType != "message") fliegen raus.</summary>
    internal static async Task<List<JsonObject>> CollectMessagesAsync(GraphClient graph,
        string resource, string since, RateLimiter? limiter, Func<bool> isCancelled)
    {
        string? next = resource;
        // An empty since means a full collection without a filter; otherwise the whole expression
        // is URL-escaped, so its spaces become %20 in the query.
        if (since.Length > 0)
        {
            var filter = "lastModifiedDateTime gt " + since;
            next = resource + "?$filter=" + Uri.EscapeDataString(filter);
        }
        var messages = new List<JsonObject>();
        while (next != null)
        {
            // Cancellation is checked before each page request; throwing discards everything
            // collected so far for this scope.
            if (isCancelled()) throw new BackupCancelledException();
            var page = await graph.RequestJsonAsync(next, null, limiter);
            foreach (var m in page.Arr("value").Objects())
            {
                // Messages without an id are dropped; a missing messageType is kept, and only
                // values other than "message" are filtered out.
                if (m.Str("id") == null) continue;
                if (m.Str("messageType") is string mt && mt != "message") continue;
                messages.Add(m);
            }
            // The nextLink is used unchanged as the next request, and the loop ends on the first
            // page that has none.
            next = page.Str("@odata.nextLink");
        }
        return messages;
    }

    /// <summary>
    /// Grouping key for the export: channel id for channel messages, chatId for chat messages, "?"
    /// when neither is present.
    /// </summary>
    internal static string ChannelKey(JsonObject msg) =>
        msg.Obj("channelIdentity")?.Str("channelId") ?? msg.Str("chatId") ?? "?";

    /// <summary>Kanonischer Inhalt einer Nachricht: rekursiv nach Schlüsseln sortiertes JSON — gleicher
    /// Inhalt → gleiche Bytes → gleiches Blob-Hash (Deduplikation).</summary>
    internal static byte[] CanonicalJson(JsonObject msg) =>
        Encoding.UTF8.GetBytes(SortKeys(msg).ToJsonString());

    /// <summary>
    /// Objects are rebuilt in ordinal key order, while arrays keep their element order. Leaves are
    /// deep-cloned because a JsonNode cannot be attached to a second parent. Example:
    /// {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}.
    /// </summary>
    private static JsonNode? SortKeys(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => KeyValuePair.Create(kv.Key, SortKeys(kv.Value)))),
        JsonArray arr => new JsonArray(arr.Select(SortKeys).ToArray()),
        _ => node?.DeepClone()
    };

    /// <summary>Legt die gesammelten Nachrichten eines Knotens als Blobs ab, hängt sie an dessen Index an
    /// und aktualisiert das Manifest (Nachrichten, Kanal-Namen, Stand, Läufe).</summary>
    internal static void BackupTeamsScope(TeamsWork tw, BlobStore store,
        List<MailboxProgress> rows, M365Engine.Totals totals, int totalItems, string label,
        Func<bool> isCancelled, Action<BackupProgress> progress)
    {
        Directory.CreateDirectory(tw.Root);
        var indexPath = Path.Combine(tw.Root, "index.jsonl");
        var entries = new List<JsonObject>();
        // Starts at the previous Since and is raised to the largest lastModifiedDateTime seen;
        // ordinal comparison orders ISO timestamps of one format chronologically.
        var newSince = tw.Manifest.Since;
        foreach (var m in tw.Messages)
        {
            if (isCancelled()) throw new BackupCancelledException();
            var canonical = CanonicalJson(m);
            // Put returns the content hash and whether the blob was new. Downloaded counts every
            // message, but Stored counts only new bytes, so an unchanged message fetched again
            // adds its length to Downloaded only.
            var (hash, added) = store.Put(canonical);
            var from = m.Obj("from")?.Obj("user")?.Str("displayName") ?? "";
            var modified = m.Str("lastModifiedDateTime") ?? "";
            entries.Add(new JsonObject
            {
                ["id"] = m.Str("id") ?? "", ["channel"] = ChannelKey(m), ["from"] = from,
                ["created"] = m.Str("createdDateTime"), ["modified"] = modified, ["sha256"] = hash
            });
            if (string.CompareOrdinal(modified, newSince) > 0) newSince = modified;
            totals.Downloaded += canonical.Length;
            if (added) totals.Stored += canonical.Length;
            totals.Done++;
            rows[tw.RowIndex].Done++;
            // Progress reports item counts in the byte fields, marked by Unit = Items, and passes
            // the shared rows list for per-scope display.
            progress(new BackupProgress
            {
                Phase = BackupPhase.Download, Unit = ProgressUnit.Items,
                Message = $"{totals.Done}/{totalItems} Elemente",
                DoneBytes = totals.Done, TotalBytes = totalItems, Label = label, Mailboxes = rows
            });
        }
        // Index and manifest are written only after the loop, so a cancellation leaves already
        // stored blobs without index lines. An edited message gets a new index line, and its
        // manifest entry is overwritten with the newest hash.
        if (entries.Count > 0)
        {
            M365Engine.AppendIndex(indexPath, entries);
            foreach (var e in entries)
            {
                if (e.Str("id") is { } id && e.Str("sha256") is { } h)
                    tw.Manifest.Messages[id] = h;
            }
        }
        // Channel names are merged into the existing map, so names of channels no longer returned
        // stay in the manifest.
        foreach (var (cid, cname) in tw.Scope.Channels)
            tw.Manifest.Channels[cid] = cname;
        // Since keeps its old value when no message carried a modification time.
        if (newSince.Length > 0) tw.Manifest.Since = newSince;
        // Runs are kept newest first and trimmed to RunsLimit entries.
        tw.Manifest.Runs.Insert(0, new TeamsManifest.RunRecord(Fmt.Iso(DateTimeOffset.UtcNow), entries.Count, 0));
        if (tw.Manifest.Runs.Count > TeamsManifest.RunsLimit)
            tw.Manifest.Runs.RemoveRange(TeamsManifest.RunsLimit, tw.Manifest.Runs.Count - TeamsManifest.RunsLimit);
        tw.Manifest.Save(tw.ManifestPath);
    }

    /// <summary>
    /// The ampersand is replaced first so the entities produced by the later replacements are not
    /// escaped again.
    /// </summary>
    internal static string HtmlEscape(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Exportiert einen Teams-Backup-Knoten als HTML — je Kanal eine Datei, chronologisch,
    /// Absender + Datum + Inhalt (Inhalte liegen bereits als HTML vor). Rückgabe: Anzahl Nachrichten.
    /// <paramref name="progress"/> meldet (erledigte, gesamte) Nachrichten.</summary>
    public static int ExportArchive(string scopeRoot, string storeRoot, string dest,
        Func<bool>? isCancelled = null, Action<int, int>? progress = null)
    {
        var manifest = TeamsManifest.Load(Path.Combine(scopeRoot, "manifest.json"));
        var blobs = Path.Combine(storeRoot, "blobs");
        var byChannel = new Dictionary<string, List<JsonObject>>();
        foreach (var (id, hash) in manifest.Messages)
        {
            if (isCancelled is not null && isCancelled()) throw new BackupCancelledException();
            // Blobs sit under two directory levels taken from the hash: a hash starting "3fa9" is
            // read from blobs/3f/a9/3fa9….
            var path = Path.Combine(blobs, hash[..2], hash.Substring(2, 2), hash);
            JsonObject? msg = null;
            try { if (File.Exists(path)) msg = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
            catch { /* kaputtes Blob → unten Fehler */ }
            // A missing or unparsable blob aborts the whole export instead of skipping the
            // message.
            if (msg is null) throw new BackupException($"Blob fehlt für Nachricht {id} ({hash})");
            var key = ChannelKey(msg);
            if (!byChannel.TryGetValue(key, out var list))
                byChannel[key] = list = [];
            list.Add(msg);
        }
        Directory.CreateDirectory(dest);
        // The total is counted after all blobs are loaded, so progress reports against a fixed
        // denominator.
        var totalMsgs = byChannel.Values.Sum(m => m.Count);
        var exported = 0;
        foreach (var (key, msgsChan) in byChannel.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // Channels missing from the manifest's name map, such as chats, use their key as title
            // and file name.
            var name = manifest.Channels.TryGetValue(key, out var cn) ? cn : key;
            // Sorting by creation time, then by id, gives a stable order even for equal or missing
            // timestamps.
            var sorted = msgsChan.OrderBy(m => m.Str("createdDateTime") ?? "", StringComparer.Ordinal)
                .ThenBy(m => m.Str("id") ?? "", StringComparer.Ordinal).ToList();
            var sb = new StringBuilder();
            foreach (var msg in sorted)
            {
                if (isCancelled is not null && isCancelled()) throw new BackupCancelledException();
                var from = msg.Obj("from")?.Obj("user")?.Str("displayName") ?? "?";
                var content = msg.Obj("body")?.Str("content") ?? "";
                // HTML bodies are inserted as they are; any other content type is escaped as plain
                // text.
                if (msg.Obj("body")?.Str("contentType") != "html")
                    content = HtmlEscape(content);
                var when = msg.Str("createdDateTime") ?? "";
                sb.Append("<div class=\"msg\"><div class=\"head\"><b>").Append(HtmlEscape(from))
                    .Append("</b> · ").Append(HtmlEscape(when)).Append("</div><div class=\"body\">")
                    .Append(content).Append("</div></div>");
                exported++;
                if (progress is not null) progress(exported, totalMsgs);
            }
            var html = "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>" + HtmlEscape(name)
                + "</title><style>body{font-family:'Segoe UI',sans-serif;max-width:800px;margin:24px auto;padding:0 16px}"
                + ".msg{border-bottom:1px solid #ddd;padding:10px 0}.head{font-size:13px;color:#555;margin-bottom:4px}"
                + ".body{font-size:14px;white-space:pre-wrap}</style></head><body><h1>" + HtmlEscape(name)
                + "</h1>" + sb + "</body></html>";
            File.WriteAllText(Path.Combine(dest, M365Engine.SafeName(name, "unbenannt") + ".html"), html, new UTF8Encoding(false));
        }
        return exported;
    }

    /// <summary>Listet die unter einem Ziel gesicherten Teams-Knoten (Manifest mit "since" und "channels"):
    /// (Pfad relativ zum Ziel, Verzeichnis), sortiert nach dem relativen Pfad.</summary>
    public static List<(string, string)> BackedUpScopes(string target)
    {
        var root = Path.GetFullPath(target);
        // The trailing separator makes the prefix test match on directory boundaries, so /data
        // does not claim /data2/manifest.json as a subfolder.
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var scopes = new List<(string, string)>();
        IEnumerable<string> files;
        // An unreadable or missing target yields an empty list instead of an exception.
        try { files = Directory.EnumerateFiles(root, "manifest.json", SearchOption.AllDirectories); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        foreach (var file in files)
        {
            JsonObject? manifest = null;
            try { manifest = JsonNode.Parse(File.ReadAllText(file)) as JsonObject; }
            catch { /* unlesbares Manifest → übersprungen */ }
            // Only manifests with a string "since" and a "channels" object count as Teams scopes;
            // all other manifest.json files are ignored.
            if (manifest is null || manifest.Str("since") is null || manifest.Obj("channels") is null) continue;
            var dir = Path.GetDirectoryName(file)!;
            // A manifest directly in the target does not start with rootWithSep and falls back to
            // the target's own folder name; nested paths use '/', such as "Teams/Chats".
            var rel = dir.StartsWith(rootWithSep, StringComparison.Ordinal)
                ? dir[rootWithSep.Length..].Replace(Path.DirectorySeparatorChar, '/')
                : Path.GetFileName(dir);
            scopes.Add((rel, dir));
        }
        return scopes.OrderBy(s => s.Item1, StringComparer.Ordinal).ToList();
    }
}
