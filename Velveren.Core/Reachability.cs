/*
 * Checks whether server hosts accept TCP connections on the SMB port. A host counts as down only
 * after two failed attempts half a second apart. ProbeAllAsync probes every listed server
 * concurrently and pairs each result with its server.
 */
using System.Net.Sockets;

namespace Velveren.Core;

public sealed record ServerStatus(string Id, string Name, string Host, bool Reachable);

public static class Reachability
{
    public const int SmbPort = 445;

    public static async Task<List<ServerStatus>> ProbeAllAsync(
        IEnumerable<ServerLocation> servers, CancellationToken ct = default)
    {
        // Servers with a blank Host are skipped and do not appear in the result.
        var list = servers.Where(s => !string.IsNullOrWhiteSpace(s.Host)).ToList();
        bool[] results = await Task.WhenAll(list.Select(s => ProbeAsync(s.Host, SmbPort, ct: ct)).ToList());
        // Task.WhenAll keeps input order, so results[i] belongs to list[i].
        return list.Select((s, i) => new ServerStatus(s.Id, s.Name, s.Host, results[i])).ToList();
    }

    /// <summary>Gegen Fehlalarme: kurzes Timeout, und ein Host gilt erst als unerreichbar,
    /// wenn auch ein zweiter Anlauf scheitert.</summary>
    public static async Task<bool> ProbeAsync(
        string host, int port = SmbPort, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var t = timeout ?? TimeSpan.FromSeconds(2);
        if (await TryConnectAsync(host, port, t, ct)) return true;   // erreichbar
        try { await Task.Delay(500, ct); }
        catch (OperationCanceledException) { return false; }
        return await TryConnectAsync(host, port, t, ct);             // zweiter Anlauf entscheidet
    }

    private static async Task<bool> TryConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the attempt after the timeout or when the caller cancels. Both
        // surface as OperationCanceledException and give false.
        cts.CancelAfter(timeout);
        try
        {
            await client.ConnectAsync(host, port, cts.Token);
            return client.Connected;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return false;
        }
    }
}
