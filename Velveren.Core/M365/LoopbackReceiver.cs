/*
 * Runs a small HTTP endpoint on the loopback address, at a port the OS picks, to catch the
 * browser's OAuth redirect. The constructor starts listening and launches a background accept
 * loop. Each connection is read once, its request-line query is parsed, and a short HTML page is
 * sent back. The first request that carries "code" or "error" completes the task that
 * WaitForRedirectAsync awaits. Dispose cancels the shared token, which stops accepting, reading,
 * writing and the timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Velveren.Core.M365;

/// <summary>Lokaler Rückkanal für den OAuth-Loopback (RFC 8252): Port 0 → Browser
/// meldet sich am Redirect-URI, Antwortseite „<h2>Anmeldung übernommen</h2>“.</summary>
internal sealed class LoopbackReceiver : IDisposable
{
    private readonly TcpListener _listener;
    public int Port { get; }
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the
    /// connection handler inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<Dictionary<string, string>> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();

    public LoopbackReceiver()
    {
        try
        {
            // Port 0 makes the OS pick a free port, which is read back after Start.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }
        catch (SocketException)
        {
            throw new BackupException("Lokaler Anmelde-Rückkanal konnte nicht starten (kein freier Port).");
        }
        // Not awaited; the loop catches its own expected exceptions.
        _ = AcceptLoopAsync();
    }

    public async Task<Dictionary<string, string>> WaitForRedirectAsync(double timeoutSeconds)
    {
        // The delay uses the stop token, so Dispose cancels it. The cancelled delay then wins
        // WhenAny, and the same timeout error is thrown.
        var timeout = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), _stop.Token);
        if (await Task.WhenAny(_result.Task, timeout) != _result.Task)
            throw new BackupException("Zeitüberschreitung – die Microsoft-Anmeldung wurde nicht abgeschlossen.");
        return await _result.Task;
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Each client is handled without awaiting, so the loop can accept the next
                // connection at once.
                _ = HandleAsync(client);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    private async Task HandleAsync(TcpClient client)
    {
        try
        {
            using var _ = client;
            var stream = client.GetStream();
            var buffer = new byte[16384];
            // Only one read of up to 16384 bytes is done, since only the request line is needed.
            var n = await stream.ReadAsync(buffer.AsMemory(), _stop.Token);
            if (n <= 0) return;
            var request = Encoding.UTF8.GetString(buffer, 0, n);
            var parameters = ParseAuthRedirect(request);
            // Requests without these keys, such as a favicon fetch, get the waiting page and leave
            // the task pending.
            var done = parameters.ContainsKey("code") || parameters.ContainsKey("error");
            var page = done
                ? "<h2>Anmeldung übernommen.</h2><p>Du kannst dieses Fenster schliessen und zu Velveren zurückkehren.</p>"
                : "<p>Warte auf die Microsoft-Anmeldung …</p>";
            var html = "<!doctype html><meta charset=\"utf-8\"><body style=\"font-family:'Segoe UI',sans-serif;padding:40px\">" + page + "</body>";
            var resp = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n"
                     + $"Content-Length: {Encoding.UTF8.GetByteCount(html)}\r\n"
                     + "Connection: close\r\n\r\n" + html;
            await stream.WriteAsync(Encoding.UTF8.GetBytes(resp), _stop.Token);
            // Set only after the page is written. TrySetResult ignores any later redirect.
            if (done) _result.TrySetResult(parameters);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    /// <summary>
    /// Given `GET /?code=a%2Fb&amp;state=x+y HTTP/1.1`, it yields code "a/b" and state "x y". A
    /// pair without '=' gets an empty value. A repeated key keeps its last value. A request that is
    /// not a GET, or has no '?', yields an empty map.
    /// </summary>
    internal static Dictionary<string, string> ParseAuthRedirect(string rawRequest)
    {
        var result = new Dictionary<string, string>();
        var firstLine = rawRequest.Split("\r\n")[0];
        if (!firstLine.StartsWith("GET ", StringComparison.Ordinal)) return result;
        var parts = firstLine.Split(' ');
        if (parts.Length < 2) return result;
        var idx = parts[1].IndexOf('?');
        if (idx < 0) return result;
        foreach (var pair in parts[1][(idx + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = eq < 0 ? pair : pair[..eq];
            var value = eq < 0 ? "" : pair[(eq + 1)..];
            result[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
        }
        return result;
    }

    public void Dispose()
    {
        // Cancelling first lets the pending accept and handlers exit through their
        // expected-exception filters before the listener stops.
        _stop.Cancel();
        try { _listener.Stop(); } catch { }
        _stop.Dispose();
    }
}
