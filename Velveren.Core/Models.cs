/*
 * Settable classes that make up the persisted application configuration. AppConfig holds the
 * projects, per-key history lists, quarantine records and global settings. Defaults are set
 * inline, so a newly constructed object is usable at once. Exclude lists start as new lists filled
 * from BackupEngine.DefaultExcludes, so editing one does not change the others.
 */
namespace Velveren.Core;

public sealed class M365ProjectConfig
{
    public string TenantId { get; set; } = "";
    public string ClientId { get; set; } = "";
    /// <summary>Referenz auf das abgelegte Geheimnis.</summary>
    public string SecretKeychain { get; set; } = "";
    public List<string> Mailboxes { get; set; } = new();
    /// <summary>
    /// New Microsoft 365 project configs back up "mail" unless changed.
    /// </summary>
    public List<string> Sources { get; set; } = new() { "mail" };
}

public sealed class M365AppSettings
{
    public string ClientId { get; set; } = "";
    public string RedirectUri { get; set; } = "";
}

public sealed class ServerLocation
{
    /// <summary>
    /// The Id is the first 8 hex characters of a new GUID; format "N" has no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
}

public sealed class HistoryEntry
{
    /// <summary>
    /// The Id is derived, not stored. It combines Unix seconds, label and state, so two entries
    /// with the same second, label and state get the same Id.
    /// </summary>
    public string Id => $"{At.ToUnixTimeSeconds()}-{Label ?? ""}-{State}";
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public RunState State { get; set; }
    public string? Label { get; set; }
    public int? Version { get; set; }
    public string? Path { get; set; }
    public long? Size { get; set; }
    public int? Files { get; set; }
    public double? Seconds { get; set; }
    public bool Auto { get; set; }
    public int? Pruned { get; set; }
    public string? Message { get; set; }
    public string? Anomaly { get; set; }
    /// <summary>
    /// Null when Size is unset, otherwise formatted by Fmt.HumanSize, for example 1536 gives "1.5
    /// KB".
    /// </summary>
    public string? SizeLabel => Size is long s ? Fmt.HumanSize(s) : null;
}

public sealed class QuarantineRecord
{
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public string RunId { get; set; } = "";
    public List<string> Reasons { get; set; } = new();
    public double ChangedRatio { get; set; }
    public double DeletedRatio { get; set; }
    public int EntropyJumps { get; set; }
    /// <summary>
    /// Joins the reasons with spaces; with no reasons it is an empty string.
    /// </summary>
    public string Summary => string.Join(" ", Reasons);
}

public sealed class Project
{
    /// <summary>
    /// The project Id uses 10 hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 10);
    public string Name { get; set; } = "";
    public SourceKind Type { get; set; }
    public string Source { get; set; } = "";
    public M365ProjectConfig? M365 { get; set; }
    public TargetKind TargetKind { get; set; }
    public string Target { get; set; } = "";
    public byte[]? SourceBookmark { get; set; }
    public byte[]? TargetBookmark { get; set; }
    public string ArchiveName { get; set; } = "";
    /// <summary>
    /// Uses ArchiveName when it is non-empty, otherwise Name, slugified. If both slugify to
    /// nothing, the result is "backup".
    /// </summary>
    public string ArchiveBase => Fmt.Slugify(string.IsNullOrEmpty(ArchiveName) ? Name : ArchiveName);
    public FolderFormat FolderFormat { get; set; }
    public bool SnapshotEncrypted { get; set; }
    public VersioningMode Versioning { get; set; }
    public bool VersionFolders { get; set; }
    public bool Auto { get; set; }
    public int KeepVersions { get; set; }
    /// <summary>
    /// Compression defaults to Normal, and automatic runs default to every 6 hours.
    /// </summary>
    public CompressionChoice Compression { get; set; } = CompressionChoice.Normal;
    public bool CloudBackup { get; set; }
    public List<string> Excludes { get; set; } = new(BackupEngine.DefaultExcludes);
    public double AutoIntervalHours { get; set; } = 6;
    public string ServerId { get; set; } = "";
}

public sealed class AppSettings
{
    public bool LaunchAtLogin { get; set; }
    public List<ServerLocation> Servers { get; set; } = new();
    public bool NotifyAuto { get; set; } = true;
    public List<string> DefaultExcludes { get; set; } = new(BackupEngine.DefaultExcludes);
    public M365AppSettings M365App { get; set; } = new();
}

public sealed class AppConfig
{
    public int Version { get; set; } = 1;
    public List<Project> Projects { get; set; } = new();
    public Dictionary<string, List<HistoryEntry>> History { get; set; } = new();
    public AppSettings Settings { get; set; } = new();
    public Dictionary<string, QuarantineRecord> Quarantine { get; set; } = new();
}
