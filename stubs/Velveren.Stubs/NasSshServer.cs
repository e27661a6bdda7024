// Stand-in for the NAS's own SSH server: a real SSH server on 127.0.0.1 with a host key made at
// start, one user name and password, and each command run through a NAS stand-in (NasRunner), so
// the installer's SshNetCommandRunner can be driven over SSH; used in-process by the tests.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Messages;
using Velveren.Core.Cloud;

namespace Velveren.Stubs;

public sealed class NasSshServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<TcpClient> _connections = [];

    public int Port { get; }

    private NasSshServer(ISshCommandRunner nas, string user, string password, int port)
    {
        var hostKey = SshAlgorithms.PublicKey.ECDsaSha2Nistp384!.GenerateKeyPair();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                lock (_connections) _connections.Add(client);
                var session = new SshServerSession(SshSessionConfiguration.Default, new TraceSource("nas-ssh"))
                {
                    Credentials = new SshServerCredentials(hostKey),
                };
                session.Authenticating += (_, e) => e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(
                    e.Username == user && e.Password == password ? new ClaimsPrincipal(new ClaimsIdentity("password")) : null);
                session.ChannelOpening += (_, e) => e.Channel.Request += (_, request) =>
                {
                    if (request.RequestType != "exec") return;
                    var command = request.Request.ConvertTo<CommandRequestMessage>().Command ?? "";
                    request.IsAuthorized = true;
                    request.ResponseContinuation = async _ =>
                    {
                        var (exitCode, output) = await nas.RunAsync(command);
                        await e.Channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.From(Encoding.UTF8.GetBytes(output)), CancellationToken.None);
                        await e.Channel.CloseAsync((uint)exitCode, CancellationToken.None);
                    };
                };
                try { await session.ConnectAsync(client.GetStream(), CancellationToken.None); }
                catch (Exception e) when (e is SshConnectionException or IOException or ObjectDisposedException) { client.Dispose(); }
            }
        });
    }

    /// <summary>Starts the server; port 0 or none means any free port.</summary>
    public static NasSshServer Start(ISshCommandRunner nas, string user, string password, int port = 0) =>
        new(nas, user, password, port);

    /// <summary>Stops listening and drops every open connection, as a NAS going away would.</summary>
    public void Dispose()
    {
        _listener.Stop();
        lock (_connections) foreach (var client in _connections) client.Dispose();
    }
}
