using System.Runtime.CompilerServices;

namespace Velveren.Core.Tests;

/// <summary>A folder under the system temp folder, removed with the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("velveren-test-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    /// <summary>Writes a file (creating its folders) and returns its full path.</summary>
    public string Write(string relative, string content)
    {
        var full = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

static class TestSetup
{
    /// <summary>
    /// Secrets the code stores off Windows go to a per-user folder, and the stand-ins' certificates
    /// are trusted in the user's certificate store: for the tests both lie in a temp home folder,
    /// not in the real user profile.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepTheUserFolderOutOfIt()
    {
        var home = Directory.CreateTempSubdirectory("velveren-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(home, "data"));
    }
}
