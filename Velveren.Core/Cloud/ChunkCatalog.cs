namespace Velveren.Core.Cloud;

/// <summary>
/// Was im Ziel davon liegt – einmal je Lauf im Ganzen gelesen, danach nur noch nachgeschlagen. Einzeln auf
/// den Store gefragt würde je Chunk ein Listen-Aufruf anfallen; bei einer Wiederherstellung sind das hundert-
/// tausende.
///
/// Eine Pack-Datei ohne Index dahinter gilt – wie beim Gegenstück auf der anderen Plattform – als nicht
/// vorhanden: was nicht lesbar ist, weil seine Koordinaten unbekannt sind, gehört nicht in den Bestand, und
/// packt ein neuer Lauf denselben Inhalt in eine neue Datei, liest sich alles wieder.
/// </summary>
public sealed class ChunkCatalog
{
    /// <summary>
    /// Holds only the final path segment of each key under the chunks prefix, so lookups take a
    /// bare chunk id.
    /// </summary>
    private readonly HashSet<string> _standalone;
    private readonly Dictionary<string, Placement> _packed;

    public string Device { get; }

    public ChunkCatalog(
        string device,
        HashSet<string> standalone,
        Dictionary<string, Placement> packed)
    {
        Device = device;
        _standalone = standalone;
        // The sets are kept by reference, not copied; whoever passes them in should not change
        // them afterwards.
        _packed = packed;
    }

    /// <summary>
    /// A chunk found both standalone and inside a pack is counted twice here.
    /// </summary>
    public int Count => _standalone.Count + _packed.Count;

    public bool Contains(string chunkId) => _standalone.Contains(chunkId) || _packed.ContainsKey(chunkId);

    /// <summary>
    /// Only packed chunks have a placement; null means standalone or unknown, which Contains tells
    /// apart.
    /// </summary>
    public Placement? PlacementOf(string chunkId) =>
        _packed.TryGetValue(chunkId, out var placement) ? placement : null;

    public bool IsStandalone(string chunkId) => _standalone.Contains(chunkId);

    public string StandaloneKey(string chunkId) => $"{Device}/chunks/{chunkId}";

    public static async Task<ChunkCatalog> LoadAsync(IObjectStore store, string device)
    {
        var standalone = new HashSet<string>(StringComparer.Ordinal);

        // Everything after the last slash becomes the chunk id, so a nested key under chunks/
        // counts only by its last segment.
        foreach (var key in await store.ListKeysAsync($"{device}/chunks/", ""))
            standalone.Add(key[(key.LastIndexOf('/') + 1)..]);

        var packKeys = await store.ListKeysAsync($"{device}/packs/", "");
        var indexKeys = await store.ListKeysAsync($"{device}/packindex/", "");

        var packed = new Dictionary<string, Placement>(StringComparer.Ordinal);

        foreach (var indexKey in indexKeys)
        {
            var packKey = PackIndex.PackFullKeyForIndexKey(indexKey);
            // Index keys with no matching pack key are dropped, and a pack that no index names
            // never gets an entry, so both halves must exist.
            if (packKey is null || !packKeys.Contains(packKey)) continue; // kein Index ohne Pack, und kein Pack ohne Index

            byte[] data;
            // A single unreadable index only costs its own entries; the rest of the catalog still
            // loads.
            try { data = await store.GetObjectAsync(indexKey); }
            catch (BackupException) { continue; } // schwand nach dem Listen, macht nichts

            foreach (var entry in PackIndex.Decode(data))
                packed[entry.ChunkId] = new Placement(packKey, entry.Offset, entry.Length);
        }

        return new ChunkCatalog(device, standalone, packed);
    }

    /// <summary>Wo ein verpackter Chunk liegt: in welcher Pack-Datei, ab welchem Byte, wie lang.</summary>
    public readonly record struct Placement(string Pack, long Offset, int Length) { }
}
