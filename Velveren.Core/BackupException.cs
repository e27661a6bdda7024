namespace Velveren.Core;

/// <summary>A backup or restore that cannot go on; the message is shown to the user as it is.</summary>
public sealed class BackupException(string message) : Exception(message);

/// <summary>The user cancelled the run.</summary>
public sealed class BackupCancelledException() : Exception("Abgebrochen");
