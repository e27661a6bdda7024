/*
 * Finds OneDrive and SharePoint drives through Graph, backs each one up incrementally and restores
 * from those backups. For a backup run, CollectChangesAsync compares a delta query against the
 * drive's manifest and builds a DrivePlan. That plan goes into a DriveWork, which BackupDriveAsync
 * consumes: it downloads the listed files into the shared BlobStore, appends index.jsonl records
 * and saves the updated manifest. Every drive of a run writes into the shared totals and rows
 * objects. The restore helpers and BackedUpDrives only read manifest.json files and the
 * blobs/<2>/<2>/<hash> layout.
 */
namespace Velveren.Core.M365;

using System.Text.Json.Nodes;

/// <summary>
/// OneDrive- und SharePoint-Engine: immer Inkrementell per Delta-Query.
/// Identischer Inhalt wird über den Blob-Store dedupliziert.
/// </summary>
public static class M365Drives {
  /// <summary>
  /// Select list for delta pages: CollectChangesAsync reads deleted, file and cTag, and ItemRelPath
  /// reads parentReference.
  /// </summary>
  internal const string ItemFields = "id,name,size,cTag,lastModifiedDateTime,file,deleted,parentReference";

  /// <summary>
  /// RootComponents are the folder components for the drive's backup location, for example
  /// [SafeName(upn), "OneDrive"] or ["SharePoint", site, drive]; Label is only the display text.
  /// </summary>
  internal sealed record DriveInfo(
      string DriveId, string Label,
      IReadOnlyList<string> RootComponents);

  // Ein Laufwerk je Benutzer (/users/{id}/drive).
  internal static async Task<List<DriveInfo>> ListOneDrivesAsync(GraphClient graph,
      List<JsonObject> users) {
    var result = new List<DriveInfo>();
    foreach (var u in users) {
      var uid = u.Str("id") ?? "";
      // Falls back to the user id when there is no principal name, for both the label and the
      // folder component.
      var upn = u.Str("userPrincipalName") ?? uid;
      JsonObject drive;
      try {
        // Only a 404 is swallowed; any other Graph failure propagates and aborts the whole
        // listing.
        drive = await graph.RequestJsonAsync($"/users/{uid}/drive");
      } catch (GraphException ex) when (ex.Status == 404) {
        continue; // Benutzer ohne OneDrive-Lizenz
      }
      var driveId = drive.Str("id");
      if (driveId is not null)
        result.Add(new DriveInfo(driveId, $"OneDrive {upn}", [M365Engine.SafeName(upn, "unbenannt"), "OneDrive"]));
    }
    return result;
  }

  internal static async Task<List<DriveInfo>> ListSharePointDrivesAsync(GraphClient graph) {
    var result = new List<DriveInfo>();
    // Enumerates every site that the wildcard search returns, then every drive of each site; sites
    // or drives without an id are skipped.
    foreach (var site in await graph.PagedAsync("/sites?search=*")) {
      var siteId = site.Str("id");
      if (siteId is null) continue;
      // Name fallback order is displayName, then name, then the site id.
      var siteName = M365Engine.SafeName(site.Str("displayName") ?? site.Str("name") ?? siteId, "unbenannt");
      foreach (var drive in await graph.PagedAsync($"/sites/{siteId}/drives")) {
        var driveId = drive.Str("id");
        if (driveId is null) continue;
        var driveName = M365Engine.SafeName(drive.Str("name") ?? driveId, "unbenannt");
        result.Add(new DriveInfo(driveId, $"SharePoint {siteName}/{driveName}", ["SharePoint", siteName, driveName]));
      }
    }
    return result;
  }

  // Pfad des Items innerhalb des Laufwerks, ohne Laufwerksnamen in Wurzelnähe.
  internal static string ItemRelPath(JsonObject meta) {
    // Parent paths look like "/drives/x/root:/Docs/Sub"; everything after "root:" becomes the
    // folder part, so a file a.txt there yields "Docs/Sub/a.txt" when SafeName keeps those names
    // unchanged.
    var path = meta.Obj("parentReference").Str("path") ?? "";
    const string marker = "root:";
    var idx = path.IndexOf(marker, StringComparison.Ordinal);
    // Without the "root:" marker no folder components are kept and only the item's own name
    // remains.
    IEnumerable<string> components =
        (idx < 0 ? "" : path[(idx + marker.Length)..])
        .Split('/', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => M365Engine.SafeName(p, "unbenannt"));
    // The item name is passed to SafeName with the item id, or "?", as its fallback argument.
    return string.Join("/", components.Append(M365Engine.SafeName(meta.Str("name") ?? "", meta.Str("id") ?? "?")));
  }

  // /delta ohne Token liefert den aktuellen Gesamtstand, mit Token nur Änderungen.
  internal static string FreshDeltaUrl(string driveId) =>
      $"/drives/{driveId}/root/delta?$select={ItemFields}";

  // Änderungen seit dem letzten Lauf einsammeln.
  internal sealed class DrivePlan {
    /// <summary>
    /// Items holds new or changed files only, Removed holds ids of deleted entries, and DeltaLink
    /// is the token URL from the final page.
    /// </summary>
    public List<JsonObject> Items { get; } = [];
    public List<string> Removed { get; } = [];
    public string? DeltaLink { get; set; }
  }

  internal static async Task<DrivePlan> CollectChangesAsync(GraphClient graph, string driveId,
      DriveManifest manifest, RateLimiter? limiter, Func<bool> isCancelled) {
    // A stored delta link resumes from the previous run; without one the first page starts a full
    // enumeration.
    var url = manifest.DeltaLink ?? FreshDeltaUrl(driveId);
    var plan = new DrivePlan();
    while (url is not null) {
      if (isCancelled()) throw new BackupCancelledException();
      JsonObject page;
      try {
        // A 410 from Graph means the delta token is no longer accepted, which is handled in the
        // catch below.
        page = await graph.RequestJsonAsync(url, M365Engine.DeltaHeaders, limiter);
      } catch (GraphException ex) when (ex.Status == 410) {
        // Deltatoken abgelaufen: von vorn beginnen.
        url = FreshDeltaUrl(driveId);
        // Everything gathered under the old token is discarded, because the fresh enumeration
        // restates the whole drive.
        plan.Items.Clear();
        plan.Removed.Clear();
        continue;
      }
      foreach (var entry in page.Arr("value").Objects()) {
        var id = entry.Str("id");
        if (id is null) continue;
        // Deletion markers are recorded whatever the item type; BackupDriveAsync later ignores ids
        // that are not in the manifest.
        if (entry.ContainsKey("@removed") || entry.ContainsKey("deleted")) { plan.Removed.Add(id); continue; }
        // Entries without a file facet, such as folders, are not downloaded.
        if (!entry.ContainsKey("file")) continue;
        // An entry is queued when the manifest lacks its id or holds a different cTag; an
        // unchanged cTag means the stored blob is still current.
        if (!manifest.Items.TryGetValue(id, out var item) || item.Ctag != entry.Str("cTag"))
          plan.Items.Add(entry);
      }
      url = page.Str("@odata.nextLink");
      // Only the last page, the one without nextLink, carries the deltaLink for the next run.
      if (url is null) plan.DeltaLink = page.Str("@odata.deltaLink");
    }
    return plan;
  }

  internal sealed class DriveWork {
    public required DriveInfo Info { get; init; }
    public required string Root { get; init; }
    public required DriveManifest Manifest { get; init; }
    public required string ManifestPath { get; init; }
    public required RateLimiter? Limiter { get; init; }
    public required DrivePlan Plan { get; init; }
    /// <summary>
    /// RowIndex selects this drive's entry in the shared progress rows.
    /// </summary>
    public required int RowIndex { get; init; }
  }

  internal static async Task BackupDriveAsync(DriveWork dw, GraphClient graph, BlobStore store,
      List<MailboxProgress> rows, M365Engine.Totals totals, int totalItems, string? label,
      Func<bool> isCancelled, Action<BackupProgress> progress) {
    Directory.CreateDirectory(dw.Root);
    var indexPath = Path.Combine(dw.Root, "index.jsonl");
    var records = new List<JsonObject>();
    var driveErrors = 0;
    if (dw.Plan.Items.Count > 0) {
      var driveId = dw.Info.DriveId;
      var limiter = dw.Limiter;
      // Each planned item's content is fetched concurrently, and the callback runs once per
      // outcome; null Data marks a failed download.
      await M365Engine.FetchConcurrentlyAsync(dw.Plan.Items,
          item => graph.RequestDataAsync($"/drives/{driveId}/items/{item.Str("id") ?? ""}/content",
              limiter: limiter),
          isCancelled, outcome => {
            var content = outcome.Data;
            if (content is null) {
              // Any failure keeps the old delta link (see below), so the next run asks for the
              // same changes again.
              driveErrors++;
              totals.Errors++;
              return;
            }
            // Identical content lands in the same blob, so Stored grows only for new blobs while
            // Downloaded counts every byte fetched.
            var (hash, isNew) = store.Put(content);
            var item = outcome.Item;
            records.Add(new JsonObject {
              ["id"] = item.Str("id") ?? "",
              ["path"] = ItemRelPath(item),
              ["size"] = content.Length,
              ["modified"] = item.Str("lastModifiedDateTime"),
              ["ctag"] = item.Str("cTag"),
              ["sha256"] = hash,
            });
            totals.Downloaded += content.Length;
            if (isNew) totals.Stored += content.Length;
            totals.Done++;
            rows[dw.RowIndex].Done++;
            // Item counts are reported in the byte fields, marked by Unit = Items.
            progress(new BackupProgress {
              Phase = BackupPhase.Download, Message = $"{totals.Done}/{totalItems} Elemente",
              DoneBytes = totals.Done, TotalBytes = totalItems, Label = label, Unit = ProgressUnit.Items,
              Mailboxes = rows,
            });
          });
    }
    // A cancelled run stops before the index or manifest is written, so none of its downloads are
    // recorded.
    if (isCancelled()) throw new BackupCancelledException();
    if (records.Count > 0) {
      // The index is appended first; manifest entries keyed by id are then overwritten with the
      // new hash, path, size and cTag.
      M365Engine.AppendIndex(indexPath, records);
      foreach (var r in records) {
        var id = r.Str("id");
        var sha = r.Str("sha256");
        if (id is not null && sha is not null)
          dw.Manifest.Items[id] = new DriveManifest.Item(sha, r.Str("path") ?? "",
              (int)(r.Int("size") ?? 0), r.Str("ctag"));
      }
    }
    var removed = 0;
    foreach (var id in dw.Plan.Removed)
      if (dw.Manifest.Items.Remove(id)) { totals.Removed++; removed++; }
    var deltaLink = dw.Plan.DeltaLink;
    // With no failed download the new delta link is stored, so the next run asks only for later
    // changes.
    if (deltaLink is not null && driveErrors == 0) dw.Manifest.DeltaLink = deltaLink;
    dw.Manifest.Runs.Insert(0, new DriveManifest.RunRecord(Fmt.Iso(DateTimeOffset.UtcNow), records.Count, removed));
    // Runs are kept newest first, capped at 20 entries.
    if (dw.Manifest.Runs.Count > 20) dw.Manifest.Runs.RemoveRange(20, dw.Manifest.Runs.Count - 20);
    dw.Manifest.Save(dw.ManifestPath);
  }

  // ---------- Wiederherstellung ----------

  /// <summary>Dateien eines Laufwerks aus dem Backup.</summary>
  public static List<(string Path, long Size)> ListFiles(string driveRoot) =>
      DriveManifest.Load(Path.Combine(driveRoot, "manifest.json")).Items.Values
          .Select(i => (i.Path, (long)i.Size)).OrderBy(i => i.Item1, StringComparer.Ordinal).ToList();

  /// <summary>Pfad zum Inhalt einer einzelnen Datei (Blob im Store).</summary>
  public static string BlobPath(string driveRoot, string storeRoot, string path) {
    var manifest = DriveManifest.Load(Path.Combine(driveRoot, "manifest.json"));
    // Takes the first item whose path matches exactly, using a linear scan.
    var item = manifest.Items.Values.FirstOrDefault(i => i.Path == path)
               ?? throw new BackupException($"{path} ist in diesem Backup nicht enthalten.");
    var hash = item.Sha256;
    // Same fan-out as BlobStore: hash "ab12…" maps to blobs/ab/12/ab12….
    var file = Path.Combine(storeRoot, "blobs", hash[..2], hash[2..4], hash);
    if (!File.Exists(file)) throw new BackupException($"Blob fehlt für {path} ({hash})");
    return file;
  }

  /// <summary>
  /// Alle (bzw. ausgewählte) Dateien aus den Blobs wiederherstellen. Liefert die Anzahl.
  /// <paramref name="progress"/> meldet <c>(done, total)</c> nach jeder Datei.
  /// </summary>
  public static int ExportDrive(string driveRoot, string storeRoot, string dest,
      ISet<string>? paths = null, Func<bool>? isCancelled = null, Action<int, int>? progress = null) {
    var manifest = DriveManifest.Load(Path.Combine(driveRoot, "manifest.json"));
    var blobs = Path.Combine(storeRoot, "blobs");
    var items = manifest.Items.Values
        .Where(i => Selection.IsSelected(i.Path, paths))
        .OrderBy(i => i.Path, StringComparer.Ordinal).ToList();
    // An empty selection throws instead of returning 0.
    if (items.Count == 0) throw new BackupException("Keine passenden Dateien im Backup.");
    var written = 0;
    foreach (var item in items) {
      if (isCancelled?.Invoke() == true) throw new BackupCancelledException();
      var hash = item.Sha256;
      var src = Path.Combine(blobs, hash[..2], hash[2..4], hash);
      if (!File.Exists(src)) throw new BackupException($"Blob fehlt für {item.Path} ({hash})");
      // Drops empty, "." and ".." segments, so "../a//b" becomes "a/b" before it is joined to
      // dest.
      var rel = string.Join("/", item.Path.Split('/').Where(p => p.Length > 0 && p != ".." && p != "."));
      // Paths that reduce to nothing are skipped and not counted.
      if (rel.Length == 0) continue;
      var dst = Path.Combine(dest, rel.Replace('/', Path.DirectorySeparatorChar));
      Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
      File.Copy(src, dst, overwrite: true);
      written++;
      progress?.Invoke(written, items.Count);
    }
    return written;
  }

  // ---------- Suche nach allen Sicherungen am Ziel ----------

  /// <summary>
  /// Findet alle OneDrive-/SharePoint-Sicherungen unter einem Zielordner (beliebig verschachtelt):
  /// jedes Verzeichnis, in dem ein manifest.json mit Backup-Format liegt, zählt als Sicherung.
  /// Liefert Anzeigename (relativer Ordnerpfad) und Pfad.
  /// </summary>
  public static List<(string Name, string Path)> BackedUpDrives(string target) {
    var root = Path.GetFullPath(target);
    // The trailing separator keeps a sibling such as "target2" from matching as a child of
    // "target".
    var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
    var result = new List<(string Name, string Path)>();
    IEnumerable<string> manifests;
    try {
      // Setting AttributesToSkip to 0 also searches hidden and system folders; unreadable folders
      // are skipped.
      manifests = Directory.EnumerateFiles(root, "manifest.json", new EnumerationOptions {
        RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0,
      });
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      return [];
    }
    foreach (var file in manifests) {
      JsonObject? o = null;
      try { o = JsonNode.Parse(File.ReadAllText(file)) as JsonObject; } catch { /* fremde Datei */ }
      // A manifest.json counts as a backup only if it parses and has an "items" object.
      if (o?.Obj("items") is null) continue;
      var dir = Path.GetDirectoryName(file)!;
      var name = dir.StartsWith(rootWithSep, StringComparison.Ordinal)
          ? dir[rootWithSep.Length..].Replace(Path.DirectorySeparatorChar, '/') : Path.GetFileName(dir);
      result.Add((name, dir));
    }
    return result.OrderBy(r => r.Name, StringComparer.Ordinal).ToList();
  }
}
