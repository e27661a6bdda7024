namespace Velveren.Core.Cloud;

/// <summary>
/// A command fanned out by the cloud to the agents of a site.
/// </summary>
public sealed record CloudCommand(
    string Id,
    string Kind,
    IReadOnlyDictionary<string, string> Payload)
{
    public CloudCommand(string id, string kind) : this(id, kind, new Dictionary<string, string>()) { }

    /// <summary>
    /// Compares payload by contents, not reference, ignoring key order.
    /// </summary>
    public bool Equals(CloudCommand? other) =>
        other is not null &&
        Id == other.Id &&
        Kind == other.Kind &&
        Payload.Count == other.Payload.Count &&
        Payload.All(kv => other.Payload.TryGetValue(kv.Key, out var value) && value == kv.Value);

    /// <summary>
    /// Hashes only the payload count, not its entries, so commands equal under Equals always share
    /// a hash regardless of dictionary order.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Kind, Payload.Count);
}
