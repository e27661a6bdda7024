/*
 * Runs folder ZIP backups end to end. MakeSource writes a small tree into a temporary directory:
 * two files the archives must contain and two the engine must leave out. Run calls
 * BackupEngine.Run with fixed flag arguments and a default cancel function that returns false, and
 * it can collect every progress report into a list. The tests check archive names and labels for
 * each versioning mode, pruning by KeepVersions, leaving out a target that sits inside the source,
 * and the exceptions for missing folders, an empty selection and cancellation. ZipRestoreTests
 * reuses both helpers, so changing the tree or the Run arguments affects those tests too.
 */
namespace Velveren.Core.Tests;

/// <summary>J2: folder ZIP backups through BackupEngine.Run, as AppState.StartBackup calls it.</summary>
public class FolderBackupTests
{
    /// <summary>
    /// Returns the src path. The assertions in these tests expect only a.txt and sub/b.txt in each
    /// archive, so the engine must leave out the .log file and the node_modules file for them to
    /// pass.
    /// </summary>
    internal static string MakeSource(TempDir dir)
    {
        dir.Write("src/a.txt", "alpha");
        dir.Write("src/sub/b.txt", "beta");
        dir.Write("src/debug.log", "skip me");
        dir.Write("src/node_modules/x.js", "skip me too");
        return dir["src"];
    }

    /// <summary>
    /// The fixed arguments are null, false, false and true. The progress callback uses ?. so a null
    /// seen list drops every report, and a null cancel becomes a function that returns false.
    /// </summary>
    internal static HistoryEntry Run(Project p, string source, string target, Func<bool>? cancel = null, List<BackupProgress>? seen = null) =>
        BackupEngine.Run(p, source, target, null, false, false, true, cancel ?? (() => false), e => seen?.Add(e));

    [Fact]
    public void VersionsCountUpAndOldOnesArePruned()
    {
        using var dir = new TempDir();
        var source = MakeSource(dir);
        var target = Directory.CreateDirectory(dir["target"]).FullName;
        var project = new Project { Name = "Meine Daten", KeepVersions = 2 };
        var phases = new List<BackupProgress>();
        // Another project in the same folder whose base name starts with this one's.
        Run(new Project { Name = "Meine Daten Alt", KeepVersions = 2 }, source, target);
        Run(new Project { Name = "Meine Daten Alt", KeepVersions = 2 }, source, target);

        // The two Alt runs already left v1 and v2 in this folder, yet this project's first run
        // must start at v1. Version counting must therefore not match the longer name that starts
        // with the same base.
        var first = Run(project, source, target, seen: phases);
        Run(project, source, target);
        var third = Run(project, source, target);

        // Files is 2 because only a.txt and sub/b.txt are archived.
        Assert.Equal(("v1", 1, 2), (first.Label, first.Version, first.Files));
        Assert.Equal(BackupPhase.Done, phases[^1].Phase);
        Assert.Equal(3, third.Version);
        // KeepVersions 2 leaves v2 and v3 after the third run and removes v1, so Pruned is 1. Both
        // Alt archives stay.
        Assert.Equal(1, third.Pruned);
        // Spaces in the name become hyphens. Ordinal order puts the Alt names first because '-'
        // sorts before '_' at the first point where the names differ.
        Assert.Equal(["Meine-Daten-Alt_v1.zip", "Meine-Daten-Alt_v2.zip", "Meine-Daten_v2.zip", "Meine-Daten_v3.zip"],
            Directory.GetFiles(target).Select(f => Path.GetFileName(f)!).Order(StringComparer.Ordinal).ToArray());
        // Entries sit under a top folder named after the archive base, not under src.
        var entries = ZipRestore.List(third.Path!).Select(e => e.Path).Order().ToArray();
        Assert.Equal(["Meine-Daten/a.txt", "Meine-Daten/sub/b.txt"], entries);
    }

    [Fact]
    public void SingleTimestampAndVersionFolderModesNameTheirArchives()
    {
        using var dir = new TempDir();
        var source = MakeSource(dir);
        var target = Directory.CreateDirectory(dir["target"]).FullName;

        var single = Run(new Project { Name = "S", Versioning = VersioningMode.Single }, source, target);
        Run(new Project { Name = "S", Versioning = VersioningMode.Single }, source, target);
        var stamped = Run(new Project { Name = "T", Versioning = VersioningMode.Timestamp }, source, target);
        var folder = Run(new Project { Name = "F", VersionFolders = true }, source, target);

        // Single mode names the archive after the project alone and labels it aktuell.
        Assert.Equal((Path.Combine(target, "S.zip"), "aktuell"), (single.Path, single.Label));
        // The timestamp is a dashed date followed by a four-digit time part.
        Assert.Matches(@"T_\d{4}-\d{2}-\d{2}_\d{4}\.zip$", stamped.Path);
        // VersionFolders puts each version into its own vN subfolder and keeps the bare base name
        // for the file inside it.
        Assert.Equal(Path.Combine(target, "v1", "F.zip"), folder.Path);
    }

    [Fact]
    public void TargetInsideTheSourceIsLeftOut()
    {
        using var dir = new TempDir();
        var source = MakeSource(dir);
        // The target lies inside the source, so the second run would find the first run's archive
        // under backups unless the engine skips the target.
        var target = Directory.CreateDirectory(Path.Combine(source, "backups")).FullName;
        var project = new Project { Name = "P" };
        Run(project, source, target);
        var second = Run(project, source, target);
        Assert.DoesNotContain(ZipRestore.List(second.Path!), e => e.Path.Contains("backups"));

        // Both paths given with a trailing separator: the folders inside the ZIP stay, and the
        // target is still left out.
        var third = Run(project, source + Path.DirectorySeparatorChar, target + Path.DirectorySeparatorChar);
        // The expected entries are exactly those of a plain-path run.
        Assert.Equal(["P/a.txt", "P/sub/b.txt"], ZipRestore.List(third.Path!).Select(e => e.Path).Order().ToArray());
    }

    [Fact]
    public void MissingFoldersNothingToBackUpAndCancelStopTheRun()
    {
        using var dir = new TempDir();
        var source = MakeSource(dir);
        var target = Directory.CreateDirectory(dir["target"]).FullName;
        var project = new Project { Name = "P" };

        // A missing source folder and a missing target folder each raise BackupException, and the
        // message names which folder is missing.
        Assert.Contains("Quellordner", Assert.Throws<BackupException>(() => Run(project, dir["nope"], target)).Message);
        Assert.Contains("Zielordner", Assert.Throws<BackupException>(() => Run(project, source, dir["nope"])).Message);
        var excluding = new Project { Name = "P", Excludes = ["*"] };
        // An exclude of * leaves no files, which is an error, not an empty archive.
        Assert.Contains("Keine Dateien", Assert.Throws<BackupException>(() => Run(excluding, source, target)).Message);
        Assert.Throws<BackupCancelledException>(() => Run(project, source, target, cancel: () => true));
        // None of the failed or cancelled runs may leave any archive in the target.
        Assert.Empty(Directory.GetFiles(target));
    }
}
