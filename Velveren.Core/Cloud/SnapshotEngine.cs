using System.Security.Cryptography;

namespace Velveren.Core.Cloud;

public sealed class SnapshotEngine(IObjectStore store, CloudVault? vault = null, int chunkSize = 8 * 1024 * 1024)
{

    /// Upper bound on concurrent chunk transfers. Together with
    /// <see cref="MaxBytesInFlight"/> this bounds the memory a single client
    /// keeps, no matter how many files a snapshot has.
    public const int MaxConcurrentWrites = 8;

    /// Byte budget for chunk data in flight: uploads during a backup, and the
    /// read-ahead window of a restored file.
    public const long MaxBytesInFlight = 128L * 1024 * 1024;

    /// Upper bound on concurrent chunk reads during restore, for the same
    /// reason as <see cref="MaxConcurrentWrites"/>.
    public const int MaxConcurrentReads = 8;

    public IObjectStore Store { get; } = store;
    public CloudVault? Vault { get; } = vault;

    /// <summary>Seal data with the vault when a password is set.</summary>
    private byte[] Seal(byte[] data) => Vault?.Seal(data) ?? data;

    private byte[] OpenSealed(byte[] data) => Vault?.Open(data) ?? data;
    public int ChunkSize { get; } = chunkSize;

    /// Chunk id: SHA-256 plain, keyed (HMAC) with a password.
    internal string ChunkId(ReadOnlySpan<byte> data) =>
        Vault?.ChunkId(data) ?? Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Decode a manifest, opening a sealed one when needed. Null
    /// means: unreadable, or this run has no password.</summary>
    private CloudManifest? DecodeManifest(byte[] data)
    {
        var plain = CloudManifest.Decode(data);
        if (plain != null) return plain;
        // Without a vault, a manifest that is not plain cannot be opened.
        if (Vault == null) return null;                       // password unknown / missing
        byte[] open;
        // `Open` throwing `BackupException` is mapped to null, so callers skip or stop rather than
        // fail.
        try { open = Vault.Open(data); }
        catch (Core.BackupException) { return null; }         // wrong password / tampered
        return CloudManifest.Decode(open);
    }

    /// <summary>
    /// Make sure this remote repository is of a format this client
    /// understands.
    /// Writes the version 1 format marker into a repository that has none
    /// yet, and then sweeps away temp leftovers older than a day.
    /// </summary>
    public async Task EnsureRepositoryFormatAsync()
    {
        if (Store is not IRepositoryMetadataStore meta)
            return;
        if (await meta.ReadRepositoryInfoAsync() is { } existing)
        {
            CheckSupported(existing);
            return;
        }
        await meta.WriteRepositoryInfoAsync(new RepositoryInfo { Version = 1 });
        // Stale temp objects are swept only when the marker is first written.
        await meta.RemoveStalePartialsAsync(DateTimeOffset.UtcNow.AddHours(-24));
    }

    /// Declare the repository as at least format <paramref name="version"/> —
    /// raise the marker a format-2 writer's first upload. An existing marker
    /// wins: nothing is lowered, and a missing or unreadable one is left alone.
    private async Task RaiseRepositoryVersionAsync(int version)
    {
        if (Store is not IRepositoryMetadataStore meta)
            return;
        try
        {
            // Only raises the version. The original `Created` value is carried over.
            if (await meta.ReadRepositoryInfoAsync() is { } existing && existing.Version < version)
                await meta.WriteRepositoryInfoAsync(new RepositoryInfo { Version = version, Created = existing.Created });
        }
        catch (Core.BackupException) { }                      // unreadable / transport — repository checks turn this into a clean stop
    }

    /// <summary>
    /// Check the format marker without writing anything — the reading
    /// counterpart to <see cref="EnsureRepositoryFormatAsync"/>. A repository
    /// without a marker is accepted. Throws a <see cref="Core.BackupException"/>
    /// on an unsupported format.
    /// </summary>
    public async Task CheckRepositoryFormatAsync()
    {
        // A marker that cannot be read is left to the caller's later requests.
        if (Store is not IRepositoryMetadataStore meta)
            return;
        RepositoryInfo? info;
        try { info = await meta.ReadRepositoryInfoAsync(); }
        catch (Core.BackupException) { return; }               // transport — caller's job
        if (info != null)
            CheckSupported(info);
    }

    private static void CheckSupported(RepositoryInfo info)
    {
        // Rethrown as `BackupException` so callers handle one exception type.
        try { info.CheckSupported(); }
        catch (RepositoryFormatException e) { throw new Core.BackupException(e.Message); }
    }

    /// <summary>
    /// Snapshot <paramref name="root"/> into the cloud and return only the
    /// manifest; <see cref="BackupWithReportAsync"/> also returns the anomaly
    /// report.
    /// Content-addressed: a file whose manifest entry and chunks are already
    /// there is not read at all (metadata fast path). Only the chunks not yet
    /// in the repository are sealed and transferred.
    /// </summary>
    public async Task<CloudManifest> BackupAsync(string root, string projectId, string label,
        IEnumerable<string>? excludes = null, ISet<string>? skip = null,
        Func<bool>? isCancelled = null, Action<CloudProgress>? progress = null)
        => (await BackupWithReportAsync(root, projectId, label, excludes, skip, isCancelled, progress)).Manifest;

    /// <summary>
    /// Snapshot <paramref name="root"/> into the cloud and report anomalies.
    /// The report looks at the behaviour of this run rather than at a single
    /// file, compared with the device's previous snapshot of the project.
    /// </summary>
    public async Task<SnapshotResult> BackupWithReportAsync(
        string root, string projectId, string label,
        IEnumerable<string>? excludes = null, ISet<string>? skip = null,
        Func<bool>? isCancelled = null, Action<CloudProgress>? progress = null)
    {
        isCancelled ??= () => false;
        progress ??= _ => { };
        await EnsureRepositoryFormatAsync();
        progress(new CloudProgress("Dateien werden gezählt", 0, 0));
        // File data goes up in bulk: fresh chunks are sealed and buffered until a
        // repository pack is full, and the pack plus its small index object get
        // one request each, up to MaxConcurrentWrites concurrent uploads.
        var (files, totalBytes) = BackupEngine.CollectFiles(root, excludes ?? [], skip, isCancelled);
        if (files.Count == 0)
            throw new Core.BackupException("Keine Dateien zum Sichern gefunden (alles ausgeschlossen?).");
        progress(new CloudProgress("Vorhandene Chunks prüfen", 0, totalBytes));

        var device = Store.DevicePrefix;
        var catalog = await ChunkCatalog.LoadAsync(Store, device);
        // Run-behaviour safeguard: this run is compared with the device's
        // latest previous manifest.
        var prior = await LatestManifestAsync(projectId, device);
        var priorFiles = prior?.Files.ToDictionary(f => f.Path, StringComparer.Ordinal)
            ?? new Dictionary<string, CloudManifest.ManifestFile>();
        var currentPaths = files.Select(f => f.Relative).ToHashSet(StringComparer.Ordinal);
        // Paths present in the prior snapshot but absent from this run, for the anomaly report.
        int vanished = priorFiles.Keys.Count(p => !currentPaths.Contains(p));
        long readBytes = 0;             // bytes actually read because the metadata fast path failed
        int largeConverted = 0, entropyCompared = 0;
        long doneBytes = 0;
        var built = new List<CloudManifest.ManifestFile>();
        // Backups write straight into the remote repository.
        await using var writer = new ConcurrentObjectWriter(
            Store, MaxConcurrentWrites, MaxBytesInFlight);
        var writtenIds = new HashSet<string>(StringComparer.Ordinal);
        // Repository packs carry the sealed chunks in bulk.
        var assembler = new PackIndex.Assembler();
        bool wrotePack = false;                  // the first pack upload raises the format marker
        // Packs exist only in format 2, so the marker is raised before the
        // first pack goes up.
        async Task PublishPacksAsync()
        {
            while (assembler.Take() is { } pack)
            {
                // Raises the marker before the first pack is written. A repository holding packs
                // is then never marked below format 2 when the raise succeeds.
                if (!wrotePack)
                {
                    await RaiseRepositoryVersionAsync(2);
                    wrotePack = true;
                }
                await writer.WriteAsync([(PackIndex.PackKey(pack.Id), pack.Pack), (PackIndex.IndexKey(pack.Id), pack.Index)]);
            }
        }
        // One buffer for the whole run: a fresh buffer per chunk would be a
        // large-object-heap allocation each time.
        var buffer = new byte[ChunkSize];

        foreach (var (file, relative, size) in files)
        {
            if (isCancelled()) throw new Core.BackupCancelledException();
            var mtime = CloudStorage.MtimeOf(file);
            // Fast path: nothing changed at the file since the last snapshot. The
            // catalogue alone is authoritative here, no repository lookups.
            if (priorFiles.TryGetValue(relative, out var prev)
                && prev.Size == size && Math.Abs(prev.Mtime - mtime) < 0.001
                && prev.Chunks.Count > 0 && prev.Chunks.All(catalog.Contains))
            {
                built.Add(prev);
                doneBytes += size;
                progress(new CloudProgress("Sichern", doneBytes, totalBytes, relative));
                continue;
            }
            var ids = new List<string>();
            double? firstChunkEntropy = null;
            var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            try
            {
                await using var stream = File.OpenRead(file);
                while (true)
                {
                    if (isCancelled()) throw new Core.BackupCancelledException();
                    int len = await CloudStorage.ReadFullAsync(stream, buffer);
                    // A zero-length read is kept only for the first chunk, so an empty file still
                    // gets one chunk id and one entry in `ids`. For a file that is an exact
                    // multiple of `ChunkSize`, the final full chunk is followed by a zero-length
                    // read, and that read ends the loop here.
                    if (len == 0 && ids.Count > 0) break;       // empty file still carries one zero chunk
                    if (ids.Count == 0)
                        // Entropy of the first chunk, for the run-behaviour safeguard.
                        firstChunkEntropy = AnomalyReport.Entropy(buffer.AsSpan(0, len));
                    fileHash.AppendData(buffer.AsSpan(0, len));
                    // One keyed hash per chunk, reused for everything below.
                    var id = ChunkId(buffer.AsSpan(0, len));
                    // Repository packs must not keep the same chunk twice — an empty file
                    // carries a single zero chunk — and a chunk already written this run
                    // does not have to be pushed, just referenced again.
                    if (!catalog.Contains(id) && writtenIds.Add(id))
                    {
                        // One right-sized sealed copy per new chunk.
                        var data = Seal(buffer.AsSpan(0, len).ToArray());
                        // The threshold applies to the sealed size: chunks of 1 MiB (1,048,576
                        // bytes) or more are stored as their own objects, and smaller ones go into
                        // packs.
                        if (data.Length >= 1024 * 1024)
                        {
                            // Too large for a pack: stored as a single chunk object.
                            await writer.WriteAsync([($"chunks/{id}", data)]);
                        }
                        else
                        {
                            assembler.Add(id, data);
                            if (assembler.IsFull) await PublishPacksAsync();
                        }
                    }
                    ids.Add(id);                        // content-addressed: same content, same id
                    doneBytes += len;
                    progress(new CloudProgress("Sichern", doneBytes, totalBytes, relative));
                    // A short read marks the end of the file, because `ReadFullAsync` is expected
                    // to fill the buffer whenever more data remains. With the 8 MiB default, a 20
                    // MiB file gives chunks of 8, 8 and 4 MiB and stops after the third without
                    // another read.
                    if (len < ChunkSize) break;
                }
                var sha = Convert.ToHexString(fileHash.GetHashAndReset()).ToLowerInvariant();
                // The whole file size counts as read, which feeds the run-behaviour report's share
                // of bytes that bypassed the fast path.
                readBytes += size;
                if (priorFiles.TryGetValue(relative, out var before) && before.Entropy is { } priorEntropy
                    && firstChunkEntropy is { } now)
                {
                    entropyCompared++;
                    // A file counts as converted when its first-chunk entropy was below 7.0 in
                    // the prior snapshot and is now at least 7.9. Only files with an entropy
                    // value on both sides are compared.
                    if (priorEntropy < AnomalyReport.Limits.LowEntropy && now >= AnomalyReport.Limits.HighEntropy) largeConverted++;
                }
                built.Add(new CloudManifest.ManifestFile(relative, size, sha, ids, mtime, firstChunkEntropy));
            }
            finally
            {
                fileHash.Dispose();
            }
        }
        // The last, partly filled pack goes up before the manifest that depends
        // on it, then every file's bytes, before the manifest that depends on them.
        await PublishPacksAsync();
        // Every queued chunk and pack upload has to finish before the manifest that refers to them
        // is written.
        await writer.DrainAsync();

        // Run ids begin with a UTC timestamp in fixed-width digits, so ordinal ordering of
        // manifest keys is chronological. The four hex characters from a new GUID separate runs
        // started within the same second.
        var runId = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..4].ToLowerInvariant()}";
        var manifest = new CloudManifest
        {
            Version = CloudManifest.CurrentVersion,
            ProjectId = projectId,
            RunId = runId,
            Label = label,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
            Files = built,
        };
        var bytes = manifest.Encode(pretty: Vault == null);
        await Store.PutObjectAsync($"manifests/{projectId}/{manifest.RunId}", Seal(bytes));
        // Sidecar key list inside the device area: lets prune diff key sets
        // instead of downloading every other snapshot.
        await Store.PutObjectAsync(ChunkList.RelKey(projectId, manifest.RunId),
            ChunkList.Encode(built.SelectMany(f => f.Chunks)));
        // The report is evaluated once the snapshot is complete.
        progress(new CloudProgress("Abgeschlossen", totalBytes, totalBytes));
        var report = AnomalyReport.Evaluate(readBytes, totalBytes, vanished, priorFiles.Count,
            largeConverted, entropyCompared, prior != null);
        return new SnapshotResult(manifest, report);
    }

    /// <summary>The most recent manifest of a device for a project.</summary>
    private async Task<CloudManifest?> LatestManifestAsync(string projectId, string device)
    {
        try
        {
            var keys = await Store.ListKeysAsync($"{device}/manifests/{projectId}/");
            // Ordinal descending order yields the newest run because of the run id format set in
            // `BackupWithReportAsync`. If no manifest exists or it cannot be decoded, there is no
            // prior run, and the anomaly report treats the run as a first backup.
            var latest = keys.OrderByDescending(k => k, StringComparer.Ordinal).FirstOrDefault();
            return latest == null ? null : DecodeManifest(await Store.GetObjectAsync(latest));
        }
        catch (Core.BackupException) { return null; }
    }

    /// <summary>All manifests in the repository, newest first. With
    /// <paramref name="projectId"/> set, only those of that project
    /// get returned.</summary>
    public async Task<List<CloudBackupRef>> ListManifestsAsync(string? projectId = null)
    {
        await CheckRepositoryFormatAsync();
        var keys = await Store.ListKeysAsync("", "/manifests/");
        var refs = new List<CloudBackupRef>();
        foreach (var key in keys.OrderByDescending(k => k, StringComparer.Ordinal))
        {
            var data = await Store.GetObjectAsync(key);
            var manifest = DecodeManifest(data);
            if (manifest == null) continue;                   // un-decodable/foreign: skip
            if (projectId != null && manifest.ProjectId != projectId) continue;
            // The device is the first segment of the manifest key.
            var device = key.Split('/').FirstOrDefault() ?? "";
            refs.Add(new CloudBackupRef(key, device, manifest));
        }
        // Keys sort by device first, so the list is re-sorted by creation time across devices.
        return refs.OrderByDescending(r => r.Manifest.CreatedAt).ToList();
    }

    /// <summary>True when <paramref name="path"/> is one of the
    /// <paramref name="paths"/> or lies in a directory given with a
    /// trailing <c>/</c> (selection semantics of <c>backup extract</c>).
    /// <c>null</c> selects all.</summary>
    public static bool IsSelected(string path, IReadOnlySet<string>? paths)
        => paths == null ||
           paths.Contains(path) ||
           paths.Any(p => p.EndsWith('/') && path.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Restore a snapshot or a selection from it. <paramref name="paths"/> are
    /// project-relative paths: single files or directories with trailing <c>/</c>;
    /// <c>null</c> restores all. Every file gets its modification time back.
    ///
    /// Plan the read: file contents in manifest order — the per-file chunk
    /// lists are concatenated first, so <c>ChunkReader</c> sees the exact
    /// sequence the body below will ask for.
    /// </summary>
    public async Task RestoreAsync(CloudBackupRef backupRef, string destination,
        IReadOnlySet<string>? paths = null,
        Func<bool>? isCancelled = null, Action<CloudProgress>? progress = null)
    {
        isCancelled ??= () => false;
        progress ??= _ => { };
        var files = backupRef.Manifest.Files.Where(f => IsSelected(f.Path, paths)).ToList();
        if (files.Count == 0) throw new Core.BackupException("Keine passenden Dateien im Snapshot.");
        long totalBytes = files.Sum(f => f.Size);
        long doneBytes = 0;

        var reader = await ChunkReader.LoadAsync(Store, backupRef.DevicePrefix);
        // Chunks are planned in the same order the loop below reads them.
        reader.Plan(files.SelectMany(f => f.Chunks));
        foreach (var file in files)
        {
            if (isCancelled()) throw new Core.BackupCancelledException();
            var target = CloudStorage.SafeTarget(destination, file.Path);
            // The target path comes from `SafeTarget`, and its parent directory is created before
            // writing.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Snapshot of `doneBytes` for the progress callback. The lambda would otherwise read
            // the variable after later files have advanced it.
            long done = doneBytes;
            await FetchFileAsync(reader, file, target, isCancelled,
                written => progress(new CloudProgress("Wiederherstellen", done + written, totalBytes, file.Path)));
            doneBytes += file.Size;
        }
        progress(new CloudProgress("Abgeschlossen", totalBytes, totalBytes));
    }

    /// <summary>Reassemble a single file from a snapshot into
    /// <paramref name="target"/>, verify the checksum and restore its
    /// modification time, without touching any destination tree.</summary>
    public async Task FetchFileAsync(CloudBackupRef backupRef, string path, string target)
    {
        // Paths are compared exactly, so directory selection with a trailing slash does not apply
        // to this overload.
        var file = backupRef.Manifest.Files.FirstOrDefault(f => f.Path == path)
            ?? throw new Core.BackupException($"{path} ist in diesem Snapshot nicht enthalten.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var reader = await ChunkReader.LoadAsync(Store, backupRef.DevicePrefix);
        reader.Plan(file.Chunks);
        await FetchFileAsync(reader, file, target, () => false, _ => { });
    }

    /// <summary>
    /// Read a file's chunks in order around <paramref name="reader"/>'s planned
    /// read and write them to <paramref name="target"/>.
    ///
    /// A checksum mismatch aborts with an error: a broken repository has to
    /// stop, never half-materialise. The file is written beside the target and
    /// moved into place only once verified, so a broken, cancelled or failed
    /// file is removed again and a file already at the target stays untouched.
    /// </summary>
    private async Task FetchFileAsync(ChunkReader reader, CloudManifest.ManifestFile file,
        string target, Func<bool> isCancelled, Action<long> written)
    {
        var part = target + "." + Guid.NewGuid().ToString("N")[..8] + ".part";
        try { await WriteFileAsync(reader, file, part, isCancelled, written); }
        catch
        {
            File.Delete(part);
            throw;
        }
        File.Move(part, target, true);
    }

    private async Task WriteFileAsync(ChunkReader reader, CloudManifest.ManifestFile file,
        string target, Func<bool> isCancelled, Action<long> written)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long bytes = 0;
        await using (var writer = File.Create(target))
        {
            // Reads run ahead in a window bounded by MaxConcurrentReads and
            // <see cref="MaxBytesInFlight"/>, counting planned lengths (or
            // <see cref="ChunkSize"/> when unknown), so a long file cannot
            // accumulate a queue of chunks as large as itself.
            var chunkIds = file.Chunks;
            var estimates = reader.PlannedLengths(chunkIds);
            var window = new Queue<(Task<byte[]> Read, long Estimate)>();
            long bytesInFlight = 0;
            int nextToStart = 0;
            void startMore()
            {
                while (nextToStart < chunkIds.Count
                    && window.Count < MaxConcurrentReads
                    && (window.Count == 0 || bytesInFlight + (estimates[nextToStart] ?? ChunkSize) <= MaxBytesInFlight))
                {
                    long estimate = estimates[nextToStart] ?? ChunkSize;
                    window.Enqueue((reader.ReadAsync(chunkIds[nextToStart]), estimate));
                    bytesInFlight += estimate;
                    nextToStart++;
                }
            }
            startMore();
            try
            {
                while (window.Count > 0)
                {
                    if (isCancelled()) throw new Core.BackupCancelledException();
                    var (read, estimate) = window.Dequeue();
                    var data = await read;
                    var plain = OpenSealed(data);
                    sha.AppendData(plain);
                    await writer.WriteAsync(plain);
                    bytes += plain.Length;
                    // The same estimate that was added in `startMore` is subtracted here, not the
                    // real plain length. That keeps `bytesInFlight` balanced even when an estimate
                    // was off.
                    bytesInFlight -= estimate;
                    written(bytes);
                    startMore();
                }
            }
            finally
            {
                // A cancelled or failed file leaves still-running reads behind;
                // their faults are observed so they do not go unnoticed.
                foreach (var (abandoned, _) in window) _ = abandoned.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        // The digest covers every byte written, in order, and is compared in lowercase hex just as
        // it was stored.
        if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != file.Sha256)
            throw new Core.BackupException($"Integritätsprüfung fehlgeschlagen bei {file.Path} – die Wiederherstellung wurde abgebrochen.");
        // Set last, after the stream is closed, so the final writes do not change the restored
        // time.
        CloudStorage.RestoreMtime(target, file.Mtime);
    }

    /// <summary>
    /// Delete the oldest manifests of a project so only the newest
    /// <paramref name="keep"/> remain (retention for cloud devices). Chunks not
    /// referenced by any surviving manifest of this device are deleted as well,
    /// but only once they are at least <paramref name="graceHours"/> old:
    /// a concurrent backup may have uploaded them just before its manifest.
    /// Returns how many manifests were removed.
    /// </summary>
    public async Task<int> PruneAsync(string projectId, int keep, double graceHours = 24.0)
    {
        // A non-positive `keep` does nothing, so a call can never delete every snapshot of a
        // project.
        if (keep <= 0 || Store is not IObjectDeletingStore deleting) return 0;
        var device = Store.DevicePrefix;
        var manifests = await Store.ListKeysAsync($"{device}/manifests/{projectId}/");
        int removed = 0;
        // Keys are ordered newest first by run id, so skipping `keep` leaves exactly the newest
        // `keep` manifests. For example, with 5 manifests and `keep` 3, the two oldest are
        // removed.
        foreach (var key in manifests.OrderByDescending(k => k, StringComparer.Ordinal).Skip(keep))
        {
            await deleting.DeleteObjectAsync(key);
            if (ChunkList.FullKeyForManifestKey(key) is { } fullKey)
                await deleting.DeleteObjectAsync(fullKey);    // missing key = no-op (e.g. old run without sidecar)
            removed++;
        }
        if (removed == 0) return 0;

        // Manifests of every project of this device are read, not just `projectId`. Chunks are
        // shared across projects through content addressing, so all of them must mark their chunks
        // as referenced.
        var remaining = await Store.ListKeysAsync($"{device}/manifests/");
        var lists = await Store.ListKeysAsync($"{device}/chunklists/");
        var referenced = new HashSet<string>();
        foreach (var key in remaining)
        {
            var data = await Store.GetObjectAsync(key);
            var manifest = DecodeManifest(data);
            // An unreadable manifest would leave `referenced` incomplete, and deleting against it
            // could remove chunks that a surviving snapshot still needs. So cleanup stops here,
            // and only the manifests already removed above count.
            if (manifest == null) return removed;             // can't read one: stop, delete nothing more
            foreach (var f in manifest.Files) referenced.UnionWith(f.Chunks);
            var fullKey = ChunkList.FullKeyForManifestKey(key);
            // Re-creates a missing sidecar list from the decoded manifest. The listed key carries
            // the device prefix and the slash that follows it; these are cut off because
            // `PutObjectAsync` takes device-relative keys, as at the manifest upload. For example,
            // `dev/chunklists/p/r` becomes `chunklists/p/r`.
            if (fullKey != null && !lists.Contains(fullKey))
                await Store.PutObjectAsync(fullKey[(device.Length + 1)..],
                    ChunkList.Encode(manifest.Files.SelectMany(f => f.Chunks)));
        }

        // Stores that prune on the remote side get only the grace period. The local chunk and pack
        // sweep below is not run for them.
        if (Store is IRemotePruningStore pruning)
        {
            await pruning.PruneDeviceAsync(graceHours);
            return removed;
        }
        var now = DateTimeOffset.UtcNow;
        var cutoff = now.AddHours(-graceHours);
        var chunks = await Store.ListKeysAsync($"{device}/chunks/");
        foreach (var key in chunks)
        {
            var id = key.Split('/').LastOrDefault() ?? "";
            if (referenced.Contains(id)) continue;
            var modified = await deleting.ObjectModifiedAsync(key);
            // A chunk with no known modification time is treated as old enough and deleted.
            if (modified is { } m && m > cutoff) continue;    // too fresh: might belong to a running backup
            await deleting.DeleteObjectAsync(key);
        }
        // Repository packs none of whose chunks are still referenced go once
        // they are as old as above, the pack before its index.
        var packIndexes = await Store.ListKeysAsync($"{device}/packindex/");
        foreach (var key in packIndexes)
        {
            var packKey = PackIndex.PackFullKeyForIndexKey(key);
            if (packKey == null) continue;
            byte[] bytes;
            try { bytes = await Store.GetObjectAsync(key); }
            catch (Core.BackupException) { continue; }
            var entries = PackIndex.Decode(bytes);
            // An index that lists no entries is skipped instead of being read as "nothing
            // referenced", so its pack is never deleted on that basis.
            if (entries.Count == 0) continue;
            if (entries.Any(e => referenced.Contains(e.ChunkId))) continue;
            var modified = await deleting.ObjectModifiedAsync(packKey);
            if (modified is { } m && m > cutoff) continue;
            // The pack goes first. If deletion stops between the two calls, the index survives and
            // a later prune finds the pair again.
            await deleting.DeleteObjectAsync(packKey);
            await deleting.DeleteObjectAsync(key);
        }
        return removed;
    }
}
