namespace Velveren.Core.Cloud;

/// <summary>
/// Liest Chunks aus dem Ziel und bedient dabei die Pack-Dateien klug – wie das Gegenstück auf der anderen
/// Plattform, denn der Aufbau ist dort wie hier gleich und gilt für Bestände, die auf beiden Plattformen
/// entstanden sind. Ohne das ginge jeder verpackte Chunk einzeln auf die Leitung, und was beim Zählen
/// versteckt bleibt, fällt bei mehreren zehntausend Stücken ins Gewicht.
/// </summary>
public sealed class ChunkReader
{
    /// <summary>Ab so vielen benötigten Chunks aus einer Pack-Datei wird sie im Ganzen geladen.</summary>
    public const int WholePackChunkCount = 32;

    public const long WholePackBytes = 32L * 1024 * 1024;

    /// <summary>
    /// At most two whole pack images stay in memory; the least recently used one is dropped first.
    /// </summary>
    private const int PackCacheBudget = 2;

    private readonly IObjectStore _store;
    private readonly ChunkCatalog _catalog;
    private readonly object _gate = new();
    private readonly HashSet<string> _wholePacks = new(StringComparer.Ordinal);
    /// <summary>
    /// The cache is shared across concurrent reads, so every access to it and to the order list
    /// happens under the gate.
    /// </summary>
    private readonly Dictionary<string, byte[]> _cachedPacks = new(StringComparer.Ordinal);
    private readonly List<string> _cacheOrder = [];
    /// <summary>
    /// Concurrent requests for the same pack share one download instead of starting several.
    /// </summary>
    private readonly Dictionary<string, Task<byte[]>> _inFlightPacks = new(StringComparer.Ordinal);

    public ChunkReader(IObjectStore store, ChunkCatalog catalog)
    {
        _store = store;
        _catalog = catalog;
    }

    public static async Task<ChunkReader> LoadAsync(IObjectStore store, string device) =>
        new(store, await ChunkCatalog.LoadAsync(store, device));

    /// <summary>
    /// Zählt vorab, wie viele der angeforderten Chunks aus welcher Pack-Datei anfallen – genug, damit die
    /// Datei von vornherein ganz geladen und im ersten Zugriff ausgewertet wird.
    /// </summary>
    public void Plan(IEnumerable<string> chunkIds)
    {
        var perPack = new Dictionary<string, int>(StringComparer.Ordinal);
        var bytesPerPack = new Dictionary<string, long>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var chunkId in chunkIds)
        {
            // Counting each id once keeps a chunk repeated in the request from pushing a pack over
            // the threshold.
            if (!seen.Add(chunkId)) continue; // eine Datei kann denselben Chunk mehrfach enthalten: gezählt wird, was gebraucht werden wird
            if (_catalog.PlacementOf(chunkId) is not { } placement) continue; // liegt einzeln: kein Pack, der sich ganz holen lohnte

            perPack[placement.Pack] = perPack.GetValueOrDefault(placement.Pack) + 1;
            bytesPerPack[placement.Pack] = bytesPerPack.GetValueOrDefault(placement.Pack) + placement.Length;
        }

        lock (_gate)
        {
            // Each call replaces the previous plan rather than adding to it. A pack passes with
            // either 32 chunks or 32 MiB of needed bytes; for example, 10 chunks of 4 MiB each is
            // 40 MiB, which is enough.
            _wholePacks.Clear();
            foreach (var (pack, count) in perPack)
                if (count >= WholePackChunkCount || bytesPerPack.GetValueOrDefault(pack) >= WholePackBytes)
                    _wholePacks.Add(pack);
        }
    }

    /// <summary>
    /// Zu jedem der angeforderten Chunks die Länge, die er im Ziel hat (<c>null</c>, wo er da gar nicht
    /// liegt) – dasselbe am anderen Ende: der Entschlüsselung, die sonst für jeden Chunk erst hätte
    /// versuchen müssen herauszufinden, wo seine Nutzlast endet.
    /// </summary>
    public int?[] PlannedLengths(IReadOnlyList<string> chunkIds)
    {
        var lengths = new int?[chunkIds.Count];
        for (var i = 0; i < chunkIds.Count; i++)
            lengths[i] = _catalog.PlacementOf(chunkIds[i])?.Length;
        return lengths;
    }

    /// <summary>
    /// Holt einen Chunk – regulär im Ganzen, aus einem Pack gezielt genau seinen Bereich. Die Länge bleibt
    /// ausgenommen: was der Verschlüsselung mitgegeben werden muss, bestimmt CloudVault mit dem, was es öffnet,
    /// nicht der Empfang davor.
    /// </summary>
    public async Task<byte[]> ReadAsync(string chunkId)
    {
        // Standalone chunks bypass the pack cache entirely.
        if (_catalog.PlacementOf(chunkId) is not { } placement)
            return await _store.GetObjectAsync(_catalog.StandaloneKey(chunkId));

        bool whole;
        lock (_gate)
        {
            // A pack that is already cached is served from memory even when it was not planned as
            // whole.
            if (_cachedPacks.TryGetValue(placement.Pack, out var image))
            {
                Touch(placement.Pack);
                return Cut(image, placement, chunkId);
            }
            whole = _wholePacks.Contains(placement.Pack);
        }

        // Ranged reads apply only to packs not planned as whole; a store without ranged reads
        // always fetches the entire pack.
        if (_store is IRangeReadingStore rangeReading && !whole)
            return await rangeReading.GetObjectRangeAsync(placement.Pack, placement.Offset, placement.Length); // die Datei bleibt liegen, wo sie liegt

        return Cut(await FetchPackAsync(placement.Pack), placement, chunkId);
    }

    private Task<byte[]> FetchPackAsync(string pack)
    {
        lock (_gate)
        {
            if (_cachedPacks.TryGetValue(pack, out var image))
            {
                Touch(pack);
                return Task.FromResult(image);
            }

            // A later caller receives the same task as the first, so a failure reaches every
            // waiter.
            if (_inFlightPacks.TryGetValue(pack, out var running)) return running;

            var task = LoadPackAsync(pack);
            // An already completed task is never registered, because its finally block may already
            // have run and the stale entry would never be removed.
            if (!task.IsCompleted) _inFlightPacks[pack] = task;
            return task;
        }
    }

    private async Task<byte[]> LoadPackAsync(string pack)
    {
        try
        {
            // The download runs outside the gate so that other reads are not blocked while it is
            // in flight.
            var image = await _store.GetObjectAsync(pack).ConfigureAwait(false);

            lock (_gate)
            {
                _cachedPacks[pack] = image;

                // Removing before adding keeps each pack in the order list only once, and puts a
                // reloaded pack last.
                _cacheOrder.Remove(pack);
                _cacheOrder.Add(pack);

                // Eviction runs right after insertion, so the pack just loaded is never the one
                // removed.
                while (_cacheOrder.Count > PackCacheBudget)
                {
                    var oldest = _cacheOrder[0];
                    _cacheOrder.RemoveAt(0);
                    _cachedPacks.Remove(oldest);
                }
            }

            return image;
        }
        finally
        {
            // Runs on failure as well, so that a later request can retry instead of receiving the
            // failed task again.
            lock (_gate) _inFlightPacks.Remove(pack);
        }
    }

    private void Touch(string pack)
    {
        // Skipping the case where the pack is already newest avoids a linear scan of the list on
        // every cached hit.
        if (_cacheOrder.Count > 0 && _cacheOrder[^1] == pack) return;
        _cacheOrder.Remove(pack);
        _cacheOrder.Add(pack);
    }

    private static byte[] Cut(byte[] whole, ChunkCatalog.Placement placement, string chunkId)
    {
        // The check is done in long before the int cast below, so a truncated pack raises
        // BackupException instead of a range error.
        if (whole.Length < placement.Offset + placement.Length)
            throw new BackupException($"Pack {placement.Pack} ist unvollständig – der Chunk {chunkId} lässt sich nicht lesen.");

        return whole.AsSpan((int)placement.Offset, placement.Length).ToArray();
    }
}
