namespace Velveren.Core.Cloud;

/// <summary>Ein gefundener Cloud-Agent (Adresse, Fingerprint, Version, Pairing-Status).</summary>
public sealed record DiscoveredAgent(string Name, string Host, int Port, string Fingerprint,
    string Version, bool PairingOpen)
{
    /// <summary>HTTPS-Adresse des Agents.</summary>
    public string Server => $"https://{Host}:{Port}";
}
