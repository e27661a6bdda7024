using System.Net.Sockets;
using System.Net.WebSockets;

namespace Velveren.Core.Cloud;

public sealed partial class RelayTransport
{
    /// <summary>
    /// One local connection, carried over a WebSocket to the portal's relay for the vault
    /// (<c>/api/vault/relay?deviceId=…</c>), byte for byte in both directions until either side ends.
    /// </summary>
    private async Task TunnelAsync(TcpClient client)
    {
        string? vaultId;
        lock (_lock) vaultId = _vaultId;
        using (client)
        using (var ws = new ClientWebSocket())
        {
            if (string.IsNullOrEmpty(vaultId)) return;
            ws.Options.SetRequestHeader("Authorization", "Bearer " + _cloudToken);
            var relay = new UriBuilder(_cloudServer + "/api/vault/relay?deviceId=" + Uri.EscapeDataString(vaultId));
            relay.Scheme = relay.Scheme == "https" ? "wss" : "ws";
            try
            {
                await ws.ConnectAsync(relay.Uri, CancellationToken.None);
                var tcp = client.GetStream();
                var up = PumpTcpToWsAsync(tcp, ws);
                var down = PumpWsToTcpAsync(ws, tcp);
                // A broken local side ends the tunnel at once; otherwise it lasts until the vault
                // side closes.
                if (await Task.WhenAny(up, down) == up && up.IsFaulted) ws.Abort();
                await down;
                _ = up.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or SocketException
                                           or ObjectDisposedException or OperationCanceledException) { }
        }
    }
}
