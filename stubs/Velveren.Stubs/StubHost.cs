// Shared start-up of the stand-ins: Kestrel on 127.0.0.1 only, port 0 meaning any free port.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Velveren.Stubs;

public static class StubHost
{
    /// <summary>
    /// A web app bound to 127.0.0.1 (HTTPS when a certificate is given, and with
    /// <paramref name="plainHttpToo"/> also plain HTTP on a free port), not yet started.
    /// </summary>
    public static WebApplication Create(int port, X509Certificate2? certificate = null, bool plainHttpToo = false)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port, listen =>
            {
                if (certificate != null) listen.UseHttps(certificate);
            });
            if (plainHttpToo) k.Listen(IPAddress.Loopback, 0);
        });
        return builder.Build();
    }

    /// <summary>Where an object key lies under a folder; null for a key with empty, "." or ".." parts.</summary>
    public static string? PathFor(string root, string key) =>
        key.Split('/').Any(p => p is "" or "." or "..") ? null : Path.Combine([root, .. key.Split('/')]);

    /// <summary>The object keys under a folder that start with the prefix and hold the text, one a line.</summary>
    public static IResult Keys(string root, string prefix, string contains)
    {
        var keys = Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && k.Contains(contains, StringComparison.Ordinal))
            : [];
        return Results.Text(string.Concat(keys.Select(k => k + "\n")));
    }

    /// <summary>An error answer as the agent and the portal give it: <c>{"error": …}</c>.</summary>
    public static IResult Error(int status, string message) =>
        GraphStub.Json(new System.Text.Json.Nodes.JsonObject { ["error"] = message }, status);

    /// <summary>Starts the app and returns its base address, e.g. <c>http://127.0.0.1:41234</c>.</summary>
    public static async Task<string> StartAsync(WebApplication app)
    {
        await app.StartAsync();
        return app.Urls.First().Replace("localhost", "127.0.0.1").TrimEnd('/');
    }
}
