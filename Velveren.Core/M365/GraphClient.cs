/*
 * Sends Microsoft Graph requests for one tenant through a single SendAsync loop. That loop adds
 * the cached bearer token, resolves relative paths against the Graph base, and decides from each
 * response whether to retry, wait or throw a GraphException. The public methods differ only in how
 * they build the request and read the reply: JSON GETs always count as idempotent, data requests
 * only when they are GET or flagged, and JSON sends never. An optional RateLimiter is awaited
 * before every attempt and paused when Graph throttles, so callers sharing it slow down together.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>
/// Microsoft Graph with an app token (client credentials) for one tenant. The token is kept until
/// shortly before it expires. Throttling (429, 503 with Retry-After) is waited out and retried;
/// idempotent requests are also retried after network errors and server faults.
/// </summary>
public sealed class GraphClient : IDisposable
{
    /// <summary>
    /// This counts every attempt, the first included; with Backoff, repeated failures wait 1, 2, 4
    /// and 8 seconds before attempts 2 to 5.
    /// </summary>
    private const int MaxAttempts = 5;

    private readonly string _tenantId;
    private readonly string _clientId;
    private readonly string _secret;
    private readonly HttpClient _http;
    /// <summary>
    /// Only a client created here is disposed; a passed-in HttpClient stays with the caller.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string? _token;
    private DateTimeOffset _tokenExpires;

    public GraphClient(string tenantId, string clientId, string secret, HttpClient? http = null)
    {
        _tenantId = tenantId;
        _clientId = clientId;
        _secret = secret;
        _ownsHttp = http == null;
        // A request that exceeds five minutes surfaces as a TaskCanceledException, which SendAsync
        // handles as a network error.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
        _tokenLock.Dispose();
    }

    /// <summary>Every item of a collection, following <c>@odata.nextLink</c>.</summary>
    public async Task<List<JsonObject>> PagedAsync(string path, RateLimiter? limiter = null)
    {
        var items = new List<JsonObject>();
        // Later pages use the absolute nextLink, which SendAsync passes through unchanged.
        string? next = path;
        while (next != null)
        {
            var page = await RequestJsonAsync(next, null, limiter);
            items.AddRange(page.Arr("value").Objects());
            // The loop ends when a page has no nextLink.
            next = page.Str("@odata.nextLink");
        }
        return items;
    }

    public async Task<JsonObject> RequestJsonAsync(string path, IReadOnlyDictionary<string, string>? headers = null,
        RateLimiter? limiter = null)
    {
        var data = await SendAsync(HttpMethod.Get, path, null, null, headers, true, limiter);
        return Parse(data);
    }

    public Task<byte[]> RequestDataAsync(string path, string method = "GET", byte[]? body = null,
        string? contentType = null, bool idempotent = false, RateLimiter? limiter = null) =>
        SendAsync(new HttpMethod(method), path, body, contentType, null, idempotent || method == "GET", limiter);

    public async Task<JsonObject> SendJsonAsync(string method, string path, JsonObject body)
    {
        var data = await SendAsync(new HttpMethod(method), path, Encoding.UTF8.GetBytes(body.ToJsonString()),
            "application/json", null, false, null);
        return Parse(data);
    }

    private static JsonObject Parse(byte[] data)
    {
        // An empty body, as returned without content, yields an empty object.
        if (data.Length == 0) return new JsonObject();
        // JSON that is not an object, such as an array, also yields an empty object.
        try { return JsonNode.Parse(data) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { throw new GraphException(200, "invalidResponse", "Unerwartete Antwort von Microsoft Graph."); }
    }

    private async Task<byte[]> SendAsync(HttpMethod method, string path, byte[]? body, string? contentType,
        IReadOnlyDictionary<string, string>? headers, bool idempotent, RateLimiter? limiter)
    {
        // Links that Graph hands out (nextLink, deltaLink) are absolute; everything else is a path.
        var url = path.StartsWith("https://", StringComparison.Ordinal) || path.StartsWith("http://", StringComparison.Ordinal)
            ? path : M365Endpoints.GraphBase + path;
        for (int attempt = 1; ; attempt++)
        {
            // The limiter is awaited before every attempt, retries included.
            if (limiter != null) await limiter.WaitAsync();
            using var request = new HttpRequestMessage(method, url);
            // The token is fetched per attempt, so the retry after a 401 gets a new one once
            // _token has been cleared.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync());
            foreach (var (name, value) in headers ?? new Dictionary<string, string>())
                request.Headers.TryAddWithoutValidation(name, value);
            if (body != null)
            {
                // A new request message is built on each pass because HttpClient refuses to send
                // the same message twice; the body bytes are reused.
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
            }
            HttpResponseMessage response;
            byte[] data;
            try
            {
                response = await _http.SendAsync(request);
                data = await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Only idempotent requests are retried after a network error, so a request that
                // may already have reached the server is not repeated.
                if (idempotent && attempt < MaxAttempts) { await Task.Delay(Backoff(attempt)); continue; }
                throw new GraphException(0, "network", "Microsoft Graph nicht erreichbar: " + e.Message);
            }
            using (response)
            {
                var status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode) return data;
                // A 401 is retried once, and only on the first attempt: the token is dropped and
                // refetched. A later 401 is thrown.
                if (status == 401 && attempt == 1) { _token = null; continue; }
                // A 503 counts as throttling only when it carries Retry-After; other 5xx replies
                // are retried only for idempotent requests.
                bool throttled = status == 429 || (status == 503 && response.Headers.RetryAfter != null);
                if ((throttled || (idempotent && status >= 500)) && attempt < MaxAttempts)
                {
                    // Retry-After takes precedence over backoff; for example, a 429 with a
                    // 10-second Retry-After on attempt 2 waits 10 seconds, not 2.
                    var wait = RetryAfter(response) ?? Backoff(attempt);
                    // The shared limiter is paused only for throttling, not for server faults.
                    if (throttled) limiter?.Pause(wait);
                    await Task.Delay(wait);
                    continue;
                }
                // Reached for any other failure status, or once MaxAttempts is used up.
                throw Error(status, data);
            }
        }
    }

    /// <summary>
    /// Attempt 1 gives 1 second and attempt 3 gives 4 seconds.
    /// </summary>
    private static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));

    /// <summary>
    /// The date form becomes the time left until that date, clamped to zero when the date has
    /// passed; without a header the result is null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response) => response.Headers.RetryAfter switch
    {
        { Delta: { } delta } => delta,
        { Date: { } date } => date - DateTimeOffset.UtcNow is var d && d > TimeSpan.Zero ? d : TimeSpan.Zero,
        _ => null,
    };

    private static GraphException Error(int status, byte[] data)
    {
        JsonObject? error = null;
        try { error = (JsonNode.Parse(data) as JsonObject).Obj("error"); } catch (JsonException) { }
        // Without a Graph error message, the message falls back to the first 300 bytes of the body
        // decoded as UTF-8; an empty body gives "Microsoft Graph: HTTP" plus the status.
        var message = error.Str("message") ?? Encoding.UTF8.GetString(data.AsSpan(0, Math.Min(300, data.Length)));
        return new GraphException(status, error.Str("code") ?? "?", message.Length > 0 ? message : $"Microsoft Graph: HTTP {status}");
    }

    private async Task<string> TokenAsync()
    {
        // The semaphore makes concurrent requests wait for one refresh instead of each fetching
        // its own token.
        await _tokenLock.WaitAsync();
        try
        {
            // The cached token is reused until the early expiry set below.
            if (_token != null && DateTimeOffset.UtcNow < _tokenExpires) return _token;
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _clientId,
                ["client_secret"] = _secret,
                ["scope"] = M365Endpoints.GraphScope,
            });
            HttpResponseMessage response;
            JsonObject? reply;
            try
            {
                response = await _http.PostAsync($"{M365Endpoints.LoginBase}/{Uri.EscapeDataString(_tenantId)}/oauth2/v2.0/token", form);
                // A reply that is not valid JSON is reported like an unreachable login endpoint.
                reply = JsonNode.Parse(await response.Content.ReadAsByteArrayAsync()) as JsonObject;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                throw new GraphException(0, "network", "Microsoft-Anmeldung nicht erreichbar: " + e.Message);
            }
            // A failure status or a missing access_token both throw, carrying the endpoint's
            // "error" code, or "?" when there is none.
            if (!response.IsSuccessStatusCode || reply.Str("access_token") is not { } token)
            {
                var code = reply.Str("error") ?? "?";
                throw new GraphException((int)response.StatusCode, code,
                    $"Anmeldung bei Microsoft 365 fehlgeschlagen ({code}) – Tenant, Client-ID und Geheimnis prüfen.");
            }
            // For example, an expires_in of 3600 makes the token expire 3300 seconds from now;
            // when expires_in is missing, 3600 is assumed.
            _token = token;
            // Renewed a few minutes early, so a long request never starts with a token about to expire.
            _tokenExpires = DateTimeOffset.UtcNow.AddSeconds((reply.Int("expires_in") ?? 3600) - 300);
            return token;
        }
        finally { _tokenLock.Release(); }
    }
}
