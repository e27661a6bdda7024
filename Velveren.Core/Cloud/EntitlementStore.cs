/*
 * Keeps this device's entitlement ticket as one string, either in the app's secret store or, for
 * tests, in a lock-guarded field, behind the shared Load/Save/Delete contract.
 */
namespace Velveren.Core.Cloud;

/// <summary>
/// Where the entitlement ticket lives on this device, in the app's secret store.
/// </summary>
public sealed class CredentialEntitlementStore : IEntitlementStore
{
    private const string Item = "velveren-entitlement";

    public string? Load()
    {
        // A BackupException from the secret store reads as no ticket, so CurrentEntitlement simply
        // returns null.
        try { return M365.M365Admin.SecretStore.Load(Item); }
        catch (BackupException) { return null; }
    }

    /// <summary>
    /// Errors pass through here; CloudSync catches them where the ticket is optional.
    /// </summary>
    public void Save(string ticket) => M365.M365Admin.SecretStore.Store(Item, ticket);

    public void Delete()
    {
        // Overwrites rather than removes the item, and swallows BackupException so unpairing
        // cannot fail here.
        try { M365.M365Admin.SecretStore.Store(Item, ""); }
        catch (BackupException) { }
    }
}

public sealed class MemoryEntitlementStore : IEntitlementStore
{
    private readonly object _lock = new();
    private string? _ticket;

    public string? Load() { lock (_lock) return _ticket; }
    public void Save(string ticket) { lock (_lock) _ticket = ticket; }
    public void Delete() { lock (_lock) _ticket = null; }
}
