using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Velveren.Core.Cloud;
using Velveren.Stubs;

namespace Velveren.Core.Tests;

/// <summary>J12-J14: the Vault Agent on the NAS, against the agent and NAS stand-ins.</summary>
public class AgentTests
{
    /// <summary>
    /// Pairing code every test agent is started with, and the default that PairAsync sends.
    /// </summary>
    internal const string Code = "K7QM4TXZ";

    /// <summary>
    /// One certificate this machine trusts, as one the vendor has issued; added to the (temp)
    /// user store once, since the process reads that store once.
    /// </summary>
    static readonly Lazy<X509Certificate2> Trusted = new(() =>
    {
        // The full certificate, private key included, stays with the test so the agent stub can
        // serve it.
        var certificate = AgentStub.NewCertificate();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Only the public part goes into the store: exporting as Cert drops the private key before
        // the copy is added.
        store.Add(X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert)));
        return certificate;
    });

    /// <summary>
    /// Each agent gets its own folder under the test's temp dir, and every agent shares the one
    /// trusted certificate.
    /// </summary>
    internal static Task<AgentStub> StartAgentAsync(TempDir dir, string name = "agent") =>
        AgentStub.StartAsync(dir[name], Code, certificate: Trusted.Value);

    /// <summary>
    /// The random six-character suffix makes every call register a new device, so repeated pairings
    /// in one test do not collide.
    /// </summary>
    internal static Task<AgentPairing> PairAsync(AgentStub agent, string code = Code) =>
        AgentPairingClient.PairAsync(agent.Url, code, "pc-" + Guid.NewGuid().ToString("N")[..6], "Büro-PC");

    /// <summary>A transport with fixed candidates, one of them counted as a relay.</summary>
    sealed class FixedTransport(string? relay, params string[] candidates) : IAgentTransport
    {
        /// <summary>
        /// Hands out the same fixed list for every pairing. The order is the order the store tries
        /// them in.
        /// </summary>
        public Task<IReadOnlyList<string>> CandidatesAsync(AgentPairing pairing) => Task.FromResult<IReadOnlyList<string>>(candidates);
        /// <summary>
        /// Only the one address given as relay is treated as a relay. A null relay means none is.
        /// </summary>
        public bool IsRelay(string server) => server == relay;
    }

    [Fact]
    public async Task PairingPinsTheAgentsKey()
    {
        using var dir = new TempDir();
        await using var agent = await StartAgentAsync(dir);
        // Started without the trusted certificate, so it presents a key different from the real
        // agent's.
        await using var impostor = await AgentStub.StartAsync(dir["impostor"], Code);

        var pairing = await PairAsync(agent);
        Assert.Equal((agent.PublicKey, agent.AgentId), (pairing.PublicKey, pairing.AgentId));
        using (var store = new AgentStore(pairing))
            Assert.Equal(1, (await store.StatusAsync()).PairedDevices);

        Assert.Contains("Kopplungscode stimmt nicht", (await Assert.ThrowsAsync<BackupException>(() => PairAsync(agent, "AAAAAAAA"))).Message);
        // A six-minute skew between the agent's clock and this machine's is enough to refuse
        // pairing.
        agent.ClockOffset = TimeSpan.FromMinutes(6);
        Assert.Contains("Uhr des Agents", (await Assert.ThrowsAsync<BackupException>(() => PairAsync(agent))).Message);

        // The pairing keeps the real agent's pinned key but points at the impostor, so the key
        // check must fail.
        using var fooled = new AgentStore(pairing with { Server = impostor.Url });
        Assert.Contains("anderen Schlüssel", (await Assert.ThrowsAsync<BackupException>(() => fooled.StatusAsync())).Message);
    }

    [Fact]
    public async Task SnapshotsGoThroughTheAgent()
    {
        using var dir = new TempDir();
        await using var agent = await StartAgentAsync(dir);
        var pairing = await PairAsync(agent);
        var source = SnapshotTests.MakeTree(dir);
        // No candidates are given, and the agent's own address is marked as the relay. The store
        // therefore acts as if it is outside the home network.
        using var store = new AgentStore(pairing, transport: new FixedTransport(relay: pairing.Server));

        // Through the relay, a first backup is refused; once one exists, it is allowed.
        Assert.Contains("Heimnetz", (await Assert.ThrowsAsync<BackupException>(() => store.EnforceLanForFirstBackupAsync())).Message);
        var engine = new SnapshotEngine(store, CloudVault.Generate());
        await engine.BackupAsync(source, "proj", "Snapshot", ["*.log"]);
        await store.EnforceLanForFirstBackupAsync();

        foreach (var note in Directory.GetFiles(Path.Combine(source, "docs"))) File.AppendAllText(note, "neu");
        // Waits until 10 ms past the next full UTC second. For example, at .300 it waits 710 ms.
        // This puts the two runs in different seconds, and the count of two manifests below relies
        // on that.
        await Task.Delay(1000 - DateTime.UtcNow.Millisecond + 10);
        await engine.BackupAsync(source, "proj", "Snapshot", ["*.log"]);
        var points = await engine.ListManifestsAsync("proj");
        Assert.Equal(2, points.Count);
        await engine.RestoreAsync(points[0], dir["restored"]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "big.bin")), File.ReadAllBytes(dir["restored/big.bin"]));

        // The agent sweeps the pack only the pruned run needed.
        var packs = Directory.GetFiles(dir[$"agent/{pairing.DeviceId}/packs"]).Length;
        // Keeping one snapshot removes one. A grace of zero hours lets the agent delete the
        // unneeded pack at once.
        Assert.Equal(1, await engine.PruneAsync("proj", 1, graceHours: 0));
        Assert.Equal(packs - 1, Directory.GetFiles(dir[$"agent/{pairing.DeviceId}/packs"]).Length);
        await engine.RestoreAsync((await engine.ListManifestsAsync("proj"))[0], dir["after-prune"]);

        var status = await store.StatusAsync();
        Assert.True(status.TotalBytes > 0 && status.FreeBytes <= status.TotalBytes);
        Assert.Equal(2, status.FormatVersion);
    }

    [Fact]
    public async Task ADeadAddressFailsOverToTheNextCandidate()
    {
        using var dir = new TempDir();
        await using var agent = await StartAgentAsync(dir);
        var pairing = await PairAsync(agent);
        // Opens a listener on a free port and then closes it. The result is an address on which
        // nothing accepts connections.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var dead = $"https://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();

        // The dead address is both the stored server and the first candidate. The store must move
        // on to the real agent and remember it.
        using var store = new AgentStore(pairing with { Server = dead }, transport: new FixedTransport(null, dead, agent.Url));
        await store.StatusAsync();
        Assert.Equal(agent.Url, store.CurrentServer);
    }

    [Fact]
    public async Task InstallOverSshRunsAllStepsOrStopsWithItsMessage()
    {
        using var dir = new TempDir();
        await using var agent = await StartAgentAsync(dir);
        // A static setting, so every later release lookup in the process uses the agent stub's
        // download endpoint.
        AgentRelease.InfoUrl = agent.DownloadUrl + "/release.json";
        var release = await AgentRelease.FetchAsync();
        var plan = AgentInstallPlan.For(NasSystem.Synology, "/volume1/backup");
        NasRunner Nas() { var nas = new NasRunner(dir["nas"]); Directory.CreateDirectory(nas.Local("/volume1/backup")); return nas; }

        var nas = Nas();
        var steps = new List<string>();
        await new AgentSshInstaller(plan, release, nas).InstallAsync(steps.Add);
        // A successful install reports each step through the callback, and all eight steps must
        // appear.
        Assert.Equal(8, steps.Count);
        Assert.Equal(plan.StatePath, nas.Container!["/state"]);
        Assert.True(Directory.Exists(nas.Local(plan.StatePath)));

        async Task<string> Fails(NasRunner runner, AgentInstallPlan p, AgentRelease r) =>
            (await Assert.ThrowsAsync<BackupException>(() => new AgentSshInstaller(p, r, runner).InstallAsync())).Message;
        var arm = Nas();
        arm.Architecture = "aarch64";
        Assert.Contains("ARM-Prozessor", await Fails(arm, plan, release));
        var noDocker = Nas();
        noDocker.Docker = false;
        Assert.Contains("Container Manager", await Fails(noDocker, plan, release));
        // This volume is never created, so the installer must stop at the path check.
        Assert.Contains("gibt es auf dem NAS nicht", await Fails(Nas(), AgentInstallPlan.For(NasSystem.Synology, "/volume9/fehlt"), release));
        var broken = Nas();
        // The release's checksum no longer matches the download. Because Images stays empty, the
        // installer stops before it loads any image.
        Assert.Contains("Prüfsumme des Downloads stimmt nicht", await Fails(broken, plan, release with { Sha256 = new string('0', 64) }));
        Assert.Empty(broken.Images);

        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // Uses the port that was just freed, so the connection attempt fails outright.
        using var ssh = new SshNetCommandRunner("127.0.0.1", "admin", "pw", port);
        Assert.Contains("Keine SSH-Verbindung", (await Assert.ThrowsAsync<BackupException>(() => ssh.RunAsync("uname -m"))).Message);

        // The NAS's key from the first connection holds: a reconnect that meets another key stops.
        var first = NasSshServer.Start(Nas(), "admin", "pw");
        using var overSsh = new SshNetCommandRunner("127.0.0.1", "admin", "pw", first.Port);
        Assert.Equal((0, "x86_64\n"), await overSsh.RunAsync("uname -m"));
        first.Dispose();
        Assert.Contains("Keine SSH-Verbindung", (await Assert.ThrowsAsync<BackupException>(() => overSsh.RunAsync("uname -m"))).Message);
        // A new server on the same port presents another host key, and the runner rejects it
        // instead of trusting it.
        using var impostor = NasSshServer.Start(Nas(), "admin", "pw", first.Port);
        Assert.Contains("anderen SSH-Schlüssel", (await Assert.ThrowsAsync<BackupException>(() => overSsh.RunAsync("uname -m"))).Message);
    }

    [Fact]
    public void DiscoveryReadsAnswersAndSubnets()
    {
        // An mDNS answer: PTR _smb._tcp.local → "DiskStation._smb._tcp.local" (compressed).
        var answer = new MemoryStream();
        // Twelve-byte DNS header for a response with one answer record and no question.
        answer.Write([0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0]);
        AgentDiscovery.WriteName(answer, "_smb._tcp.local");
        AgentDiscovery.WriteUInt16(answer, 12);
        AgentDiscovery.WriteUInt16(answer, 1);
        answer.Write([0, 0, 0, 120]);
        var data = new MemoryStream();
        data.WriteByte(11);
        data.Write("DiskStation"u8);
        // 0xC0 starts a compressed name pointer. Offset 12 points to the name written just after
        // the header, so the name completes as DiskStation._smb._tcp.local.
        data.Write([0xC0, 12]);
        AgentDiscovery.WriteUInt16(answer, (ushort)data.Length);
        answer.Write(data.ToArray());

        var nas = NasDiscovery.Parse(answer.ToArray(), "192.0.2.7");
        Assert.Equal(new DiscoveredNas("DiskStation", "192.0.2.7", NasSystem.Synology), nas);
        var query = answer.ToArray();
        // Zeroing this byte of the header turns the answer into a query, which Parse must ignore.
        query[2] = 0;
        Assert.Null(NasDiscovery.Parse(query, "192.0.2.7"));

        // A /16 still gives 253 hosts: the 254 of the /24 minus the machine's own address. The
        // wider prefix is not scanned in full.
        Assert.Equal(253, SubnetScan.Hosts("192.168.1.20", 16).Count);
        Assert.DoesNotContain("192.168.1.20", SubnetScan.Hosts("192.168.1.20", 24));
        Assert.Equal(["10.0.0.1", "10.0.0.2"], SubnetScan.Hosts("10.0.0.3", 29).Take(2).ToArray());
        Assert.True(SubnetScan.IsScannableNetwork("172.20.1.1"));
        // A public address and a loopback address are both refused. Only private LAN ranges are
        // scanned.
        Assert.False(SubnetScan.IsScannableNetwork("8.8.8.8"));
        Assert.False(SubnetScan.IsScannableNetwork("127.0.0.1"));
    }
}
