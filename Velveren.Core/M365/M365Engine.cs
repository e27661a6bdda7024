/*
 * Backs up Microsoft 365 through Microsoft Graph in two phases. The scan phase lists users, walks
 * each mailbox's folder tree and follows delta links to collect new and removed message ids, then
 * gathers OneDrive, SharePoint and Teams changes. The download phase fetches raw message bytes
 * four at a time, writes them into one shared blob store, appends index lines and updates each
 * mailbox's manifest folder by folder. RunAsync drives both phases and reports every step through
 * one shared list of progress rows that work items address by index. The manifest keeps delta
 * links and known message ids, so a later run fetches only what changed.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>
/// Sicherung für Microsoft 365 per Microsoft Graph: je Postfach die Ordner samt der
/// Nachrichten, die seit dem letzten Lauf hinzugekommen sind, dazu wahlweise OneDrive,
/// SharePoint und Teams. Die Nachrichten landen als RFC822-Rohdaten im Blob-Speicher;
/// Ordnerstruktur und ein durchsuchbarer Index liegen daneben.
/// </summary>
public static class M365Engine {
    /// <summary>
    /// Fields requested on every delta page; BackupMailboxAsync reads subject, receivedDateTime,
    /// from, hasAttachments and internetMessageId from these items when it builds index records.
    /// </summary>
    internal const string MsgFields =
        "id,subject,receivedDateTime,sentDateTime,from,hasAttachments,internetMessageId,isRead";

    /// <summary>Eine Postfach-E-Mail als sicherer Ordnername (auch Benutzer- und Ordnernamen).</summary>
    public static string SafeName(string name, string fallback = "unbenannt") {
        var sb = new StringBuilder();
        foreach (char ch in name.Trim()) sb.Append("<>:\"/\\|?*".Contains(ch) || ch < 32 ? '_' : ch);
        string s = sb.ToString().Trim('.', ' ');
        // A name made only of dots, spaces or nothing falls back to the given default.
        if (s.Length == 0) s = fallback;
        // Cuts to the first 80 UTF-16 chars, with no check for a clash after cutting.
        return s.Length <= 80 ? s : s[..80];
    }

    /// <summary>Prüft die Zugangsdaten und listet die verfügbaren Postfächer (→ konfigurieren).</summary>
    public static async Task<List<MailboxInfo>> VerifyConnectionAsync(
        string tenant, string clientId, string secret, HttpClient? http = null) {
        // Builds a throwaway client, so a failed token request or Graph call surfaces here as the
        // connection check.
        var users = await ListUsersAsync(new GraphClient(tenant, clientId, secret, http));
        // A missing accountEnabled counts as enabled, and results are sorted by UPN with ordinal
        // comparison.
        return users.Select(u => new MailboxInfo(u.Str("userPrincipalName") ?? "",
                u.Str("displayName") ?? "", u.Bool("accountEnabled") ?? true))
            .OrderBy(m => m.Upn, StringComparer.Ordinal).ToList();
    }

    internal static async Task<List<JsonObject>> ListUsersAsync(GraphClient graph) {
        // Asks for up to 999 users per page, with only the fields used by the callers.
        var users = await graph.PagedAsync("/users?$select=id,displayName,userPrincipalName,mail,accountEnabled&$top=999");
        // Users without a mail attribute are dropped, so they never appear as mailboxes or as the
        // base for OneDrive listing.
        return users.Where(u => !string.IsNullOrEmpty(u.Str("mail"))).ToList();
    }

    /// <summary>Alle (nicht versteckten) Ordner eines Postfachs mit ihren Pfaden.</summary>
    internal static async Task<List<FolderInfo>> FolderTreeAsync(GraphClient graph, string userId, RateLimiter limiter) {
        var result = new List<FolderInfo>();
        // Depth-first walk that adds each parent before its children. Paths join sanitized names
        // with '/', so the child "Projekte" under "Inbox" gets the path "Inbox/Projekte".
        async Task Walk(string parentUrl, string prefix) {
            string url = parentUrl + "?$select=id,displayName,totalItemCount,childFolderCount&$top=100";
            foreach (var folder in await graph.PagedAsync(url, limiter)) {
                // A folder without an id is skipped along with its whole subtree.
                string? id = folder.Str("id"); if (id == null) continue;
                string name = folder.Str("displayName") ?? "";
                string path = prefix.Length == 0 ? SafeName(name) : prefix + "/" + SafeName(name);
                result.Add(new FolderInfo(id, name, path));
                // Recurses only when Graph reports child folders, which saves one request per leaf
                // folder.
                if ((folder.Int("childFolderCount") ?? 0) > 0)
                    await Walk($"/users/{userId}/mailFolders/{id}/childFolders", path);
            }
        }
        await Walk($"/users/{userId}/mailFolders", "");
        return result;
    }

    /// <summary>Delta-URL für einen Ordner ohne vorhandenen Link (Erstlauf / Reset).</summary>
    internal static string FreshDeltaUrl(string userId, string folderId) =>
        $"/users/{userId}/mailFolders/{folderId}/messages/delta?$select={MsgFields}";

    /// <summary>
    /// Prefer header asking Graph to cap each delta page at 100 messages.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> DeltaHeaders =
        new Dictionary<string, string> { ["Prefer"] = "odata.maxpagesize=100" };

    /// <summary>Sammelt für einen Ordner alle seit dem letzten Lauf geänderten Nachrichten.</summary>
    internal static async Task<FolderPlan> CollectFolderChangesAsync(
        GraphClient graph, string userId, FolderInfo folder, MailboxManifest manifest,
        RateLimiter limiter, Func<bool> isCancelled) {
        // A stored delta link resumes from the last run; without one the folder starts a full
        // delta that returns every message.
        string? url = manifest.DeltaLinks.TryGetValue(folder.Id, out var link) ? link : FreshDeltaUrl(userId, folder.Id);
        var plan = new FolderPlan { Folder = folder };
        // Follows nextLink pages until a page carries none. That last page holds the deltaLink to
        // store for the next run.
        while (url != null) {
            if (isCancelled()) throw new BackupCancelledException();
            JsonObject page;
            // Status 410 means the saved link has expired. The loop restarts with a fresh delta,
            // and the lists are cleared because the restart returns every message again.
            try { page = await graph.RequestJsonAsync(url, DeltaHeaders, limiter); }
            catch (GraphException e) when (e.Status == 410) {
                // Link verfallen (lange Pause): Ordner neu einleiten, vorherige Teilstände verwerfen.
                url = FreshDeltaUrl(userId, folder.Id);
                plan.Messages.Clear(); plan.Removed.Clear();
                continue;
            }
            foreach (var item in page.Arr("value").Objects()) {
                string? id = item.Str("id"); if (id == null) continue;
                // Entries marked "@removed" only add their id to Removed. BackupMailboxAsync later
                // counts only ids that were actually in the manifest.
                if (item.ContainsKey("@removed")) { plan.Removed.Add(id); continue; }
                // Ids already in the manifest are skipped, so a restart after 410 or after a run
                // that kept the old link does not download them twice.
                if (!manifest.Messages.ContainsKey(id)) plan.Messages.Add(item);
            }
            url = page.Str("@odata.nextLink");
            // DeltaLink stays null if the last page has neither link.
            if (url == null) plan.DeltaLink = page.Str("@odata.deltaLink");
        }
        return plan;
    }

    public sealed record MailboxInfo(string Upn, string Name, bool Enabled);

    internal sealed record FolderInfo(string Id, string Name, string Path);

    /// <summary>
    /// Scan result for one folder: messages to fetch, ids to drop, and the link to store
    /// afterwards.
    /// </summary>
    internal sealed class FolderPlan {
        public required FolderInfo Folder { get; init; }
        public List<JsonObject> Messages { get; } = new();
        public List<string> Removed { get; } = new();
        public string? DeltaLink { get; set; }
    }

    /// <summary>
    /// Carries one mailbox's scan result into the download phase. RowIndex points into the shared
    /// rows list, and Limiter is the same instance used while scanning that mailbox.
    /// </summary>
    internal sealed class MailboxWork {
        public required string UserId { get; init; }
        public required string Upn { get; init; }
        public required string Root { get; init; }
        public required MailboxManifest Manifest { get; init; }
        public required string ManifestPath { get; init; }
        public required RateLimiter Limiter { get; init; }
        public required List<FolderPlan> Folders { get; init; }
        public required int RowIndex { get; init; }
    }

    /// <summary>
    /// Counters shared by all sources during the download phase. Stored counts only newly written
    /// bytes, while Downloaded counts every fetched byte.
    /// </summary>
    internal sealed class Totals {
        public int Done;
        public long Stored;
        public long Downloaded;
        public int Removed;
        public int Errors;
    }

    /// <summary>
    /// Data is null when fetching that message threw a GraphException.
    /// </summary>
    internal sealed record FetchOutcome(JsonObject Item, byte[]? Data);

    /// <summary>Lädt die Rohdaten neuer Nachrichten mit begrenzter Parallelität (Worker-Pool).</summary>
    internal static async Task FetchConcurrentlyAsync(IEnumerable<JsonObject> items,
        Func<JsonObject, Task<byte[]>> fetch, Func<bool> isCancelled,
        Action<FetchOutcome> onOutcome) {
        // Items are pulled lazily, so at most four fetches are in flight and the enumerator is
        // never read ahead.
        using var enumerator = items.GetEnumerator();
        var pending = new List<Task<FetchOutcome>>();
        void StartOne() {
            // Once cancelled, no new fetch starts, but fetches already running still finish and
            // are reported.
            if (isCancelled() || !enumerator.MoveNext()) return;
            var item = enumerator.Current;
            pending.Add(Task.Run(async () => {
                // Only GraphException becomes a null result. Any other exception comes back out of
                // "await done" below and ends the whole run.
                try { return new FetchOutcome(item, await fetch(item)); }
                catch (GraphException) { return new FetchOutcome(item, null); }
            }));
        }
        // Starts four workers. For 10 items, four start here and each completion starts the next
        // until all 10 have started.
        for (int i = 0; i < 4; i++) StartOne();
        while (pending.Count > 0) {
            var done = await Task.WhenAny(pending);
            pending.Remove(done);
            // Outcomes arrive in completion order, not input order. They are handled one at a time
            // in this loop, so onOutcome is never called concurrently.
            onOutcome(await done);
            StartOne();
        }
    }

    /// <summary>Sichert die Änderungen seit dem letzten Lauf. Rückgabe für die Historie.</summary>
    public static async Task<HistoryEntry> RunAsync(M365ProjectConfig m365, string secret, string targetPath,
        bool auto, HttpClient? http = null, Func<bool>? isCancelled = null,
        Action<BackupProgress>? progress = null) {
        // Start time is used for the Seconds value in the history entry.
        DateTimeOffset started = DateTimeOffset.UtcNow;
        isCancelled ??= () => false;
        progress ??= _ => { };
        // The target is checked before any Graph call, so a disconnected drive fails fast without
        // a sign-in.
        if (!Directory.Exists(targetPath))
            throw new BackupException("Zielordner nicht erreichbar: " + targetPath +
                "\nIst das Netzlaufwerk verbunden?");
        EnsureWritable(targetPath);
        if (string.IsNullOrEmpty(m365.TenantId) || string.IsNullOrEmpty(m365.ClientId))
            throw new BackupException("M365-Konfiguration unvollständig (Tenant oder Client-ID fehlt).");
        progress(new BackupProgress { Phase = BackupPhase.Scan, Message = "Anmeldung bei Microsoft Graph",
            Unit = ProgressUnit.Items });
        // Source names are compared in lower case and unknown names are dropped. An empty result
        // means mail only.
        var sources = m365.Sources.Select(s => s.ToLowerInvariant())
            .Where(s => s is "mail" or "onedrive" or "sharepoint" or "teams").ToList();
        if (sources.Count == 0) sources = new List<string> { "mail" };
        var graph = new GraphClient(m365.TenantId, m365.ClientId, secret, http);
        var users = await ListUsersAsync(graph);
        // Mailbox filter matches UPN or mail case-insensitively. An empty filter keeps every user
        // with a mail address.
        var selected = m365.Mailboxes.Select(m => m.ToLowerInvariant()).Where(m => m.Length > 0).ToHashSet();
        if (selected.Count > 0)
            users = users.Where(u => selected.Contains((u.Str("userPrincipalName") ?? "").ToLowerInvariant()) ||
                selected.Contains((u.Str("mail") ?? "").ToLowerInvariant())).ToList();
        // This check applies whatever sources are chosen, because OneDrive listing also works from
        // these users.
        if (users.Count == 0) throw new BackupException("Keine passenden Postfächer im Tenant gefunden.");

        // 1) Ordnerbäume holen und Änderungen je Postfach einsammeln (vor dem Start bekannt).
        var mailUsers = sources.Contains("mail") ? users : new List<JsonObject>();
        // One row per mail user, with id or "?" as fallback label. Drive and Teams rows are
        // appended later, and each work item remembers its row index.
        var rows = mailUsers.Select(u => new MailboxProgress { Upn = u.Str("userPrincipalName") ?? u.Str("id") ?? "?" }).ToList();
        progress(new BackupProgress { Phase = BackupPhase.Scan,
            Message = $"{users.Count} Postfächer, Änderungen werden ermittelt", Unit = ProgressUnit.Items, Mailboxes = rows });
        var work = new List<MailboxWork>();
        int totalNew = 0;
        bool allFirstRun = true;
        for (int mi = 0; mi < mailUsers.Count; mi++) {
            if (isCancelled()) throw new BackupCancelledException();
            var user = mailUsers[mi];
            string userId = user.Str("id") ?? "";
            string upn = rows[mi].Upn;
            // Each mailbox gets its own limiter, shared by its scan and its download.
            var limiter = new RateLimiter(12, 8);
            string root = Path.Combine(targetPath, SafeName(upn));
            string manifestPath = Path.Combine(root, "manifest.json");
            var manifest = MailboxManifest.Load(manifestPath);
            // Any existing delta link marks the run as "Delta". The check runs before the folder
            // walk, so even a later-skipped mailbox can clear allFirstRun.
            if (manifest.DeltaLinks.Count > 0) allFirstRun = false;
            List<FolderInfo> folders;
            try { folders = await FolderTreeAsync(graph, userId, limiter); }
            catch (GraphException e) when (e.Status == 404 || e.Code.Contains("MailboxNotEnabled")) {
                rows[mi].State = MailboxProgress.MailboxState.Skipped;
                progress(new BackupProgress { Phase = BackupPhase.Scan, Message = "", Unit = ProgressUnit.Items, Mailboxes = rows });
                continue;
            }
            var plans = new List<FolderPlan>();
            // Folders are scanned one after another under the mailbox's limiter.
            foreach (var folder in folders) plans.Add(await CollectFolderChangesAsync(graph, userId, folder, manifest, limiter, isCancelled));
            int newMessages = plans.Sum(p => p.Messages.Count);
            rows[mi].Total = newMessages;
            totalNew += newMessages;
            work.Add(new MailboxWork { UserId = userId, Upn = upn, Root = root, Manifest = manifest,
                ManifestPath = manifestPath, Limiter = limiter, Folders = plans, RowIndex = mi });
            progress(new BackupProgress { Phase = BackupPhase.Scan,
                Message = $"{users.Count} Postfächer, Änderungen werden ermittelt", Unit = ProgressUnit.Items, Mailboxes = rows });
        }

        // 1b) OneDrive und SharePoint einsammeln (delta je Laufwerk).
        var driveInfos = new List<M365Drives.DriveInfo>();
        if (sources.Contains("onedrive")) driveInfos.AddRange(await M365Drives.ListOneDrivesAsync(graph, users));
        if (sources.Contains("sharepoint")) driveInfos.AddRange(await M365Drives.ListSharePointDrivesAsync(graph));
        var driveWork = new List<M365Drives.DriveWork>();
        foreach (var info in driveInfos) {
            if (isCancelled()) throw new BackupCancelledException();
            rows.Add(new MailboxProgress { Upn = info.Label });
            int ri = rows.Count - 1;
            // Each drive's folder is built from its root components under the target path.
            string root = targetPath;
            foreach (string c in info.RootComponents) root = Path.Combine(root, c);
            string manifestPath = Path.Combine(root, "manifest.json");
            var manifest = DriveManifest.Load(manifestPath);
            // A stored drive delta link means this source already ran before.
            if (manifest.DeltaLink != null) allFirstRun = false;
            var limiter = new RateLimiter(12, 8);
            var plan = await M365Drives.CollectChangesAsync(graph, info.DriveId, manifest, limiter, isCancelled);
            rows[ri].Total = plan.Items.Count;
            totalNew += plan.Items.Count;
            driveWork.Add(new M365Drives.DriveWork { Info = info, Root = root, Manifest = manifest,
                ManifestPath = manifestPath, Limiter = limiter, Plan = plan, RowIndex = ri });
            progress(new BackupProgress { Phase = BackupPhase.Scan,
                Message = "Änderungen werden ermittelt", Unit = ProgressUnit.Items, Mailboxes = rows });
        }

        // 1c) Teams-Kanalnachrichten einsammeln.
        var teamsWork = new List<M365Teams.TeamsWork>();
        if (sources.Contains("teams")) {
            foreach (var scope in await M365Teams.ListScopesAsync(graph)) {
                if (isCancelled()) throw new BackupCancelledException();
                rows.Add(new MailboxProgress { Upn = scope.Label });
                int ri = rows.Count - 1;
                string root = targetPath;
                foreach (string c in scope.RootComponents) root = Path.Combine(root, c);
                string manifestPath = Path.Combine(root, "manifest.json");
                var manifest = TeamsManifest.Load(manifestPath);
                // An empty Since value means Teams has not been backed up yet in this scope.
                if (manifest.Since.Length > 0) allFirstRun = false;
                var limiter = new RateLimiter(12, 8);
                var messages = await M365Teams.CollectMessagesAsync(
                    graph, scope.Resource, manifest.Since, limiter, isCancelled);
                rows[ri].Total = messages.Count;
                totalNew += messages.Count;
                teamsWork.Add(new M365Teams.TeamsWork { Scope = scope, Root = root, Manifest = manifest,
                    ManifestPath = manifestPath, Messages = messages, RowIndex = ri });
                progress(new BackupProgress { Phase = BackupPhase.Scan,
                    Message = "Änderungen werden ermittelt", Unit = ProgressUnit.Items, Mailboxes = rows });
            }
        }

        // 2) Neue Nachrichten laden. Der erste Lauf ist der volle Übertrag; Retention räumt danach auf.
        string label = allFirstRun ? "Erstlauf" : "Delta";
        // One blob store under "_store" is shared by mail, drives and Teams.
        var store = new BlobStore(Path.Combine(targetPath, "_store"));
        var totals = new Totals();
        // DoneBytes and TotalBytes carry item counts here, because Unit is Items.
        progress(new BackupProgress { Phase = BackupPhase.Download,
            Message = $"{totalNew} neue Nachrichten werden geladen", DoneBytes = 0, TotalBytes = totalNew,
            Label = label, Unit = ProgressUnit.Items, Mailboxes = rows });
        void ReportRows() {
            progress(new BackupProgress { Phase = BackupPhase.Download, Message = "",
                DoneBytes = totals.Done, TotalBytes = totalNew, Label = label, Unit = ProgressUnit.Items, Mailboxes = rows });
        }
        // Sources run in order: all mailboxes, then drives, then Teams scopes, each marked Running
        // and then Finished.
        foreach (var mb in work) {
            if (isCancelled()) throw new BackupCancelledException();
            rows[mb.RowIndex].State = MailboxProgress.MailboxState.Running;
            ReportRows();
            await BackupMailboxAsync(mb, graph, store, rows, totals, totalNew, label, isCancelled, progress);
            rows[mb.RowIndex].State = MailboxProgress.MailboxState.Finished;
            ReportRows();
        }
        foreach (var dw in driveWork) {
            if (isCancelled()) throw new BackupCancelledException();
            rows[dw.RowIndex].State = MailboxProgress.MailboxState.Running;
            ReportRows();
            await M365Drives.BackupDriveAsync(dw, graph, store, rows, totals, totalNew, label,
                isCancelled, progress);
            rows[dw.RowIndex].State = MailboxProgress.MailboxState.Finished;
            ReportRows();
        }
        foreach (var ts in teamsWork) {
            if (isCancelled()) throw new BackupCancelledException();
            rows[ts.RowIndex].State = MailboxProgress.MailboxState.Running;
            ReportRows();
            // Teams scopes are written synchronously; their messages were already fetched during
            // the scan.
            M365Teams.BackupTeamsScope(ts, store, rows, totals, totalNew, label,
                isCancelled, progress);
            rows[ts.RowIndex].State = MailboxProgress.MailboxState.Finished;
            ReportRows();
        }
        double seconds = (DateTimeOffset.UtcNow - started).TotalSeconds;
        progress(new BackupProgress { Phase = BackupPhase.Done,
            Message = $"{totals.Done} Elemente gesichert ({Fmt.HumanSize(totals.Stored)} neu)", DoneBytes = totals.Done,
            TotalBytes = totalNew, Label = label, Unit = ProgressUnit.Items, Mailboxes = rows });
        // Files counts items from all sources. Seconds is rounded to one decimal, so 12.34 gives
        // 123.4, then 123, then 12.3.
        return new HistoryEntry {
            At = DateTimeOffset.UtcNow, State = RunState.Ok, Label = label, Path = targetPath,
            Size = totals.Stored, Files = totals.Done,
            Seconds = Math.Round(seconds * 10, MidpointRounding.AwayFromZero) / 10, Auto = auto };
    }

    private static void EnsureWritable(string targetPath) {
        // A random eight-hex-digit suffix keeps concurrent probes from hitting the same file.
        string probe = Path.Combine(targetPath, ".velveren-write-test-" + Guid.NewGuid().ToString("N")[..8]);
        // Only IO and access errors become a BackupException; any other exception passes through
        // unchanged.
        try { File.WriteAllBytes(probe, Array.Empty<byte>()); File.Delete(probe); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new BackupException("Kein Schreibzugriff auf: " + targetPath); }
    }

    /// <summary>
    /// Works folder by folder: fetch, append index lines, then update and save the manifest. A
    /// cancel or crash therefore keeps every folder already finished.
    /// </summary>
    private static async Task BackupMailboxAsync(MailboxWork mb, GraphClient graph, BlobStore store,
        List<MailboxProgress> rows, Totals totals, int totalItems, string label,
        Func<bool> isCancelled, Action<BackupProgress> progress) {
        Directory.CreateDirectory(mb.Root);
        // The mailbox index is one JSON Lines file that grows across runs.
        string indexPath = Path.Combine(mb.Root, "index.jsonl");
        int newInMailbox = 0, removedInMailbox = 0;
        foreach (var plan in mb.Folders) {
            var records = new List<JsonObject>();
            int folderErrors = 0;
            if (plan.Messages.Count > 0) {
                string userId = mb.UserId;
                var limiter = mb.Limiter;
                // The $value endpoint returns the raw MIME content of the message.
                await FetchConcurrentlyAsync(plan.Messages,
                    msg => graph.RequestDataAsync(
                        $"/users/{userId}/messages/{msg.Str("id") ?? ""}/$value",
                        "GET", null, idempotent: true, limiter: limiter),
                    isCancelled,
                    outcome => {
                        byte[]? data = outcome.Data;
                        // A failed message produces no record, and its folder's error count keeps
                        // the delta link from advancing.
                        if (data == null) { folderErrors++; totals.Errors++; return; }
                        // Put returns the digest and whether the bytes were newly written.
                        var (digest, stored) = store.Put(data);
                        var item = outcome.Item;
                        string from = item.Obj("from")?.Obj("emailAddress")?.Str("address") ?? "";
                        records.Add(new JsonObject {
                            ["id"] = item.Str("id") ?? "", ["folder"] = plan.Folder.Path,
                            ["subject"] = item.Str("subject"), ["from"] = from,
                            ["received"] = item.Str("receivedDateTime"), ["internetMessageId"] = item.Str("internetMessageId"),
                            ["hasAttachments"] = item.Bool("hasAttachments") ?? false,
                            ["sha256"] = digest, ["size"] = data.Length,
                        });
                        totals.Downloaded += data.Length;
                        if (stored) totals.Stored += data.Length;
                        totals.Done++;
                        rows[mb.RowIndex].Done++;
                        progress(new BackupProgress { Phase = BackupPhase.Download,
                            Message = $"{totals.Done}/{totalItems} Nachrichten", DoneBytes = totals.Done,
                            TotalBytes = totalItems, Label = label, Unit = ProgressUnit.Items, Mailboxes = rows });
                    });
            }
            // If cancelled, this folder's fetched records are neither indexed nor put in the
            // manifest, though their blobs are already stored.
            if (isCancelled()) throw new BackupCancelledException();
            if (records.Count > 0) {
                AppendIndex(indexPath, records);
                foreach (var rec in records) {
                    string? id = rec.Str("id"), digest = rec.Str("sha256");
                    // The manifest maps each message id to its sha256 digest, which the next scan
                    // uses to skip known ids.
                    if (id != null && digest != null) mb.Manifest.Messages[id] = digest;
                }
                newInMailbox += records.Count;
            }
            // A removal counts only if the id was in the manifest.
            foreach (string removedId in plan.Removed) if (mb.Manifest.Messages.Remove(removedId)) { totals.Removed++; removedInMailbox++; }
            mb.Manifest.Folders[plan.Folder.Id] = plan.Folder.Path;
            string? link = plan.DeltaLink;
            // With any failed fetch the old link is kept, so the next run sees those messages
            // again while already stored ones are filtered out by the manifest.
            if (link != null && folderErrors == 0) mb.Manifest.DeltaLinks[plan.Folder.Id] = link;
            // Saving after each folder makes the manifest match the index appended just before.
            mb.Manifest.Save(mb.ManifestPath);
        }
        // Newest run first, keeping at most 20. For example, a 21st entry drops the oldest.
        mb.Manifest.Runs.Insert(0, new MailboxManifest.RunRecord(Fmt.Iso(DateTimeOffset.UtcNow), newInMailbox, removedInMailbox));
        if (mb.Manifest.Runs.Count > 20) mb.Manifest.Runs.RemoveRange(20, mb.Manifest.Runs.Count - 20);
        mb.Manifest.Save(mb.ManifestPath);
    }

    /// <summary>
    /// Writes one JSON object per line in a single append. An empty list leaves the file untouched.
    /// </summary>
    internal static void AppendIndex(string indexPath, List<JsonObject> records) {
        if (records.Count == 0) return;
        var sb = new StringBuilder();
        foreach (var rec in records) sb.Append(rec.ToJsonString()).Append('\n');
        File.AppendAllText(indexPath, sb.ToString());
    }
}
