using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Velveren.Core.Cloud;

namespace Velveren.Core.Cloud;

/// <summary>
/// A client's registration with a cloud server: the server, the paired device, the account and
/// the token issued for this device.
/// </summary>
public sealed record CloudPairing(
    string Server, string DeviceId, string DeviceName, string Account, string Token)
{
    /// <summary>
    /// Keys here must match the names FromJson reads back.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["server"] = Server, ["deviceId"] = DeviceId,
        ["deviceName"] = DeviceName, ["account"] = Account, ["token"] = Token
    };

    /// <summary>
    /// Returns null when the object is null or lacks server, deviceId or token; missing deviceName
    /// or account become empty strings, so older records without them still load.
    /// </summary>
    internal static CloudPairing? FromJson(JsonObject? json)
    {
        string? server = json?.Str("server"), device = json?.Str("deviceId"), token = json?.Str("token");
        return server is null || device is null || token is null
            ? null
            : new CloudPairing(server, device, json?.Str("deviceName") ?? "", json?.Str("account") ?? "", token);
    }
}
