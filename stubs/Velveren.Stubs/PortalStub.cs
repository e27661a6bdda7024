// Stand-in for the Velveren Cloud portal: pairing with the codes it is given, device tokens,
// dashboard sync with queued remote commands and their results, the account overview built from
// what the devices synced, Vault Agent registration and brokered addresses, the relay WebSocket
// (bytes forwarded to the agent's announced address), the object storage of the cloud mirror,
// and the vendor's update information with an installer file. It is also the licence server,
// and as such always refuses: no entitlement is ever handed out.
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Velveren.Core;

namespace Velveren.Stubs;

public sealed class PortalDevice
{
    public required string Id { get; init; }
    public required string Account { get; init; }
    public required string Name { get; init; }
    public required string Token { get; init; }
    /// <summary>desktop, mobile or vault.</summary>
    public string Platform { get; init; } = "desktop";
    public bool Revoked { get; set; }
    public double LastSeen { get; set; }
    public JsonObject? Snapshot { get; set; }
    /// <summary>For a vault: where the relay reaches it, and the addresses it reported.</summary>
    public string? RelayTarget { get; set; }
    public List<string> Addresses { get; } = [];
    public List<JsonObject> Commands { get; } = [];
}

public sealed class PortalStub : IAsyncDisposable
{
    private readonly Dictionary<string, string> _codes = [];   // pairing code → account
    private WebApplication _app = null!;

    public string Folder { get; }
    public string Url { get; private set; } = "";
    public List<PortalDevice> Devices { get; } = [];
    public List<(string Id, bool Ok, string Message)> CommandResults { get; } = [];
    public List<JsonObject> Events { get; } = [];
    public string UpdateVersion { get; set; } = "2.1.0";
    public byte[] Installer { get; } = Encoding.UTF8.GetBytes("Velveren-Setup (Stand-in)");

    private PortalStub(string folder) => Folder = folder;

    public static async Task<PortalStub> StartAsync(string folder, int port = 0)
    {
        var stub = new PortalStub(folder);
        stub._app = StubHost.Create(port);
        stub._app.UseWebSockets();
        stub._app.Map("/{**path}", async ctx =>
        {
            if (ctx.Request.Path == "/api/vault/relay") { await stub.RelayAsync(ctx); return; }
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            await stub.Handle(ctx, buffer.ToArray()).ExecuteAsync(ctx);
        });
        stub.Url = await StubHost.StartAsync(stub._app);
        return stub;
    }

    /// <summary>Completes when the host is told to stop (Ctrl+C when started by hand).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    /// <summary>A pairing code for the account, as the portal shows it to its user.</summary>
    public string AddPairingCode(string account)
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        lock (_codes) _codes[code] = account;
        return code;
    }

    public PortalDevice AddDevice(string account, string name, string platform)
    {
        var device = new PortalDevice { Id = "dev-" + GraphTenant.NewId(), Account = account, Name = name, Platform = platform,
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)) };
        lock (Devices) Devices.Add(device);
        return device;
    }

    public string QueueCommand(PortalDevice device, string kind, Dictionary<string, string> payload)
    {
        var id = "cmd-" + GraphTenant.NewId();
        lock (Devices) device.Commands.Add(new JsonObject
        {
            ["id"] = id, ["kind"] = kind,
            ["payload"] = new JsonObject(payload.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        });
        return id;
    }

    private PortalDevice? Caller(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        lock (Devices) return auth.StartsWith("Bearer ") ? Devices.FirstOrDefault(d => d.Token == auth[7..] && !d.Revoked) : null;
    }

    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    private IResult Handle(HttpContext ctx, byte[] body)
    {
        var path = ctx.Request.Path.Value ?? "";
        var json = body.Length > 0 && !path.StartsWith("/api/objects/") ? JsonNode.Parse(body) as JsonObject : null;
        switch (path)
        {
            case "/api/pair":
                string? account;
                lock (_codes) _codes.Remove(json?["code"]?.ToString() ?? "", out account);
                if (account == null) return Error(403, "Unbekannter oder abgelaufener Code.");
                var paired = AddDevice(account, json?["name"]?.ToString() ?? "PC", "desktop");
                return GraphStub.Json(new JsonObject { ["deviceId"] = paired.Id, ["deviceToken"] = paired.Token, ["account"] = account });
            case "/api/app-update":
                return GraphStub.Json(new JsonObject
                {
                    ["version"] = UpdateVersion, ["url"] = $"{Url}/downloads/Velveren-Setup.exe",
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant(),
                });
            case "/downloads/Velveren-Setup.exe":
                return Results.Bytes(Installer, "application/octet-stream");
        }
        if (Caller(ctx) is not { } device) return Error(401, "Geräte-Token ungültig oder widerrufen.");
        lock (Devices) device.LastSeen = Now;
        switch (path)
        {
            case "/api/unpair":
                device.Revoked = true;
                return GraphStub.Json(new JsonObject());
            case "/api/entitlement":
                return Error(402, "Für dieses Konto ist keine Lizenz hinterlegt.");
            case "/api/sync":
                lock (Devices)
                {
                    device.Snapshot = json;
                    foreach (var e in json.Arr("events").Objects())
                        Events.Add(new JsonObject { ["kind"] = e.Str("kind"), ["text"] = e.Str("text"), ["device"] = device.Name, ["ts"] = Now });
                    var commands = new JsonArray(device.Commands.Select(c => (JsonNode?)c.DeepClone()).ToArray());
                    device.Commands.Clear();
                    return GraphStub.Json(new JsonObject { ["commands"] = commands });
                }
            case "/api/command-result":
                lock (Devices) CommandResults.Add((json.Str("id") ?? "", json.Bool("ok") ?? false, json.Str("message") ?? ""));
                return GraphStub.Json(new JsonObject());
            case "/api/overview":
                return GraphStub.Json(Overview(device.Account));
            case "/api/vault/register":
                lock (Devices)
                    if (Devices.Count(d => d.Account == device.Account && d.Platform == "vault") >= 5)
                        return Error(409, "Höchstens fünf Vault Agents je Konto.");
                var vault = AddDevice(device.Account, json.Str("name") ?? "Vault", "vault");
                return GraphStub.Json(new JsonObject { ["deviceId"] = vault.Id, ["deviceToken"] = vault.Token });
            case "/api/vault/agent" when device.Platform == "vault":
                lock (Devices)
                {
                    device.RelayTarget = json.Str("address");
                    device.Addresses.Clear();
                    device.Addresses.AddRange(json.Arr("addresses")?.Select(a => a?.ToString() ?? "") ?? []);
                }
                return GraphStub.Json(new JsonObject());
            case "/api/vault/connect":
                var target = Vault(device, json.Str("deviceId"));
                if (target == null) return Error(404, "Unbekannter Vault.");
                lock (Devices) return GraphStub.Json(new JsonObject { ["addresses"] = new JsonArray(target.Addresses.Select(a => (JsonNode?)a).ToArray()) });
            case "/api/keys":
                return StubHost.Keys(Path.Combine(Folder, device.Account),
                    ctx.Request.Query["prefix"].ToString(), ctx.Request.Query["contains"].ToString());
        }
        if (path.StartsWith("/api/objects/"))
        {
            var key = path["/api/objects/".Length..];
            if (StubHost.PathFor(Path.Combine(Folder, device.Account), key) is not { } file) return Error(400, "Ungültiger Schlüssel.");
            if (ctx.Request.Method == "PUT")
            {
                // Each device writes under its own prefix only.
                if (!key.StartsWith(device.Id + "/")) return Error(403, "Fremder Gerätebereich.");
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, body);
                return Results.StatusCode(201);
            }
            return File.Exists(file) ? Results.Bytes(File.ReadAllBytes(file)) : Error(404, "Objekt nicht gefunden.");
        }
        return Error(404, "Unbekannter Pfad.");
    }

    private PortalDevice? Vault(PortalDevice caller, string? id)
    {
        lock (Devices) return Devices.FirstOrDefault(d => d.Id == id && d.Platform == "vault" && d.Account == caller.Account && !d.Revoked);
    }

    /// <summary>The account's figures, built from the devices' last syncs.</summary>
    private JsonObject Overview(string account)
    {
        lock (Devices)
        {
            var devices = Devices.Where(d => d.Account == account && !d.Revoked).ToList();
            var runs = devices.SelectMany(d => d.Snapshot.Arr("history").Objects()).ToList();
            return new JsonObject
            {
                ["account"] = account,
                ["kpis"] = new JsonObject
                {
                    ["runs"] = runs.Count, ["ok"] = runs.Count(r => r.Str("state") == "ok"),
                    ["errors"] = runs.Count(r => r.Str("state") == "error"), ["bytes"] = runs.Sum(r => r.Long("sizeBytes") ?? 0),
                    ["devices"] = devices.Count, ["online"] = devices.Count(d => Now - d.LastSeen < 300),
                    ["projects"] = runs.Select(r => r.Str("projectName")).Distinct().Count(),
                    ["lastAt"] = runs.Select(r => r.Dbl("atEpoch") ?? 0).DefaultIfEmpty(0).Max(),
                },
                ["projects"] = new JsonArray(runs.GroupBy(r => r.Str("projectName") ?? "").Select(g => (JsonNode?)new JsonObject
                {
                    ["name"] = g.Key, ["runs"] = g.Count(), ["bytes"] = g.Sum(r => r.Long("sizeBytes") ?? 0),
                    ["lastState"] = g.MaxBy(r => r.Dbl("atEpoch") ?? 0)?.Str("state"), ["lastAt"] = g.Max(r => r.Dbl("atEpoch") ?? 0),
                }).ToArray()),
                ["devices"] = new JsonArray(devices.Select(d => (JsonNode?)new JsonObject
                {
                    ["id"] = d.Id, ["name"] = d.Name, ["platform"] = d.Platform, ["online"] = Now - d.LastSeen < 300,
                    ["lastSeen"] = d.LastSeen, ["app"] = d.Snapshot.Obj("app")?.DeepClone(),
                    ["history"] = d.Snapshot.Arr("history")?.DeepClone(),
                }).ToArray()),
                ["events"] = new JsonArray(Events.Where(e => devices.Any(d => d.Name == e.Str("device"))).Select(e => (JsonNode?)e.DeepClone()).ToArray()),
            };
        }
    }

    /// <summary>The relay: a PC's WebSocket for a vault of its account, carried byte for byte to the agent.</summary>
    private async Task RelayAsync(HttpContext ctx)
    {
        if (Caller(ctx) is not { } caller || Vault(caller, ctx.Request.Query["deviceId"]) is not { RelayTarget: { } target }
            || !ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        using var tcp = new TcpClient();
        var (host, port) = (target.Split(':')[0], int.Parse(target.Split(':')[1]));
        await tcp.ConnectAsync(host, port);
        var stream = tcp.GetStream();
        var toAgent = Task.Run(async () =>
        {
            var buffer = new byte[65536];
            while (true)
            {
                var received = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close) { tcp.Client.Shutdown(SocketShutdown.Send); return; }
                await stream.WriteAsync(buffer.AsMemory(0, received.Count));
            }
        });
        var buffer = new byte[65536];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
                await ws.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, CancellationToken.None);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            await toAgent;
        }
        catch (Exception e) when (e is IOException or WebSocketException or SocketException) { }
    }

    private static IResult Error(int status, string message) => StubHost.Error(status, message);
}
