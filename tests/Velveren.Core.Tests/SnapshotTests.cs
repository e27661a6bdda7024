/*
 * Tests SnapshotEngine over a LocalFolderStore in a temporary folder. MakeTree writes small text
 * notes, one 2 MiB random file and one .log file. Backup runs the engine with *.log excluded and
 * an optional set of paths to skip. Count lists the keys under one store folder, so the tests can
 * watch chunks, packs, pack indexes and chunk lists appear and disappear. NextSecond spaces runs a
 * second apart wherever their order or identity matters, because run ids count whole seconds.
 */
using System.Security.Cryptography;
using System.Text;
using Velveren.Core.Cloud;

namespace Velveren.Core.Tests;

/// <summary>J9-J11: snapshot backups into a folder target, as AppState and RestorePickerSheet run them.</summary>
public class SnapshotTests
{
    internal static string MakeTree(TempDir dir, int smallFiles = 3)
    {
        // Each note is a little over 2000 characters and differs from the others by its index.
        for (int i = 0; i < smallFiles; i++) dir.Write($"src/docs/note{i}.txt", $"Notiz {i} " + new string('x', 2000));
        // Random bytes give the big file content that matches nothing else, and the tests expect
        // it to become a single chunk.
        File.WriteAllBytes(dir["src/big.bin"], RandomNumberGenerator.GetBytes(2 * 1024 * 1024));
        dir.Write("src/skip.log", "excluded");
        return dir["src"];
    }

    /// <summary>
    /// Project proj, label Snapshot and the exclude pattern *.log, so skip.log never appears in a
    /// manifest.
    /// </summary>
    static Task<CloudManifest> Backup(SnapshotEngine engine, string source, ISet<string>? skip = null) =>
        engine.BackupAsync(source, "proj", "Snapshot", ["*.log"], skip);

    /// <summary>Run ids count in whole seconds, and prune orders runs by them.</summary>
    static Task NextSecond() => Task.Delay(1000 - DateTime.UtcNow.Millisecond + 10);

    /// <summary>
    /// The trailing slash limits the listing to keys inside that one folder under the device
    /// prefix.
    /// </summary>
    static async Task<int> Count(IObjectStore store, string folder) =>
        (await store.ListKeysAsync($"{store.DevicePrefix}/{folder}/")).Count;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task BackupAndRestoreGiveTheTreeBack(bool encrypted)
    {
        using var dir = new TempDir();
        var source = MakeTree(dir);
        // The target sits inside the source, so it goes into the skip set to keep the backup from
        // reading its own store.
        var target = Directory.CreateDirectory(Path.Combine(source, "target")).FullName;
        var store = new LocalFolderStore(target, "dev1");
        var vault = encrypted ? CloudVault.Generate() : null;
        var engine = new SnapshotEngine(store, vault);

        var first = await Backup(engine, source, new HashSet<string> { target });
        Assert.Equal(["big.bin", "docs/note0.txt", "docs/note1.txt", "docs/note2.txt"], first.Files.Select(f => f.Path).Order().ToArray());
        // The 2 MiB file is one chunk of its own; the small files share one pack.
        Assert.Equal((1, 1, 1), (await Count(store, "chunks"), await Count(store, "packs"), await Count(store, "packindex")));
        // Reads the only manifest file straight from disk, under Velveren/dev1/manifests/proj.
        var plainManifest = Encoding.UTF8.GetString(File.ReadAllBytes(Directory.GetFiles(Path.Combine(target, "Velveren", "dev1", "manifests", "proj"))[0]));
        // File names are readable in the raw manifest only when the backup is not encrypted.
        Assert.Equal(!encrypted, plainManifest.Contains("note0.txt"));

        // Unchanged: nothing new; one changed file: one new pack.
        await Backup(engine, source, new HashSet<string> { target });
        Assert.Equal((1, 1), (await Count(store, "chunks"), await Count(store, "packs")));
        File.AppendAllText(Path.Combine(source, "docs", "note1.txt"), "geändert");
        await Backup(engine, source, new HashSet<string> { target });
        // Changing one note adds one pack, while the big file's chunk is reused.
        Assert.Equal((1, 2), (await Count(store, "chunks"), await Count(store, "packs")));

        var points = await engine.ListManifestsAsync("proj");
        Assert.Equal(3, points.Count);
        // ListManifestsAsync returns the newest run first, so points[2] is the oldest.
        Assert.True(points[0].Manifest.CreatedAt >= points[2].Manifest.CreatedAt);

        await engine.RestoreAsync(points[0], dir["all"]);
        foreach (var file in points[0].Manifest.Files)
        {
            var restored = Path.Combine(dir["all"], file.Path);
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, file.Path)), File.ReadAllBytes(restored));
            // Restored bytes and write times must match the source, the times to within 1 ms.
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(source, file.Path)), File.GetLastWriteTimeUtc(restored), TimeSpan.FromMilliseconds(1));
        }
        // The docs/ prefix restores just the three notes from the oldest run.
        await engine.RestoreAsync(points[2], dir["some"], new HashSet<string> { "docs/" });
        Assert.Equal(3, Directory.GetFiles(dir["some/docs"]).Length);
        Assert.False(File.Exists(dir["some/big.bin"]));

        await engine.FetchFileAsync(points[2], "docs/note1.txt", dir["preview/note1.txt"]);
        // The oldest run predates the appended text.
        Assert.DoesNotContain("geändert", File.ReadAllText(dir["preview/note1.txt"]));
    }

    [Fact]
    public async Task AWrongKeyOrATamperedChunkStopsTheRestore()
    {
        using var dir = new TempDir();
        var source = MakeTree(dir);
        var store = new LocalFolderStore(dir["target"], "dev1");
        var engine = new SnapshotEngine(store, CloudVault.Generate());
        await Backup(engine, source);
        var point = Assert.Single(await engine.ListManifestsAsync("proj"));

        var wrongKey = new SnapshotEngine(store, CloudVault.Generate());
        // A vault with another key cannot read the manifests, so listing returns none instead of
        // throwing.
        Assert.Empty(await wrongKey.ListManifestsAsync("proj"));
        // A point listed with the right key still fails when restored with the wrong one, and no
        // file is written.
        await Assert.ThrowsAsync<BackupException>(() => wrongKey.RestoreAsync(point, dir["wrong"], new HashSet<string> { "big.bin" }));
        Assert.False(File.Exists(dir["wrong/big.bin"]));

        var chunk = Directory.GetFiles(dir["target/Velveren/dev1/chunks"])[0];
        var bytes = File.ReadAllBytes(chunk);
        // Flipping every bit of one byte in the only chunk, which holds big.bin, must be detected
        // on restore.
        bytes[100] ^= 0xFF;
        File.WriteAllBytes(chunk, bytes);
        await Assert.ThrowsAsync<BackupException>(() => engine.RestoreAsync(point, dir["tampered"], new HashSet<string> { "big.bin" }));
        Assert.False(File.Exists(dir["tampered/big.bin"]));
        // A file already at the destination stays as it was.
        dir.Write("kept/big.bin", "bisher");
        await Assert.ThrowsAsync<BackupException>(() => engine.RestoreAsync(point, dir["kept"], new HashSet<string> { "big.bin" }));
        // Apart from the existing file, nothing, not even a partial file, is left in the folder.
        Assert.Equal(["big.bin"], Directory.GetFiles(dir["kept"]).Select(f => Path.GetFileName(f)!).ToArray());
        Assert.Equal("bisher", File.ReadAllText(dir["kept/big.bin"]));
    }

    [Fact]
    public async Task PruneKeepsTheNewestAndWhatTheyStillNeed()
    {
        using var dir = new TempDir();
        var source = MakeTree(dir);
        var store = new LocalFolderStore(dir["target"], "dev1");
        var engine = new SnapshotEngine(store);
        await Backup(engine, source);
        File.WriteAllBytes(Path.Combine(source, "big.bin"), RandomNumberGenerator.GetBytes(2 * 1024 * 1024));
        foreach (var note in Directory.GetFiles(Path.Combine(source, "docs"))) File.AppendAllText(note, "neu");
        await NextSecond();
        // The second run has a new big.bin and every note changed, so it adds a chunk and a pack.
        // The third changes one note and adds another pack.
        await Backup(engine, source);
        File.AppendAllText(Path.Combine(source, "docs", "note0.txt"), "und noch mal");
        await NextSecond();
        await Backup(engine, source);
        Assert.Equal((2, 3), (await Count(store, "chunks"), await Count(store, "packs")));

        // Within the grace period only the manifests go.
        Assert.Equal(1, await engine.PruneAsync("proj", 2));
        Assert.Equal((2, 3), (await Count(store, "chunks"), await Count(store, "packs")));

        // Past it, data no kept manifest needs goes too; what the kept ones need stays.
        await NextSecond();
        await Backup(engine, source);
        // Runs 2, 3 and 4 exist and run 2 goes. The old big.bin chunk and the first pack only
        // served pruned runs, so they go, which leaves 1 chunk and 2 packs.
        Assert.Equal(1, await engine.PruneAsync("proj", 2, graceHours: 0));
        // The second pack still holds notes the kept runs refer to.
        Assert.Equal((1, 2, 2, 2), (await Count(store, "chunks"), await Count(store, "packs"),
            await Count(store, "packindex"), await Count(store, "chunklists")));
        // [^1] is the oldest kept run.
        var oldestKept = (await engine.ListManifestsAsync("proj"))[^1];
        await engine.RestoreAsync(oldestKept, dir["after"]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "big.bin")), File.ReadAllBytes(dir["after/big.bin"]));
        // A keep count of 0 reports nothing removed.
        Assert.Equal(0, await engine.PruneAsync("proj", 0));
    }

    [Fact]
    public async Task MassRewriteOrEncryptedLookingFilesAreSuspicious()
    {
        using var dir = new TempDir();
        // Thirty text files, each a line repeated 200 times, about 3.6 to 3.8 KB.
        for (int i = 0; i < 30; i++) dir.Write($"src/f{i:00}.txt", string.Concat(Enumerable.Repeat($"Zeile {i} mit Text. ", 200)));
        var engine = new SnapshotEngine(new LocalFolderStore(dir["target"], "dev1"));
        var source = dir["src"];

        var baseline = await engine.BackupWithReportAsync(source, "proj", "Snapshot");
        // The first run has nothing to compare with, so it is marked as the baseline.
        Assert.True(baseline.Anomaly.Baseline);
        Assert.False(baseline.Anomaly.Suspicious);

        // Ransomware-like: every file rewritten with random bytes, and some gone.
        for (int i = 0; i < 30; i++)
        {
            var path = Path.Combine(source, $"f{i:00}.txt");
            // 12 of the 30 files are deleted and the other 18 are overwritten with 8000 random
            // bytes.
            if (i < 12) File.Delete(path); else File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(8000));
        }
        await NextSecond();
        var attacked = await engine.BackupWithReportAsync(source, "proj", "Snapshot");
        Assert.True(attacked.Anomaly.Suspicious);
        // Two separate reasons are expected for this run.
        Assert.Equal(2, attacked.Anomaly.Reasons.Count);

        await NextSecond();
        var calm = await engine.BackupWithReportAsync(source, "proj", "Snapshot");
        // Nothing changed since the previous run, so this one must not be flagged.
        Assert.False(calm.Anomaly.Suspicious);
    }

    [Fact]
    public void RecoveryCodeGivesTheKeyBack()
    {
        var vault = CloudVault.Generate();
        var code = vault.RecoveryCode;
        // The code still decodes to the same key when it is lowercased and uses spaces instead of
        // dashes.
        Assert.Equal(vault.Key, CloudVault.FromRecoveryCode(code.ToLowerInvariant().Replace("-", " "))!.Key);
        // A code cut short by two characters gives null, not a wrong key.
        Assert.Null(CloudVault.FromRecoveryCode(code[..^2]));
    }

    [Fact]
    public async Task ANewerRepositoryFormatIsRefused()
    {
        using var dir = new TempDir();
        var source = MakeTree(dir);
        var store = new LocalFolderStore(dir["target"], "dev1");
        // Writes repository info one version beyond what this engine supports, before any backup
        // exists.
        await store.WriteRepositoryInfoAsync(new RepositoryInfo { Version = RepositoryInfo.SupportedVersion + 1 });
        var engine = new SnapshotEngine(store);
        var error = await Assert.ThrowsAsync<BackupException>(() => Backup(engine, source));
        Assert.Contains("Format", error.Message);
        // Listing refuses the newer format just as backup does.
        await Assert.ThrowsAsync<BackupException>(() => engine.ListManifestsAsync());
    }
}
