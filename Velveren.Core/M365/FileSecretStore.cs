namespace Velveren.Core.M365;

/// <summary>
/// One file per item in a per-user folder (by default under the local application data). Used
/// where there is no Windows Credential Manager.
/// </summary>
public sealed class FileSecretStore(string? folder) : ISecretStore
{
    private readonly string _folder = folder ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Velveren", "secrets");

    private string PathFor(string item) => Path.Combine(_folder, Uri.EscapeDataString(item));

    public void Store(string item, string secret)
    {
        Directory.CreateDirectory(_folder);
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var writer = new StreamWriter(PathFor(item), options);
        writer.Write(secret);
    }

    public string? Load(string item)
    {
        try { return File.ReadAllText(PathFor(item)); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    public bool Available(string item) => Load(item) != null;
}
