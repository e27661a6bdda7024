/*
 * Keeps one cloud pairing behind ICloudPairingStore, either as JSON in the secret store under a
 * fixed entry or in process memory, and defines the exception for a revoked device token.
 */
using System.Text.Json.Nodes;
using static Velveren.Core.M365.M365Admin;

namespace Velveren.Core.Cloud;

/// <summary>
/// Pairing im Secret-Store unter dem Eintrag "velveren-cloud", als JSON abgelegt.
/// </summary>
public sealed class CredentialPairingStore : ICloudPairingStore
{
    private const string Item = "velveren-cloud";

    public CloudPairing? Load()
    {
        try
        {
            // If the secret store fails or the text is not valid JSON, Load returns null instead
            // of throwing, so callers treat both cases as having no pairing.
            string raw = SecretStore.Load(Item);
            return CloudPairing.FromJson(JsonNode.Parse(raw) as JsonObject);
        }
        catch (Exception ex) when (ex is BackupException or System.Text.Json.JsonException)
        { return null; }
    }

    public void Save(CloudPairing pairing) =>
        SecretStore.Store(Item, pairing.ToJson().ToJsonString());

    public void Delete()
    {
        // Overwrites the entry instead of removing it, and ignores a store failure, so Delete
        // never throws a BackupException.
        try { SecretStore.Store(Item, ""); }
        catch (BackupException) { }
    }
}

/// <summary>Prozess-Speicher-Variante.</summary>
public sealed class MemoryPairingStore : ICloudPairingStore
{
    /// <summary>
    /// The lock guards _pairing, so each Load sees a value that Save or Delete on another thread
    /// has finished writing.
    /// </summary>
    private readonly object _lock = new();
    private CloudPairing? _pairing;
    public CloudPairing? Load() { lock (_lock) return _pairing; }
    public void Save(CloudPairing pairing) { lock (_lock) _pairing = pairing; }
    public void Delete() { lock (_lock) _pairing = null; }
}

/// <summary>Das Geräte-Token wurde widerrufen.</summary>
public sealed class CloudSyncRevokedException : Exception
{
    public CloudSyncRevokedException() : base("Geräte-Token widerrufen") { }
}
