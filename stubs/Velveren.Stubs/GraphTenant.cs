// Stand-in data for the Microsoft Graph replacement (GraphStub): one tenant held in memory, with
// users, mailboxes, drives, sites, Teams and app registrations. Every change gets a number from
// Seq, which is what the stand-in's delta links count in.
using System.Text;

namespace Velveren.Stubs;

public sealed class GraphTenant
{
    public string TenantId { get; } = Guid.NewGuid().ToString();
    /// <summary>The public client an admin signs in with for the one-click setup.</summary>
    public string SetupClientId { get; set; } = "velveren-setup";
    /// <summary>Largest page the stand-in hands out, so paging is exercised.</summary>
    public int PageSize { get; set; } = 2;
    /// <summary>Delta links from before this change number answer 410 Gone.</summary>
    public long ExpiredBefore { get; set; }
    public long Seq { get; private set; }
    /// <summary>So many of the next Graph requests are answered 429 (too many requests).</summary>
    public int ThrottleNext { get; set; }
    public object Lock { get; } = new();

    public List<GraphApp> Apps { get; } = [];
    public List<GraphUser> Users { get; } = [];
    public List<GraphSite> Sites { get; } = [];
    public List<GraphTeam> Teams { get; } = [];
    public List<TeamsMessage> Chats { get; } = [];
    /// <summary>Graph's own app roles: permission name → role id.</summary>
    public Dictionary<string, string> Roles { get; } = new[]
    {
        "User.Read.All", "Mail.Read", "Mail.ReadWrite", "Files.Read.All", "Sites.Read.All", "Team.ReadBasic.All",
        "Channel.ReadBasic.All", "ChannelMessage.Read.All", "Chat.Read.All", "Directory.Read.All",
    }.ToDictionary(r => r, _ => Guid.NewGuid().ToString());
    public string GraphServicePrincipalId { get; } = Guid.NewGuid().ToString();

    public long Next() { lock (Lock) return ++Seq; }

    /// <summary>
    /// Ids are the first twelve hex digits of a new GUID, so they are much shorter than the ids
    /// Microsoft Graph returns, and nothing should depend on their length or form.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>An app registration; a consented one holds all of Graph's roles and can get tokens at once.</summary>
    public GraphApp AddApp(bool consented)
    {
        var app = new GraphApp { ServicePrincipalId = NewId() };
        // Consent here grants every role in Roles at once, whereas in Microsoft Entra ID an admin
        // consents only to the permissions the app asked for.
        if (consented) app.Roles.UnionWith(Roles.Values);
        app.Secrets.Add(Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
        Apps.Add(app);
        return app;
    }

    public GraphUser? FindUser(string idOrUpn) => Users.FirstOrDefault(u =>
        u.Id == idOrUpn || string.Equals(u.Upn, idOrUpn, StringComparison.OrdinalIgnoreCase));

    public GraphMessage AddMessage(GraphUser user, GraphFolder folder, string subject, string from)
    {
        var id = NewId();
        // The receive time is made up rather than recorded as Graph does: it is now minus one
        // minute for each message the user already has, so a user holding three messages gets a
        // fourth stamped three minutes ago, and messages added later look older.
        var received = DateTimeOffset.UtcNow.AddMinutes(-user.Messages.Count).ToString("yyyy-MM-ddTHH:mm:ssZ");
        var mime = Encoding.UTF8.GetBytes(
            $"Message-ID: <{id}@stub.invalid>\r\nFrom: {from}\r\nTo: {user.Mail}\r\nSubject: {subject}\r\n" +
            $"Date: {received}\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n{subject} – Inhalt.\r\n");
        var message = new GraphMessage { Id = id, FolderId = folder.Id, Subject = subject, From = from, Received = received,
            InternetMessageId = $"<{id}@stub.invalid>", Mime = mime, Seq = Next() };
        user.Messages.Add(message);
        return message;
    }

    public void Delete(GraphMessage message)
    {
        message.Deleted = true;
        message.Seq = Next();
    }

    public GraphDriveItem AddFile(GraphDrive drive, string parentPath, string name, string content)
    {
        var item = new GraphDriveItem { Id = NewId(), Name = name, ParentPath = parentPath,
            Content = Encoding.UTF8.GetBytes(content), CTag = NewId(), Seq = Next() };
        drive.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Two mailboxes with folders and messages, a user without mail, one without a mailbox, a
    /// OneDrive, a SharePoint site and a team with channels and chats.
    /// </summary>
    public static GraphTenant Sample()
    {
        var t = new GraphTenant();
        GraphUser User(string name, string? mail, bool mailbox = true)
        {
            var u = new GraphUser { Id = NewId(), Upn = $"{name}@contoso.test", Mail = mail, DisplayName = name, HasMailbox = mailbox };
            t.Users.Add(u);
            return u;
        }
        var anna = User("anna", "anna@contoso.test");
        var inbox = anna.AddFolder("Posteingang");
        var projects = anna.AddFolder("Projekte", inbox.Id);
        var sent = anna.AddFolder("Gesendete Elemente");
        t.AddMessage(anna, inbox, "Angebot", "kunde@example.test");
        t.AddMessage(anna, inbox, "Rechnung März", "buchhaltung@example.test");
        t.AddMessage(anna, inbox, "Termin", "ben@contoso.test");
        t.AddMessage(anna, projects, "Projektplan", "ben@contoso.test");
        t.AddMessage(anna, sent, "Re: Angebot", "anna@contoso.test");
        anna.Drive = new GraphDrive { Id = NewId(), Name = "OneDrive" };
        t.AddFile(anna.Drive, "/drive/root:", "Lebenslauf.docx", "Lebenslauf von Anna");
        t.AddFile(anna.Drive, "/drive/root:/Fotos", "urlaub.jpg", "JPEG-Daten");

        var ben = User("ben", "ben@contoso.test");
        var benInbox = ben.AddFolder("Posteingang");
        t.AddMessage(ben, benInbox, "Willkommen", "it@contoso.test");
        t.AddMessage(ben, benInbox, "Urlaubsantrag", "anna@contoso.test");
        User("drucker", null);
        User("dora", "dora@contoso.test", mailbox: false);

        var site = new GraphSite { Id = NewId(), Name = "Marketing" };
        site.Drives.Add(new GraphDrive { Id = NewId(), Name = "Dokumente" });
        t.AddFile(site.Drives[0], "/drives/x/root:/Kampagnen", "Plan.xlsx", "Kampagnenplan");
        t.Sites.Add(site);

        var team = new GraphTeam { Id = NewId(), Name = "Vertrieb" };
        team.Channels["c-general"] = "Allgemein";
        team.Channels["c-offers"] = "Angebote";
        team.Messages.Add(new TeamsMessage { Id = NewId(), ChannelId = "c-general", From = "Anna", Body = "<p>Hallo Team</p>", Modified = "2024-05-01T10:00:00Z" });
        team.Messages.Add(new TeamsMessage { Id = NewId(), ChannelId = "c-offers", From = "Ben", Body = "<p>Neues Angebot</p>", Modified = "2024-05-02T10:00:00Z" });
        team.Messages.Add(new TeamsMessage { Id = NewId(), ChannelId = "c-general", MessageType = "systemEventMessage", Modified = "2024-05-03T10:00:00Z" });
        t.Teams.Add(team);
        t.Chats.Add(new TeamsMessage { Id = NewId(), ChatId = "chat-1", From = "Ben", Body = "Kurze Frage", ContentType = "text", Modified = "2024-05-04T10:00:00Z" });
        return t;
    }
}

public sealed class GraphApp
{
    public string ClientId { get; } = Guid.NewGuid().ToString();
    public string ObjectId { get; } = GraphTenant.NewId();
    public string? ServicePrincipalId { get; set; }
    public List<string> Secrets { get; } = [];
    public HashSet<string> Roles { get; } = [];
}

public sealed class GraphUser
{
    public required string Id { get; init; }
    public required string Upn { get; init; }
    public string? Mail { get; init; }
    public string DisplayName { get; init; } = "";
    public bool HasMailbox { get; init; } = true;
    public List<GraphFolder> Folders { get; } = [];
    public List<GraphMessage> Messages { get; } = [];
    public GraphDrive? Drive { get; set; }

    public GraphFolder AddFolder(string name, string? parentId = null)
    {
        var folder = new GraphFolder { Id = GraphTenant.NewId(), Name = name, ParentId = parentId };
        Folders.Add(folder);
        return folder;
    }
}

public sealed class GraphFolder
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? ParentId { get; init; }
}

public sealed class GraphMessage
{
    public required string Id { get; init; }
    public required string FolderId { get; set; }
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string Received { get; init; } = "";
    public string? InternetMessageId { get; init; }
    public byte[] Mime { get; init; } = [];
    public long Seq { get; set; }
    public bool Deleted { get; set; }
}

public sealed class GraphDrive
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public List<GraphDriveItem> Items { get; } = [];
}

public sealed class GraphDriveItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string ParentPath { get; init; }
    public byte[] Content { get; set; } = [];
    public string CTag { get; set; } = "";
    public long Seq { get; set; }
    public bool Deleted { get; set; }
}

public sealed class GraphSite
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public List<GraphDrive> Drives { get; } = [];
}

public sealed class GraphTeam
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public Dictionary<string, string> Channels { get; } = [];
    public List<TeamsMessage> Messages { get; } = [];
}

public sealed class TeamsMessage
{
    public required string Id { get; init; }
    public string? ChannelId { get; init; }
    public string? ChatId { get; init; }
    public string From { get; init; } = "";
    public string Body { get; init; } = "";
    public string ContentType { get; init; } = "html";
    public string MessageType { get; init; } = "message";
    /// <summary>
    /// Every message gets this same fixed creation time unless one is set, while Graph stamps each
    /// message with the moment it was posted.
    /// </summary>
    public string Created { get; init; } = "2024-05-01T09:00:00Z";
    public string Modified { get; set; } = "2024-05-01T09:00:00Z";
}
