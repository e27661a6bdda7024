/*
 * Tests restore from the ZIP archives that FolderBackupTests.Run writes. ScanArchives finds a
 * project's archives in both the flat and the version-folder layout. List, ExtractSingle and
 * Extract read the archives with filters, progress and cancellation. CloudStorage.SafeTarget keeps
 * restored paths inside the destination.
 */
namespace Velveren.Core.Tests;

/// <summary>J3: restore from ZIP archives through ZipRestore, as RestorePickerSheet calls it.</summary>
public class ZipRestoreTests
{
    [Fact]
    public void ArchivesAreListedBrowsedAndExtracted()
    {
        using var dir = new TempDir();
        var source = FolderBackupTests.MakeSource(dir);
        var target = Directory.CreateDirectory(dir["target"]).FullName;
        var project = new Project { Name = "P" };
        FolderBackupTests.Run(project, source, target);
        // Backdating v1 by an hour makes v2 clearly the newer archive.
        File.SetLastWriteTimeUtc(Path.Combine(target, "P_v1.zip"), DateTime.UtcNow.AddHours(-1));
        FolderBackupTests.Run(project, source, target);
        // A file with another base name, not even a real ZIP, must be ignored by the scan.
        dir.Write("target/Other_v1.zip", "not ours");

        var archives = ZipRestore.ScanArchives(target, project.ArchiveBase);
        // Archives come back newest first.
        Assert.Equal(["P_v2.zip", "P_v1.zip"], archives.Select(a => a.Name).ToArray());
        var zip = archives[0].Path;
        // Entries carry path and size, here the 4 bytes of beta.
        Assert.Contains(new ZipRestore.ArchiveEntry("P/sub/b.txt", 4), ZipRestore.List(zip));

        ZipRestore.ExtractSingle(zip, "P/a.txt", dir["preview/a.txt"]);
        Assert.Equal("alpha", File.ReadAllText(dir["preview/a.txt"]));
        // Asking for an entry that does not exist throws instead of writing an empty file.
        Assert.Throws<BackupException>(() => ZipRestore.ExtractSingle(zip, "P/none.txt", dir["preview/x"]));

        var progress = new List<Cloud.CloudProgress>();
        // The P/sub/ prefix selects only that folder, and the last progress report shows all bytes
        // done.
        ZipRestore.Extract(zip, ["P/sub/"], dir["some"], () => false, progress.Add);
        Assert.Equal(["b.txt"], Directory.GetFiles(dir["some/P/sub"]).Select(f => Path.GetFileName(f)!).ToArray());
        Assert.False(File.Exists(dir["some/P/a.txt"]));
        Assert.Equal(progress[^1].TotalBytes, progress[^1].DoneBytes);

        ZipRestore.Extract(zip, null, dir["all"], () => false, _ => { });
        Assert.Equal("beta", File.ReadAllText(dir["all/P/sub/b.txt"]));
        // ZIP entry times are stored in two-second steps, hence the tolerance.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(source, "a.txt")), File.GetLastWriteTimeUtc(dir["all/P/a.txt"]), TimeSpan.FromSeconds(2));

        Assert.Throws<BackupCancelledException>(() => ZipRestore.Extract(zip, null, dir["cancelled"], () => true, _ => { }));
        // A filter that matches no entry is an error.
        Assert.Throws<BackupException>(() => ZipRestore.Extract(zip, ["nothing/"], dir["none"], () => false, _ => { }));
    }

    [Fact]
    public void VersionFolderArchivesAreFound()
    {
        using var dir = new TempDir();
        var source = FolderBackupTests.MakeSource(dir);
        var target = Directory.CreateDirectory(dir["target"]).FullName;
        FolderBackupTests.Run(new Project { Name = "P", VersionFolders = true }, source, target);
        var item = Assert.Single(ZipRestore.ScanArchives(target, "P"));
        // An archive inside a version folder is named after its folder.
        Assert.Equal(("v1", Path.Combine(target, "v1", "P.zip")), (item.Name, item.Path));
    }

    [Fact]
    public void PathsThatClimbOutOfTheDestinationAreRefused()
    {
        using var dir = new TempDir();
        Assert.Equal(dir["d/a/b.txt"], Cloud.CloudStorage.SafeTarget(dir["d"], "a/b.txt"));
        // Paths that resolve outside d throw, whether they start with .. or climb out later
        // through a.. segment.
        Assert.Throws<BackupException>(() => Cloud.CloudStorage.SafeTarget(dir["d"], "../escape.txt"));
        Assert.Throws<BackupException>(() => Cloud.CloudStorage.SafeTarget(dir["d"], "a/../../escape.txt"));
    }
}
