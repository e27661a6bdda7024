// Stand-in for the NAS that the agent installer talks to over SSH: an ISshCommandRunner that
// answers the installer's commands the way a NAS with Docker would, over a temp folder that plays
// the NAS's file system. Downloads are real (HTTP on 127.0.0.1), checksums are computed, and
// "docker" keeps its loaded images and the running container's mounts in memory.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Velveren.Core.Cloud;

namespace Velveren.Stubs;

public sealed class NasRunner(string root) : ISshCommandRunner
{
    public string Architecture { get; set; } = "x86_64";
    public bool Docker { get; set; } = true;
    public List<string> Commands { get; } = [];
    public HashSet<string> Images { get; } = [];
    /// <summary>The container's mounts, container path → NAS path; null when none runs.</summary>
    public Dictionary<string, string>? Container { get; private set; }

    /// <summary>Where a NAS path lies in the temp folder.</summary>
    public string Local(string nasPath) => Path.Combine(root, nasPath.TrimStart('/'));

    public async Task<(int ExitCode, string Output)> RunAsync(string command)
    {
        Commands.Add(command);
        var quoted = Regex.Matches(command, @"'((?:[^']|'\\'')*)'").Select(m => m.Groups[1].Value.Replace("'\\''", "'")).ToList();
        var docker = command.Replace("sudo -n docker", "docker");
        if (command == "uname -m") return (0, Architecture + "\n");
        if (docker.StartsWith("docker version")) return Docker ? (0, "ok\n") : (1, "");
        if (command.StartsWith("mkdir -p "))
        {
            Directory.CreateDirectory(Local(quoted[0]));
            return (0, "ok\n");
        }
        if (command.StartsWith("test -d ")) return Directory.Exists(Local(quoted[0])) ? (0, "ok\n") : (1, "");
        if (command.StartsWith("curl "))
        {
            try
            {
                using var http = new HttpClient();
                Directory.CreateDirectory(Path.GetDirectoryName(Local(quoted[1]))!);
                await File.WriteAllBytesAsync(Local(quoted[1]), await http.GetByteArrayAsync(quoted[0]));
                return (0, "");
            }
            catch (HttpRequestException e) { return (6, e.Message); }
        }
        if (command.StartsWith("sha256sum "))
        {
            var file = Local(quoted[0]);
            if (!File.Exists(file)) return (1, "");
            return (0, $"{Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(file))).ToLowerInvariant()}  {quoted[0]}\n");
        }
        if (command.StartsWith("rm -f "))
        {
            File.Delete(Local(quoted[0]));
            return (0, "");
        }
        if (!Docker) return (127, "docker: command not found");
        if (docker.StartsWith("docker load -i "))
        {
            var file = Local(quoted[0]);
            if (!File.Exists(file)) return (1, "open: no such file or directory");
            var image = File.ReadAllText(file).Split(' ')[0];
            Images.Add(image);
            File.Delete(file);
            return (0, $"Loaded image: {image}\n");
        }
        if (docker.Contains("docker run -d --name velveren-vault"))
        {
            Container = null;
            if (!Images.Contains(quoted[^1])) return (125, $"Unable to find image '{quoted[^1]}' locally");
            Container = Regex.Matches(docker, @"-v '((?:[^']|'\\'')*)':(/\w+)").ToDictionary(m => m.Groups[2].Value, m => m.Groups[1].Value);
            return (0, GraphTenant.NewId() + "\n");
        }
        if (docker.StartsWith("docker inspect"))
            return Container is { } mounts ? (0, string.Concat(mounts.Select(m => $"{m.Key}={m.Value}\n"))) : (1, "Error: No such object: velveren-vault");
        if (docker.StartsWith("docker rm -f velveren-vault"))
        {
            Container = null;
            return (0, "");
        }
        return (127, "sh: unbekannter Befehl");
    }
}
