namespace Velveren.Core.Cloud;

/// <summary>
/// Where the vault key lives on this device, in the app's secret store.
/// </summary>
public sealed class CredentialVaultStore : ICloudVaultStore
{
    private const string Item = "velveren-cloud-masterkey";

    public CloudVault? Load()
    {
        try
        {
            var raw = M365.M365Admin.SecretStore.Load(Item);
            var key = Convert.FromBase64String(raw);
            // A stored value of the wrong length, including the empty string written by Delete,
            // reads as no key.
            return key.Length == 32 ? new CloudVault(key) : null;
        }
        catch (Exception ex) when (ex is BackupException or FormatException) { return null; }
    }

    public void Save(CloudVault vault) =>
        M365.M365Admin.SecretStore.Store(Item, Convert.ToBase64String(vault.Key));

    public void Delete()
    {
        // Deletion overwrites the item with an empty string instead of removing it; Load then
        // treats it as absent.
        try { M365.M365Admin.SecretStore.Store(Item, ""); }
        catch (BackupException) { }
    }
}

/// <summary>
/// In-memory store for the unit tests, which must not touch the real credential store.
/// </summary>
public sealed class MemoryVaultStore : ICloudVaultStore
{
    private readonly object _lock = new();
    private CloudVault? _vault;

    public CloudVault? Load() { lock (_lock) return _vault; }
    public void Save(CloudVault vault) { lock (_lock) _vault = vault; }
    public void Delete() { lock (_lock) _vault = null; }
}
