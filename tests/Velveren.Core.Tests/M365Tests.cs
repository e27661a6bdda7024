/*
 * Runs the Microsoft 365 code against GraphStub, a local web application that serves a sample
 * tenant with one consented app. InitializeAsync starts it and points the static M365Endpoints at
 * its URL, and DisposeAsync stops it again. xUnit creates a new class instance for every test, so
 * each test gets a fresh tenant and server. The helpers build a project config from source names
 * and run M365Engine with the app's first secret. Tests change the tenant in place by throttling,
 * adding or deleting messages, removing folders or expiring delta links, and then check how
 * verification, setup, backup and restore respond.
 */
using Microsoft.AspNetCore.Builder;
using System.Text.Json.Nodes;
using Velveren.Core.M365;
using Velveren.Stubs;

namespace Velveren.Core.Tests;

/// <summary>J21-J23: Microsoft 365 setup, backup and restore against the Graph stand-in.</summary>
public class M365Tests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test runs, which is why they start as null!.
    /// </summary>
    private GraphTenant _tenant = null!;
    private GraphApp _app = null!;
    private WebApplication _graph = null!;

    public async Task InitializeAsync()
    {
        _tenant = GraphTenant.Sample();
        _app = _tenant.AddApp(consented: true);
        var (app, url) = await GraphStub.StartAsync(_tenant);
        _graph = app;
        // These endpoints are static, so every Graph and login call in the process goes to this
        // server until they are set again.
        M365Endpoints.GraphBase = url + "/v1.0";
        M365Endpoints.LoginBase = url + "/login";
    }

    public async Task DisposeAsync() => await _graph.DisposeAsync();

    private M365ProjectConfig Config(params string[] sources) => new()
    {
        TenantId = _tenant.TenantId, ClientId = _app.ClientId, Sources = [.. sources],
    };

    /// <summary>
    /// Sources come last as params, so seen must be passed before the source names, as null when
    /// unused.
    /// </summary>
    private Task<HistoryEntry> RunAsync(string target, List<BackupProgress>? seen = null, params string[] sources) =>
        M365Engine.RunAsync(Config(sources), _app.Secrets[0], target, false, progress: p => seen?.Add(p));

    [Fact]
    public async Task VerifyListsMailboxesAndAWrongSecretFailsClearly()
    {
        // Throttled requests are waited out and sent again.
        _tenant.ThrottleNext = 2;
        // The call must succeed even though the next two answers are throttled.
        var boxes = await M365Engine.VerifyConnectionAsync(_tenant.TenantId, _app.ClientId, _app.Secrets[0]);
        Assert.Equal(["anna@contoso.test", "ben@contoso.test", "dora@contoso.test"], boxes.Select(b => b.Upn).ToArray());

        var error = await Assert.ThrowsAsync<GraphException>(() => M365Engine.VerifyConnectionAsync(_tenant.TenantId, _app.ClientId, "falsch"));
        // A wrong secret surfaces as GraphException carrying HTTP 401 and the error code
        // invalid_client, with a German hint in the message.
        Assert.Equal((401, "invalid_client"), (error.Status, error.Code));
        Assert.Contains("Geheimnis prüfen", error.Message);
    }

    [Fact]
    public async Task OneClickSetupGivesAnAppTheEngineCanUse()
    {
        using var browser = new HttpClient();
        var steps = new List<string>();
        // The browser callback plays the user's browser: it sends a GET to the consent URL without
        // awaiting it.
        var result = await M365Setup.OneClickSetupAsync(_tenant.SetupClientId, null,
            url => _ = browser.GetAsync(url), steps.Add);

        Assert.Equal(_tenant.TenantId, result.TenantId);
        // The app that setup created must carry eight roles in the tenant.
        Assert.Equal(8, _tenant.Apps.Single(a => a.ClientId == result.ClientId).Roles.Count);
        // The wait must end with all three mailboxes visible to the new app.
        var boxes = await M365Setup.WaitUntilReadyAsync(result.TenantId, result.ClientId, result.SecretItem, null, 2, 0, steps.Add);
        Assert.Equal(3, boxes.Count);

        // An unknown setup client id is refused by the tenant, and this reaches the caller as
        // BackupException.
        var refused = await Assert.ThrowsAsync<BackupException>(() => M365Setup.OneClickSetupAsync("unbekannt", null,
            url => _ = browser.GetAsync(url), _ => { }));
        Assert.Contains("abgelehnt", refused.Message);
    }

    [Fact]
    public async Task BackupTakesEverythingFirstAndThenOnlyTheChanges()
    {
        using var dir = new TempDir();
        var seen = new List<BackupProgress>();
        var first = await RunAsync(dir.Path, seen, "mail", "onedrive", "sharepoint", "teams");

        // 7 messages, 3 files, 3 Teams messages (the system event is left out).
        Assert.Equal(("Erstlauf", 13), (first.Label, first.Files));
        // The last progress report carries one row per mailbox. One mailbox is Skipped and another
        // reports 5 done.
        var rows = seen[^1].Mailboxes!;
        Assert.Equal(MailboxProgress.MailboxState.Skipped, rows.Single(r => r.Upn == "dora@contoso.test").State);
        Assert.Equal(5, rows.Single(r => r.Upn == "anna@contoso.test").Done);
        // The index lines and the manifest entries must both come to that mailbox's 5 messages.
        Assert.Equal(5, File.ReadAllLines(dir["anna@contoso.test/index.jsonl"]).Length);
        Assert.Equal(5, MailboxManifest.Load(dir["anna@contoso.test/manifest.json"]).Messages.Count);
        Assert.Equal(2, DriveManifest.Load(dir["anna@contoso.test/OneDrive/manifest.json"]).Items.Count);
        // Each of the 13 backed-up items lies once as a blob under _store/blobs.
        Assert.Equal(13, Directory.GetFiles(dir["_store/blobs"], "*", SearchOption.AllDirectories).Length);

        var anna = _tenant.FindUser("anna@contoso.test")!;
        _tenant.AddMessage(anna, anna.Folders[0], "Nachtrag", "kunde@example.test");
        _tenant.Delete(anna.Messages[1]);
        // With one message added and one deleted, the mail-only delta run fetches just the new
        // one. Files is 1 and the manifest count stays at 5.
        var second = await RunAsync(dir.Path, null, "mail");
        Assert.Equal(("Delta", 1), (second.Label, second.Files));
        var manifest = MailboxManifest.Load(dir["anna@contoso.test/manifest.json"]);
        Assert.Equal(5, manifest.Messages.Count);
        // Runs[0] is expected to be this delta run, with one new and one removed.
        Assert.Equal((1, 1), (manifest.Runs[0].New, manifest.Runs[0].Removed));

        // Expired delta links: every folder is listed afresh, and nothing stored is fetched again.
        _tenant.ExpiredBefore = _tenant.Next() + 1;
        var third = await RunAsync(dir.Path, null, "mail");
        // Files 0 shows that the fresh listing matched everything already stored.
        Assert.Equal(0, third.Files);
        // New delta links are saved after the full listing.
        Assert.NotEmpty(MailboxManifest.Load(dir["anna@contoso.test/manifest.json"]).DeltaLinks);
    }

    [Fact]
    public async Task RestoreBrowsesExportsAndWritesBackIntoTheMailbox()
    {
        using var dir = new TempDir();
        // Only mail, OneDrive and Teams are backed up here.
        await RunAsync(dir.Path, null, "mail", "onedrive", "teams");
        const string box = "anna@contoso.test";

        // Two mailbox folders are expected, in name order.
        Assert.Equal(["anna@contoso.test", "ben@contoso.test"], M365Restore.ListMailboxes(dir.Path).Select(m => m.Name).ToArray());
        // Folder summaries use slash-separated paths together with a message count.
        Assert.Contains(new M365Restore.FolderSummary("Posteingang/Projekte", 1), M365Restore.FolderSummaries(dir.Path, box));
        var messages = M365Restore.ListMessages(dir.Path, box);
        var plan = messages.Single(m => m.Subject == "Projektplan");
        // PreviewFile returns a path whose content is the raw message, headers included.
        Assert.Contains("Subject: Projektplan", File.ReadAllText(M365Restore.PreviewFile(dir.Path, box, plan)));

        var export = M365Restore.ExportEml(dir.Path, box, new HashSet<string> { "Posteingang" }, null, dir["export"]);
        // The filter selects three stored messages, and none of them is missing.
        Assert.Equal((3, 0), (export.Written, export.Missing));
        Assert.Equal(3, Directory.GetFiles(dir["export/anna@contoso.test/Posteingang"], "*.eml").Length);

        // The project folder is gone from the mailbox: restoring it creates it again; what is
        // still there is skipped.
        var anna = _tenant.FindUser(box)!;
        var projects = anna.Folders.Single(f => f.Name == "Projekte");
        // The folder is removed and its messages deleted in the tenant, so one stored message has
        // no place left in the mailbox.
        anna.Folders.Remove(projects);
        foreach (var m in anna.Messages.Where(m => m.FolderId == projects.Id)) _tenant.Delete(m);
        using var graph = new GraphClient(_tenant.TenantId, _app.ClientId, _app.Secrets[0]);
        var restored = await M365Restore.RestoreToMailboxAsync(dir.Path, box, null, graph);
        // Of the five stored messages only the one from the removed folder is written back, and
        // the other four are skipped.
        Assert.Equal((1, 4, 0), (restored.Restored, restored.Skipped, restored.Missing));
        var recreated = anna.Folders.Single(f => f.Name == "Projekte");
        // The restored message must sit in the newly created folder and must not be flagged
        // deleted.
        Assert.Equal("Projektplan", anna.Messages.Single(m => m.FolderId == recreated.Id && !m.Deleted).Subject);

        var driveRoot = dir["anna@contoso.test/OneDrive"];
        // Drive files are listed with paths relative to the drive root.
        Assert.Equal(["Fotos/urlaub.jpg", "Lebenslauf.docx"], M365Drives.ListFiles(driveRoot).Select(f => f.Path).ToArray());
        Assert.Equal("JPEG-Daten", File.ReadAllText(M365Drives.BlobPath(driveRoot, dir["_store"], "Fotos/urlaub.jpg")));
        // A trailing slash selects a whole folder. Here that is one file, which is exported under
        // its own path.
        Assert.Equal(1, M365Drives.ExportDrive(driveRoot, dir["_store"], dir["files"], new HashSet<string> { "Fotos/" }));
        Assert.True(File.Exists(dir["files/Fotos/urlaub.jpg"]));

        // BackedUpScopes yields pairs, and the first item names the scope.
        var (_, scope) = M365Teams.BackedUpScopes(dir.Path).Single(s => s.Item1 == "Teams/Vertrieb");
        // The export writes 2 messages, and the channel's HTML file must contain the body as
        // markup.
        Assert.Equal(2, M365Teams.ExportArchive(scope, dir["_store"], dir["teams"]));
        Assert.Contains("<p>Neues Angebot</p>", File.ReadAllText(dir["teams/Angebote.html"]));
    }
}
