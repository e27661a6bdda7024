namespace Velveren.Core.Cloud;

/// <summary>Progress update reported by cloud operations; thread-unaware, the UI marshals.</summary>
/// <param name="Message">Short human-readable stage/description.</param>
/// <param name="DoneBytes">Bytes completed so far (uploaded, downloaded, or restored).</param>
/// <param name="TotalBytes">Total bytes for the whole operation.</param>
/// <param name="CurrentFile">File being processed, if applicable; empty otherwise.</param>
public sealed record CloudProgress(string Message, long DoneBytes, long TotalBytes, string CurrentFile = "");
