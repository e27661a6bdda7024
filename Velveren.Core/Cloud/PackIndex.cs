using System.Security.Cryptography;
using System.Text;

namespace Velveren.Core.Cloud;

/// <summary>
/// Packs bundle small sealed chunks into one object under <c>&lt;device&gt;/packs/&lt;id&gt;</c>;
/// beside each, <c>&lt;device&gt;/packindex/&lt;id&gt;</c> lists where each chunk sits in it, one
/// line <c>chunkId offset length</c> a chunk.
/// </summary>
public static class PackIndex
{
    public sealed record Entry(string ChunkId, long Offset, int Length);

    /// <summary>A finished pack and its index, ready for upload.</summary>
    public sealed record Finished(string Id, byte[] Pack, byte[] Index);

    public static string PackKey(string id) => $"packs/{id}";
    public static string IndexKey(string id) => $"packindex/{id}";

    /// <summary><c>dev/packindex/x</c> gives <c>dev/packs/x</c>; any other key gives null.</summary>
    public static string? PackFullKeyForIndexKey(string indexKey)
    {
        var parts = indexKey.Split('/');
        return parts.Length == 3 && parts[1] == "packindex" && parts[0].Length > 0 && parts[2].Length > 0
            ? $"{parts[0]}/packs/{parts[2]}" : null;
    }

    public static byte[] Encode(IEnumerable<Entry> entries) =>
        Encoding.UTF8.GetBytes(string.Concat(entries.Select(e => $"{e.ChunkId} {e.Offset} {e.Length}\n")));

    /// <summary>Lines that are not entries are passed over, so a damaged index yields fewer entries, never an error.</summary>
    public static IReadOnlyList<Entry> Decode(byte[] data)
    {
        var entries = new List<Entry>();
        foreach (var line in Encoding.UTF8.GetString(data).Split('\n'))
        {
            var fields = line.Split(' ');
            if (fields.Length == 3 && fields[0].Length > 0
                && long.TryParse(fields[1], out var offset) && offset >= 0
                && int.TryParse(fields[2], out var length) && length >= 0)
                entries.Add(new Entry(fields[0], offset, length));
        }
        return entries;
    }

    /// <summary>Collects sealed chunks until a pack reaches <see cref="TargetBytes"/>.</summary>
    public sealed class Assembler
    {
        public const int TargetBytes = 16 * 1024 * 1024;

        private readonly MemoryStream _pack = new();
        private readonly List<Entry> _entries = [];

        public bool IsFull => _pack.Length >= TargetBytes;

        public void Add(string id, byte[] data)
        {
            _entries.Add(new Entry(id, _pack.Length, data.Length));
            _pack.Write(data);
        }

        /// <summary>The pack collected so far, full or not; null when nothing is waiting.</summary>
        public Finished? Take()
        {
            if (_entries.Count == 0) return null;
            var pack = _pack.ToArray();
            var done = new Finished(Convert.ToHexString(SHA256.HashData(pack)).ToLowerInvariant(), pack, Encode(_entries));
            _pack.SetLength(0);
            _entries.Clear();
            return done;
        }
    }
}
