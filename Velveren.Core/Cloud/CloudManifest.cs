using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Velveren.Core;

namespace Velveren.Core.Cloud;

/// <summary>
/// Snapshot description uploaded alongside chunks on a cloud provider. Map keys are written in
/// lexicographic order and non-ASCII is kept unescaped (UnsafeRelaxedJsonEscaping).
/// A manifest is an object whose `files` field is a list of ManifestFile objects.
/// </summary>
public sealed class CloudManifest
{
    /// <summary>
    /// Decode rejects any manifest whose version is above this value.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>One file inside a snapshot.</summary>
    /// <param name="Path">Path relative to source root.</param>
    /// <param name="Size">File size in bytes.</param>
    /// <param name="Sha256">SHA-256 of the full file content.</param>
    /// <param name="Chunks">Chunk object names in order.</param>
    /// <param name="Mtime">Original modification time.</param>
    /// <param name="Entropy">Byte entropy, null = not computed.</param>
    public sealed record ManifestFile(
        string Path,
        long Size,
        string Sha256,
        IReadOnlyList<string> Chunks,
        double Mtime,
        double? Entropy = null);

    public int Version { get; init; } = CurrentVersion;
    public string ProjectId { get; init; } = "";
    public string RunId { get; init; } = "";
    public string Label { get; init; } = "";
    public double CreatedAt { get; init; }
    public IReadOnlyList<ManifestFile> Files { get; init; } = [];

    /// <summary>Sum of Size across Files (uncompressed).</summary>
    public long TotalBytes => Files.Sum(f => f.Size);

    public byte[] Encode(bool pretty = false)
    {
        var json = new JsonObject
        {
            ["createdAt"] = CreatedAt,
            ["files"] = new JsonArray(Files.Select(f =>
            {
                // Keys are added in alphabetical order because JsonObject keeps insertion order;
                // reordering these lines changes the written bytes.
                var file = new JsonObject
                {
                    ["chunks"] = new JsonArray(f.Chunks.Select(c => (JsonNode)c).ToArray()),
                };
                // Entropy is left out entirely when null rather than written as null, so Decode
                // reads it back as null either way.
                if (f.Entropy is { } e) file["entropy"] = e;
                file["mtime"] = f.Mtime;
                file["path"] = f.Path;
                file["sha256"] = f.Sha256;
                file["size"] = f.Size;
                return (JsonNode)file;
            }).ToArray()),
            ["label"] = Label,
            ["projectId"] = ProjectId,
            ["runId"] = RunId,
            ["version"] = Version,
        };

        var options = new JsonSerializerOptions
        {
            WriteIndented = pretty,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        return Encoding.UTF8.GetBytes(json.ToJsonString(options));
    }

    /// <summary>Null on missing required fields or bad JSON.</summary>
    public static CloudManifest? Decode(byte[] data)
    {
        JsonObject? j;
        // Valid JSON whose root is not an object, such as an array, becomes null here and is
        // rejected just like a parse failure.
        try { j = JsonNode.Parse(data) as JsonObject; }
        catch (JsonException) { return null; }
        if (j is null) return null;

        // Only projectId and runId are required; every other field falls back to an empty or zero
        // default.
        var projectId = j.Str("projectId");
        var runId = j.Str("runId");
        if (projectId is null || runId is null) return null;
        // A missing version is read as the current one, so manifests written without the field
        // still load; only a higher number is rejected.
        var version = j.Int("version") ?? CurrentVersion;
        // Never half-read a newer schema.
        if (version > CurrentVersion) return null;

        return new CloudManifest
        {
            Version = version,
            ProjectId = projectId,
            RunId = runId,
            Label = j.Str("label") ?? "",
            CreatedAt = j.Dbl("createdAt") ?? 0,
            Files = j.Arr("files").Objects().Select(f => new ManifestFile(
                f.Str("path") ?? "",
                f.Long("size") ?? 0,
                f.Str("sha256") ?? "",
                f.Arr("chunks")?.OfType<JsonValue>()
                    .Select(c => c.TryGetValue<string>(out var s) ? s : null)
                    .OfType<string>().ToList() ?? [],
                f.Dbl("mtime") ?? 0,
                f.Dbl("entropy"))).ToList(),
        };
    }
}
