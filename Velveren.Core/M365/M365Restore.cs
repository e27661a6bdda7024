/*
 * Reads a local mailbox backup in which each mailbox folder holds an index.jsonl and message
 * bodies sit in a shared store under _store/blobs keyed by their sha256. From it the code lists
 * mailboxes, folders and messages, writes preview and export .eml files, and uploads messages back
 * through Microsoft Graph. Each public operation first re-parses the mailbox index with Records
 * and then loads each message's bytes through BlobPath. Export and preview write CRLF-to-LF copies
 * named by FileName. Restore uploads the raw bytes, skips messages whose Message-ID already
 * exists, and resolves target folders through EnsureFolderAsync with a cache that lives for one
 * call.
 */
using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>Restore aus einem lokalen M365-Backup: mailboxweise Browse-Daten aus index.jsonl,
/// Export als .eml mit Ordnerstruktur, Wiederherstellung per Microsoft Graph.</summary>
public static class M365Restore
{
    /// <summary>
    /// One parsed index line; Sha256 is the key that BlobPath turns into the path of the stored
    /// message bytes.
    /// </summary>
    internal sealed record Record(
        string Id, string Folder, string Subject, string From, string Received,
        int Size, bool HasAttachments, string Sha256);

    public sealed record MailboxArchive(string Name, int Messages);
    public sealed record FolderSummary(string Path, int Count);
    public sealed record MessageInfo(
        string Id, string Folder, string Subject, string From, string Received,
        int Size, bool HasAttachments)
    {
        /// <summary>
        /// Computed from Received on every access, so an unparsable timestamp shows up here without
        /// changing the raw string.
        /// </summary>
        public DateTimeOffset? ReceivedDate => Fmt.ParseISO(Received);
    }
    /// <summary>
    /// Missing counts selected records whose blob could not be read; Bytes sums the LF-normalised
    /// sizes actually written.
    /// </summary>
    public sealed record ExportResult(int Written, int Missing, long Bytes);
    public sealed record RestoreResult(int Restored, int Skipped, int Missing);

    /// <summary>Mailboxen mit Archiv — Ordner mit index.jsonl; versteckte Ordner
    /// (Name beginnt mit '.') entfallen.</summary>
    public static List<MailboxArchive> ListMailboxes(string target)
    {
        var mailboxes = new List<MailboxArchive>();
        IEnumerable<string> dirs;
        // An unreadable or absent backup root yields an empty list instead of an exception.
        try { dirs = Directory.EnumerateDirectories(target); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return mailboxes; }
        foreach (var dir in dirs)
        {
            var name = Path.GetFileName(dir);
            if (name.StartsWith('.')) continue;
            var index = Path.Combine(dir, "index.jsonl");
            if (!File.Exists(index)) continue;
            // The count is the number of distinct ids, because Records collapses duplicate lines;
            // the whole index is parsed once per mailbox.
            mailboxes.Add(new MailboxArchive(name, Records(index).Count));
        }
        // Ordinal comparison, so names starting with uppercase letters sort before lowercase ones.
        return mailboxes.OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>Ordner-Pseudopfade mit Nachrichtenzahl, alphabetisch (voller Pfad) sortiert.</summary>
    public static List<FolderSummary> FolderSummaries(string target, string mailbox)
    {
        var index = Path.Combine(target, mailbox, "index.jsonl");
        var counts = new Dictionary<string, int>();
        foreach (var r in Records(index))
        {
            // GetValueOrDefault gives 0 for a folder seen for the first time, so its first message
            // stores 1.
            counts[r.Folder] = counts.GetValueOrDefault(r.Folder) + 1;
        }
        return counts.Select(kv => new FolderSummary(kv.Key, kv.Value))
            .OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
    }

    /// <summary>Alle Nachrichten einer Mailbox, neueste zuerst.</summary>
    public static List<MessageInfo> ListMessages(string target, string mailbox)
    {
        var index = Path.Combine(target, mailbox, "index.jsonl");
        return Records(index).Select(r => new MessageInfo(
            r.Id, r.Folder, r.Subject, r.From, r.Received, r.Size, r.HasAttachments))
            .OrderByDescending(m => m.Received, StringComparer.Ordinal).ToList();
    }

    /// <summary>Nachricht ins Vorschau-Verzeichnis schreiben und Pfad zurückgeben. Dateiname
    /// enthält Datum + Subject + id-Hash, damit gleichnamige Nachrichten sich nicht überschreiben.</summary>
    public static string PreviewFile(string target, string mailbox, MessageInfo message)
    {
        var index = Path.Combine(target, mailbox, "index.jsonl");
        // The index is parsed again here, and the message is found by id only, not by folder.
        var record = Records(index).FirstOrDefault(r => r.Id == message.Id)
            ?? throw new BackupException("Nachricht nicht im Index gefunden.");
        byte[] data;
        try { data = File.ReadAllBytes(BlobPath(target, record.Sha256)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unlike export and restore, a missing blob aborts the preview instead of being
            // counted.
            throw new BackupException("Blob fehlt für Nachricht " + record.Id + ".");
        }
        var dir = PreviewRoot();
        Directory.CreateDirectory(dir);
        // The id-derived suffix keeps two messages with the same date and subject apart, while
        // previewing the same message again overwrites its earlier file.
        var name = M365Engine.SafeName(FileName(record) + " " + ShortHash(record.Id), "unbenannt");
        var path = Path.Combine(dir, name + ".eml");
        File.WriteAllBytes(path, LfNormalized(data));
        return path;
    }

    /// <summary>Vorschau-Verzeichnis aufräumen; Fehler ignorieren.</summary>
    public static void CleanupPreviews()
    {
        // Removes the whole shared preview directory recursively, including every file earlier
        // calls wrote.
        try { Directory.Delete(PreviewRoot(), true); }
        catch { }
    }

    private static string PreviewRoot() => Path.Combine(Path.GetTempPath(), "velveren-preview");

    /// <summary>Kurzer, stabiler Anhängsel aus FNV-1a (string.GetHashCode ist pro Prozess zufällig).</summary>
    private static string ShortHash(string text)
    {
        // 32-bit FNV-1a: XOR each UTF-8 byte, then multiply; the uint product wraps modulo 2^32 in
        // the default unchecked context.
        const uint fnvOffset = 2166136261, fnvPrime = 16777619;
        var h = fnvOffset;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
        {
            h = (h ^ b) * fnvPrime;
        }
        const string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        var sb = new System.Text.StringBuilder();
        // Base-36 digits, most significant first; for example 71 gives 'z' then '1', so "1z". The
        // do-while makes 0 yield "0", and at most seven digits appear because 36^7 exceeds 2^32.
        do
        {
            sb.Insert(0, chars[(int)(h % 36)]);
            h /= 36;
        } while (h > 0);
        return sb.ToString();
    }

    /// <summary>Exportiert ausgewählte Nachrichten als .eml unter
    /// destination/%mailbox-safe%/Ordnerpfad/…. Ordnernamen werden filesystem-sicher,
    /// Kollisionen im Zielordner per „ 2“-Suffix (fortlaufend) aufgelöst.</summary>
    public static ExportResult ExportEml(
        string target, string mailbox,
        IReadOnlySet<string>? folders, IReadOnlySet<string>? messageIds = null,
        string destination = "", Func<bool>? isCancelled = null, Action<int, int>? progress = null)
    {
        var index = Path.Combine(target, mailbox, "index.jsonl");
        // A null filter set means no restriction on that criterion; both filters must match.
        var items = Records(index).Where(r => (folders == null || folders.Contains(r.Folder)) &&
            (messageIds == null || messageIds.Contains(r.Id))).ToList();
        // An empty selection, including a missing or empty index, is reported as an error rather
        // than as a zero result.
        if (items.Count == 0) throw new BackupException("Keine Nachrichten für die Auswahl gefunden.");

        var root = Path.Combine(destination, M365Engine.SafeName(mailbox, "unbenannt"));
        int written = 0, missing = 0;
        long bytes = 0;
        // Names are tracked per target folder, ignoring case, only within this call; files already
        // on disk from earlier exports are overwritten.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in items)
        {
            // Checked before each message; files already written stay on disk when cancellation
            // throws.
            if (isCancelled != null && isCancelled()) throw new BackupCancelledException();
            byte[] data;
            try { data = File.ReadAllBytes(BlobPath(target, record.Sha256)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // No progress call here; the next successful write reports written plus missing
                // together.
                missing++;
                continue;
            }
            data = LfNormalized(data);
            // Each non-empty '/' segment becomes a sanitised subdirectory, so "Inbox//Projekte"
            // maps to root/Inbox/Projekte, and a folder string with no segments writes straight
            // into root.
            var dir = record.Folder.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Aggregate(root, (acc, seg) => Path.Combine(acc, M365Engine.SafeName(seg, "unbenannt")));
            Directory.CreateDirectory(dir);
            var baseName = FileName(record);
            var fileBase = baseName;
            var k = 2;
            // The first file keeps its base name and later ones get " 2", " 3" and so on; the key
            // joins directory and name with '|'.
            while (used.Contains(dir + "|" + fileBase))
            {
                fileBase = baseName + " " + k;
                k++;
            }
            used.Add(dir + "|" + fileBase);
            File.WriteAllBytes(Path.Combine(dir, fileBase + ".eml"), data);
            written++;
            bytes += data.Length;
            progress?.Invoke(written + missing, items.Count);
        }
        return new ExportResult(written, missing, bytes);
    }

    /// <summary>Schreibt die ausgewählten Nachrichten über Microsoft Graph zurück in die
    /// Mailbox, Ordnerstruktur bei Bedarf als Mailordner neu angelegt. Nachrichten,
    /// deren Internet-Message-ID bereits am Ziel existiert, werden übersprungen.</summary>
    public static async Task<RestoreResult> RestoreToMailboxAsync(
        string target, string mailbox,
        IReadOnlySet<string>? folders, GraphClient graph,
        IReadOnlySet<string>? messageIds = null,
        Func<bool>? isCancelled = null, Action<int, int>? progress = null)
    {
        var index = Path.Combine(target, mailbox, "index.jsonl");
        var selected = Records(index).Where(r => (folders == null || folders.Contains(r.Folder)) &&
            (messageIds == null || messageIds.Contains(r.Id))).ToList();
        if (selected.Count == 0) throw new BackupException("Keine Nachrichten für die Auswahl gefunden.");

        var basePath = "/users/" + mailbox;
        // Shared by all records of this call, so each folder path is looked up or created through
        // Graph only once.
        var folderIds = new Dictionary<string, string>(); // Ordnerpfad → Ziel-Folder-id
        int restored = 0, skipped = 0, missing = 0;

        foreach (var record in selected)
        {
            if (isCancelled != null && isCancelled()) throw new BackupCancelledException();
            byte[] mime;
            try { mime = File.ReadAllBytes(BlobPath(target, record.Sha256)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                missing++;
                progress?.Invoke(restored + skipped + missing, selected.Count);
                continue;
            }
            // Dedup: Message-ID aus den ersten 64 KiB parsen, Ziel-Suche per Graph-Filter —
            // existiert die Nachricht, wird nichts geschrieben.
            var internetId = InternetMessageId(mime);
            // Without a parsable Message-ID there is no existence check, and the message is always
            // imported.
            if (internetId != null && await MessageExistsAsync(graph, basePath, internetId))
            {
                skipped++;
                progress?.Invoke(restored + skipped + missing, selected.Count);
                continue;
            }
            // Folders are resolved only for messages that will actually be imported, so skipped or
            // missing ones create no folders.
            var folderId = await EnsureFolderAsync(graph, basePath, record.Folder, folderIds);
            // MIME-Import als neue Nachricht, danach Move in den Zielordner.
            var response = await graph.RequestDataAsync(
                basePath + "/messages", "POST", System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(mime)),
                "text/plain");
            JsonObject? created = null;
            // A malformed response is swallowed here and ends in the exception below, which stops
            // the remaining records while earlier imports stay in the mailbox.
            try { created = System.Text.Json.Nodes.JsonNode.Parse(response) as JsonObject; } catch { }
            var messageId = created != null ? created.Str("id") : null;
            if (messageId == null) throw new BackupException("Import fehlgeschlagen: unerwartete Antwort von Microsoft Graph.");
            await graph.SendJsonAsync("POST", basePath + "/messages/" + messageId + "/move",
                new JsonObject { ["destinationId"] = folderId });
            restored++;
            progress?.Invoke(restored + skipped + missing, selected.Count);
        }
        return new RestoreResult(restored, skipped, missing);
    }

    /// <summary>Internet-Message-ID (Wert wie im Header, samt spitzen Klammern) aus dem MIME-Header.</summary>
    internal static string? InternetMessageId(byte[] mime)
    {
        // Only the first 64 KiB are examined; a Message-ID header beyond that is not found.
        var head = mime.AsSpan(0, Math.Min(64 * 1024, mime.Length)).ToArray();
        string text;
        // UTF8.GetString replaces invalid bytes with U+FFFD instead of throwing, so the check
        // below is what switches to Latin-1 for non-UTF-8 headers.
        try { text = System.Text.Encoding.UTF8.GetString(head); }
        catch { text = System.Text.Encoding.Latin1.GetString(head); }
        if (text.Contains('�')) text = System.Text.Encoding.Latin1.GetString(head);
        // Line endings are unified first so that the first blank line, which ends the header
        // block, is found for both CRLF and LF input.
        var headers = text.Replace("\r\n", "\n").Split("\n\n")[0];
        // RFC-5322-Faltung auflösen: Fortsetzungszeilen an die vorige Zeile anhängen.
        var unfolded = new List<string>();
        foreach (var line in headers.Split('\n'))
        {
            // A line starting with space or tab continues the previous header; a leading
            // continuation line with nothing before it is kept as its own line.
            if ((line.StartsWith(' ') || line.StartsWith('\t')) && unfolded.Count > 0)
            {
                unfolded[^1] += " " + line.Trim();
            }
            else
            {
                unfolded.Add(line);
            }
        }
        foreach (var line in unfolded)
        {
            // The first Message-ID header wins, matched case-insensitively; "Message-ID: <a@b>"
            // yields "<a@b>", and an empty value returns null without checking later headers.
            if (!line.StartsWith("message-id:", StringComparison.OrdinalIgnoreCase)) continue;
            var value = line["message-id:".Length..].Trim();
            return value.Length == 0 ? null : value;
        }
        return null;
    }

    private static async Task<bool> MessageExistsAsync(GraphClient graph, string basePath, string internetMessageId)
    {
        // OData string literals escape a single quote by doubling it; the whole filter is then
        // URL-encoded.
        var escaped = internetMessageId.Replace("'", "''");
        var filter = Uri.EscapeDataString("internetMessageId eq '" + escaped + "'");
        var data = await graph.RequestJsonAsync(
            basePath + "/messages?$filter=" + filter + "&$select=id&$top=1");
        // $top=1 keeps the response small, since any single match means the message exists.
        return data.Arr("value").Objects().Any();
    }

    /// <summary>Legt jeden Pfadbestandteil als Mailordner an (erste Ebene oben in der Mailbox,
    /// weitere als Unterordner) oder nutzt einen vorhandenen gleichnamigen; liefert die id des
    /// letzten Bestandteils. cache mappt Ordnerpfad → Ordner-id.</summary>
    private static async Task<string> EnsureFolderAsync(
        GraphClient graph, string basePath, string path, Dictionary<string, string> cache)
    {
        // A cache hit for the full path avoids all Graph requests.
        if (cache.TryGetValue(path, out var cached)) return cached;
        string? parentId = null;
        var currentPath = "";
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            currentPath = currentPath.Length == 0 ? segment : currentPath + "/" + segment;
            // Cached prefixes are reused, so sibling paths such as "A/B" and "A/C" look up "A"
            // only once.
            if (cache.TryGetValue(currentPath, out var inCache)) { parentId = inCache; continue; }
            // First-level segments are searched among the mailbox's top folders, deeper ones among
            // the previous folder's child folders.
            var listPath = parentId == null ? basePath + "/mailFolders" : basePath + "/mailFolders/" + parentId + "/childFolders";
            var escaped = segment.Replace("'", "''");
            var filter = Uri.EscapeDataString("displayName eq '" + escaped + "'");
            // The first folder with an equal displayName is reused; a new one is created only when
            // none matches.
            var existing = (await graph.RequestJsonAsync(listPath + "?$filter=" + filter)).Arr("value")
                .Objects().FirstOrDefault();
            var existingId = existing != null ? existing.Str("id") : null;
            string id;
            if (existingId != null)
            {
                id = existingId;
            }
            else
            {
                var createdId = (await graph.SendJsonAsync("POST", listPath, new JsonObject { ["displayName"] = segment })).Str("id");
                if (createdId == null) throw new BackupException("Ordner „" + segment + "“ konnte nicht angelegt werden.");
                id = createdId;
            }
            cache[currentPath] = id;
            parentId = id;
        }
        // A path with no non-empty segments never sets parentId and ends in this exception.
        return parentId ?? throw new BackupException("Ungültiger Ordnerpfad: " + path);
    }

    /// <summary>Blob-Bytes von CRLF auf LF normalisieren; einzelne CR bleiben erhalten.</summary>
    internal static byte[] LfNormalized(byte[] data)
    {
        // Input without any CR is returned as the same array, not a copy.
        if (!data.Contains((byte)0x0D)) return data;
        var result = new List<byte>(data.Length);
        var previous = (byte)0;
        foreach (var b in data)
        {
            // A CR is held back until the next byte: "A\r\nB\rC" becomes "A\nB\rC", because only
            // the CR followed by LF is dropped.
            if (previous == 0x0D && b != 0x0A) result.Add(0x0D);
            if (b != 0x0D) result.Add(b);
            previous = b;
        }
        // A CR as the very last byte has no successor to decide on, so it is emitted here.
        if (previous == 0x0D) result.Add(0x0D);
        return result.ToArray();
    }

    /// <summary>
    /// The digest needs at least four characters; "abcd…" maps to _store/blobs/ab/cd/abcd….
    /// </summary>
    internal static string BlobPath(string target, string digest) =>
        Path.Combine(target, "_store", "blobs", digest[..2], digest[2..4], digest);

    internal static List<Record> Records(string indexPath)
    {
        string text;
        // An unreadable index means zero records, which the callers treat as no messages.
        try { text = File.ReadAllText(indexPath, System.Text.Encoding.UTF8); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new List<Record>(); }
        var byId = new Dictionary<string, Record>();
        var order = new List<string>();
        // Splitting on LF only leaves a trailing CR on CRLF lines, which the JSON parser accepts
        // as whitespace.
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            JsonObject? obj = null;
            try { obj = System.Text.Json.Nodes.JsonNode.Parse(line) as JsonObject; } catch { }
            var id = obj != null ? obj.Str("id") : null;
            var sha = obj != null ? obj.Str("sha256") : null;
            // Invalid JSON and lines missing id or sha256 are skipped silently.
            if (id == null || sha == null || obj == null) continue;
            // A later line with the same id replaces the earlier record but keeps the position
            // where that id first appeared.
            if (!byId.ContainsKey(id)) order.Add(id);
            byId[id] = new Record(
                id, obj.Str("folder") ?? "unbekannt", obj.Str("subject") ?? "",
                obj.Str("from") ?? "", obj.Str("received") ?? "",
                obj.Int("size") ?? 0, obj.Bool("hasAttachments") ?? false, sha);
        }
        return order.Select(id => byId[id]).ToList();
    }

    /// <summary>Dateiname YYYY-MM-DD HHmm + Subject (lokal), 60 Zeichen, säubern.</summary>
    internal static string FileName(Record record)
    {
        var dateStr = "ohne-datum";
        var received = Fmt.ParseISO(record.Received);
        if (received != null)
        {
            // Converted to this machine's local time zone, so the same message can get different
            // names on different machines.
            dateStr = received.Value.ToLocalTime().ToString("yyyy-MM-dd HHmm",
                System.Globalization.CultureInfo.InvariantCulture);
        }
        var subject = record.Subject.Trim();
        // Subjects are trimmed and cut to 60 UTF-16 characters before sanitising; an empty subject
        // becomes "Ohne Betreff".
        var sub = subject.Length == 0 ? "Ohne Betreff" : subject[..Math.Min(60, subject.Length)];
        return M365Engine.SafeName(dateStr + " " + sub, "unbenannt");
    }
}
