using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>
/// Client side of Velveren Cloud pairing and sync.
/// </summary>
public sealed class CloudSync
{
    private readonly ICloudPairingStore _store;
    private readonly IEntitlementStore _entitlements;

    // one process-wide HttpClient: HttpClient sockets are expensive, reusing is the documented pattern
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly HttpClient _http;

    public CloudSync(ICloudPairingStore? store = null, IEntitlementStore? entitlements = null,
                     HttpClient? http = null)
    {
        _store = store ?? new CredentialPairingStore();
        _entitlements = entitlements ?? new CredentialEntitlementStore();
        _http = http ?? SharedClient;
    }

    public CloudPairing? Pairing => _store.Load();

    public async Task<CloudPairing> PairAsync(string server, string code, string deviceName)
    {
        var baseUrl = NormalizedServer(server);
        var body = new JsonObject { ["code"] = code.Trim(), ["name"] = deviceName };
        var (status, data) = await PostAsync(baseUrl + "/api/pair", body, token: null);

        switch (status)
        {
            case 200:
                break;
            case 403:
                throw new BackupException("Der Kopplungscode ist ungültig oder abgelaufen. " +
                                          "Bitte im Portal einen neuen Code erzeugen.");
            case 409:
                throw new BackupException("Das Gerätelimit Ihres Plans ist erreicht. " +
                                          "Bitte im Portal ein Gerät entkoppeln oder den Plan erweitern.");
            default:
                throw new BackupException($"Kopplung fehlgeschlagen (HTTP {status}).");
        }

        var json = TryParse(data);
        // Both the device id and the token must be present; a 200 with a body that is not a JSON
        // object, or that lacks either field, is rejected before anything is stored.
        if (json?.Str("deviceId") is not { } deviceId || json.Str("deviceToken") is not { } token)
            throw new BackupException("Unerwartete Antwort des Portals.");

        var pairing = new CloudPairing(baseUrl, deviceId, deviceName, json.Str("account") ?? "", token);
        // The pairing is saved before the entitlement, so a failure while storing the entitlement
        // cannot undo a pairing the server has already made.
        _store.Save(pairing);

        // the pairing response may carry the relicensing entitlement
        if (json.Str("entitlement") is { } ent)
        {
            try { _entitlements.Save(ent); } catch { /* the pairing still holds */ }
        }
        return pairing;
    }

    /// <summary>
    /// Registers a Vault Agent as a device of the portal account this PC is paired with.
    /// </summary>
    public async Task<VaultRegistration> RegisterVaultAgentAsync(string name, string fingerprint)
    {
        var pairing = _store.Load()
            ?? throw new BackupException(
                "Dieser PC ist nicht mit velveren.example gekoppelt (Einstellungen → Velveren Cloud).");

        var body = new JsonObject { ["name"] = name, ["fingerprint"] = fingerprint };
        var (status, data) = await PostAsync(pairing.Server + "/api/vault/register", body, pairing.Token);

        // A rejected token means the server no longer knows this pairing, so the local one is
        // dropped before throwing and later calls see an unpaired device.
        if (status is 401 or 403) { _store.Delete(); throw new CloudSyncRevokedException(); }
        if (status == 409)
            throw new BackupException("Es sind bereits fünf Vault Agents mit diesem Konto verbunden. " +
                                      "Bitte im Portal einen entfernen.");

        var json = TryParse(data);
        // The status check and the field checks share one error, so any non-200 other than 401,
        // 403 or 409 reports its status even when the body parses.
        if (status != 200 ||
            json?.Str("deviceId") is not { } deviceId ||
            json.Str("deviceToken") is not { } deviceToken)
            throw new BackupException($"Anmeldung des Agents fehlgeschlagen (HTTP {status}).");

        // The registration carries the pairing's server so the agent talks to the same portal this
        // PC was paired with.
        return new VaultRegistration(deviceId, deviceToken, json.Str("entitlement"), pairing.Server);
    }

    public sealed record VaultRegistration(string DeviceId, string DeviceToken, string? Entitlement, string Server);

    /// <summary>
    /// The current relicensing entitlement, if one is stored for this device, parses and is still valid.
    /// </summary>
    public Entitlement? CurrentEntitlement(DateTimeOffset? now = null)
    {
        // A missing ticket, one that fails to parse, one for another device or one that has
        // expired all read as "no entitlement" rather than an error.
        if (_entitlements.Load() is not { } ticket) return null;
        Entitlement entitlement;
        try
        {
            entitlement = EntitlementVerifier.Parse(ticket);
        }
        catch (EntitlementException) { return null; }
        // When the PC is not paired the device id is null, and whether a ticket still matches is
        // then left to Entitlement.Matches.
        var device = _store.Load()?.DeviceId;
        return entitlement.Matches(device) && entitlement.IsValid(now) ? entitlement : null;
    }

    /// <summary>Fetches a fresh entitlement for this device. Called by the Vault Agent.</summary>
    public async Task<Entitlement?> RefreshEntitlementAsync()
    {
        var pairing = _store.Load();
        // Unpaired, there is no server to ask, so the stored ticket is used as far as it is still
        // valid.
        if (pairing is null) return CurrentEntitlement();

        var (status, data) = await PostAsync(pairing.Server + "/api/entitlement", null, pairing.Token);
        // On revocation the entitlement goes too, unlike the other 401/403 paths, which only drop
        // the pairing.
        if (status is 401 or 403) { _entitlements.Delete(); _store.Delete(); throw new CloudSyncRevokedException(); }

        // Server errors, bodies without a ticket and unparsable tickets all fall back to the
        // stored ticket instead of failing the agent.
        if (status != 200) return CurrentEntitlement();
        var json = TryParse(data);
        if (json?.Str("entitlement") is not { } ticket) return CurrentEntitlement();

        Entitlement entitlement;
        try { entitlement = EntitlementVerifier.Parse(ticket); }
        catch (EntitlementException) { return CurrentEntitlement(); }
        // The fresh ticket is returned even if storing it fails; it is only checked for parsing
        // here, not for device or expiry.
        try { _entitlements.Save(ticket); } catch { }
        return entitlement;
    }

    /// <summary>
    /// Applies a licence key entered by the user. Accepted only when it parses, belongs to this device and is
    /// still valid.
    /// </summary>
    public Entitlement ApplyLicense(string ticket, DateTimeOffset? now = null)
    {
        // The trimmed text is what gets stored, so surrounding whitespace from pasting never
        // reaches the store.
        var trimmed = ticket.Trim();
        // Parse throws EntitlementException for a malformed key; that is left to the caller.
        var entitlement = EntitlementVerifier.Parse(trimmed);

        // a key issued for another device cannot serve this one – the same rule as for portal entitlements
        var device = _store.Load()?.DeviceId;
        // A device mismatch is raised as EntitlementException while expiry is raised as
        // BackupException, so callers can tell them apart.
        if (!entitlement.Matches(device))
            throw new EntitlementException(EntitlementError.DeviceMismatch);
        if (!entitlement.IsValid(now))
            throw new BackupException("Der Lizenzschlüssel ist abgelaufen.");

        _entitlements.Save(trimmed);
        return entitlement;
    }

    public void RemoveEntitlement() => _entitlements.Delete();

    public async Task UnpairAsync()
    {
        var pairing = _store.Load();
        if (pairing is not null)
        {
            try
            {
                // revoke server-side as well – not merely forget the token locally
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var req = new HttpRequestMessage(HttpMethod.Post, pairing.Server + "/api/unpair");
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + pairing.Token);
                // The response status is not checked; local state is cleared whatever the server
                // answers.
                await _http.SendAsync(req, cts.Token);
            }
            catch { /* best effort */ }
        }
        // Local deletion always runs, even when the server call failed, so unpairing never leaves
        // the device half-paired.
        _store.Delete();
        _entitlements.Delete();
    }

    // ---- sync ----------------------------------------------------------------

    /// <summary>Sends the current state, returns any commands waiting for the app.</summary>
    public async Task<List<CloudCommand>> PushAsync(CloudSnapshot snapshot)
    {
        var pairing = _store.Load();
        // Unpaired, sync is a no-op that returns no commands rather than an error.
        if (pairing is null) return [];

        var (status, data) = await PostAsync(pairing.Server + "/api/sync", snapshot.ToJson(), pairing.Token);
        if (status is 401 or 403) { _store.Delete(); throw new CloudSyncRevokedException(); }   // revoked
        if (status != 200) throw new BackupException($"Cloud-Sync fehlgeschlagen (HTTP {status}).");

        return ParseCommands(data);
    }

    /// <summary>
    /// The account overview from the portal. Null when this device is not paired.
    /// </summary>
    public async Task<AppOverview?> AccountOverviewAsync()
    {
        var pairing = _store.Load();
        if (pairing is null) return null;

        using var req = new HttpRequestMessage(HttpMethod.Get, pairing.Server + "/api/overview");
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + pairing.Token);
        var (status, data) = await SendAsync(req);

        if (status is 401 or 403) { _store.Delete(); throw new CloudSyncRevokedException(); }
        if (status != 200) throw new BackupException($"Portal-Abruf fehlgeschlagen (HTTP {status}).");

        // A 200 whose body is not a JSON object is treated as an unexpected answer, not as an
        // empty overview.
        return AppOverview.Parse(TryParse(data) ?? throw new BackupException("Unerwartete Antwort des Portals."));
    }

    /// <summary>Reports back how a command went. Fire-and-forget – a failed report never fails the caller.</summary>
    public async Task ReportCommandResultAsync(string id, bool ok, string message)
    {
        var pairing = _store.Load();
        if (pairing is null) return;
        try
        {
            var body = new JsonObject { ["id"] = id, ["ok"] = ok, ["message"] = message };
            // The returned status is ignored and transport errors are swallowed, so a report may
            // be lost silently.
            await PostAsync(pairing.Server + "/api/command-result", body, pairing.Token);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Parses the command list out of a successful ack, keeping the payload values as strings.
    /// </summary>
    internal static List<CloudCommand> ParseCommands(byte[] data)
    {
        var commands = new List<CloudCommand>();
        // Arr and Objects are expected to yield nothing on a null object, so an unparsable ack
        // gives an empty list.
        foreach (var obj in TryParse(data).Arr("commands").Objects())
        {
            // Commands without an id or kind are skipped rather than failing the whole batch.
            if (obj.Str("id") is not { } id || obj.Str("kind") is not { } kind) continue;

            var payload = new Dictionary<string, string>();
            if (obj.Obj("payload") is { } p)
                foreach (var (key, value) in p)
                    payload[key] = value is JsonValue v && v.TryGetValue<string>(out var s)
                        ? s : value?.ToJsonString() ?? "";

            commands.Add(new CloudCommand(id, kind, payload));
        }
        return commands;
    }

    /// <summary>
    /// Accepts "example.workers.dev" or a full URL; the app always stores the base URL with a scheme.
    /// </summary>
    public static string NormalizedServer(string raw)
    {
        var s = raw.Trim().TrimEnd('/');
        return s.StartsWith("http://", StringComparison.Ordinal) ||
               s.StartsWith("https://", StringComparison.Ordinal) ? s : "https://" + s;
    }

    // ---- transport -----------------------------------------------------------

    private async Task<(int status, byte[] data)> PostAsync(string url, JsonObject? body, string? token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        if (token is not null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        if (body is not null)
        {
            req.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body.ToJsonString()));
            // TryAddWithoutValidation sets the type without a charset parameter; the body is UTF-8
            // JSON.
            req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        }
        return await SendAsync(req);
    }

    private async Task<(int status, byte[] data)> SendAsync(HttpRequestMessage req)
    {
        try
        {
            using var resp = await _http.SendAsync(req);
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // Non-success statuses are returned, not thrown, so each caller can map 401, 403, 409
            // and others itself.
            return ((int)resp.StatusCode, bytes);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            throw new BackupException("Velveren Cloud nicht erreichbar: " + ex.Message);
        }
    }

    private static JsonObject? TryParse(byte[] data)
    {
        // Any parse failure, and any valid JSON that is not an object (array, string, number),
        // yields null.
        try { return JsonNode.Parse(data) as JsonObject; }
        catch { return null; }
    }
}
