using System.Net;
using System.Net.Sockets;
using System.Text;
using Velveren.Core.Cloud;
using Velveren.Stubs;

namespace Velveren.Core.Tests;

/// <summary>J15-J20, J24: the Velveren Cloud portal, against the portal stand-in.</summary>
public class CloudTests : IAsyncLifetime
{
    private readonly TempDir _dir = new();
    private PortalStub _portal = null!;

    /// <summary>
    /// Runs before each test, so no test sees devices or commands left over from another.
    /// </summary>
    public async Task InitializeAsync() => _portal = await PortalStub.StartAsync(_dir["portal"]);

    public async Task DisposeAsync()
    {
        // The portal is stopped before the temp folder it writes into is deleted.
        await _portal.DisposeAsync();
        _dir.Dispose();
    }

    private async Task<CloudSync> PairedAsync(string account = "kunde@example.test")
    {
        // In-memory stores keep pairing and entitlement state inside this one CloudSync, so two
        // clients in one test do not share state.
        var cloud = new CloudSync(new MemoryPairingStore(), new MemoryEntitlementStore());
        await cloud.PairAsync(_portal.Url, _portal.AddPairingCode(account), "Büro-PC");
        return cloud;
    }

    [Fact]
    public async Task PairingAndUnpairing()
    {
        var cloud = new CloudSync(new MemoryPairingStore(), new MemoryEntitlementStore());
        // An unknown code is rejected before anything is stored, and the message names it invalid
        // or expired.
        Assert.Contains("ungültig oder abgelaufen", (await Assert.ThrowsAsync<BackupException>(() => cloud.PairAsync(_portal.Url, "FALSCH", "PC"))).Message);

        var pairing = await cloud.PairAsync(_portal.Url, _portal.AddPairingCode("kunde@example.test"), "Büro-PC");
        Assert.Equal(("kunde@example.test", "Büro-PC"), (pairing.Account, pairing.DeviceName));
        await cloud.UnpairAsync();
        Assert.Null(cloud.Pairing);
        // Unpairing clears the local pairing and also revokes the device on the portal.
        Assert.True(_portal.Devices.Single(d => d.Id == pairing.DeviceId).Revoked);

        // A token revoked on the portal clears the pairing at the next sync.
        var other = await PairedAsync();
        _portal.Devices.Single(d => d.Id == other.Pairing!.DeviceId).Revoked = true;
        // The push throws the revocation exception, and the client drops its pairing as part of
        // that.
        await Assert.ThrowsAsync<CloudSyncRevokedException>(() => other.PushAsync(new CloudSnapshot()));
        Assert.Null(other.Pairing);
    }

    [Fact]
    public async Task SyncShowsInTheOverviewAndEventsGoOnce()
    {
        var cloud = await PairedAsync();
        var config = new AppConfig();
        var project = new Project { Name = "Fotos", Source = "/data/fotos", Target = "/mnt/nas" };
        config.Projects.Add(project);
        config.History[project.Id] = [new HistoryEntry { State = RunState.Ok, Label = "v1", Size = 2048, Files = 3, At = DateTimeOffset.UtcNow.AddMinutes(-5) }];
        // A second device on the account, so the overview counts two devices with the paired
        // Büro-PC.
        _portal.AddDevice("kunde@example.test", "iPhone", "mobile");

        var first = SnapshotBuilder.Build(config, [], null, 0, "1.0.0", "Windows 11");
        await cloud.PushAsync(first.Snapshot);
        // Passing the first build's event marker leaves out the events already sent, so the
        // rebuilt snapshot has none.
        var again = SnapshotBuilder.Build(config, [], null, first.NewEventMarker, "1.0.0", "Windows 11");
        Assert.Empty(again.Snapshot.Events);
        await cloud.PushAsync(again.Snapshot);

        var overview = (await cloud.AccountOverviewAsync())!;
        // One history entry gives one run, which is Ok, with its 2048 bytes. The two devices are
        // Büro-PC and iPhone.
        Assert.Equal((1, 1, 2048L, 2), (overview.KpisData.Runs, overview.KpisData.Ok, overview.KpisData.Bytes, overview.KpisData.Devices));
        Assert.Equal("Fotos", Assert.Single(overview.Projects).Name);
        Assert.Contains(overview.Devices, d => d.Name == "iPhone" && d.IsMobile);
        Assert.Equal("Fotos", Assert.Single(overview.Devices.Single(d => d.Name == "Büro-PC").History!).ProjectName);
        Assert.Contains("Fotos erfolgreich gesichert", Assert.Single(overview.Events).Text);
    }

    [Fact]
    public async Task RemoteCommandsAreCarriedOutAndReported()
    {
        var cloud = await PairedAsync();
        var device = _portal.Devices.Single(d => d.Id == cloud.Pairing!.DeviceId);
        var config = new AppConfig();
        var running = new Project { Name = "Läuft" };
        var idle = new Project { Name = "Ruht" };
        var mail = new Project { Name = "Post", Type = SourceKind.M365 };
        config.Projects.AddRange([running, idle, mail]);
        var started = new List<string>();
        // Only the running project counts as running, and starting a backup just records the
        // project's name. A mailbox restore reports 3 restored and 1 skipped.
        var executor = new CloudCommandExecutor(cloud, new CloudCommandExecutor.Actions
        {
            IsRunning = p => p == running,
            StartBackup = p => started.Add(p.Name),
            SaveProject = config.Projects.Add,
            RestoreMailbox = (p, box) => Task.FromResult((3, 1)),
        });
        // ToDictionary throws on a repeated key, so each payload key may appear only once.
        string Queue(string kind, params (string, string)[] payload) =>
            _portal.QueueCommand(device, kind, payload.ToDictionary(p => p.Item1, p => p.Item2));
        var ids = new[]
        {
            Queue("runBackup", ("projectId", "fehlt")),
            Queue("runBackup", ("projectId", running.Id)),
            Queue("runBackup", ("projectId", idle.Id)),
            Queue("restoreMailbox", ("projectId", idle.Id), ("mailbox", "a@x.de")),
            Queue("restoreMailbox", ("projectId", mail.Id)),
            Queue("restoreMailbox", ("projectId", mail.Id), ("mailbox", "a@x.de")),
            Queue("createProject", ("name", "Neu"), ("source", "relativ"), ("target", "/ziel")),
            Queue("createProject", ("name", "Ruht"), ("source", "/q"), ("target", "/z")),
            Queue("createProject", ("name", "Neu"), ("source", "/q"), ("target", @"D:\Ziel")),
            Queue("selfDestruct"),
        };

        // The push's reply carries the queued commands. The executor runs them against config and
        // reports each result back to the portal.
        await executor.HandleAsync(await cloud.PushAsync(new CloudSnapshot()), config);

        var results = ids.Select(id => _portal.CommandResults.Single(r => r.Id == id)).ToList();
        // In order: missing project, already running, idle, not a mail project, no mailbox, full
        // restore, relative source, taken name, Windows target, unknown kind.
        Assert.Equal([false, false, true, false, false, true, false, false, true, false], results.Select(r => r.Ok).ToArray());
        Assert.Contains("nicht gefunden", results[0].Message);
        Assert.Contains("läuft bereits", results[1].Message);
        Assert.Equal(["Ruht"], started);
        Assert.Contains("Kein Postfach", results[4].Message);
        Assert.Equal("3 Nachrichten in a@x.de wiederhergestellt, 1 Duplikate übersprungen", results[5].Message);
        Assert.Contains("absolute Pfade", results[6].Message);
        Assert.Contains("existiert bereits", results[7].Message);
        // The drive-letter path counts as absolute even where the tests run, so the project is
        // saved.
        Assert.Contains(config.Projects, p => p.Name == "Neu" && p.Target == @"D:\Ziel");
        Assert.Contains("Unbekannte Auftragsart", results[9].Message);
        // Commands that have been reported are not handed out again.
        Assert.Empty(await cloud.PushAsync(new CloudSnapshot()));
    }

    [Fact]
    public async Task NoTicketPassesTheLicenceCheck()
    {
        var cloud = await PairedAsync();
        Assert.Equal(EntitlementError.Malformed, Assert.Throws<EntitlementException>(() => cloud.ApplyLicense("kein-schluessel")).Error);
        // A well-formed token, a JSON payload and a signature joined by a dot, whose signature was
        // not made by the issuer.
        var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"device":null,"plan":"pro","features":["CoreLocal"],"expires":"2099-01-01T00:00:00Z"}"""))
            .TrimEnd('=') + "." + Convert.ToBase64String(new byte[64]).TrimEnd('=');
        Assert.Equal(EntitlementError.BadSignature, Assert.Throws<EntitlementException>(() => cloud.ApplyLicense(forged)).Error);
        // A rejected licence leaves no entitlement behind, and the pairing stays.
        Assert.Null(cloud.CurrentEntitlement());
        Assert.Null(await cloud.RefreshEntitlementAsync());
        Assert.NotNull(cloud.Pairing);
    }

    [Fact]
    public async Task TheVaultAgentIsReachedThroughThePortal()
    {
        var cloud = await PairedAsync();
        await using var agent = await AgentTests.StartAgentAsync(_dir);
        var pairing = await AgentTests.PairAsync(agent);
        // The portal links the agent by its pinned key fingerprint and returns credentials for it.
        var registration = await cloud.RegisterVaultAgentAsync("Mein NAS", pairing.Fingerprint);
        using (var direct = new AgentStore(pairing))
            Assert.True(await direct.ConnectCloudAsync(registration.Server, registration.DeviceToken, registration.DeviceId, registration.Entitlement));
        // The broker and the relay find the agent by its cloud device id, so the pairing must
        // carry it.
        pairing = pairing with { CloudDeviceId = registration.DeviceId };

        using var broker = new BrokeredTransport(cloud.Pairing!.Server, cloud.Pairing.Token);
        // The broker returns the agent's address it learned from registration.
        Assert.Equal([agent.Url], await broker.CandidatesAsync(pairing));

        // With the stored address gone, only the relay reaches the agent.
        var relay = RelayTransport.Shared(cloud.Pairing.Server, cloud.Pairing.Token);
        // Port 1 is not reachable, so only the relay can deliver the status call.
        using var store = new AgentStore(pairing with { Server = "https://127.0.0.1:1" }, transport: relay);
        Assert.Equal(1, (await store.StatusAsync()).PairedDevices);
        Assert.True(store.ViaRelay);

        // A local client that half-closes after its request still gets the vault's whole reply.
        var vault = new TcpListener(IPAddress.Loopback, 0);
        vault.Start();
        // Points the relay for this device at a raw TCP listener that plays the vault.
        _portal.Devices.Single(d => d.Id == registration.DeviceId).RelayTarget = $"127.0.0.1:{((IPEndPoint)vault.LocalEndpoint).Port}";
        var answer = Task.Run(async () =>
        {
            using var peer = await vault.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            // Reads until the client's half-close arrives, and only then answers, in two writes
            // 200 ms apart.
            await stream.CopyToAsync(Stream.Null);
            await stream.WriteAsync("Antwort "u8.ToArray());
            await Task.Delay(200);
            await stream.WriteAsync("in zwei Teilen"u8.ToArray());
        });
        using var local = new TcpClient();
        await local.ConnectAsync(IPAddress.Loopback, new Uri(relay.LocalAddress!).Port);
        var request = local.GetStream();
        await request.WriteAsync("Anfrage"u8.ToArray());
        // Closes only the sending side. The relay must keep forwarding the reply until the vault
        // closes.
        local.Client.Shutdown(SocketShutdown.Send);
        var reply = await new StreamReader(request).ReadToEndAsync();
        await answer;
        vault.Stop();
        Assert.Equal("Antwort in zwei Teilen", reply);
    }

    [Fact]
    public async Task CloudMirrorAndRestore()
    {
        var cloud = await PairedAsync();
        var storage = new CloudStorage(cloud);
        var vault = CloudVault.Generate();
        var source = SnapshotTests.MakeTree(_dir);

        await storage.UploadTreeAsync(source, "proj", "Fotos", vault);
        var found = Assert.Single(await storage.ListManifestsAsync(vault, "proj"));
        // A freshly generated vault finds none of the uploaded manifests, even with no project
        // filter.
        Assert.Empty(await storage.ListManifestsAsync(CloudVault.Generate(), null));
        // Restoring reads the mirrored packs back through the same snapshot engine used for local
        // backups.
        await new SnapshotEngine(storage, vault).RestoreAsync(found, _dir["back"]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "big.bin")), File.ReadAllBytes(_dir["back/big.bin"]));
    }

    [Fact]
    public async Task ANewerVersionIsOfferedAndDownloaded()
    {
        var url = _portal.Url + "/api/app-update";
        var update = (await AppUpdate.CheckAsync(new Version(2, 0, 0, 0), null, url))!;
        Assert.Equal("2.1.0", update.VersionLabel);
        // An installed version equal to the offered 2.1.0 gets no offer.
        Assert.Null(await AppUpdate.CheckAsync(new Version(2, 1, 0, 0), null, url));
        var path = await AppUpdate.DownloadInstallerAsync(update);
        Assert.Equal(_portal.Installer, File.ReadAllBytes(path));
        File.Delete(path);
    }
}
