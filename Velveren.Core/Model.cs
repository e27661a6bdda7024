namespace Velveren.Core;

/// <summary>
/// Where a backup reads from.
/// </summary>
public enum SourceKind { Folder, M365 }
/// <summary>
/// Where a backup is written.
/// </summary>
public enum TargetKind { Folder, VaultAgent }

/// <summary>
/// How successive backups of the same source are kept.
/// </summary>
public enum VersioningMode
{
    Version,
    Single,
    Timestamp,
}

public enum FolderFormat { Snapshot, Zip }
public enum CompressionChoice { Fast, Normal, Max }

public enum ProgressUnit { Bytes, Items }
/// <summary>
/// Done, Error and Cancelled are end states; the rest are run stages, Planning through
/// Finalizing. Planning comes first, so a new job starts as running.
/// </summary>
public enum BackupPhase { Planning, Scan, Zip, Copy, Download, Finalizing, Done, Error, Cancelled }
public enum RunState { Ok, Error, Cancelled }
