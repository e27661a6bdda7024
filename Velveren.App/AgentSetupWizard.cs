/*
 * Walks the user through three steps held in _step: finding the NAS, installing the agent over
 * SSH, and pairing. Every state change rebuilds the whole sheet from the fields. Each action
 * button starts RunAsync, which sets the busy flag and progress text, rebuilds, awaits the step's
 * work and turns any exception into the shown error. SearchAsync merges the subnet scan and mDNS
 * results into clickable choices. CheckAddressAsync and InstallAsync move on through GoPair or
 * GoInstall, and PairAsync hands the code to AppState and then calls the onDone callback.
 */
using Velveren.Core;
using Velveren.Core.Cloud;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Velveren.App;

/// <summary>
/// Richtet den Vault Agent ein: NAS finden (mDNS, Netzwerk-Suche oder Adresse), den Agent per SSH
/// installieren, wenn dort noch keiner antwortet, und mit dem Code koppeln, den das NAS anzeigt.
/// </summary>
public sealed class AgentSetupWizard : ContentControl
{
    /// <summary>
    /// The order must match the titles array in Build, which is indexed by (int)_step, so a new
    /// step also needs a new title there.
    /// </summary>
    private enum Step { Find, Install, Pair }

    private readonly MainWindow _window;
    private readonly Action _onDone;
    /// <summary>
    /// Read through the window on every access rather than stored, so the wizard always uses the
    /// window's current state object.
    /// </summary>
    private AppState State => _window.State;
    private Step _step = Step.Find;
    private string _address = "";
    private IReadOnlyList<DiscoveredAgent> _agents = [];
    private IReadOnlyList<DiscoveredNas> _devices = [];
    private NasSystem _system = NasSystem.Other;
    /// <summary>
    /// These fields outlive each rebuild: Build recreates every input box and seeds it from here,
    /// and the change handlers write back on each keystroke.
    /// </summary>
    private string _sshUser = "admin", _sshPassword = "", _dataPath = "";
    /// <summary>
    /// The _agentName default doubles as the fallback name that PairAsync uses when the box is
    /// cleared.
    /// </summary>
    private string _server = "", _agentName = "Mein NAS", _code = "";
    private bool _busy;
    /// <summary>
    /// _progress is only shown while _busy is set; a null _error means no error line.
    /// </summary>
    private string? _progress, _error;

    public AgentSetupWizard(MainWindow window, Action onDone)
    {
        _window = window;
        _onDone = onDone;
        Build();
    }

    private void Build()
    {
        // Any step other than Install or Pair falls back to the find step.
        var body = _step switch { Step.Install => InstallStep(), Step.Pair => PairStep(), _ => FindStep() };
        // The spinner row and the error line are appended below the step's own controls, so they
        // appear on whichever step is active.
        if (_busy) body.Children.Add(Ui.HStack(10, Ui.Spinner(), Ui.Label(_progress ?? "Bitte warten …", 12, Ui.MutedColor)));
        if (_error is not null) body.Children.Add(Ui.Label(_error, 12, Ui.BadColor, wrap: true));
        var titles = new[] { "1 · NAS finden", "2 · Agent installieren", "3 · Koppeln" };
        // Cancel calls _onDone directly and is never disabled, so the user can leave even while
        // work is still running.
        Content = Sheet.Chrome("Vault Agent einrichten", titles[(int)_step], body,
            Sheet.Footer(Ui.RaisedButton("Abbrechen", _onDone)));
    }

    private StackPanel FindStep()
    {
        var col = Ui.VStack(12, Ui.Label("Velveren sucht das NAS im Heimnetz. Alternativ die Adresse des NAS eingeben.", 12.5, Ui.MutedColor, wrap: true));
        // The task is discarded rather than awaited; RunAsync catches its own errors, so nothing
        // escapes the click handler.
        var search = Ui.PaperButton("Im Netzwerk suchen", () => _ = RunAsync("NAS werden gesucht …", SearchAsync));
        // Disabled while busy, so a second search cannot start on top of a running one.
        search.IsEnabled = !_busy;
        col.Children.Add(search);
        foreach (var agent in _agents)
            col.Children.Add(Choice($"{agent.Name} · Vault Agent {agent.Version}", agent.Host, "Koppeln", () => GoPair(agent.Server)));
        // The guess is shown only when present; a device without one is installed as
        // NasSystem.Other.
        foreach (var nas in _devices)
            col.Children.Add(Choice(nas.Name + (nas.Guess is { } g ? $" · {g}" : ""), nas.Host, "Agent installieren",
                () => GoInstall(nas.Host, nas.Guess ?? NasSystem.Other)));
        var address = Ui.DarkTextBox("z. B. 192.168.1.20 oder nas.local", _address, mono: true);
        var next = Ui.RaisedButton("Weiter", () => _ = RunAsync("Adresse wird geprüft …", CheckAddressAsync));
        // Weiter is enabled only when the trimmed address is non-empty and nothing is running.
        next.IsEnabled = !_busy && _address.Length > 0;
        // The handler updates the field and the button in place instead of rebuilding, because a
        // rebuild would replace the text box being typed in.
        address.TextChanged += (_, _) =>
        {
            _address = address.Text.Trim();
            next.IsEnabled = !_busy && _address.Length > 0;
        };
        col.Children.Add(Ui.FieldLabel("Adresse des NAS"));
        col.Children.Add(address);
        col.Children.Add(next);
        return col;
    }

    private StackPanel InstallStep()
    {
        var user = Ui.DarkTextBox("Benutzer", _sshUser, mono: true);
        user.TextChanged += (_, _) => _sshUser = user.Text.Trim();
        var password = Ui.DarkPasswordBox("Passwort");
        // Seeded from the field because a busy or error rebuild recreates the box, and the typed
        // password would otherwise be lost.
        password.Password = _sshPassword;
        password.PasswordChanged += (_, _) => _sshPassword = password.Password;
        var data = Ui.DarkTextBox("Ordner für die Sicherungen", _dataPath, mono: true);
        data.TextChanged += (_, _) => _dataPath = data.Text.Trim();
        var install = Ui.PaperButton("Installieren", () => _ = RunAsync("Installation wird vorbereitet …", InstallAsync));
        install.IsEnabled = !_busy;
        return Ui.VStack(10,
            Ui.Label($"Auf {_address} antwortet noch kein Vault Agent. Velveren installiert ihn per SSH als Docker-Container – bestehende Daten bleiben unberührt.", 12.5, Ui.MutedColor, wrap: true),
            Ui.FieldLabel("SSH-Benutzer (Administrator)"), user, Ui.FieldLabel("SSH-Passwort"), password,
            Ui.FieldLabel("Ordner auf dem NAS"), data,
            Ui.Label(NasSystemInfo.StorageHint(_system), 11, Ui.DimColor, wrap: true),
            install);
    }

    private StackPanel PairStep()
    {
        var name = Ui.DarkTextBox("Name", _agentName);
        name.TextChanged += (_, _) => _agentName = name.Text.Trim();
        var code = Ui.DarkTextBox("Kopplungscode", _code, mono: true);
        // Unlike the name, the code is stored untrimmed.
        code.TextChanged += (_, _) => _code = code.Text;
        var pair = Ui.PaperButton("Koppeln", () => _ = RunAsync("Kopplung läuft …", PairAsync));
        pair.IsEnabled = !_busy;
        return Ui.VStack(10,
            Ui.Label($"Der Agent unter {_server} zeigt einen Kopplungscode an (in den Container-Protokollen bzw. auf der Seite des Agents). Code hier eingeben.", 12.5, Ui.MutedColor, wrap: true),
            Ui.FieldLabel("Name des NAS"), name, Ui.FieldLabel("Code"), code, pair);
    }

    private static Grid Choice(string title, string host, string action, Action onClick)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Ui.VStack(2, Ui.Label(title, 13, semibold: true), Ui.Label(host, 11, Ui.DimColor, mono: true)));
        var button = Ui.RaisedButton(action, onClick);
        button.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        return grid;
    }

    /// <summary>
    /// Stores the agent URL that PairStep shows and PairAsync uses, and clears any error from the
    /// previous step.
    /// </summary>
    private void GoPair(string server)
    {
        _server = server;
        _step = Step.Pair;
        _error = null;
        Build();
    }

    private void GoInstall(string host, NasSystem system)
    {
        // The address is overwritten with the chosen host, so the install text and the SSH target
        // are the same machine.
        _address = host;
        _system = system;
        _step = Step.Install;
        _error = null;
        Build();
    }

    /// <summary>Runs one step in the background; its errors are shown, never thrown.</summary>
    private async Task RunAsync(string progress, Func<Task> work)
    {
        // Rebuilt before the work starts, so the spinner shows and the step's buttons turn
        // disabled at once.
        _busy = true;
        _progress = progress;
        _error = null;
        Build();
        try { await work(); }
        catch (Exception e) { _error = e.Message; }
        // Reset after success and after failure alike; if the work already called GoPair or
        // GoInstall, this final rebuild shows the new step without the spinner.
        _busy = false;
        Build();
    }

    /// <summary>
    /// Progress callbacks may arrive off the UI thread, so the update and rebuild are queued onto
    /// this control's dispatcher.
    /// </summary>
    private void Progress(string text) => DispatcherQueue.TryEnqueue(() => { _progress = text; Build(); });

    private async Task SearchAsync()
    {
        // The mDNS browse starts first and runs for three seconds alongside the subnet scan; it is
        // awaited only after the scan returns.
        var browse = NasDiscovery.BrowseAsync(TimeSpan.FromSeconds(3));
        // p is a fraction formatted as a whole percentage; for example, 0.42 shows as 42 percent.
        var (agents, devices) = await SubnetScan.ScanAsync(p => Progress($"Netzwerk wird durchsucht … {p:P0}"));
        var mdns = await browse;
        _agents = agents;
        _devices = [.. devices.Concat(mdns.Where(m => devices.All(d => d.Host != m.Host) && agents.All(a => a.Host != m.Host)))];
        // This is set as an error message rather than thrown, so the empty lists still render with
        // the hint.
        if (_agents.Count == 0 && _devices.Count == 0) _error = "Kein NAS gefunden. Bitte die Adresse eingeben.";
    }

    private async Task CheckAddressAsync()
    {
        // The same URL shape that InstallAsync later passes to GoPair: https, the typed address
        // and the agent port.
        var server = $"https://{_address}:{SubnetScan.AgentPort}";
        try
        {
            // If the agent answers, pairing starts; a BackupException means no agent responded, so
            // the wizard moves to install with a system guessed from the address. Other exceptions
            // reach RunAsync and show as the error.
            await AgentPairingClient.HelloAsync(server);
            GoPair(server);
        }
        catch (BackupException) { GoInstall(_address, NasSystemInfo.Guess(_address) ?? NasSystem.Other); }
    }

    private async Task InstallAsync()
    {
        // Checked before any network work, and thrown so RunAsync shows it as the error line.
        if (_dataPath.Length == 0) throw new BackupException("Bitte den Ordner für die Sicherungen angeben.");
        var release = await AgentRelease.FetchAsync();
        // The SSH runner is disposed when the method leaves, whether the install succeeded or
        // threw.
        using var runner = new SshNetCommandRunner(_address, _sshUser, _sshPassword);
        await new AgentSshInstaller(AgentInstallPlan.For(_system, _dataPath), release, runner).InstallAsync(Progress);
        // After a successful install, pairing targets the freshly installed agent on the same
        // address and port.
        GoPair($"https://{_address}:{SubnetScan.AgentPort}");
    }

    private async Task PairAsync()
    {
        // An empty name falls back to "Mein NAS".
        await State.AgentPairAsync(_server, _code, _agentName.Length > 0 ? _agentName : "Mein NAS");
        // Called only after pairing succeeded; a failure leaves the wizard on the pair step with
        // the error shown.
        _onDone();
    }
}
