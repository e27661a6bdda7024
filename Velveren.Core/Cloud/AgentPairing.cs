using System.Text.Json;
using System.Text.Json.Nodes;
using static Velveren.Core.M365.M365Admin;

namespace Velveren.Core.Cloud;

/// <summary>
/// Everything velveren needs to reach one agent: the device identity
/// (id, fingerprint, public key), the token minted at claim time (secret,
/// stored via SecretStore), and the local client key.
/// </summary>
public sealed record AgentPairing(
    string Server,
    string AgentId,
    string PublicKey,
    string Fingerprint,
    string DeviceId,
    string Token,             // secret
    string ClientPublicKey,
    string AgentName = "",
    string? CloudDeviceId = null)
{
    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["server"] = Server,
            ["agentId"] = AgentId,
            ["publicKey"] = PublicKey,
            ["fingerprint"] = Fingerprint,
            ["deviceId"] = DeviceId,
            ["token"] = Token,
            ["clientPublicKey"] = ClientPublicKey,
            ["agentName"] = AgentName,
        };
        // Left out when null so the stored JSON has no "cloudDeviceId" key and reads back as null.
        if (CloudDeviceId is not null)
        {
            json["cloudDeviceId"] = CloudDeviceId;
        }
        return json;
    }

    /// <summary>
    /// server, token, deviceId and publicKey are required, so a missing one yields null; the other
    /// fields default to "" and cloudDeviceId stays optional.
    /// </summary>
    public static AgentPairing? FromJson(JsonObject? json)
    {
        var server = json?.Str("server");
        var token = json?.Str("token");
        var deviceId = json?.Str("deviceId");
        var publicKey = json?.Str("publicKey");
        return server is null || token is null || deviceId is null || publicKey is null
            ? null
            : new AgentPairing(server, json?.Str("agentId") ?? "", publicKey,
                json?.Str("fingerprint") ?? "", deviceId, token,
                json?.Str("clientPublicKey") ?? "", json?.Str("agentName") ?? "",
                json?.Str("cloudDeviceId"));
    }
}

/// <summary>
/// Credential Store, item "velveren-vault". The pairing is a JSON string in it –
/// and <see cref="SecretStore.Store"/> with an empty value is how a revoked
/// pairing gets removed.
/// </summary>
public sealed class CredentialAgentPairingStore : IAgentPairingStore
{
    private const string Item = "velveren-vault";

    public AgentPairing? Load()
    {
        try
        {
            // An empty or unparsable stored value, or a non-object JSON, loads as no pairing
            // instead of throwing.
            return AgentPairing.FromJson(JsonNode.Parse(SecretStore.Load(Item)) as JsonObject);
        }
        catch (Exception ex) when (ex is BackupException or JsonException)
        {
            return null;
        }
    }

    public void Save(AgentPairing pairing) => SecretStore.Store(Item, pairing.ToJson().ToJsonString());

    public void Delete()
    {
        try
        {
            // Storing an empty value is the removal; a store error is ignored so Delete never
            // throws, and Load then returns null.
            SecretStore.Store(Item, "");
        }
        catch (BackupException)
        {
        }
    }
}

/// <summary>Test double.</summary>
public sealed class MemoryAgentPairingStore : IAgentPairingStore
{
    private readonly object _lock = new();
    private AgentPairing? _pairing;

    public AgentPairing? Load() { lock (_lock) return _pairing; }

    public void Save(AgentPairing pairing) { lock (_lock) _pairing = pairing; }

    public void Delete() { lock (_lock) _pairing = null; }
}
