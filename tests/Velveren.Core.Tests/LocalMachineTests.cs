/*
 * Tests three machine-level helpers against the real environment. Mounter's SMB credential store
 * is tested with a random host name so that parallel runs are unlikely to collide. VolumeInfo must
 * group target paths by volume, and Reachability's TCP probe is tried against a loopback listener
 * on a port the operating system picks.
 */
using System.Net;
using System.Net.Sockets;

namespace Velveren.Core.Tests;

/// <summary>J4-J6: SMB credentials, storage usage and the reachability badge.</summary>
public class LocalMachineTests
{
    [Fact]
    public void SmbCredentialsAreStoredFoundAndDeleted()
    {
        var host = "NAS-" + Guid.NewGuid().ToString("N")[..6];
        Assert.False(Mounter.HasCredentials(host));
        Mounter.StoreCredentials(host, "backup", "geheim");
        // The lowercased name still finds the entry, so host lookup ignores case.
        Assert.True(Mounter.HasCredentials(host.ToLowerInvariant()));
        Mounter.DeleteCredentials(host);
        Assert.False(Mounter.HasCredentials(host));
        // ShareOf keeps only the server and share of a UNC path, and it returns null for a local
        // path.
        Assert.Equal(@"\\nas\share", Mounter.ShareOf(@"\\nas\share\backups\x"));
        Assert.Null(Mounter.ShareOf(Path.GetTempPath()));
    }

    [Fact]
    public void TargetsOnOneVolumeShowOnce()
    {
        using var dir = new TempDir();
        // Two subfolders and the temp path are expected to share one volume, which is reported
        // once under its root.
        var usage = VolumeInfo.UsageForTargets([dir["a"], dir["b"], Path.GetTempPath()]);
        var volume = Assert.Single(usage);
        Assert.Equal(VolumeInfo.RootOf(dir.Path), volume.Path);
        Assert.True(volume.Total > 0 && volume.Free <= volume.Total);
    }

    [Fact]
    public async Task AListeningPortIsReachableAndAClosedOneIsNot()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(await Reachability.ProbeAsync("127.0.0.1", open));
        listener.Stop();
        // After Stop the port refuses connections, and the 300 ms timeout bounds how long the
        // failing probe may take.
        Assert.False(await Reachability.ProbeAsync("127.0.0.1", open, TimeSpan.FromMilliseconds(300)));
    }
}
