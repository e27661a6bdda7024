/*
 * Sends one authenticated JSON request to the Graph base URL and turns the reply into a
 * JsonObject. Network failures and statuses outside 200–299 become a GraphException, and a success
 * never returns null. FirstAsync builds an OData `$filter`/`$select` query on top of CallAsync and
 * takes the first object of the returned "value" array.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>Kleiner Graph-Aufrufer für die Delegated-Adapter (Teams).</summary>
internal sealed class DelegatedGraph
{
    private readonly string _token;
    private readonly HttpClient _http;

    public DelegatedGraph(string token, HttpClient http) { _token = token; _http = http; }

    public async Task<JsonObject> CallAsync(string method, string path, JsonObject? body = null,
        IReadOnlyList<(string, string)>? query = null)
    {
        var url = M365Endpoints.GraphBase + path;
        // Names and values are escaped one by one before being joined, so ("top", "5 x") becomes
        // `?top=5%20x`. An empty or null list adds no query string.
        if (query is { Count: > 0 })
            url += "?" + string.Join("&", query.Select(q => Uri.EscapeDataString(q.Item1) + "=" + Uri.EscapeDataString(q.Item2)));
        using var req = new HttpRequestMessage(new HttpMethod(method), url);
        // TryAddWithoutValidation adds the header without .NET's format checks on the header
        // value.
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        if (body != null)
        {
            req.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body.ToJsonString()));
            // Content-Type belongs to the content headers, so it is set on the body rather than on
            // the request.
            req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        }
        HttpResponseMessage resp;
        byte[] data;
        // A timeout from HttpClient surfaces as TaskCanceledException, so it is reported like any
        // other transport failure, with status 0 and code "network".
        try { resp = await _http.SendAsync(req); data = await resp.Content.ReadAsByteArrayAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new GraphException(0, "network", ex.Message); }

        var status = (int)resp.StatusCode;
        if (status is < 200 or > 299)
        {
            JsonObject? j = null;
            // A body that is not valid JSON is ignored here, so the raw-text fallback below
            // applies.
            try { j = JsonNode.Parse(data) as JsonObject; } catch { }
            var err = j?.Obj("error");
            if (err is not null)
            {
                var msg = err.Str("message") ?? "";
                // A missing code becomes "?", and the message is cut to 300 characters.
                throw new GraphException(status, err.Str("code") ?? "?", msg[..Math.Min(300, msg.Length)]);
            }
            throw new GraphException(status, "?", Encoding.UTF8.GetString(data.AsSpan(0, Math.Min(300, data.Length))));
        }
        // An empty success body, such as a 204 reply, yields an empty object instead of a parse
        // error.
        if (data.Length == 0) return new JsonObject();
        try { return (JsonNode.Parse(data) as JsonObject) ?? new JsonObject(); } catch { return new JsonObject(); }
    }

    public async Task<JsonObject?> FirstAsync(string path, string filter, string? select = null)
    {
        List<(string, string)> q = [("$filter", filter)];
        if (select != null) q.Add(("$select", select));
        var res = await CallAsync("GET", path, null, q);
        // Returns null when the array is absent or has no objects.
        return res.Arr("value").Objects().FirstOrDefault();
    }
}
