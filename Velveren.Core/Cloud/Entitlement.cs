using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>What a licence unlocks.</summary>
public enum Feature { CoreLocal, Microsoft365, M365SharePoint, M365Teams, CloudBackup }

public enum EntitlementError { Malformed, BadSignature, DeviceMismatch }

public sealed class EntitlementException(EntitlementError error) : Exception(error switch
{
    EntitlementError.DeviceMismatch => "Dieser Lizenzschlüssel gehört zu einem anderen Gerät.",
    EntitlementError.BadSignature => "Der Lizenzschlüssel ist nicht echt – die Signatur stimmt nicht.",
    _ => "Das ist kein gültiger Lizenzschlüssel.",
})
{
    public EntitlementError Error { get; } = error;
}

/// <summary>
/// A licence ticket the vendor signed: the device it belongs to (none: any device), the plan's
/// features and when it ends.
/// </summary>
public sealed record Entitlement(string? DeviceId, string Plan, IReadOnlySet<Feature> Features, DateTimeOffset Expires)
{
    public bool Matches(string? deviceId) => string.IsNullOrEmpty(DeviceId) || DeviceId == deviceId;

    public bool IsValid(DateTimeOffset? now = null) => (now ?? DateTimeOffset.UtcNow) < Expires;

    public bool Has(Feature feature) => Features.Contains(feature);
}

/// <summary>
/// Reads a ticket <c>base64url(payload).base64url(signature)</c>: the payload is JSON
/// (<c>device</c>, <c>plan</c>, <c>features</c>, <c>expires</c>), signed by the vendor with ECDSA
/// P-256/SHA-256. Only the vendor's public key is here; tickets are made by the vendor alone.
/// </summary>
public static class EntitlementVerifier
{
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1rxf8Kj7veKTiyjfZ5ioXNHUMJ7lpgOX+Ool+8hhdn+huSF1AsLcEovi5KVyf8CE3Xmrv7a1AtDboqnZ7xs9MQ==";

    public static Entitlement Parse(string ticket)
    {
        var parts = ticket.Trim().Split('.');
        if (parts.Length != 2 || FromBase64Url(parts[0]) is not { } payload || FromBase64Url(parts[1]) is not { } signature)
            throw new EntitlementException(EntitlementError.Malformed);
        using (var key = ECDsa.Create())
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                throw new EntitlementException(EntitlementError.BadSignature);
        }
        try
        {
            if (JsonNode.Parse(payload) is not JsonObject json || !DateTimeOffset.TryParse(json.Str("expires"), out var expires))
                throw new EntitlementException(EntitlementError.Malformed);
            var features = json.Arr("features")?.Select(f => Enum.TryParse<Feature>(f?.ToString(), true, out var x) ? x : (Feature?)null)
                .OfType<Feature>().ToHashSet() ?? [];
            return new Entitlement(json.Str("device"), json.Str("plan") ?? "", features, expires);
        }
        catch (JsonException) { throw new EntitlementException(EntitlementError.Malformed); }
    }

    private static byte[]? FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        padded += new string('=', (4 - padded.Length % 4) % 4);
        try { return text.Length > 0 ? Convert.FromBase64String(padded) : null; }
        catch (FormatException) { return null; }
    }
}
