// Stand-in for Microsoft Graph (v1.0, under /v1.0) and for the Microsoft sign-in service (under
// /login): serves a GraphTenant held in memory, for the M365 engine, its restore and the one-click
// setup. Only the requests the engine makes are answered; tokens, consent, paging and delta links
// work as the engine expects them to.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Velveren.Stubs;

public sealed class GraphStub(GraphTenant tenant)
{
    private readonly HashSet<string> _tokens = [];
    private readonly Dictionary<string, (string Challenge, string Redirect)> _codes = [];

    public GraphTenant Tenant { get; } = tenant;

    /// <summary>Starts it on 127.0.0.1; the Graph base is <c>{url}/v1.0</c>, the sign-in base <c>{url}/login</c>.</summary>
    public static async Task<(WebApplication App, string Url)> StartAsync(GraphTenant tenant, int port = 0)
    {
        var app = StubHost.Create(port);
        var stub = new GraphStub(tenant);
        app.Map("/{**path}", async ctx => await (await stub.HandleAsync(ctx)).ExecuteAsync(ctx));
        return (app, await StubHost.StartAsync(app));
    }

    private async Task<IResult> HandleAsync(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        lock (Tenant.Lock)
        {
            if (path.StartsWith("/login/")) return Login(ctx, path, body);
            if (!path.StartsWith("/v1.0/")) return Error(404, "notFound", "Unbekannter Pfad.");
            var auth = ctx.Request.Headers.Authorization.ToString();
            // Any token this stub has issued opens every Graph route for as long as it runs, with
            // no check of the roles or scopes it carries; Graph refuses calls that a token's
            // permissions do not cover.
            if (!auth.StartsWith("Bearer ") || !_tokens.Contains(auth[7..]))
                return Error(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
            if (Tenant.ThrottleNext > 0)
            {
                Tenant.ThrottleNext--;
                // Retry-After is always zero here, so a client retries at once; Graph names a wait
                // in seconds that the client is expected to honour.
                ctx.Response.Headers.RetryAfter = "0";
                return Error(429, "TooManyRequests", "Too many requests.");
            }
            var segments = path[6..].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            return Graph(ctx, ctx.Request.Method, segments, body) ?? Error(404, "notFound", "Resource not found: " + path);
        }
    }

    // ---- sign-in ----

    private IResult Login(HttpContext ctx, string path, string body)
    {
        if (path.EndsWith("/oauth2/v2.0/authorize"))
        {
            var q = ctx.Request.Query;
            var redirect = q["redirect_uri"].ToString();
            // No sign-in page is shown and the redirect URI is not checked against any
            // registration: a known client id gets a code at once. The Microsoft sign-in service
            // makes the user sign in and accepts only registered redirect URIs.
            if (q["client_id"] != Tenant.SetupClientId)
                return Results.Redirect($"{redirect}?error=unauthorized_client&state={Uri.EscapeDataString(q["state"].ToString())}");
            var code = GraphTenant.NewId();
            _codes[code] = (q["code_challenge"].ToString(), redirect);
            return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
        }
        if (!path.EndsWith("/oauth2/v2.0/token")) return Results.NotFound();
        var form = System.Web.HttpUtility.ParseQueryString(body);
        var tenantSegment = path.Split('/')[2];
        if (form["grant_type"] == "authorization_code")
        {
            // The code exchange checks only the code, the redirect URI and the PKCE verifier.
            // Client id, scope and tenant segment are ignored, all of which the Microsoft token
            // endpoint validates.
            if (form["code"] is not { } code || !_codes.Remove(code, out var issued) || issued.Redirect != form["redirect_uri"]
                || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))) != issued.Challenge)
                return TokenError(400, "invalid_grant", "AADSTS70008: The provided authorization code is invalid.");
            return Token();
        }
        if (tenantSegment != Tenant.TenantId) return TokenError(400, "invalid_request", "AADSTS90002: Tenant not found.");
        var app = Tenant.Apps.FirstOrDefault(a => a.ClientId == form["client_id"]);
        if (app == null) return TokenError(400, "unauthorized_client", "AADSTS700016: Application not found in the directory.");
        if (!app.Secrets.Contains(form["client_secret"] ?? "")) return TokenError(401, "invalid_client", "AADSTS7000215: Invalid client secret provided.");
        if (app.Roles.Count == 0) return TokenError(400, "invalid_grant", "AADSTS65001: The user or administrator has not consented.");
        return Token();
    }

    private IResult Token()
    {
        // Tokens are random hex strings rather than the signed JWTs Microsoft issues, and
        // expires_in is a fixed number that nothing here enforces.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _tokens.Add(token);
        return Json(new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = token });
    }

    private static IResult TokenError(int status, string error, string description) =>
        Json(new JsonObject { ["error"] = error, ["error_description"] = description }, status);

    // ---- Graph ----

    private IResult? Graph(HttpContext ctx, string method, string[] s, string body)
    {
        var get = method == "GET";
        switch (s)
        {
            case ["organization"] when get:
                // The organization always has the same fixed display name, where Graph returns the
                // tenant's own name.
                return Page(ctx, [new JsonObject { ["id"] = Tenant.TenantId, ["displayName"] = "Contoso" }]);
            case ["users"] when get:
                return Page(ctx, Tenant.Users.Select(u => new JsonObject
                {
                    ["id"] = u.Id, ["displayName"] = u.DisplayName, ["userPrincipalName"] = u.Upn,
                    ["mail"] = u.Mail, ["accountEnabled"] = true,
                }));
            case ["users", var uid, ..]:
                return Tenant.FindUser(uid) is { } user ? UserRoute(ctx, method, user, s[2..], body) : null;
            case ["sites"] when get:
                return Page(ctx, Tenant.Sites.Select(x => new JsonObject { ["id"] = x.Id, ["displayName"] = x.Name, ["name"] = x.Name }));
            case ["sites", var sid, "drives"] when get:
                return Tenant.Sites.FirstOrDefault(x => x.Id == sid) is { } site
                    ? Page(ctx, site.Drives.Select(d => new JsonObject { ["id"] = d.Id, ["name"] = d.Name })) : null;
            case ["drives", var did, "root", "delta"] when get:
                return AllDrives().FirstOrDefault(d => d.Id == did) is { } drive ? DriveDelta(ctx, drive) : null;
            case ["drives", var did, "items", var iid, "content"] when get:
                return AllDrives().FirstOrDefault(d => d.Id == did)?.Items.FirstOrDefault(i => i.Id == iid && !i.Deleted) is { } file
                    ? Results.Bytes(file.Content, "application/octet-stream") : null;
            case ["teams"] when get:
                return Page(ctx, Tenant.Teams.Select(t => new JsonObject { ["id"] = t.Id, ["displayName"] = t.Name }));
            case ["teams", var tid, "channels"] when get:
                return Tenant.Teams.FirstOrDefault(t => t.Id == tid) is { } team
                    ? Page(ctx, team.Channels.Select(c => new JsonObject { ["id"] = c.Key, ["displayName"] = c.Value })) : null;
            case ["teams", var tid, "channels", "getAllMessages"] when get:
                return Tenant.Teams.FirstOrDefault(t => t.Id == tid) is { } owner ? TeamsMessages(ctx, owner.Id, owner.Messages) : null;
            case ["chats", "getAllMessages"] when get:
                return TeamsMessages(ctx, null, Tenant.Chats);
            case ["servicePrincipals"] when get:
                var appId = Filter(ctx, "appId");
                return Page(ctx, appId == "00000003-0000-0000-c000-000000000000"
                    ? [new JsonObject
                    {
                        ["id"] = Tenant.GraphServicePrincipalId,
                        ["appRoles"] = new JsonArray(Tenant.Roles.Select(r => (JsonNode?)new JsonObject { ["id"] = r.Value, ["value"] = r.Key }).ToArray()),
                    }] : []);
            case ["applications"] when method == "POST":
                // The request body is ignored: display name, sign-in audience and requested
                // permissions are not stored, while Graph keeps them on the registration. The new
                // app starts with no secret and no service principal.
                var created = Tenant.AddApp(consented: false);
                created.Secrets.Clear();
                created.ServicePrincipalId = null;
                return Json(new JsonObject { ["id"] = created.ObjectId, ["appId"] = created.ClientId }, 201);
            case ["applications", var oid, "addPassword"] when method == "POST":
                if (Tenant.Apps.FirstOrDefault(a => a.ObjectId == oid) is not { } withSecret) return null;
                var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                withSecret.Secrets.Add(secret);
                return Json(new JsonObject { ["secretText"] = secret });
            case ["servicePrincipals"] when method == "POST":
                if (Tenant.Apps.FirstOrDefault(a => a.ClientId == JsonNode.Parse(body)?["appId"]?.ToString()) is not { } forSp)
                    return Error(400, "Request_BadRequest", "Unknown appId.");
                forSp.ServicePrincipalId = GraphTenant.NewId();
                return Json(new JsonObject { ["id"] = forSp.ServicePrincipalId, ["appId"] = forSp.ClientId }, 201);
            case ["servicePrincipals", var spId, "appRoleAssignedTo"] when method == "POST" && spId == Tenant.GraphServicePrincipalId:
                var grant = JsonNode.Parse(body);
                var principal = Tenant.Apps.FirstOrDefault(a => a.ServicePrincipalId != null && a.ServicePrincipalId == grant?["principalId"]?.ToString());
                var role = grant?["appRoleId"]?.ToString();
                if (principal == null || role == null || !Tenant.Roles.ContainsValue(role))
                    return Error(400, "Request_BadRequest", "Invalid principal or app role.");
                principal.Roles.Add(role);
                return Json(new JsonObject { ["id"] = GraphTenant.NewId() }, 201);
        }
        return null;
    }

    private IResult? UserRoute(HttpContext ctx, string method, GraphUser user, string[] s, string body)
    {
        if (s is ["drive"])
            return user.Drive is { } drive ? Json(new JsonObject { ["id"] = drive.Id, ["name"] = drive.Name })
                : Error(404, "itemNotFound", "The user's OneDrive is not provisioned.");
        if (!user.HasMailbox) return Error(404, "MailboxNotEnabledForRESTAPI", "The mailbox is either inactive, soft-deleted, or is hosted on-premise.");
        switch (s)
        {
            case ["mailFolders"]:
                return Folders(ctx, method, user, null, body);
            case ["mailFolders", var fid, "childFolders"]:
                return user.Folders.Any(f => f.Id == fid) ? Folders(ctx, method, user, fid, body) : null;
            case ["mailFolders", var fid, "messages", "delta"]:
                return user.Folders.FirstOrDefault(f => f.Id == fid) is { } folder ? MessageDelta(ctx, user, folder) : null;
            case ["messages"] when method == "GET":
                var wanted = Filter(ctx, "internetMessageId");
                return Page(ctx, user.Messages.Where(m => !m.Deleted && m.InternetMessageId == wanted).Select(m => new JsonObject { ["id"] = m.Id }));
            case ["messages"] when method == "POST":
                var mime = Convert.FromBase64String(body.Trim());
                var headers = Encoding.UTF8.GetString(mime).Split("\r\n\r\n")[0];
                string? Header(string name) => Regex.Match(headers, $@"^{name}:\s*(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value.Trim() : null;
                var draft = new GraphMessage { Id = GraphTenant.NewId(), FolderId = "drafts", Subject = Header("Subject") ?? "", From = Header("From") ?? "",
                    Received = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), InternetMessageId = Header("Message-ID"), Mime = mime, Seq = Tenant.Next() };
                user.Messages.Add(draft);
                return Json(MessageJson(draft), 201);
            case ["messages", var mid, "$value"] when method == "GET":
                return Live(user, mid) is { } raw ? Results.Bytes(raw.Mime, "message/rfc822") : null;
            case ["messages", var mid, "move"] when method == "POST":
                var target = JsonNode.Parse(body)?["destinationId"]?.ToString();
                if (Live(user, mid) is not { } moved || !user.Folders.Any(f => f.Id == target)) return null;
                moved.FolderId = target!;
                moved.Seq = Tenant.Next();
                // The moved message keeps its id, whereas Graph's move usually returns the message
                // under a new id.
                return Json(MessageJson(moved), 201);
        }
        return null;
    }

    private static GraphMessage? Live(GraphUser user, string id) => user.Messages.FirstOrDefault(m => m.Id == id && !m.Deleted);

    private IResult Folders(HttpContext ctx, string method, GraphUser user, string? parentId, string body)
    {
        if (method == "POST")
        {
            var name = JsonNode.Parse(body)?["displayName"]?.ToString() ?? "";
            if (user.Folders.Any(f => f.ParentId == parentId && f.Name == name))
                return Error(409, "ErrorFolderExists", "A folder with the specified name already exists.");
            var created = user.AddFolder(name, parentId);
            return Json(FolderJson(user, created), 201);
        }
        var name2 = Filter(ctx, "displayName");
        return Page(ctx, user.Folders.Where(f => f.ParentId == parentId && (name2 == null || f.Name == name2)).Select(f => FolderJson(user, f)));
    }

    private static JsonObject FolderJson(GraphUser user, GraphFolder f) => new()
    {
        ["id"] = f.Id, ["displayName"] = f.Name,
        ["totalItemCount"] = user.Messages.Count(m => m.FolderId == f.Id && !m.Deleted),
        ["childFolderCount"] = user.Folders.Count(c => c.ParentId == f.Id),
    };

    private static JsonObject MessageJson(GraphMessage m) => new()
    {
        ["id"] = m.Id, ["subject"] = m.Subject, ["receivedDateTime"] = m.Received, ["sentDateTime"] = m.Received,
        ["from"] = new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = m.From } },
        ["hasAttachments"] = false, ["internetMessageId"] = m.InternetMessageId, ["isRead"] = true,
    };

    /// <summary>
    /// Delta links carry the change number they were handed out at: a later request returns what
    /// changed after it, removals as <c>@removed</c>.
    /// </summary>
    private IResult MessageDelta(HttpContext ctx, GraphUser user, GraphFolder folder) =>
        Delta(ctx, (since, upto) => user.Messages
            .Where(m => m.Seq > since && m.Seq <= upto && m.FolderId == folder.Id)
            .Where(m => !m.Deleted || since > 0)
            .Select(m => m.Deleted ? new JsonObject { ["id"] = m.Id, ["@removed"] = new JsonObject { ["reason"] = "deleted" } } : MessageJson(m)));

    private IResult DriveDelta(HttpContext ctx, GraphDrive drive) =>
        Delta(ctx, (since, upto) => drive.Items.Where(i => i.Seq > since && i.Seq <= upto && (!i.Deleted || since > 0))
            .Select(i => i.Deleted ? new JsonObject { ["id"] = i.Id, ["deleted"] = new JsonObject() } : new JsonObject
            {
                ["id"] = i.Id, ["name"] = i.Name, ["size"] = i.Content.Length, ["cTag"] = i.CTag,
                ["lastModifiedDateTime"] = "2024-05-01T10:00:00Z", ["file"] = new JsonObject(),
                ["parentReference"] = new JsonObject { ["path"] = i.ParentPath },
            }).Prepend(new JsonObject { ["id"] = "root-" + drive.Id, ["name"] = "root", ["folder"] = new JsonObject() }));

    private IResult Delta(HttpContext ctx, Func<long, long, IEnumerable<JsonObject>> changes)
    {
        var q = ctx.Request.Query;
        long since = long.TryParse(q["$deltatoken"], out var token) ? token : 0;
        if (since > 0 && since < Tenant.ExpiredBefore)
            return Error(410, "SyncStateNotFound", "The sync state generation is not found or expired.");
        long upto = long.TryParse(q["upto"], out var u) ? u : Tenant.Seq;
        var deltaLink = $"{Base(ctx)}{ctx.Request.Path}?$deltatoken={upto}";
        return Page(ctx, changes(since, upto), deltaLink, ("upto", upto.ToString()));
    }

    private IResult TeamsMessages(HttpContext ctx, string? teamId, List<TeamsMessage> messages)
    {
        var filter = ctx.Request.Query["$filter"].ToString();
        var since = filter.StartsWith("lastModifiedDateTime gt ") ? filter["lastModifiedDateTime gt ".Length..] : "";
        return Page(ctx, messages.Where(m => string.CompareOrdinal(m.Modified, since) > 0).Select(m =>
        {
            var json = new JsonObject
            {
                ["id"] = m.Id, ["messageType"] = m.MessageType, ["createdDateTime"] = m.Created, ["lastModifiedDateTime"] = m.Modified,
                ["from"] = new JsonObject { ["user"] = new JsonObject { ["displayName"] = m.From } },
                ["body"] = new JsonObject { ["contentType"] = m.ContentType, ["content"] = m.Body },
            };
            if (m.ChatId != null) json["chatId"] = m.ChatId;
            else json["channelIdentity"] = new JsonObject { ["teamId"] = teamId, ["channelId"] = m.ChannelId };
            return json;
        }));
    }

    private IEnumerable<GraphDrive> AllDrives() =>
        Tenant.Users.Select(u => u.Drive).OfType<GraphDrive>().Concat(Tenant.Sites.SelectMany(x => x.Drives));

    /// <summary>The value of an OData filter <c>name eq 'value'</c>, or null without one.</summary>
    private static string? Filter(HttpContext ctx, string name) =>
        Regex.Match(ctx.Request.Query["$filter"].ToString(), $"^{name} eq '(.*)'$") is { Success: true } m
            ? m.Groups[1].Value.Replace("''", "'") : null;

    /// <summary>One page of a collection: at most PageSize items (less when the client asks), with a next link.</summary>
    private IResult Page(HttpContext ctx, IEnumerable<JsonObject> all, string? deltaLink = null, params (string Key, string Value)[] keep)
    {
        var items = all.ToList();
        var size = Tenant.PageSize;
        if (int.TryParse(ctx.Request.Query["$top"], out var top)) size = Math.Min(size, top);
        var skip = int.TryParse(ctx.Request.Query["$skiptoken"], out var k) ? k : 0;
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(size).Select(i => (JsonNode?)i).ToArray()) };
        if (skip + size < items.Count)
        {
            var query = ctx.Request.Query.Where(p => p.Key != "$skiptoken" && keep.All(x => x.Key != p.Key))
                .Select(p => (Key: p.Key, Value: p.Value.ToString())).Concat(keep).Append((Key: "$skiptoken", Value: (skip + size).ToString()));
            page["@odata.nextLink"] = $"{Base(ctx)}{ctx.Request.Path}?" + string.Join("&", query.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
        }
        else if (deltaLink != null) page["@odata.deltaLink"] = deltaLink;
        return Json(page);
    }

    private static string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static IResult Error(int status, string code, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);

    internal static IResult Json(JsonNode json, int status = 200) =>
        Results.Content(json.ToJsonString(), "application/json", Encoding.UTF8, status);

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
