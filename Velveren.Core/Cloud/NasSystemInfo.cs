namespace Velveren.Core.Cloud;

/// <summary>What a NAS's name tells about its system, and the system's own words for Docker and storage.</summary>
public static class NasSystemInfo
{
    /// <summary>Guessed from a host or service name; null when nothing fits.</summary>
    public static NasSystem? Guess(string name)
    {
        var n = name.ToLowerInvariant();
        if (n.Contains("synology") || n.Contains("diskstation") || n.Contains("rackstation")) return NasSystem.Synology;
        if (n.Contains("qnap") || n.StartsWith("ts-") || n.StartsWith("tvs-")) return NasSystem.Qnap;
        if (n.Contains("unraid") || n == "tower") return NasSystem.Unraid;
        if (n.Contains("truenas") || n.Contains("freenas")) return NasSystem.Truenas;
        return null;
    }

    /// <summary>Where Docker comes from on the system, for the message when it is missing.</summary>
    public static string DockerHint(NasSystem system) => system switch
    {
        NasSystem.Synology => "Docker fehlt: im DSM-Paket-Zentrum „Container Manager“ installieren.",
        NasSystem.Qnap => "Docker fehlt: im App Center „Container Station“ installieren.",
        NasSystem.Unraid => "Docker ist aus: unter Einstellungen › Docker „Docker aktivieren“ einschalten.",
        NasSystem.Truenas => "Docker fehlt: unter „Apps“ einen Pool für Apps auswählen, dann läuft Docker.",
        _ => "Docker ist auf diesem NAS nicht verfügbar – bitte Docker installieren.",
    };

    /// <summary>What the system's data folders look like, for the message when one is missing.</summary>
    public static string StorageHint(NasSystem system) => system switch
    {
        NasSystem.Synology => "Auf Synology liegen freigegebene Ordner unter /volume1/… (z. B. /volume1/backup).",
        NasSystem.Qnap => "Auf QNAP liegen freigegebene Ordner unter /share/… (z. B. /share/Backup).",
        NasSystem.Unraid => "Auf Unraid liegen Freigaben unter /mnt/user/… (z. B. /mnt/user/backup).",
        NasSystem.Truenas => "Auf TrueNAS liegen Datasets unter /mnt/<Pool>/… (z. B. /mnt/tank/backup).",
        _ => "Bitte den vollständigen Pfad eines vorhandenen Ordners auf dem NAS angeben.",
    };
}
