/*
 * Finds the project's backup archives in a target folder and restores from them. ScanArchives
 * lists candidates by file name and by version folder, List reads one archive's entries, and
 * ExtractSingle or Extract copy out one file or a selection. Every method opens the archive
 * read-only and closes it before returning.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Velveren.Core.Cloud;

namespace Velveren.Core;

/// <summary>Restore from the ZIP archives that <see cref="BackupEngine.Run"/> writes.</summary>
public static class ZipRestore
{
    public sealed record ArchiveItem(string Id, string Name, string Path, DateTimeOffset Modified, long Size);
    public sealed record ArchiveEntry(string Path, long Size);

    /// <summary>
    /// The project's archives in the target, newest first: <c>base.zip</c> (single),
    /// <c>base_v3.zip</c> (versions), <c>base_2024-05-01_1200.zip</c> (timestamp) and
    /// <c>v3/base.zip</c> (version folders).
    /// </summary>
    public static List<ArchiveItem> ScanArchives(string target, string archiveBase)
    {
        // The braces are doubled because of string interpolation, giving \d{4}. With base "Docs",
        // "docs_v12.zip" matches (case is ignored) but "Docs_old.zip" does not.
        var own = new Regex($@"^{Regex.Escape(archiveBase)}(_v\d+|_\d{{4}}-\d{{2}}-\d{{2}}_\d{{4}})?\.zip$", RegexOptions.IgnoreCase);
        var found = new List<ArchiveItem>();
        var dir = new DirectoryInfo(target);
        // A target folder that does not exist yields an empty list rather than an error.
        if (!dir.Exists) return found;
        foreach (var file in dir.EnumerateFiles("*.zip").Where(f => own.IsMatch(f.Name)))
            found.Add(Item(file, file.Name));
        // Only folder versions are used here, and the archive inside each is named exactly like
        // the base. The folder name is shown, because every such archive would otherwise show the
        // same file name.
        foreach (var folder in BackupEngine.ScanVersions(target, archiveBase).Where(v => v.IsDirectory))
        {
            var zip = new FileInfo(Path.Combine(folder.Path, archiveBase + ".zip"));
            if (zip.Exists) found.Add(Item(zip, folder.Name));
        }
        return found.OrderByDescending(i => i.Modified).ToList();
    }

    /// <summary>
    /// Id and Path are both the full path; Modified is the UTC write time, which is what the
    /// newest-first order uses.
    /// </summary>
    private static ArchiveItem Item(FileInfo zip, string name) =>
        new(zip.FullName, name, zip.FullName, zip.LastWriteTimeUtc, zip.Length);

    /// <summary>The files in an archive, read from its central directory.</summary>
    public static List<ArchiveEntry> List(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        // Entries ending in '/' are directory records and are left out; sizes are uncompressed
        // lengths.
        return archive.Entries.Where(e => !e.FullName.EndsWith('/'))
            .Select(e => new ArchiveEntry(e.FullName, e.Length)).ToList();
    }

    public static void ExtractSingle(string zip, string entry, string destFile)
    {
        using var archive = ZipFile.OpenRead(zip);
        var found = archive.GetEntry(entry) ?? throw new BackupException($"{entry} ist in diesem Archiv nicht enthalten.");
        // The destination's parent folders are created first, and an existing file there is
        // overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFile))!);
        found.ExtractToFile(destFile, true);
    }

    /// <summary>
    /// Extracts the selected entries (a path ending in '/' selects a folder, null selects all)
    /// under <paramref name="dest"/>, keeping their modification times.
    /// </summary>
    public static void Extract(string zip, HashSet<string>? paths, string dest, Func<bool> isCancelled,
        Action<CloudProgress> progress)
    {
        using var archive = ZipFile.OpenRead(zip);
        var entries = archive.Entries
            .Where(e => !e.FullName.EndsWith('/') && SnapshotEngine.IsSelected(e.FullName, paths)).ToList();
        // The check runs before anything is written, so an empty selection changes nothing under
        // dest.
        if (entries.Count == 0) throw new BackupException("Keine passenden Dateien im Archiv.");
        // Progress counts decompressed bytes against the sum of uncompressed entry lengths, so
        // done reaches total at the end.
        long total = entries.Sum(e => e.Length);
        long done = 0;
        var buffer = new byte[1024 * 1024];
        foreach (var entry in entries)
        {
            // Entry names are not joined to dest directly but resolved through
            // CloudStorage.SafeTarget.
            var target = CloudStorage.SafeTarget(dest, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var source = entry.Open())
            using (var output = File.Create(target))
            {
                int read;
                // Cancellation is checked before every read, so a cancel leaves the current file
                // partly written. The last pass reads 0 bytes, writes nothing and reports progress
                // once more.
                do
                {
                    if (isCancelled()) throw new BackupCancelledException();
                    read = source.Read(buffer, 0, buffer.Length);
                    output.Write(buffer, 0, read);
                    done += read;
                    progress(new CloudProgress("Wiederherstellen", done, total, entry.FullName));
                } while (read > 0);
            }
            // The time is set after both streams are closed; setting it while the output was open
            // would let the final flush overwrite it.
            File.SetLastWriteTime(target, entry.LastWriteTime.DateTime);
        }
        progress(new CloudProgress("Abgeschlossen", total, total));
    }
}
