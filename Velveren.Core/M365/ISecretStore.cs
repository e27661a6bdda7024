namespace Velveren.Core.M365;

/// <summary>Storage for secrets, one per item.</summary>
public interface ISecretStore
{
    /// <summary>
    /// One secret per item name; storing again under the same item replaces the entry.
    /// </summary>
    void Store(string item, string secret);

    /// <summary>
    /// Null when nothing is stored for the item.
    /// </summary>
    string? Load(string item);

    /// <summary>
    /// Whether a secret exists for the item.
    /// </summary>
    bool Available(string item);
}
