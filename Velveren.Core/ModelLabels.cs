/*
 * Extension methods that map each selection enum to the German label shown in the UI.
 */
namespace Velveren.Core;

/// <summary>Deutsche Bezeichnungen der Auswahllisten.</summary>
public static class ModelLabels
{
    /// <summary>
    /// Any value without a case here displays its raw enum name through ToString.
    /// </summary>
    public static string Label(this VersioningMode m) => m switch
    {
        VersioningMode.Version => "Versionen (v1, v2, …)",
        VersioningMode.Single => "Eine Datei (ersetzen)",
        VersioningMode.Timestamp => "Zeitstempel im Namen",
        _ => m.ToString()
    };

    public static string Label(this CompressionChoice c) => c switch
    {
        CompressionChoice.Fast => "Schnell",
        CompressionChoice.Normal => "Normal",
        CompressionChoice.Max => "Maximal",
        _ => c.ToString()
    };

    public static string Label(this SourceKind k) => k switch
    {
        SourceKind.Folder => "Ordner auf dem PC",
        SourceKind.M365 => "Microsoft 365 (Postfächer)",
        _ => k.ToString()
    };

    public static string Label(this FolderFormat f) => f switch
    {
        FolderFormat.Snapshot => "Snapshots (platzsparend, empfohlen)",
        FolderFormat.Zip => "ZIP-Archive (ohne Velveren lesbar)",
        _ => f.ToString()
    };

    public static string Label(this TargetKind k) => k switch
    {
        TargetKind.Folder => "Ordner (NAS-Freigabe, Festplatte)",
        TargetKind.VaultAgent => "Mein NAS (Velveren Vault Agent)",
        _ => k.ToString()
    };
}
