namespace Velveren.Core.Cloud;

/// <summary>
/// Gerätedaten des Vault Agent aus <c>GET /v1/status</c>.
/// </summary>
public sealed record AgentStatus(
    string AgentId,
    string Version,
    int FormatVersion,
    long FreeBytes,
    long TotalBytes,
    int PairedDevices);
