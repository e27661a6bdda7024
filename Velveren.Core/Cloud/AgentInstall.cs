using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>Where the agent goes on the NAS: the folder for the backups and the one for its own state.</summary>
public sealed record AgentInstallPlan(NasSystem System, string DataPath, string StatePath)
{
    /// <summary>The state lives in a hidden folder inside the data folder.</summary>
    public static AgentInstallPlan For(NasSystem system, string dataPath) =>
        new(system, dataPath, dataPath.TrimEnd('/') + "/.velveren-vault");
}

/// <summary>The agent package the NAS downloads: its version, address and SHA-256.</summary>
public sealed record AgentRelease(string Version, string Url, string Sha256)
{
    /// <summary>The vendor's release information; VELVEREN_RELEASE_URL points it elsewhere.</summary>
    public static string InfoUrl { get; set; } =
        Environment.GetEnvironmentVariable("VELVEREN_RELEASE_URL") ?? "https://velveren.ch/vault/release.json";

    /// <summary>Reads the release information: <c>{"version": …, "url": …, "sha256": …}</c>.</summary>
    public static async Task<AgentRelease> FetchAsync(HttpClient? http = null)
    {
        using var own = http == null ? new HttpClient { Timeout = TimeSpan.FromSeconds(20) } : null;
        try
        {
            var json = JsonNode.Parse(await (http ?? own!).GetByteArrayAsync(InfoUrl)) as JsonObject;
            if (json.Str("version") is { } version && json.Str("url") is { } url && json.Str("sha256") is { } sha)
                return new AgentRelease(version, url, sha);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { }
        throw new BackupException("Die Angaben zum Agent-Paket konnten nicht geladen werden – besteht eine Internetverbindung?");
    }
}
