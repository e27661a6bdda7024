// Stand-in for the Velveren Vault Agent, the service on the user's NAS: HTTPS on 127.0.0.1 with a
// key it makes at start, pairing with the code it is started with, an object store in a folder,
// prune, status and the link to the cloud portal. Beside it, on plain HTTP, the release
// information and package file that the NAS downloads when the agent is installed.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Velveren.Stubs;

public sealed class AgentStub : IAsyncDisposable
{
    public const string Version = "1.4.0";

    private readonly Dictionary<string, string> _devices = [];   // token → device id
    private WebApplication _app = null!;

    public string Folder { get; }
    public string PairingCode { get; }
    public string AgentId { get; } = "agent-" + GraphTenant.NewId();
    public X509Certificate2 Certificate { get; }
    public string PublicKey { get; }
    public string Fingerprint { get; }
    /// <summary>How far the agent's clock is off; it shows in the Date header.</summary>
    public TimeSpan ClockOffset { get; set; }
    public string Url { get; private set; } = "";
    /// <summary>Plain HTTP address of the release information and package.</summary>
    public string DownloadUrl { get; private set; } = "";
    public int Port => new Uri(Url).Port;
    public byte[] Package { get; } = Encoding.UTF8.GetBytes($"velveren/vault:{Version} image\n");

    private AgentStub(string folder, string pairingCode, X509Certificate2? certificate)
    {
        Folder = folder;
        PairingCode = pairingCode;
        Certificate = certificate ?? NewCertificate();
        var spki = Certificate.PublicKey.ExportSubjectPublicKeyInfo();
        PublicKey = Convert.ToBase64String(spki);
        Fingerprint = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
    }

    /// <summary>A fresh key in a self-signed certificate for 127.0.0.1.</summary>
    public static X509Certificate2 NewCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Velveren Vault Agent", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var self = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);
    }

    /// <summary>Without a certificate, the agent makes its own key.</summary>
    public static async Task<AgentStub> StartAsync(string folder, string pairingCode, int port = 0, X509Certificate2? certificate = null)
    {
        var stub = new AgentStub(folder, pairingCode, certificate);
        stub._app = StubHost.Create(port, stub.Certificate, plainHttpToo: true);
        stub._app.Map("/{**path}", async ctx => await stub.Handle(ctx, await ReadBody(ctx)).ExecuteAsync(ctx));
        await stub._app.StartAsync();
        var urls = stub._app.Urls.Select(u => u.Replace("localhost", "127.0.0.1").TrimEnd('/')).ToList();
        stub.Url = urls.First(u => u.StartsWith("https:"));
        stub.DownloadUrl = urls.First(u => u.StartsWith("http:"));
        return stub;
    }

    /// <summary>Completes when the host is told to stop (Ctrl+C when started by hand).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private static async Task<byte[]> ReadBody(HttpContext ctx)
    {
        using var buffer = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private IResult Handle(HttpContext ctx, byte[] body)
    {
        ctx.Response.Headers.Date = (DateTimeOffset.UtcNow + ClockOffset).ToString("R");
        var path = ctx.Request.Path.Value ?? "";
        var method = ctx.Request.Method;
        if (!ctx.Request.IsHttps)
            return path switch
            {
                "/release.json" => GraphStub.Json(new JsonObject
                {
                    ["version"] = Version, ["url"] = $"{DownloadUrl}/package/velveren-vault-{Version}.tar.gz",
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant(),
                }),
                _ when path.StartsWith("/package/") => Results.Bytes(Package, "application/gzip"),
                _ => Results.NotFound(),
            };
        lock (_devices)
        {
            if (path == "/v1/pair/hello")
                return GraphStub.Json(new JsonObject
                {
                    ["agentId"] = AgentId, ["publicKey"] = PublicKey, ["fingerprint"] = Fingerprint,
                    ["pairingOpen"] = true, ["version"] = Version,
                });
            if (path == "/v1/pair" && method == "POST") return Pair(body);
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !_devices.ContainsKey(auth[7..]))
                return Error(401, "Dieses Gerät ist nicht (mehr) gekoppelt.");
        }
        if (path == "/v1/keys") return StubHost.Keys(Folder, ctx.Request.Query["prefix"].ToString(), ctx.Request.Query["contains"].ToString());
        if (path.StartsWith("/v1/objects/")) return Objects(ctx, method, path["/v1/objects/".Length..], body);
        if (path.StartsWith("/v1/prune/") && method == "POST")
            return Prune(path["/v1/prune/".Length..], double.Parse(ctx.Request.Query["graceHours"].ToString(), System.Globalization.CultureInfo.InvariantCulture));
        if (path == "/v1/status")
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Folder))!);
            lock (_devices)
                return GraphStub.Json(new JsonObject
                {
                    ["agentId"] = AgentId, ["version"] = Version, ["formatVersion"] = 2,
                    ["freeBytes"] = drive.AvailableFreeSpace, ["totalBytes"] = drive.TotalSize,
                    ["pairedDevices"] = _devices.Values.Distinct().Count(),
                });
        }
        if (path == "/v1/cloud" && method == "POST") return ConnectCloud(JsonNode.Parse(body) as JsonObject);
        return Error(404, "Unbekannter Pfad.");
    }

    private IResult Pair(byte[] body)
    {
        var request = JsonNode.Parse(body) as JsonObject;
        var deviceId = request?["deviceId"]?.ToString() ?? "";
        var message = $"velveren-pair-v1\n{PublicKey}\n{request?["publicKey"]}\n{deviceId}";
        var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.ASCII.GetBytes(PairingCode), Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
        if (deviceId.Length == 0 || request?["proof"]?.ToString() != expected)
            return Error(403, "Der Kopplungscode stimmt nicht. Bitte den Code abschreiben, den das NAS anzeigt.");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _devices[token] = deviceId;
        return GraphStub.Json(new JsonObject { ["agentId"] = AgentId, ["publicKey"] = PublicKey, ["fingerprint"] = Fingerprint, ["token"] = token });
    }


    private IResult Objects(HttpContext ctx, string method, string key, byte[] body)
    {
        if (StubHost.PathFor(Folder, key) is not { } file) return Error(400, "Ungültiger Schlüssel.");
        switch (method)
        {
            case "PUT":
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, body);
                return Results.StatusCode(201);
            case "DELETE":
                if (!File.Exists(file)) return Error(404, "Objekt nicht gefunden.");
                File.Delete(file);
                return Results.NoContent();
            case "GET" when File.Exists(file):
                // Range requests are answered with 206 and the slice.
                return Results.Bytes(File.ReadAllBytes(file), "application/octet-stream", enableRangeProcessing: true);
            default:
                return Error(404, "Objekt nicht gefunden.");
        }
    }

    /// <summary>
    /// Server-side retention of one device: chunks and packs that no chunk list of a remaining
    /// manifest names, and that are older than the grace period, are removed. The agent reads the
    /// plain chunk lists, never the (possibly sealed) manifests.
    /// </summary>
    private IResult Prune(string device, double graceHours)
    {
        var root = Path.Combine(Folder, device);
        var cutoff = DateTime.UtcNow.AddHours(-graceHours);
        var referenced = new HashSet<string>();
        var lists = Path.Combine(root, "chunklists");
        if (Directory.Exists(lists))
            foreach (var list in Directory.EnumerateFiles(lists, "*", SearchOption.AllDirectories))
            {
                var manifest = Path.Combine(root, "manifests", Path.GetRelativePath(lists, list));
                if (File.Exists(manifest)) referenced.UnionWith(File.ReadAllLines(list).Where(l => l.Length > 0));
            }
        bool Old(string file) => File.GetLastWriteTimeUtc(file) <= cutoff;
        int removed = 0;
        foreach (var chunk in Files(Path.Combine(root, "chunks")))
            if (!referenced.Contains(Path.GetFileName(chunk)) && Old(chunk)) { File.Delete(chunk); removed++; }
        foreach (var index in Files(Path.Combine(root, "packindex")))
        {
            var pack = Path.Combine(root, "packs", Path.GetFileName(index));
            var ids = File.ReadAllLines(index).Select(l => l.Split(' ')[0]).Where(id => id.Length > 0).ToList();
            if (ids.Count == 0 || ids.Any(referenced.Contains) || (File.Exists(pack) && !Old(pack))) continue;
            File.Delete(pack);
            File.Delete(index);
            removed++;
        }
        return GraphStub.Json(new JsonObject { ["removed"] = removed });
    }

    private static IEnumerable<string> Files(string dir) =>
        Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : [];

    /// <summary>
    /// Links the agent to the portal: it announces where the portal's relay reaches it (this
    /// stand-in's own HTTPS port) and reports whether the portal answered.
    /// </summary>
    private IResult ConnectCloud(JsonObject? request)
    {
        var baseUrl = request?["baseUrl"]?.ToString() ?? "";
        var announce = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/vault/agent")
        {
            Content = new StringContent(new JsonObject
            {
                ["deviceId"] = request?["deviceId"]?.ToString(), ["address"] = $"127.0.0.1:{Port}",
                ["addresses"] = new JsonArray(Url),
            }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        announce.Headers.TryAddWithoutValidation("Authorization", "Bearer " + request?["deviceToken"]);
        bool reached;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            reached = http.Send(announce).IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { reached = false; }
        return GraphStub.Json(new JsonObject { ["reached"] = reached });
    }

    private static IResult Error(int status, string message) => StubHost.Error(status, message);
}
