using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velveren.Core.Cloud
{
    /// <summary>
    /// Storage for the cloud pairing, one at a time.
    /// </summary>
    public interface ICloudPairingStore
    {
        /// <summary>
        /// Null when no cloud pairing exists.
        /// </summary>
        CloudPairing? Load();

        void Save(CloudPairing pairing);

        void Delete();
    }

    /// <summary>
    /// Storage for a single entitlement ticket string.
    /// </summary>
    public interface IEntitlementStore
    {
        /// <summary>
        /// Null when no ticket is stored.
        /// </summary>
        string? Load();

        void Save(string ticket);

        void Delete();
    }

    /// <summary>Storage for the cloud vault settings.</summary>
    public interface ICloudVaultStore
    {
        CloudVault? Load();

        void Save(CloudVault vault);

        void Delete();
    }

    /// <summary>Object-level access after pairing: list what is already remote, upload and download.</summary>
    public interface IObjectStore
    {
        /// <summary>
        /// Prefix under which this device's objects live; PutObjectAsync takes keys relative to it.
        /// </summary>
        string DevicePrefix { get; }

        /// <summary>
        /// Keys are returned as a set, so duplicates collapse; an empty contains filters nothing.
        /// </summary>
        Task<HashSet<string>> ListKeysAsync(string prefix, string contains = "");

        Task PutObjectAsync(string relKey, byte[] data);

        /// <summary>
        /// Takes a full key, unlike PutObjectAsync, which takes one relative to DevicePrefix.
        /// </summary>
        Task<byte[]> GetObjectAsync(string fullKey);
    }

    /// <summary>Reading part of an object.</summary>
    public interface IRangeReadingStore : IObjectStore
    {
        /// <summary>
        /// Reads up to length bytes starting at offset.
        /// </summary>
        Task<byte[]> GetObjectRangeAsync(string fullKey, long offset, int length);
    }

    /// <summary>Deletion of objects.</summary>
    public interface IObjectDeletingStore : IObjectStore
    {
        Task DeleteObjectAsync(string fullKey);

        /// <summary>Timestamp of an object, null when it does not exist. A cheap existence check.</summary>
        Task<DateTimeOffset?> ObjectModifiedAsync(string fullKey);
    }

    /// <summary>Repository metadata for cross-device negotiation and pruning.</summary>
    public interface IRepositoryMetadataStore : IObjectStore
    {
        /// <summary>
        /// Shared across devices, so a write can affect how other devices negotiate and prune.
        /// </summary>
        Task<RepositoryInfo?> ReadRepositoryInfoAsync();

        Task WriteRepositoryInfoAsync(RepositoryInfo info);

        /// <summary>Removes partially uploaded sources that never received a manifest older than cutoff.</summary>
        Task<int> RemoveStalePartialsAsync(DateTimeOffset cutoff);
    }

    /// <summary>Server-side pruning of this device's backups.</summary>
    public interface IRemotePruningStore : IObjectDeletingStore
    {
        /// <summary>
        /// graceHours is a fractional number of hours.
        /// </summary>
        Task PruneDeviceAsync(double graceHours);
    }

    /// <summary>Runs one command over SSH and returns its exit code and output.</summary>
    public interface ISshCommandRunner
    {
        /// <summary>
        /// The tuple is exit code then output.
        /// </summary>
        Task<(int ExitCode, string Output)> RunAsync(string command);
    }
}
