/*
 * Packs a source folder into one ZIP archive and stores it in a target folder under a fixed name,
 * a timestamp or a rising version number, then removes older numbered versions beyond a keep
 * count. Run drives the flow: it checks both folders, picks the archive path, gathers files
 * through CollectFiles (filtered by MatchesExclude and GlobToRegex), zips them into a temporary
 * file, copies that to a ".part" file beside the target and renames it into place. Version numbers
 * come from ScanVersions reading existing names; LatestVersion and PruneVersions build on it.
 * Progress goes out through a callback as BackupProgress records, and a cancellation delegate is
 * polled and answered with BackupCancelledException.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Velveren.Core;

/// <summary>
/// One progress snapshot; Run creates a new record for every report instead of changing an earlier
/// one.
/// </summary>
public sealed record BackupProgress(
    BackupPhase Phase,
    string Message,
    long DoneBytes = 0,
    long TotalBytes = 0,
    string? CurrentFile = null,
    string? Label = null)
{
    /// <summary>For the object initialisers of the M365 engine.</summary>
    public BackupProgress() : this(BackupPhase.Planning, "") { }

    /// <summary>Bytes for folder backups; the M365 engine counts items.</summary>
    public ProgressUnit Unit { get; init; }

    /// <summary>Per-account rows of an M365 run; null elsewhere.</summary>
    public List<MailboxProgress>? Mailboxes { get; init; }

    /// <summary>
    /// Done over total times 100, e.g. 250 of 1000 bytes gives 25.0; a TotalBytes of zero, as in
    /// the Scan report, yields 0 instead of dividing by zero.
    /// </summary>
    public double Percent => TotalBytes > 0 ? (double)DoneBytes / TotalBytes * 100.0 : 0;
}

/// <summary>
/// One archive file or version folder found by ScanVersions; Name keeps the raw entry name
/// including ".zip", and a folder's Size comes from DirSize.
/// </summary>
public sealed record VersionItem(
    int Version, string Name, string Path, bool IsDirectory, long Size, DateTimeOffset Modified);

public static class BackupEngine
{
    /// <summary>
    /// Matched against single file or folder names, not paths, so "dist" excludes an entry of that
    /// name at any depth, and "*.log" goes through the glob conversion.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultExcludes = new[]
    {
        ".git", "node_modules", ".DS_Store", "__pycache__", ".venv", "venv",
        ".next", ".nuxt", "dist", "build", ".cache", ".idea", ".vscode",
        "*.log", "Thumbs.db", ".pytest_cache", ".turbo",
    };

    /// <summary>
    /// Captures the digits after a final "v", optionally preceded by one underscore, hyphen or
    /// whitespace; for "Site_v12" the match starts at index 4 with group "12".
    /// </summary>
    private static readonly Regex VersionRegex = new(
        @"[_\-\s]?v(\d+)(?:\.zip)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Reiner Ordner-Eintrag "v3" (ohne Unterstrich/Bindestrich): nur v+Zahl wird als
    // Versions-Ordner erkannt (siehe ScanVersions).
    private static readonly Regex PlainVersionRegex = new(@"^v\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ---------- Excludes ----------

    public static bool MatchesExclude(string name, IEnumerable<string> patterns)
    {
        // Returns true at the first pattern that hits, so pattern order only affects speed.
        foreach (var raw in patterns)
        {
            // Surrounding whitespace is dropped and blank entries are ignored.
            var pat = raw.Trim();
            if (pat.Length == 0) continue;
            // The exact, case-insensitive comparison runs first, so a name such as "[x]" listed
            // literally still matches even though the glob would read it as a character set.
            if (string.Equals(name, pat, StringComparison.OrdinalIgnoreCase)) return true;
            // The glob is converted anew on each call and is anchored at both ends; Singleline
            // lets "." match newlines as well.
            if (Regex.IsMatch(name, GlobToRegex(pat), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                return true;
        }
        return false;
    }

    /// <summary>Fnmatch-aehnliche Glob-Syntax: * ? [abc] [!abc]</summary>
    internal static string GlobToRegex(string pattern)
    {
        var sb = new System.Text.StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            switch (c)
            {
                // "*" becomes ".*", so "*.log" turns into "^.*\.log$".
                case '*':
                    sb.Append(".*");
                    break;
                case '?':
                    sb.Append('.');
                    break;
                // A bracket starts a character set only if a closing "]" follows; a "]" directly
                // after "[" or "[!" counts as a member of the set.
                case '[':
                    {
                        var j = i + 1;
                        // Steps over a leading negation marker so it is not taken as the set's
                        // first member.
                        if (j < pattern.Length && (pattern[j] == '!' || pattern[j] == '^')) j++;
                        if (j < pattern.Length && pattern[j] == ']') j++;
                        while (j < pattern.Length && pattern[j] != ']') j++;
                        // With no closing bracket the "[" is emitted as a literal and the rest of
                        // the pattern is read normally.
                        if (j >= pattern.Length) { sb.Append("\\["); break; }
                        // Backslashes inside the set are doubled so the regex treats them as
                        // literal characters.
                        var content = pattern.Substring(i + 1, j - i - 1).Replace("\\", "\\\\");
                        // The glob negation "!" becomes the regex "^", e.g. "[!ab]x" yields
                        // "^[^ab]x$"; a "^" given directly passes through and negates too.
                        if (content.StartsWith('!')) content = "^" + content[1..];
                        sb.Append('[').Append(content).Append(']');
                        // Moves i onto the closing bracket so the loop increment continues after
                        // it.
                        i = j;
                        break;
                    }
                default:
                    // Every other character is escaped, so "." in "Thumbs.db" stays a literal dot.
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
        return sb.Append('$').ToString();
    }

    // ---------- Sammeln ----------

    public sealed record CollectedFile(string FullPath, string Relative, long Size);

    /// <summary>Sammelt alle zu sichernden Dateien (deterministische Reihenfolge).</summary>
    public static (List<CollectedFile> files, long total) CollectFiles(
        string source, IEnumerable<string> excludes, ISet<string>? skip = null, Func<bool>? isCancelled = null)
    {
        // Materialised once because the patterns are checked for every entry of the walk.
        var patterns = excludes.ToList();
        var files = new List<CollectedFile>();
        long total = 0;
        var sourceFull = Path.GetFullPath(source);
        // A source given with a trailing separator, or a drive root, already ends in one.
        var sourcePrefix = Path.EndsInDirectorySeparator(sourceFull) ? sourceFull : sourceFull + Path.DirectorySeparatorChar;

        // Depth-first walk; subfolders are entered as they are met in sorted order, so files of
        // "a/" are listed before a file "b" in the same folder.
        void Walk(string dir)
        {
            // Cancellation is checked once per folder visited.
            if (isCancelled?.Invoke() == true) throw new BackupCancelledException();
            List<FileSystemInfo> entries;
            try
            {
                // A folder that cannot be listed is skipped together with its whole subtree,
                // without error.
                entries = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList();
            }
            catch (IOException) { return; }
            catch (UnauthorizedAccessException) { return; }

            // Ordinal sort makes the order independent of the file system; uppercase sorts before
            // lowercase, so "B" comes before "a".
            entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            foreach (var entry in entries)
            {
                // Links and other reparse points are neither followed nor archived.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue; // Symlinks ueberspringen
                if (entry is DirectoryInfo d)
                {
                    // An excluded folder is dropped with everything beneath it.
                    if (!MatchesExclude(d.Name, patterns))
                    {
                        // Skipped folders are compared by full path using the comparer of the
                        // caller's set.
                        if (skip == null || !skip.Contains(Path.GetFullPath(d.FullName)))
                            Walk(d.FullName);
                    }
                }
                else if (entry is FileInfo f)
                {
                    if (MatchesExclude(f.Name, patterns)) continue;
                    long size;
                    // A file whose length cannot be read is still listed, counted as 0 bytes.
                    try { size = f.Length; } catch (IOException) { size = 0; }
                    var full = Path.GetFullPath(f.FullName);
                    // Paths that do not start with the source prefix, compared ordinally, fall
                    // back to the bare file name.
                    var rel = full.StartsWith(sourcePrefix, StringComparison.Ordinal)
                        ? full[sourcePrefix.Length..]
                        : f.Name;
                    // Separators become "/", the form used later for ZIP entry names.
                    files.Add(new CollectedFile(full, rel.Replace(Path.DirectorySeparatorChar, '/'), size));
                    total += size;
                }
            }
        }

        Walk(sourceFull);
        return (files, total);
    }

    // ---------- Versionsverwaltung ----------

    public static List<VersionItem> ScanVersions(string targetDir, string baseName)
    {
        List<FileSystemInfo> entries;
        // An unreadable target gives an empty list, so LatestVersion returns null and Run starts
        // at version 1.
        try { entries = new DirectoryInfo(targetDir).EnumerateFileSystemInfos().ToList(); }
        catch (IOException) { return new List<VersionItem>(); }
        catch (UnauthorizedAccessException) { return new List<VersionItem>(); }

        var items = new List<VersionItem>();
        var baseLower = baseName.ToLowerInvariant();
        foreach (var entry in entries)
        {
            var raw = entry.Name;
            // ".zip" is stripped in any case for matching, while raw keeps the full name for the
            // result.
            var name = raw.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? raw[..^4] : raw;
            var isDir = entry is DirectoryInfo;
            var lower = name.ToLowerInvariant();
            // Files are always checked; folders only when they start with the base name or with
            // "v".
            if (!isDir || lower.StartsWith(baseLower) || lower.StartsWith('v'))
            {
                var match = VersionRegex.Match(name);
                if (match.Success && int.TryParse(match.Groups[1].Value, out var version))
                {
                    // A bare folder like "v3" counts regardless of the base name.
                    bool plain = PlainVersionRegex.IsMatch(lower);
                    // Keeps only entries named after the base name, or bare folders like "v3";
                    // "Site_v12.zip" yields version 12, "Site2_v12.zip" belongs to another project.
                    if (lower[..match.Index] == baseLower || plain)
                    {
                        long size; DateTimeOffset modified;
                        try
                        {
                            // Folders are sized with DirSize, files by their length.
                            size = isDir ? DirSize(entry.FullName) : ((FileInfo)entry).Length;
                            modified = entry.LastWriteTimeUtc;
                        }
                        catch (IOException) { size = 0; modified = DateTimeOffset.MinValue; }
                        items.Add(new VersionItem(version, raw, entry.FullName, isDir, size, modified));
                    }
                }
            }
        }
        // Highest version first; equal numbers, such as a "Site_v3.zip" and a folder "v3", are
        // both kept.
        return items.OrderByDescending(i => i.Version).ToList();
    }

    public static int? LatestVersion(string targetDir, string baseName)
        => ScanVersions(targetDir, baseName) is { Count: > 0 } v ? v[0].Version : null;

    public static int PruneVersions(string targetDir, string baseName, int keep)
    {
        // A keep count of zero or less disables pruning and reports nothing removed.
        if (keep <= 0) return 0;
        var versions = ScanVersions(targetDir, baseName);   // absteigend nach Version
        int removed = 0;
        // Everything after the newest keep entries is deleted; with keep 3 and versions 7 to 1,
        // versions 4 to 1 go.
        foreach (var old in versions.Skip(keep))
        {
            try
            {
                if (old.IsDirectory) Directory.Delete(old.Path, true);
                else File.Delete(old.Path);
                // Only successful deletions are counted; entries that fail with an IO or access
                // error stay and are silently passed over.
                removed++;
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Sums file lengths through all subfolders but stops once the count passes the limit, so at
    /// most limit plus one files are summed and large trees give a lower bound.
    /// </summary>
    public static long DirSize(string path, int limit = 5000)
    {
        long total = 0;
        int count = 0;
        try
        {
            foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try { total += f.Length; } catch (IOException) { }
                if (++count > limit) break;
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // On an enumeration error the sum gathered so far is returned.
        return total;
    }

    // ---------- Backup ausfuehren ----------

    public static HistoryEntry Run(
        Project project, string sourcePath, string targetPath,
        int? explicitVersion, bool explicitOverwrite, bool auto, bool pruneAllowed,
        Func<bool> isCancelled, Action<BackupProgress> progress)
    {
        void CheckCancel() { if (isCancelled()) throw new BackupCancelledException(); }

        // Start time for the duration stored in the history entry.
        var started = DateTimeOffset.UtcNow;
        var baseName = project.ArchiveBase;
        int? version = explicitVersion;
        bool overwrite = explicitOverwrite;

        if (!Directory.Exists(sourcePath))
            throw new BackupException("Quellordner nicht gefunden: " + sourcePath);
        if (!Directory.Exists(targetPath))
            throw new BackupException("Zielordner nicht erreichbar: " + targetPath + "\nIst das Netzlaufwerk verbunden?");
        // Checked before any scanning so a read-only target fails at once.
        EnsureWritable(targetPath);

        // Zielpfad bestimmen
        string targetDir, zipName, label;
        switch (project.Versioning)
        {
            // One fixed archive name that every run replaces.
            case VersioningMode.Single:
                targetDir = targetPath;
                zipName = baseName + ".zip";
                label = "aktuell";
                version = null;
                overwrite = true;
                break;
            case VersioningMode.Timestamp:
                {
                    // Local time to the minute; two runs within the same minute produce the same
                    // name and the second replaces the first.
                    var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm", System.Globalization.CultureInfo.InvariantCulture);
                    targetDir = targetPath;
                    zipName = baseName + "_" + stamp + ".zip";
                    label = stamp;
                    version = null;
                    overwrite = true;
                    break;
                }
            // Every other mode; an explicit version is used as given, together with the caller's
            // overwrite choice.
            default:
                if (version == null)
                {
                    // Next number after the highest found, e.g. v1 to v4 present gives 5, none
                    // gives 1; with no explicit version, overwriting is turned off.
                    version = (LatestVersion(targetPath, baseName) ?? 0) + 1;
                    overwrite = false;
                }
                // With version folders the archive goes to "v5/Base.zip", which ScanVersions later
                // finds as a bare "v5" folder.
                if (project.VersionFolders)
                {
                    targetDir = Path.Combine(targetPath, $"v{version}");
                    zipName = baseName + ".zip";
                }
                else
                {
                    targetDir = targetPath;
                    zipName = $"{baseName}_v{version}.zip";
                }
                label = $"v{version}";
                break;
        }
        var zipPath = Path.Combine(targetDir, zipName);
        // Refuses to replace an existing numbered archive unless overwriting was chosen.
        if (project.Versioning == VersioningMode.Version && !overwrite && File.Exists(zipPath))
            throw new BackupException($"{zipName} existiert bereits. Version erhoehen oder Ueberschreiben waehlen.");

        progress(new BackupProgress(BackupPhase.Scan, "Dateien werden gezählt", Label: label));
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sourceRoot = Path.GetFullPath(sourcePath);
        var targetFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetPath));
        // Skips the target folder when it lies inside the source, so the walk never packs earlier
        // backups into the new archive. The target loses a trailing separator so it equals the
        // walked folder path, and the set ignores case like the check below.
        if (targetFull.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase)) skip.Add(targetFull);
        // Cancellation is checked again before the file walk starts.
        CheckCancel();
        var (files, total) = CollectFiles(sourcePath, project.Excludes, skip, isCancelled);
        // An empty list, e.g. when everything is excluded, aborts before any archive is written.
        if (files.Count == 0)
            throw new BackupException("Keine Dateien zum Sichern gefunden (alles ausgeschlossen?).");

        progress(new BackupProgress(BackupPhase.Zip, $"{files.Count} Dateien werden gepackt",
            DoneBytes: 0, TotalBytes: total, Label: label));

        // Temporary archive in the system temp folder, named with eight random hex digits.
        var tempZip = Path.Combine(Path.GetTempPath(), "velveren-" + Guid.NewGuid().ToString("N")[..8] + ".zip");
        try
        {
            // Fast and Max map to the fastest and smallest levels; any other choice uses Optimal.
            var lvl = project.Compression switch
            {
                CompressionChoice.Fast => CompressionLevel.Fastest,
                CompressionChoice.Max => CompressionLevel.SmallestSize,
                _ => CompressionLevel.Optimal,
            };
            int skipped = 0;
            using (var stream = new FileStream(tempZip, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                long done = 0;
                // Eintragsname unter dem Basenamen-Ordner im ZIP.
                foreach (var (full, rel, size) in files)
                {
                    CheckCancel();
                    // Entry names sit under a folder named after the base name. Unreadable files
                    // are skipped and counted, and their bytes are not added, so DoneBytes can end
                    // below TotalBytes.
                    try { zip.CreateEntryFromFile(full, baseName + "/" + rel, lvl); }
                    catch (IOException) { skipped++; continue; }
                    catch (UnauthorizedAccessException) { skipped++; continue; }
                    done += size;
                    progress(new BackupProgress(BackupPhase.Zip, $"{files.Count} Dateien werden gepackt",
                        DoneBytes: done, TotalBytes: total, CurrentFile: rel, Label: label));
                }
            }
            // Read only after both using blocks have ended, when the archive has been fully
            // written to disk.
            var zipSize = new FileInfo(tempZip).Length;
            progress(new BackupProgress(BackupPhase.Copy, "Übertragung auf das NAS",
                DoneBytes: 0, TotalBytes: zipSize, Label: label));
            // Creates the version folder when needed.
            Directory.CreateDirectory(targetDir);
            // The copy goes to a side file so the final name only appears once the copy is
            // complete.
            var part = zipPath + ".part";
            try
            {
                using (var src = new FileStream(tempZip, FileMode.Open, FileAccess.Read))
                using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write))
                {
                    long done = 0;
                    // Copies in 4 MiB chunks, reporting progress and checking cancellation after
                    // each chunk.
                    var buf = new byte[4 * 1024 * 1024];
                    while (true)
                    {
                        CheckCancel();
                        var read = src.Read(buf, 0, buf.Length);
                        if (read <= 0) break;
                        dst.Write(buf, 0, read);
                        done += read;
                        progress(new BackupProgress(BackupPhase.Copy, "Übertragung auf das NAS",
                            DoneBytes: done, TotalBytes: zipSize, Label: label));
                    }
                }
                // Renames over any existing archive of the same name.
                File.Move(part, zipPath, true);
            }
            finally
            {
                // Removes a leftover side file after a failed or cancelled copy.
                try { if (File.Exists(part)) File.Delete(part); } catch (IOException) { }
            }

            int pruned = 0;
            // Pruning runs only after a successful copy, in Version mode, with a positive keep
            // count and when the caller allows it.
            if (project.Versioning == VersioningMode.Version && project.KeepVersions > 0 && pruneAllowed)
                pruned = PruneVersions(targetPath, baseName, project.KeepVersions);

            var seconds = (DateTimeOffset.UtcNow - started).TotalSeconds;
            // Files excludes unreadable ones; Seconds is rounded to one decimal, e.g. 12.36 gives
            // 12.4.
            var entry = new HistoryEntry
            {
                At = DateTimeOffset.UtcNow,
                State = RunState.Ok,
                Label = label,
                Version = version,
                Path = zipPath,
                Size = zipSize,
                Files = files.Count - skipped,
                Seconds = Math.Round(seconds * 10, MidpointRounding.AwayFromZero) / 10,
                Auto = auto,
                Pruned = pruned,
                Message = skipped > 0 ? $"{skipped} Dateien nicht lesbar (gesperrt?) und nicht gesichert" : null,
            };
            // Final report shows the archive at 100 percent of its size.
            progress(new BackupProgress(BackupPhase.Done, zipName + " gesichert (" + Fmt.HumanSize(zipSize) + ")",
                DoneBytes: zipSize, TotalBytes: zipSize, Label: label));
            return entry;
        }
        finally
        {
            // The temporary archive is deleted on every exit path, including errors and
            // cancellation.
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Probes write access by creating and deleting an empty file with a random name; IO and access
    /// errors turn into a BackupException, other exceptions pass through.
    /// </summary>
    private static void EnsureWritable(string targetPath)
    {
        var test = Path.Combine(targetPath, ".velveren-write-test-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            File.WriteAllBytes(test, Array.Empty<byte>());
            File.Delete(test);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new BackupException("Kein Schreibzugriff auf: " + targetPath);
        }
    }
}
