using System.Text;

namespace Velveren.Core.Cloud;

/// <summary>
/// The chunk ids one run refers to, beside its manifest under
/// <c>&lt;device&gt;/chunklists/&lt;project&gt;/&lt;run&gt;</c>, one id a line.
/// </summary>
public static class ChunkList
{
    public static string RelKey(string projectId, string runId) => $"chunklists/{projectId}/{runId}";

    public static byte[] Encode(IEnumerable<string> chunkIds) =>
        Encoding.UTF8.GetBytes(string.Concat(chunkIds.Distinct().Order(StringComparer.Ordinal).Select(id => id + "\n")));

    /// <summary><c>dev/manifests/p/r</c> gives <c>dev/chunklists/p/r</c>; any other key gives null.</summary>
    public static string? FullKeyForManifestKey(string manifestKey)
    {
        var parts = manifestKey.Split('/');
        return parts.Length == 4 && parts[1] == "manifests" && parts.All(p => p.Length > 0)
            ? $"{parts[0]}/chunklists/{parts[2]}/{parts[3]}" : null;
    }
}
