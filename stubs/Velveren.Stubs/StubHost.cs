// Shared start-up of the stand-ins: Kestrel on 127.0.0.1 only, port 0 meaning any free port.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Velveren.Stubs;

public static class StubHost
{
    /// <summary>A web app bound to 127.0.0.1 (HTTPS when a certificate is given), not yet started.</summary>
    public static WebApplication Create(int port, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen =>
        {
            if (certificate != null) listen.UseHttps(certificate);
        }));
        return builder.Build();
    }

    /// <summary>Starts the app and returns its base address, e.g. <c>http://127.0.0.1:41234</c>.</summary>
    public static async Task<string> StartAsync(WebApplication app)
    {
        await app.StartAsync();
        return app.Urls.First().Replace("localhost", "127.0.0.1").TrimEnd('/');
    }
}
