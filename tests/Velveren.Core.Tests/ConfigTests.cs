/*
 * Checks that ConfigStore writes projects, settings and history to its JSON file and reads them
 * back. It covers limiting history to the newest entries, setting aside a file that cannot be
 * parsed, and taking over an older config format.
 */
namespace Velveren.Core.Tests;

/// <summary>J1: projects, history and settings persist through ConfigStore as AppState uses it.</summary>
public class ConfigTests
{
    [Fact]
    public void SavedProjectsAndSettingsLoadBack()
    {
        using var dir = new TempDir();
        // The folder in the path does not exist yet, so saving must create it.
        var store = new ConfigStore(dir["Velveren/config.json"]);
        var config = store.Load();
        config.Projects.Add(new Project
        {
            Name = "Fotos", Source = "/data/fotos", Target = @"\\nas\backup", FolderFormat = FolderFormat.Snapshot,
            Versioning = VersioningMode.Timestamp, KeepVersions = 5, Excludes = ["*.tmp"],
            M365 = new M365ProjectConfig { TenantId = "t", Mailboxes = ["a@x.de"] },
        });
        config.Settings.Servers.Add(new ServerLocation { Name = "NAS", Host = "nas" });
        store.Save(config);

        // A second store on the same path proves the values come from the file and not from
        // memory.
        var loaded = new ConfigStore(store.FilePath).Load();
        var project = Assert.Single(loaded.Projects);
        Assert.Equal((config.Projects[0].Id, "Fotos", FolderFormat.Snapshot, VersioningMode.Timestamp, 5),
            (project.Id, project.Name, project.FolderFormat, project.Versioning, project.KeepVersions));
        Assert.Equal(["*.tmp"], project.Excludes);
        Assert.Equal(["a@x.de"], project.M365!.Mailboxes);
        Assert.Equal("nas", Assert.Single(loaded.Settings.Servers).Host);

        // Deleting a project is saving the config without it.
        loaded.Projects.Clear();
        store.Save(loaded);
        Assert.Empty(store.Load().Projects);
    }

    [Fact]
    public void HistoryIsNewestFirstAndCapped()
    {
        using var dir = new TempDir();
        var store = new ConfigStore(dir["config.json"]);
        var config = new AppConfig();
        // Two entries more than the limit. Each new entry goes to the front, and the oldest ones
        // are dropped.
        for (int i = 0; i < ConfigStore.HistoryLimit + 2; i++)
            store.AppendHistory(new HistoryEntry { Label = $"v{i}", State = RunState.Ok }, "p1", config);

        var history = store.Load().History["p1"];
        Assert.Equal(ConfigStore.HistoryLimit, history.Count);
        // The last entry written, v(limit+1), heads the list.
        Assert.Equal($"v{ConfigStore.HistoryLimit + 1}", history[0].Label);
    }

    [Fact]
    public void BrokenConfigLoadsAsDefaultsAndIsKeptAside()
    {
        using var dir = new TempDir();
        var path = dir.Write("config.json", "{ not json");
        var config = new ConfigStore(path).Load();
        Assert.Empty(config.Projects);
        // The unreadable file is copied aside with its content unchanged, and loading falls back
        // to an empty default config.
        Assert.Equal("{ not json", File.ReadAllText(dir["config.broken.json"]));
    }

    [Fact]
    public void LegacyImportBecomesTheCurrentConfig()
    {
        using var dir = new TempDir();
        var legacy = dir.Write("old.json",
            """{"projects":[{"id":"abc","name":"Alt","versioning":"single","type":"folder"}],"history":{"abc":[{"state":"ok","label":"aktuell"}]}}""");
        var store = new ConfigStore(dir["config.json"]);
        store.ImportLegacy(legacy);

        var config = store.Load();
        // The legacy lowercase value "single" maps onto the VersioningMode enum.
        Assert.Equal(VersioningMode.Single, Assert.Single(config.Projects).Versioning);
        Assert.Equal("aktuell", Assert.Single(config.History["abc"]).Label);
        // A JSON array in place of an object cannot be imported and throws.
        Assert.ThrowsAny<Exception>(() => store.ImportLegacy(dir.Write("bad.json", "[1]")));
    }
}
