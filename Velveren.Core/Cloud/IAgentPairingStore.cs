namespace Velveren.Core.Cloud;

/// <summary>Storage for the paired Vault agent.</summary>
public interface IAgentPairingStore
{
    /// <summary>
    /// Null when no agent has been paired.
    /// </summary>
    AgentPairing? Load();

    void Save(AgentPairing pairing);

    /// <summary>
    /// Removes the stored pairing so the next Load returns null.
    /// </summary>
    void Delete();
}
