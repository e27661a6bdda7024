/*
 * Installs the agent on a NAS over SSH as a fixed chain of remote shell commands: checking the CPU
 * architecture, finding Docker, checking the folders, downloading, verifying the SHA-256 checksum,
 * loading the image, starting the container and checking its mounts. Each step reports a German
 * progress title and stops with a BackupException if it fails. Later steps reuse the Docker prefix
 * and archive path chosen earlier. Commands go through an ISshCommandRunner. The SSH.NET runner
 * keeps one pooled connection and pins the host key it saw first.
 */
namespace Velveren.Core.Cloud;

/// <summary>One action of the (additive) Docker-agent install.</summary>
public sealed record AgentInstallStep(AgentInstallStep.Kind Id, string Command, string Title)
{
    public enum Kind
    {
        Architecture, Docker, Folder, Download, Checksum, Load, Run, Verify
    }
}

/// <summary>
/// Installs the velveren/vault agent on the NAS via SSH. The installation is
/// additive and verifies the transfer; a non-zero exit code becomes a
/// legible exception.
/// </summary>
public sealed class AgentSshInstaller
{
    private readonly AgentInstallPlan _plan;
    private readonly AgentRelease _release;
    private readonly ISshCommandRunner _runner;

    public AgentSshInstaller(AgentInstallPlan plan, AgentRelease release, ISshCommandRunner runner)
    {
        _plan = plan;
        _release = release;
        _runner = runner;
    }

    /// <summary>
    /// Steps run strictly in order, and the first failure throws. The progress callback gets only
    /// each step's title, before that step runs.
    /// </summary>
    public async Task InstallAsync(Action<string>? progress = null)
    {
        void Step(string title) => progress?.Invoke(title);

        // 1) architecture -----------------------------------------------
        Step("Prozessor-Architektur prüfen");
        // A failed command or empty output means the remote side is not a usable shell.
        var (archExit, arch) = await _runner.RunAsync("uname -m");
        arch = arch.Trim().ToLowerInvariant();
        if (archExit != 0 || arch.Length == 0)
        {
            throw new BackupException("Das Gerät antwortet nicht wie erwartet auf Befehle – ist das wirklich ein NAS mit SSH-Zugang?");
        }
        // Checked before the x86 test, so ARM devices such as "armv7l" or "aarch64" get their own
        // message instead of the generic unknown-architecture one.
        if (arch.Contains("aarch64") || arch.Contains("arm"))
        {
            throw new BackupException(
                $"Dieses NAS hat einen ARM-Prozessor ({arch}). Das Agent-Paket gibt es zurzeit nur für x86_64/amd64 – ein ARM-Paket folgt.");
        }
        if (!arch.Contains("x86_64") && !arch.Contains("amd64"))
        {
            throw new BackupException(
                $"Unbekannte Prozessor-Architektur „{arch}“ – das Agent-Paket gibt es zurzeit nur für x86_64/amd64.");
        }

        // 2) Docker -----------------------------------------------------
        Step("Docker prüfen");
        var docker = "docker";
        // "ok" is echoed only when "docker version" succeeds, so the output decides and the exit
        // code is not read.
        var (dockerExit, dockerOut) = await _runner.RunAsync("docker version >/dev/null 2>&1 && echo ok");
        if (!dockerOut.Contains("ok"))
        {
            // sudo -n fails instead of waiting for a password prompt. On success, every later
            // Docker command is prefixed with "sudo -n".
            var (sudoExit, sudoOut) = await _runner.RunAsync("sudo -n docker version >/dev/null 2>&1 && echo ok");
            if (!sudoOut.Contains("ok"))
            {
                throw new BackupException(NasSystemInfo.DockerHint(_plan.System) +
                    " Falls Docker läuft: mit einem Administrator-Konto anmelden (z. B. root oder admin).");
            }
            docker = "sudo -n docker";
        }

        // 3) folders ----------------------------------------------------
        Step("Ordner prüfen");
        // Only the data folder must already exist. The state folder is created below.
        var (dataExit, dataOut) = await _runner.RunAsync($"test -d {Quote(_plan.DataPath)} && echo ok");
        if (!dataOut.Contains("ok"))
        {
            throw new BackupException(
                $"Den Ordner {_plan.DataPath} gibt es auf dem NAS nicht. {NasSystemInfo.StorageHint(_plan.System)}");
        }
        // Tries a plain mkdir, then sudo. The final test -d decides either way, so an existing
        // folder also passes.
        var (stateExit, stateOut) = await _runner.RunAsync(
            $"mkdir -p {Quote(_plan.StatePath)} 2>/dev/null " +
            $"|| sudo -n mkdir -p {Quote(_plan.StatePath)} 2>/dev/null; " +
            $"test -d {Quote(_plan.StatePath)} && echo ok");
        if (!stateOut.Contains("ok"))
        {
            throw new BackupException(
                $"Der Ordner {_plan.StatePath} für den Agent-Zustand liess sich nicht anlegen – bitte den Pfad prüfen.");
        }

        // 4) download ---------------------------------------------------
        Step("Agent-Paket herunterladen");
        // Quoted once here and reused unquoted in every later command. The release version in the
        // name keeps archives of different versions apart.
        var archive = Quote("/tmp/velveren-vault-" + _release.Version + ".tar.gz");
        // curl -f turns HTTP errors into a non-zero exit, which hands over to wget. The reported
        // exit code is the one from the last command that ran.
        var (dlExit, _) = await _runner.RunAsync(
            $"curl -fsSL {Quote(_release.Url)} -o {archive} 2>/dev/null " +
            $"|| wget -qO {archive} {Quote(_release.Url)}");
        if (dlExit != 0)
        {
            throw new BackupException("Das NAS kann das Agent-Paket nicht von velveren.ch laden – hat es Internet-Zugang?");
        }

        // 5) checksum ---------------------------------------------------
        Step("Prüfsumme kontrollieren");
        var (sumExit, sumOut) = await _runner.RunAsync($"sha256sum {archive} 2>/dev/null " +
                                                       $"|| busybox sha256sum {archive} 2>/dev/null");
        // sha256sum prints "hash  path", so the first non-empty token is the hash. For example,
        // "3fa9…  /tmp/velveren-vault-1.2.tar.gz" gives "3fa9…". The comparison ignores case.
        var sum = sumOut.Split([' ', '\t', '\n']).FirstOrDefault(p => p.Length > 0) ?? "";
        if (sumExit != 0 || sum.Length == 0)
        {
            // The archive is deleted before throwing, so a bad download never reaches docker load.
            await _runner.RunAsync("rm -f " + archive);
            throw new BackupException("Die Prüfsumme des Downloads liess sich auf dem NAS nicht berechnen (sha256sum fehlt?) – das Agent-Paket wurde nicht installiert.");
        }
        if (!sum.Equals(_release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            await _runner.RunAsync("rm -f " + archive);
            throw new BackupException("Die Prüfsumme des Downloads stimmt nicht – Übertragung beschädigt. Bitte erneut versuchen.");
        }

        // 6) load -------------------------------------------------------
        Step("Image laden");
        // The archive is removed only after a successful load. If the load fails, the file stays
        // in /tmp.
        var (loadExit, loadOut) = await _runner.RunAsync($"{docker} load -i {archive} && rm -f {archive}");
        if (loadExit != 0)
        {
            throw new BackupException("„docker load“ ist fehlgeschlagen: " + Brief(loadOut));
        }

        // 7) run --------------------------------------------------------
        Step("Agent starten");
        // Any old container with the same name is removed first, with errors ignored, so the run
        // does not clash on the name. Only docker run's exit code is checked.
        var (runExit, runOut) = await _runner.RunAsync(
            $"{docker} rm -f velveren-vault >/dev/null 2>&1; " +
            $"{docker} run -d --name velveren-vault --network host --stop-timeout 60 --restart unless-stopped " +
            $"-v {Quote(_plan.DataPath)}:/data -v {Quote(_plan.StatePath)}:/state " +
            Quote("velveren/vault:" + _release.Version));
        if (runExit != 0)
        {
            throw new BackupException("Der Agent liess sich nicht starten: " + Brief(runOut));
        }

        // 8) verify -----------------------------------------------------
        Step("Volumes kontrollieren");
        // The quadruple braces in the interpolated string become the Go template {{range
        // .Mounts}}…{{end}}. It prints one "destination=source" line per mount, such as
        // "/data=/volume1/backup".
        var (inspectExit, inspectOut) = await _runner.RunAsync(
            $"{docker} inspect --format '{{{{range .Mounts}}}}{{{{printf \"%s=%s\\n\" .Destination .Source}}}}{{{{end}}}}' velveren-vault");
        var mounts = inspectOut.Split('\n').Select(l => l.Trim()).ToArray();
        foreach (var (target, source) in new[] { ("/data", _plan.DataPath), ("/state", _plan.StatePath) })
        {
            // Needs an exact string match, so a source Docker reports differently from the plan
            // path, for example with a trailing slash, also counts as a miss. Any miss removes the
            // container again.
            if (inspectExit != 0 || !mounts.Contains($"{target}={source}"))
            {
                await _runner.RunAsync($"{docker} rm -f velveren-vault >/dev/null 2>&1");
                throw new BackupException(
                    $"Der Container lief, aber {target} zeigte nicht auf {source} – die Sicherungen wären im Container " +
                    "gelandet statt auf dem NAS. Der Agent wurde wieder entfernt; bitte erneut versuchen und den Pfad prüfen.");
            }
        }
    }

    /// <summary>docker can print a wall of usage text on errors – only the
    /// last relevant line, at most 200 characters.</summary>
    private static string Brief(string output)
    {
        // Picks the last non-empty line that is neither a "--help" hint nor a "Usage:" line. If
        // none fits, it takes the last line, or "keine Ausgabe" for empty output. The result is
        // cut to 200 characters.
        var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var hit = lines.LastOrDefault(l => !l.Contains("--help") && !l.StartsWith("Usage:")) ?? lines.LastOrDefault() ?? "keine Ausgabe";
        return hit.Length <= 200 ? hit : hit[..200];
    }

    /// <summary>Single-quotes a value for the remote shell.</summary>
    private static string Quote(string value) => "'" + (value ?? "").Replace("'", "'\\''") + "'";
}

/// <summary>SSH.NET-backed runner for the bootstrap (one pooled connection).</summary>
public sealed class SshNetCommandRunner(string host, string user, string password, int port = 22) : ISshCommandRunner, IDisposable
{
    private readonly string _host = host;
    private readonly int _port = port;
    private readonly string _user = user;
    private readonly string _password = password;
    /// <summary>
    /// Shared by all calls and replaced only under _lock.
    /// </summary>
    private Renci.SshNet.SshClient? _client;
    /// <summary>
    /// SHA-256 fingerprint from the first successful handshake. It is kept across reconnects and
    /// Dispose for the whole life of this runner.
    /// </summary>
    private string? _hostKey;
    private readonly object _lock = new();

    public Task<(int ExitCode, string Output)> RunAsync(string command)
    {
        // SSH.NET's Execute blocks, so each command runs on the thread pool.
        return Task.Run(() =>
        {
            try
            {
                var client = Connect();
                using var cmd = client.CreateCommand(command);
                cmd.CommandTimeout = TimeSpan.FromMinutes(5);
                var output = cmd.Execute();
                var error = cmd.Error;
                // Stdout and stderr are joined into one string. A missing exit status becomes -1,
                // which callers treat as failure.
                return (cmd.ExitStatus ?? -1, output + error);
            }
            catch (Renci.SshNet.Common.SshAuthenticationException)
            {
                // Dropping the client makes the next call connect afresh instead of reusing a
                // broken session.
                Dispose();
                throw new BackupException(
                    "SSH-Anmeldung abgelehnt – Benutzername oder Passwort stimmen nicht (bei Unraid: „root“ mit dem Passwort der Weboberfläche).");
            }
            catch (Exception ex) when (ex is Renci.SshNet.Common.SshConnectionException or System.Net.Sockets.SocketException
                or Renci.SshNet.Common.ProxyException or InvalidOperationException)
            {
                Dispose();
                throw new BackupException(
                    $"Keine SSH-Verbindung zu {_host} (Port {_port}). " +
                    "Ist SSH auf dem NAS eingeschaltet?");
            }
        });
    }

    /// <summary>The pooled client, reconnecting when the session has died
    /// (NAS reboot, Wi-Fi blip).</summary>
    private Renci.SshNet.SshClient Connect()
    {
        lock (_lock)
        {
            // Reuses a live session. A dead one is disposed and replaced.
            if (_client is { IsConnected: true })
            {
                return _client;
            }
            _client?.Dispose();
            var client = new Renci.SshNet.SshClient(new Renci.SshNet.ConnectionInfo(_host, _port, _user,
                new Renci.SshNet.PasswordAuthenticationMethod(_user, _password))
            { Timeout = TimeSpan.FromSeconds(10) });
            // The NAS's host key from the first connection is kept, so a reconnect that meets
            // another key stops before the password is sent and commands run elsewhere.
            var trusted = true;
            // The first handshake stores its fingerprint through ??=, and later ones must match
            // it. On a mismatch, CanTrust is false and the trusted flag records the cause for the
            // catch below.
            client.HostKeyReceived += (_, e) => e.CanTrust = trusted = (_hostKey ??= e.FingerPrintSHA256) == e.FingerPrintSHA256;
            // Only a rejected host key is turned into the key-change message. Other connection
            // errors go on to RunAsync's handlers.
            try { client.Connect(); }
            catch (Renci.SshNet.Common.SshConnectionException) when (!trusted)
            {
                client.Dispose();
                throw new BackupException(
                    $"{_host} meldet sich mit einem anderen SSH-Schlüssel als zuvor – die Installation wurde abgebrochen, damit das Passwort an kein fremdes Gerät geht.");
            }
            _client = client;
            return client;
        }
    }

    /// <summary>
    /// Takes the same lock as Connect. A later RunAsync simply opens a new connection, which still
    /// has to match the stored host key.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
