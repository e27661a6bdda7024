using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>
///  Liefert die Adressen, unter denen ein gekoppelter Agent erreichbar sein kann.
/// </summary>
public interface IAgentTransport
{
    System.Threading.Tasks.Task<IReadOnlyList<string>> CandidatesAsync(AgentPairing pairing);

    /// <summary>Gibt an, ob die Adresse ein lokaler Relay-Zugang dieses Transports ist.</summary>
    bool IsRelay(string server) => false;
}

public sealed class StoredAddressTransport : IAgentTransport
{
    /// <summary>
    /// Always exactly one candidate: the address stored at pairing time.
    /// </summary>
    public Task<IReadOnlyList<string>> CandidatesAsync(AgentPairing pairing)
        => Task.FromResult<IReadOnlyList<string>>(new[] { pairing.Server });
}

/// <summary>Fragt die Cloud nach den gemeldeten https-Adressen eines Vault.</summary>
public sealed class BrokeredTransport : IAgentTransport, IDisposable
{
    private readonly string _cloudServer;
    private readonly string _cloudToken;
    private readonly HttpClient _http;

    public BrokeredTransport(string cloudServer, string cloudToken, HttpClient? http = null)
    {
        _cloudServer = cloudServer;
        _cloudToken = cloudToken;
        // Dispose disposes this client in either case, including one passed in.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public void Dispose() => _http.Dispose();

    public async Task<IReadOnlyList<string>> CandidatesAsync(AgentPairing pairing)
    {
        var vaultId = pairing.CloudDeviceId;
        if (string.IsNullOrEmpty(vaultId)) return Array.Empty<string>();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _cloudServer + "/api/vault/connect")
            {
                Content = new StringContent(
                    new JsonObject { ["deviceId"] = vaultId }.ToJsonString(),
                    Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _cloudToken);
            using var response = await _http.SendAsync(request);
            // An error status, a non-object body or any caught exception yields an empty list
            // instead of throwing, so a composite can still use its other transports.
            if (!response.IsSuccessStatusCode) return Array.Empty<string>();
            var body = JsonNode.Parse(await response.Content.ReadAsByteArrayAsync()) as JsonObject;
            if (body is null) return Array.Empty<string>();
            var addresses = body.Arr("addresses")
                .Select(a => a?.GetValue<string>() ?? "")
                .Where(a => a.StartsWith("https://", StringComparison.Ordinal))
                .ToList();
            var own = body.Str("publicAddress");
            // publicAddress comes last and may repeat a listed entry.
            if (own is not null && own.StartsWith("https://", StringComparison.Ordinal)) addresses.Add(own);
            return addresses;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or UriFormatException or InvalidOperationException or JsonException)
        {
            return Array.Empty<string>();
        }
    }
}

/// <summary>Probiert mehrere Transporte in Reihenfolge, dedupliziert die Kandidaten.</summary>
public sealed class CompositeTransport : IAgentTransport
{
    private readonly IReadOnlyList<IAgentTransport> _parts;

    public CompositeTransport(params IAgentTransport[] parts) => _parts = parts;

    /// <summary>
    /// Parts are awaited one after another. The first occurrence of each address wins under ordinal
    /// comparison, so earlier parts set the order. An exception from any part propagates and
    /// discards the collected results.
    /// </summary>
    public async Task<IReadOnlyList<string>> CandidatesAsync(AgentPairing pairing)
    {
        var seen = new HashSet<string>();
        var all = new List<string>();
        foreach (var part in _parts)
            foreach (var candidate in await part.CandidatesAsync(pairing))
                if (seen.Add(candidate)) all.Add(candidate);
        return all;
    }

    /// <summary>
    /// An address counts as relay if any part claims it.
    /// </summary>
    public bool IsRelay(string server) => _parts.Any(p => p.IsRelay(server));
}

/// <summary>
///  Relay ueber die Cloud: ein lokaler Listener auf https://127.0.0.1:PORT, dessen
///  Verbindungen zum Vault weitergeleitet werden.
/// </summary>
public sealed partial class RelayTransport : IAgentTransport, IDisposable
{
    private static readonly object SharedLock = new();
    /// <summary>
    /// One relay per cloud server and token pair, guarded by SharedLock; nothing here removes
    /// entries, so callers with the same pair share one instance and its listener.
    /// </summary>
    private static readonly Dictionary<string, RelayTransport> SharedByKey = new();

    public static RelayTransport Shared(string cloudServer, string cloudToken)
    {
        lock (SharedLock)
        {
            var key = cloudServer + "|" + cloudToken;
            if (SharedByKey.TryGetValue(key, out var existing)) return existing;
            var created = new RelayTransport(cloudServer, cloudToken);
            SharedByKey[key] = created;
            return created;
        }
    }

    /// <summary>
    /// Guards _listener, _localPort and _vaultId, which EnsureListener and Dispose change and
    /// LocalAddress reads.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _cloudServer;
    private readonly string _cloudToken;
    private TcpListener? _listener;
    private int? _localPort;
    private string? _vaultId;

    public RelayTransport(string cloudServer, string cloudToken)
    {
        _cloudServer = cloudServer;
        _cloudToken = cloudToken;
    }

    /// <summary>
    /// Stopping the listener makes the pending accept fail, which ends AcceptLoopAsync. Clearing
    /// the port lets a later EnsureListener open a new listener on a new port.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _listener?.Stop();
            _listener = null;
            _localPort = null;
        }
    }

    public string? LocalAddress
    {
        get { lock (_lock) { return _localPort is { } p ? $"https://127.0.0.1:{p}" : null; } }
    }

    /// <summary>
    /// Exact string match, so only the address this instance currently hands out counts as relay.
    /// </summary>
    public bool IsRelay(string server)
    {
        var local = LocalAddress;
        return local is not null && server == local;
    }

    public Task<IReadOnlyList<string>> CandidatesAsync(AgentPairing pairing)
    {
        var vaultId = pairing.CloudDeviceId;
        if (string.IsNullOrEmpty(vaultId)) return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var address = EnsureListener(vaultId);
        return Task.FromResult<IReadOnlyList<string>>(address is null ? Array.Empty<string>() : new[] { address });
    }

    /// <summary>
    /// Opens the listener on first use. _vaultId is overwritten on every call, so it holds the most
    /// recent id even when the listener already exists.
    /// </summary>
    private string? EnsureListener(string vaultId)
    {
        lock (_lock)
        {
            _vaultId = vaultId;
            if (_localPort is { } known) return $"https://127.0.0.1:{known}";
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                _listener = listener;
                _localPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            catch (SocketException)
            {
                // The fields stay unset, so the next call tries again, and CandidatesAsync offers
                // nothing meanwhile.
                return null;
            }
            _ = Task.Run(() => AcceptLoopAsync(_listener));
            return $"https://127.0.0.1:{_localPort}";
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { break; }
            // Connections are tunneled on their own tasks without awaiting, so several local
            // clients run at once. The loop ends only when accepting fails, as after Dispose.
            _ = Task.Run(() => TunnelAsync(client));
        }
    }

    private static async Task PumpTcpToWsAsync(NetworkStream tcp, ClientWebSocket ws)
    {
        var buffer = new byte[65536];
        while (true)
        {
            var count = await tcp.ReadAsync(buffer);
            // A zero-byte read means the local client closed its sending side. This becomes a
            // WebSocket half-close, after which PumpWsToTcpAsync keeps receiving in the CloseSent
            // state.
            if (count == 0)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return;
            }
            // Each read of up to 64 KiB goes out as one complete binary message.
            await ws.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, true, CancellationToken.None);
        }
    }

    private static async Task PumpWsToTcpAsync(ClientWebSocket ws, NetworkStream tcp)
    {
        var buffer = new byte[65536];
        // Receiving goes on after the local side's half-close (CloseSent), so the rest of the
        // vault's reply still reaches the local client.
        while (ws.State is WebSocketState.Open or WebSocketState.CloseSent)
        {
            // A close frame from the vault ends the copy. Message boundaries are ignored, so
            // fragments are written as they arrive and empty frames are skipped.
            var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return;
            if (result.Count > 0) await tcp.WriteAsync(buffer.AsMemory(0, result.Count));
        }
    }
}
