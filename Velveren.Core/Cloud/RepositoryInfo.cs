using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>The repository cannot be read by this version of the app.</summary>
public sealed class RepositoryFormatException(string message) : Exception(message);

/// <summary>
/// The format marker <c>repository.json</c>, shared by every device of a repository. Format 1
/// keeps each chunk as its own object; format 2 adds packs.
/// </summary>
public sealed class RepositoryInfo
{
    public const int SupportedVersion = 2;
    public const string FileName = "repository.json";

    public int Version { get; init; }
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// False for the marker itself, for half-written <c>.part</c> files and for what systems and
    /// tools leave beside objects (hidden files, Thumbs.db, desktop.ini).
    /// </summary>
    public static bool IsRepositoryObject(string fileName) =>
        fileName.Length > 0
        && fileName != FileName
        && !fileName.StartsWith('.')
        && !fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
        && !fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
        && !fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);

    /// <summary>Null when the bytes are not a marker.</summary>
    public static RepositoryInfo? Decode(byte[] data)
    {
        try
        {
            if (JsonNode.Parse(data) is not JsonObject json || json.Int("version") is not { } version) return null;
            var created = DateTimeOffset.TryParse(json.Str("created"), out var c) ? c : DateTimeOffset.UnixEpoch;
            return new RepositoryInfo { Version = version, Created = created };
        }
        catch (JsonException) { return null; }
    }

    public byte[] Encode() => Encoding.UTF8.GetBytes(new JsonObject
    {
        ["version"] = Version,
        ["created"] = Created.ToString("O"),
    }.ToJsonString());

    public void CheckSupported()
    {
        if (Version < 1 || Version > SupportedVersion)
            throw new RepositoryFormatException(
                $"Das Backup-Ziel hat das Format {Version}, diese Velveren-Version liest nur bis Format {SupportedVersion}. Bitte Velveren aktualisieren.");
    }
}
