/*
 * Connects Windows UNC network shares before a path is used, if needed with stored SMB
 * credentials. EnsureMountedAsync first tries connecting without credentials, then with the ones
 * saved for the host, and finally reports whether the path exists. Credentials live in a secret
 * store under a fixed prefix plus the lowercased host, as user and password separated by a
 * newline. Outside Windows it only checks whether the directory exists.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Velveren.Core.M365;

namespace Velveren.Core;

public static class Mounter
{
    public static string? HostOf(string path)
    {
        // Accepts both backslash and forward-slash UNC forms, so "//nas/share/x" gives "nas".
        if (!path.StartsWith(@"\\") && !path.StartsWith("//")) return null;
        var parts = path.Replace('/', '\\').TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 1 ? parts[0] : null;
    }

    /// <summary>UNC-Wurzel <c>\\server\freigabe</c> — oder null bei lokalen Pfaden.</summary>
    public static string? ShareOf(string path)
    {
        string root = VolumeInfo.RootOf(path);
        // Only roots beginning with a double backslash count as shares; local roots give null.
        return root.StartsWith(@"\\") ? root : null;
    }

    private const string CredentialPrefix = "velveren-smb-";
    /// <summary>
    /// Windows uses the credential store; other platforms use a file-based store.
    /// </summary>
    private static readonly ISecretStore Secrets = OperatingSystem.IsWindows()
        ? new WindowsCredentialStore() : new FileSecretStore(null);

    public static bool HasCredentials(string host) => LoadCredentials(host) != null;

    public static void StoreCredentials(string host, string username, string password)
    {
        // The host is lowercased in the key, so the lookup does not depend on the host's casing.
        Secrets.Store(CredentialPrefix + host.ToLowerInvariant(), username + "\n" + password);
    }

    public static void DeleteCredentials(string host)
    {
        // Deleting overwrites the entry with an empty string, and any failure is ignored.
        try { Secrets.Store(CredentialPrefix + host.ToLowerInvariant(), ""); } catch { }
    }

    private static (string User, string Password)? LoadCredentials(string host)
    {
        try
        {
            string raw = Secrets.Load(CredentialPrefix + host.ToLowerInvariant());
            int i = raw.IndexOf('\n');
            // An empty entry, one without a newline, or one with an empty user (newline at index
            // 0) yields null, so deleted entries count as missing. The password is everything
            // after the first newline.
            return i <= 0 ? null : (raw[..i], raw[(i + 1)..]);
        }
        catch { return null; }
    }

    public static Task<bool> EnsureMountedAsync(string path, bool auto = false) => Task.Run(() =>
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // A path that already exists returns at once without any connection attempt.
        if (Directory.Exists(path)) return true;
        // UNC: Der Kanal ist nur der \\host\Freigabe-Teil — auch wenn das Zielverzeichnis
        // noch nicht existiert, muss er verbunden werden (sonst schlägt das Anlegen des
        // Projektordners mit "Netzwerkpfad nicht gefunden" fehl).
        string? share = ShareOf(path);
        string? host = HostOf(path);
        // Local paths, paths without a host, and non-Windows systems only report existence.
        if (share == null || host == null || !OperatingSystem.IsWindows()) return Directory.Exists(path);
        // With null user and password, Windows uses the current session's credentials.
        if (Connect(share, null, null) && Directory.Exists(path)) return true;
        var creds = LoadCredentials(host);
        if (creds != null && Connect(share, creds.Value.User, creds.Value.Password) && Directory.Exists(path))
            return true;
        return Directory.Exists(path);
    });

    [SupportedOSPlatform("windows")]
    private static bool Connect(string share, string? user, string? password)
    {
        // These values are the Windows constants for a global-network disk share. The unset
        // strings, including LocalName, marshal as null, so no drive letter is assigned.
        var nr = new NetResource { Scope = 0x2, ResourceType = 0x1, DisplayType = 0x3, RemoteName = share };
        int code = WNetAddConnection2(ref nr, password, user, 0);
        return code == 0 || code == 1219; // 1219 = bereits unter anderen Zugangsdaten verbunden
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource netResource, string? password, string? username, int flags);

    /// <summary>
    /// Field order must match the native NETRESOURCE layout that mpr.dll expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope, ResourceType, DisplayType, Usage;
        public string LocalName, RemoteName, Comment, Provider;
    }
}
