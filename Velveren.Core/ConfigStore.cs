using System;
using System.IO;

namespace Velveren.Core;

/// <summary>
/// Laedt und speichert den gesamten Zustand als eine JSON-Datei (config.json).
/// Alle Zugriffe serialisieren; fehlende/kaputte Datei => leere Standardkonfiguration
/// (bei kaputter Datei wird sie sicherheitshalber nach *.broken.json kopiert).
/// </summary>
public sealed class ConfigStore
{
    /// <summary>Maximale Anzahl gespeicherter Lauf-Eintraege pro Projekt.</summary>
    public const int HistoryLimit = 300;

    private readonly object _lock = new();
    public string FilePath { get; }

    public ConfigStore(string? filePath = null)
    {
        // Defaults to config.json in a Velveren folder under the user's roaming application data.
        FilePath = filePath ?? Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Velveren", "config.json");
    }

    public AppConfig Load()
    {
        lock (_lock)
        {
            // A missing file and a failed read both start from an empty default config. A read
            // error does not create a broken copy.
            if (!File.Exists(FilePath)) return new AppConfig();
            string json;
            try { json = File.ReadAllText(FilePath); }
            catch (IOException) { return new AppConfig(); }

            try
            {
                return ConfigJson.Parse(json);
            }
            catch (Exception)
            {
                // The copy is named "config.broken.json". With overwrite disabled, the first
                // broken copy is kept and later ones fail quietly.
                var broken = Path.ChangeExtension(FilePath, "broken.json");
                try { File.Copy(FilePath, broken, overwrite: false); } catch (IOException) { }
                return new AppConfig();
            }
        }
    }

    public void Save(AppConfig cfg)
    {
        lock (_lock)
        {
            // The directory is created before the temp file is written, because WriteAllText does
            // not create folders.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = ConfigJson.Serialize(cfg);
            var tmp = FilePath + ".tmp";
            try
            {
                // Writing to a temp file and then swapping it in means a crash mid-write cannot
                // truncate the existing config.
                File.WriteAllText(tmp, json);
                if (File.Exists(FilePath))
                    File.Replace(tmp, FilePath, null);
                else
                    File.Move(tmp, FilePath);
            }
            catch (IOException)
            {
                // On an I/O failure the temp file is removed and the exception is swallowed, so
                // the caller is not told the save failed.
                try { File.Delete(tmp); } catch (IOException) { }
            }
        }
    }

    /// <summary>Haengt einen Lauf an die Historie des Projekts und kappt auf <see cref="HistoryLimit"/>.</summary>
    public void AppendHistory(HistoryEntry entry, string projectId, AppConfig config)
    {
        // The first entry for a project creates its list in the config.
        if (!config.History.TryGetValue(projectId, out var list))
        {
            list = new();
            config.History[projectId] = list;
        }
        // The newest entry goes first, so trimming from the end drops the oldest. For example, 301
        // entries are cut back to 300.
        list.Insert(0, entry);
        // The list is mutated before locking and saved under lock, so callers must not share one
        // AppConfig across threads.
        if (list.Count > HistoryLimit)
            list.RemoveRange(HistoryLimit, list.Count - HistoryLimit);
        Save(config);
    }

    /// <summary>
    /// Einmalige Migration: liest eine Legacy-Datei, speichert sie als aktuelle
    /// Konfiguration und liefert sie zurueck.
    /// </summary>
    public AppConfig ImportLegacy(string sourcePath)
    {
        var json = File.ReadAllText(sourcePath);
        // Unlike Load, a parse failure here propagates, and nothing is saved.
        var cfg = ConfigJson.Parse(json);
        Save(cfg);
        return cfg;
    }
}
