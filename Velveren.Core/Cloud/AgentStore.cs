/*
 * Talks to the paired vault agent over HTTPS for listing, uploading, whole and ranged downloads,
 * deleting, pruning, repository metadata, status and cloud linking. Every public call goes through
 * SendAsync, which tries the last working address first. Only when that address fails at network
 * level does it walk the transport's candidate addresses, and it remembers the first one that
 * answers. AttemptAsync turns transport and key-check failures into BackupException, while any
 * HTTP status comes back as a plain number that each caller checks against its own expected
 * values, with ErrorText supplying the message. The active address is shared state guarded by a
 * lock, so concurrent calls may switch it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>
/// <see cref="IObjectStore"/> über den lokalen Vault Agent. Fehler meldet der
/// Agent als JSON-Text - deshalb nie <c>EnsureSuccessStatusCode</c>, sondern
/// jede erwartete Antwort einzeln durchgehen.
/// </summary>
public sealed class AgentStore : IObjectStore, IRangeReadingStore, IObjectDeletingStore, IRepositoryMetadataStore,
    IRemotePruningStore, IDisposable
{
    /// <summary>
    /// Number of extra attempts PutObjectAsync makes after a 503, so one upload is sent at most
    /// four times.
    /// </summary>
    internal const int BusyRetries = 3;

    readonly AgentPairing _pairing;
    readonly HttpClient _http;
    readonly IAgentTransport _transport;
    /// <summary>
    /// Guards _activeServer, which concurrent requests read and SendAsync may replace after a
    /// fallback.
    /// </summary>
    readonly object _serverLock = new();
    /// <summary>
    /// Starts as the pairing's stored server and changes only through Activate.
    /// </summary>
    string _activeServer;

    /// <summary>Der Server, über den gerade gesprochen wird. Er wechselt,
    /// wenn eine andere Adresse des Agenten antwortet.</summary>
    public string CurrentServer
    {
        get
        {
            lock (_serverLock)
                return _activeServer;
        }
    }
    /// <summary>
    /// Judged against whichever address is active at the moment of the call, so the answer can
    /// change after a fallback in SendAsync.
    /// </summary>
    public bool ViaRelay => _transport.IsRelay(CurrentServer);

    void Activate(string server)
    {
        lock (_serverLock)
            _activeServer = server;
    }

    public AgentStore(AgentPairing pairing, HttpClient? http = null, IAgentTransport? transport = null)
    {
        _pairing = pairing;
        // An injected client is used as given, so the key check below applies only to a client
        // built here; Dispose disposes either one.
        _http = http ?? CreateClient(pairing.PublicKey);
        _transport = transport ?? new StoredAddressTransport();
        _activeServer = pairing.Server;
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Der HTTP-Client mit der Prüfung auf den angehefteten öffentlichen
    /// Schlüssel. Ohne Schlüssel gilt die übliche Zertifikatsprüfung.
    /// </summary>
    internal static HttpClient CreateClient(string? pinnedKey)
    {
        // With a pinned key, the callback ignores chain and name errors and accepts exactly the
        // certificate whose base64 SubjectPublicKeyInfo equals the stored string. With no key,
        // only a certificate without any policy error passes.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (_, certificate, _, errors) => pinnedKey == null
                    ? errors == SslPolicyErrors.None
                    : (certificate != null
                        && Convert.ToBase64String(certificate.PublicKey.ExportSubjectPublicKeyInfo()) == pinnedKey),
        };
        return new HttpClient(handler)
        {
            // Eine einzelne Objekt-Übertragung kann bei langsamer Leitung lange
            // dauern.
            Timeout = TimeSpan.FromMinutes(15),
        };
    }

    // --- Anfragen senden -----------------------------------------------------

    /// <param name="server">Die Basis-URL - aus <see cref="CandidatesAsync"/>.</param>
    HttpRequestMessage Request(string server, HttpMethod method, string path, byte[]? body,
        Action<HttpRequestMessage>? configure)
    {
        var request = new HttpRequestMessage(method, server + path);
        // The pairing token is attached to every request, including each one sent to a fallback
        // address.
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _pairing.Token);
        if (body != null) request.Content = new ByteArrayContent(body);
        // configure runs last, so callers such as GetObjectRangeAsync can add headers like Range
        // on top of the authorization header.
        configure?.Invoke(request);
        return request;
    }

    async Task<(int Status, byte[] Body, HttpResponseMessage Response)> SendAsync(
        HttpMethod method, string path, byte[]? body = null, Action<HttpRequestMessage>? configure = null)
    {
        // Zuerst die zuletzt erfolgreiche Adresse. Scheitert sie im Netz,
        // werden die übrigen Adressen versucht. HTTP-Antworten werden nie
        // gegen eine andere Adresse wiederholt.
        var active = CurrentServer;
        try
        {
            return await AttemptAsync(active, method, path, body, configure);
        }
        catch (BackupException)
        {
            // Candidates are fetched only after the active address failed, and the active one is
            // skipped so it is not tried twice.
            foreach (var candidate in await _transport.CandidatesAsync(_pairing))
            {
                if (candidate == active) continue;
                try
                {
                    var result = await AttemptAsync(candidate, method, path, body, configure);
                    // The first candidate that returns any HTTP response becomes active, even when
                    // its status is an error, because status codes are not treated as failures
                    // here.
                    Activate(candidate);
                    return result;
                }
                catch (BackupException)
                {
                    continue;
                }
            }
            // When no candidate answers, the rethrown exception is the one from the originally
            // active address, not from the last candidate.
            throw;
        }
    }

    async Task<(int Status, byte[] Body, HttpResponseMessage Response)> AttemptAsync(
        string server, HttpMethod method, string path, byte[]? body, Action<HttpRequestMessage>? configure)
    {
        // A fresh request is built for each attempt, because an HttpRequestMessage can only be
        // sent once.
        using var request = Request(server, method, path, body, configure);
        try
        {
            var response = await _http.SendAsync(request);
            // The whole body is buffered, so status, bytes and the response with its headers (for
            // example Retry-After) are returned together.
            var data = await response.Content.ReadAsByteArrayAsync();
            return ((int)response.StatusCode, data, response);
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
        {
            // Anderer Schlüssel als bei der Kopplung - nicht "nicht erreichbar".
            throw new BackupException(
                $"Der Server unter {server} weist einen anderen Schlüssel vor als " +
                "bei der Kopplung. Entweder wurde der Agent neu aufgesetzt (dann bitte " +
                "neu koppeln) - oder jemand gibt sich als der Agent aus.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or UriFormatException or InvalidOperationException)
        {
            // Timeouts, request failures, bad URLs and the key mismatch above all become
            // BackupException, which is exactly what SendAsync treats as a reason to try another
            // address.
            throw new BackupException($"Der Vault Agent unter {server} ist nicht " +
                $"erreichbar: {ex.Message}");
        }
    }

    /// <summary>Fehlertext aus dem Agent: JSON mit dem Feld "error".</summary>
    static string ErrorText(byte[] data, int status)
    {
        try
        {
            // An empty or non-JSON body throws JsonException, which is caught here. A JSON answer
            // without an error value also falls through to the generic message.
            if (JsonNode.Parse(data) is JsonObject obj && obj.Str("error") is {} message)
                return message;
        }
        catch (System.Text.Json.JsonException) { }
        return $"Der Vault Agent hat mit HTTP {status} geantwortet.";
    }

    /// <summary>
    /// Uploads are stored under this device id, while reads and deletes take full keys that already
    /// carry a prefix.
    /// </summary>
    public string DevicePrefix => _pairing.DeviceId;

    // --- IObjectStore --------------------------------------------------------

    public async Task<HashSet<string>> ListKeysAsync(string prefix, string contains = "")
    {
        var query = new List<string>();
        // Values are percent-encoded, so the prefix "a b/" is sent as prefix=a%20b%2F.
        if (prefix.Length > 0) query.Add("prefix=" + Uri.EscapeDataString(prefix));
        if (contains.Length > 0) query.Add("contains=" + Uri.EscapeDataString(contains));
        // With both filters empty, the path is just /v1/keys with no query string.
        var path = "/v1/keys" + (query.Count > 0 ? "?" + string.Join("&", query) : "");

        var (status, data, _) = await SendAsync(HttpMethod.Get, path);
        if (status != 200) throw new BackupException(ErrorText(data, status));

        // Die Antwort enthält einen Objekt-Schlüssel pro Zeile.
        var text = Encoding.UTF8.GetString(data);
        var set = new HashSet<string>();
        // Blank lines and surrounding whitespace are dropped, and duplicate keys collapse in the
        // set.
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            set.Add(line);
        return set;
    }

    public async Task PutObjectAsync(string relKey, byte[] data)
    {
        // The relative key "x" for device "d1" is uploaded as "d1/x".
        var key = $"{_pairing.DeviceId}/{relKey}";
        for (var attempt = 0; ; attempt++)
        {
            var (status, body, response) = await SendAsync(HttpMethod.Put, "/v1/objects/" + key, data);
            switch (status)
            {
                case 200:
                case 201:
                    return;
                // A 503 on attempts 0, 1 and 2 each waits and retries. A fourth 503, at attempt 3,
                // reaches default and throws with the agent's message.
                case 503 when attempt < BusyRetries:
                    // Der Agent ist ausgelastet: so lange warten, wie er
                    // verlangt, sonst 30 Sekunden.
                    await Task.Delay(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(30));
                    continue;
                default:
                    throw new BackupException(ErrorText(body, status));
            }
        }
    }

    public async Task<byte[]> GetObjectAsync(string fullKey)
    {
        var (status, data, _) = await SendAsync(HttpMethod.Get, "/v1/objects/" + fullKey);
        if (status != 200) throw new BackupException(ErrorText(data, status));
        return data;
    }

    public async Task<byte[]> GetObjectRangeAsync(string fullKey, long offset, int length)
    {
        // Range is inclusive at both ends, so offset 100 with length 50 requests bytes 100-149.
        var (status, data, _) = await SendAsync(HttpMethod.Get, "/v1/objects/" + fullKey,
            configure: request => request.Headers.Range =
                new RangeHeaderValue(offset, offset + length - 1));

        // 206 liefert den Ausschnitt. Bei 200 kommt das ganze Objekt: den
        // Ausschnitt selbst schneiden.
        if (status == 200)
        {
            // For offset 100 and length 50, the full object must hold at least 150 bytes before
            // bytes 100 to 149 are copied out.
            if (data.Length < offset + length)
                throw new BackupException($"Objekt {fullKey} ist kürzer als erwartet - " +
                    $"das Backup-Ziel ist unvollständig.");
            return data.AsSpan((int)offset, length).ToArray();
        }
        if (status == 206)
        {
            // A partial answer must be exactly the requested length. Anything shorter means the
            // stored object is truncated.
            if (data.Length != length)
                throw new BackupException($"Objekt {fullKey} ist kürzer als erwartet - " +
                    $"das Backup-Ziel ist unvollständig.");
            return data;
        }
        throw new BackupException(ErrorText(data, status));
    }

    public async Task DeleteObjectAsync(string fullKey)
    {
        var (status, data, _) = await SendAsync(HttpMethod.Delete, "/v1/objects/" + fullKey);
        // 404 counts as success, so deleting an object that is already gone does not fail.
        if (status != 204 && status != 404) throw new BackupException(ErrorText(data, status));
    }

    public Task<DateTimeOffset?> ObjectModifiedAsync(string fullKey) => Task.FromResult<DateTimeOffset?>(null);

    public async Task PruneDeviceAsync(double graceHours)
    {
        // The invariant culture keeps the decimal point, so 1.5 hours is sent as graceHours=1.5
        // whatever the system culture is.
        var (status, data, _) = await SendAsync(
            HttpMethod.Post,
            $"/v1/prune/{_pairing.DeviceId}?graceHours={graceHours.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        if (status != 200) throw new BackupException(ErrorText(data, status));
    }

    // --- Repository-Metadaten ------------------------------------------------

    public async Task<RepositoryInfo?> ReadRepositoryInfoAsync()
    {
        var (status, data, _) = await SendAsync(HttpMethod.Get, "/v1/objects/repository.json");
        // Any non-200 status, including a missing file, yields null rather than an exception.
        // Network failures still throw from SendAsync.
        return status != 200 ? null : RepositoryInfo.Decode(data);
    }

    public Task WriteRepositoryInfoAsync(RepositoryInfo info) => Task.CompletedTask;

    public Task<int> RemoveStalePartialsAsync(DateTimeOffset cutoff) => Task.FromResult(0);

    // --- Status & Cloud ------------------------------------------------------

    public async Task<AgentStatus> StatusAsync()
    {
        var (status, data, _) = await SendAsync(HttpMethod.Get, "/v1/status");
        JsonObject? obj = null;
        // A parse failure leaves obj null, so a 200 answer that is not a JSON object is reported
        // through ErrorText like an error status.
        try { obj = JsonNode.Parse(data) as JsonObject; } catch (System.Text.Json.JsonException) { }
        if (status != 200 || obj == null) throw new BackupException(ErrorText(data, status));

        // Missing fields fall back to empty strings or zero instead of failing.
        return new AgentStatus(
            obj.Str("agentId") ?? "",
            obj.Str("version") ?? "",
            obj.Int("formatVersion") ?? 0,
            obj.Long("freeBytes") ?? 0,
            obj.Long("totalBytes") ?? 0,
            obj.Int("pairedDevices") ?? 0);
    }

    /// <summary>
    /// Die erste Sicherung eines Geräts überträgt den gesamten Bestand und muss
    /// deshalb im Heimnetz laufen. Läuft die Verbindung über die Vermittlung
    /// und gibt es noch keine Sicherung, wird sie mit einer klaren Meldung
    /// abgelehnt.
    /// </summary>
    public async Task EnforceLanForFirstBackupAsync()
    {
        // Called first so SendAsync settles on a reachable address; ViaRelay is then judged for
        // the server actually in use.
        await StatusAsync();
        if (!ViaRelay) return;

        // Any existing manifest of this device counts as an earlier backup and lets the relayed
        // connection through.
        var keys = await ListKeysAsync(_pairing.DeviceId + "/manifests/");
        if (keys.Count > 0) return;

        throw new BackupException(
            "Die erste Sicherung auf diesen Vault Agent muss im Heimnetz laufen - " +
            "sie überträgt den gesamten Bestand, und die Verbindung läuft gerade über " +
            "velveren.example. Bitte im selben Netz wie das NAS sichern; danach laufen die " +
            "kleinen Folgesicherungen auch von unterwegs.");
    }

    public async Task<bool> ConnectCloudAsync(string baseUrl, string deviceToken, string deviceId, string? entitlement)
    {
        var body = new JsonObject
        {
            ["baseUrl"] = baseUrl,
            ["deviceToken"] = deviceToken,
            ["deviceId"] = deviceId,
        };
        // When entitlement is null, it is left out of the JSON entirely rather than sent as null.
        if (entitlement is not null) body["entitlement"] = entitlement;

        var (status, data, _) = await SendAsync(
            HttpMethod.Post, "/v1/cloud", Encoding.UTF8.GetBytes(body.ToJsonString()));
        JsonObject? obj = null;
        try { obj = JsonNode.Parse(data) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        if (status != 200 || obj == null) throw new BackupException(ErrorText(data, status));
        // A missing "reached" field is read as false.
        return obj["reached"]?.GetValue<bool>() ?? false;
    }
}
