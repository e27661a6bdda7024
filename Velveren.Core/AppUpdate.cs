using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core;

/// <summary>A newer app version on the vendor's update server.</summary>
public sealed record UpdateInfo(Version Version, string InstallerUrl, string? Sha256)
{
    public string VersionLabel => AppUpdate.Label(Version);
}

/// <summary>
/// The update offer at start: the server answers <c>{"version": "1.6.0", "url": …, "sha256": …}</c>;
/// a newer version than the installed one is offered and its installer downloaded on request.
/// </summary>
public static class AppUpdate
{
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>"1.6.0" for 1.6.0.0; the fourth part only when it is set.</summary>
    public static string Label(Version version) =>
        version.Revision > 0 ? version.ToString(4) : version.ToString(version.Build < 0 ? 2 : 3);

    /// <summary>Null when nothing newer is there or the server cannot be asked; the check never fails the start.</summary>
    public static async Task<UpdateInfo?> CheckAsync(Version current, HttpClient? http, string url)
    {
        try
        {
            var json = JsonNode.Parse(await (http ?? SharedClient).GetByteArrayAsync(url)) as JsonObject;
            if (!Version.TryParse(json.Str("version"), out var offered) || json.Str("url") is not { } installer) return null;
            return offered > current ? new UpdateInfo(offered, installer, json.Str("sha256")) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Downloads the installer into the temp folder and checks its SHA-256; returns its path.</summary>
    public static async Task<string> DownloadInstallerAsync(UpdateInfo update, HttpClient? http = null)
    {
        byte[] data;
        try { data = await (http ?? SharedClient).GetByteArrayAsync(update.InstallerUrl); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new BackupException("Das Update konnte nicht geladen werden: " + e.Message);
        }
        if (update.Sha256 is { } expected
            && !Convert.ToHexString(SHA256.HashData(data)).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new BackupException("Das geladene Update ist beschädigt (Prüfsumme stimmt nicht) – bitte später erneut versuchen.");
        var path = Path.Combine(Path.GetTempPath(), $"Velveren-Setup-{update.VersionLabel}.exe");
        await File.WriteAllBytesAsync(path, data);
        return path;
    }
}
