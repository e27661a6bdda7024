namespace Velveren.Core.Cloud;

/// <summary>
/// A manifest's location in the provider's object store. <paramref name="Key"/> is relative to
/// the caller's prefix; <paramref name="DevicePrefix"/> is the <c>&lt;app&gt;/&lt;device&gt;</c> part
/// so newest-first ordering can group by device.
/// </summary>
public sealed record CloudBackupRef(string Key, string DevicePrefix, CloudManifest Manifest);
