namespace Velveren.Core.Cloud;

/// <summary>
/// Ordner-Ablage: ein lokaler Ordner als Backup-Ziel (<c>Velveren/&lt;Geraet&gt;/…</c>)
/// – fuer eingebundene Netzlaufwerke (SMB/AFP/NFS), die das Betriebssystem
/// selbst als Ordner zeigt. Objekte werden zuerst in eine <c>.part</c>-Datei
/// geschrieben und danach an ihren Platz umbenannt.
/// </summary>
public sealed class LocalFolderStore(string root, string deviceId) : IObjectDeletingStore, IRepositoryMetadataStore, IRangeReadingStore
{
    public const string FolderName = "Velveren";

    readonly string _base = Path.Combine(root, FolderName);
    /// <summary>
    /// Once recorded, a directory is not checked again for the life of this instance; the lock
    /// covers concurrent puts.
    /// </summary>
    private readonly HashSet<string> _createdDirectories = new(StringComparer.Ordinal);

    private void EnsureDirectory(string directory)
    {
        lock (_createdDirectories)
        {
            if (_createdDirectories.Contains(directory))
                return;
            Directory.CreateDirectory(directory);
            _createdDirectories.Add(directory);
        }
    }

    public string DevicePrefix { get; } = deviceId;

    /// <summary>
    /// Empty, "." and ".." segments are dropped, so "dev/../a//b" maps to Velveren/dev/a/b.
    /// </summary>
    string PathFor(string fullKey) =>
        Path.Combine([_base, .. fullKey.Split('/').Where(p => p is not ("" or ".." or "."))]);

    public Task<HashSet<string>> ListKeysAsync(string prefix, string contains = "")
    {
        // Listing ab dem letzten vollstaendigen Pfadsegment, dann clientseitig filtern.
        var keys = new HashSet<string>();
        if (!Directory.Exists(_base)) return Task.FromResult(keys);
        var full = prefix.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Without a trailing slash the last segment is a name prefix. "dev/snap" lists Velveren/dev
        // and keeps keys starting "dev/snap"; "dev/snap/" lists Velveren/dev/snap.
        var dirParts = prefix.EndsWith('/') || full.Length == 0 ? full : full[..^1];
        var dir = Path.GetFullPath(Path.Combine([_base, .. dirParts]));
        var dirPrefix = dirParts.Length == 0 ? "" : string.Join('/', dirParts) + "/";
        if (!Directory.Exists(dir)) return Task.FromResult(keys);
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            // Nur Dateien unterhalb des gelisteten Ordners.
            var fileFull = Path.GetFullPath(file);
            if (!fileFull.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
            // Keine Sidecar-/Sperrdateien.
            if (!RepositoryInfo.IsRepositoryObject(Path.GetFileName(fileFull))) continue;
            // Rebuilds the key relative to Velveren with '/' separators. A file at Velveren/dev/x/y
            // listed from dev gives "dev/x/y".
            var key = dirPrefix + fileFull[(dir.Length + 1)..].Replace(Path.DirectorySeparatorChar, '/');
            if (prefix.Length == 0 || key.StartsWith(prefix, StringComparison.Ordinal))
            {
                if (contains.Length == 0 || key.Contains(contains, StringComparison.Ordinal))
                    keys.Add(key);
            }
        }
        return Task.FromResult(keys);
    }

    public async Task PutObjectAsync(string relKey, byte[] data)
    {
        // Keys passed in are relative to this device; reads and deletes take full keys.
        string target = PathFor(DevicePrefix + "/" + relKey);
        try
        {
            EnsureDirectory(Path.GetDirectoryName(target));
            // A random suffix keeps concurrent puts of one key apart. The ".part" ending lets
            // RemoveStalePartialsAsync find leftovers, and the move replaces any existing object.
            string partial = target + "." + Guid.NewGuid().ToString("N")[..8] + ".part";
            await File.WriteAllBytesAsync(partial, data);
            File.Move(partial, target, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new BackupException("Der Zielordner lässt sich nicht beschreiben. Ist die Freigabe nur lesbar verbunden? Bitte die Verbindung mit einem Benutzer mit Schreibrechten neu herstellen (nicht „Gast“).");
        }
    }

    public async Task<byte[]> GetObjectAsync(string fullKey)
    {
        string target = PathFor(fullKey);
        if (!File.Exists(target)) throw new BackupException($"Objekt {fullKey} fehlt im lokalen Backup-Ordner.");
        return await File.ReadAllBytesAsync(target);
    }

    public async Task<byte[]> GetObjectRangeAsync(string fullKey, long offset, int length)
    {
        string target = PathFor(fullKey);
        if (!File.Exists(target)) throw new BackupException($"Objekt {fullKey} fehlt im lokalen Backup-Ordner.");
        await using var file = File.OpenRead(target);
        // An offset past the end leaves the read short, which the length check turns into an
        // error.
        file.Seek(offset, SeekOrigin.Begin);
        byte[] buffer = new byte[length];
        // Eine einzelne ReadAsync-Anfrage fuellt den Puffer nicht garantiert voll.
        if (await CloudStorage.ReadFullAsync(file, buffer) != length)
            throw new BackupException($"Objekt {fullKey} ist kürzer als erwartet – das Backup-Ziel ist unvollständig.");
        return buffer;
    }

    public async Task<RepositoryInfo?> ReadRepositoryInfoAsync()
    {
        // The format marker sits directly under Velveren, shared by all devices.
        string path = Path.Combine(_base, RepositoryInfo.FileName);
        if (!File.Exists(path)) return null;
        // An unreadable marker counts as absent.
        try { return RepositoryInfo.Decode(await File.ReadAllBytesAsync(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public async Task WriteRepositoryInfoAsync(RepositoryInfo info)
    {
        string path = Path.Combine(_base, RepositoryInfo.FileName);
        try
        {
            EnsureDirectory(Path.GetDirectoryName(path));
            string partial = path + ".part";
            await File.WriteAllBytesAsync(partial, info.Encode());
            File.Move(partial, path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new BackupException("Die Formatmarke repository.json lässt sich im Zielordner nicht anlegen. Ist die Freigabe nur lesbar verbunden?"); }
    }

    public Task<int> RemoveStalePartialsAsync(DateTimeOffset cutoff)
    {
        if (!Directory.Exists(_base)) return Task.FromResult(0);
        int removed = 0;
        // This pattern matches both the suffixed object partials and repository.json.part.
        foreach (var file in Directory.EnumerateFiles(_base, "*.part", SearchOption.AllDirectories))
        {
            try
            {
                // Files written at or after the cutoff are kept; a write may still be running.
                if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                File.Delete(file);
                removed++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { /* eine einzelne gesperrte Datei haelt das Aufraeumen der anderen nicht auf */ }
        }
        return Task.FromResult(removed);
    }

    public Task DeleteObjectAsync(string fullKey)
    {
        var path = PathFor(fullKey);
        // Deleting a missing key does nothing.
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>Letzte Aenderung einer Objektdatei; <c>null</c>, wenn sie fehlt.</summary>
    public Task<DateTimeOffset?> ObjectModifiedAsync(string fullKey)
    {
        var path = PathFor(fullKey);
        // GetLastWriteTimeUtc does not throw for a missing file, hence the explicit check.
        if (!File.Exists(path)) return Task.FromResult<DateTimeOffset?>(null);
        return Task.FromResult<DateTimeOffset?>(File.GetLastWriteTimeUtc(path));
    }
}
