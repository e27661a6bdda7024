/*
 * Edits the application settings in a three-tab sheet, holding pending values in fields and
 * passing them to AppState.SaveSettings only from Save. Every change rebuilds the whole content
 * from those fields, so each text box writes back on every keystroke to survive the rebuild. Some
 * actions apply immediately instead of waiting for Save: the appearance choice stores the
 * preferences and re-themes the window, and cloud pairing, unpairing, license changes and
 * configuration import call AppState straight away. Their outcome appears in one shared message
 * line, coloured by _messageIsError.
 */
using Velveren.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Velveren.App;

/// <summary>
/// Einstellungen in drei Reitern: Allgemein (Server, Ausschlüsse, Benachrichtigungen, Autostart,
/// Darstellung, Import), Microsoft 365 (App-Registrierung) und „Velveren-Konto“ (Kopplung mit dem
/// Portal, Lizenzschlüssel, Recovery-Code).
/// </summary>
public sealed class SettingsSheet : ContentControl
{
    private readonly MainWindow _window;
    private AppState State => _window.State;
    /// <summary>
    /// 0 is the general tab, 1 is Microsoft 365 and 2 is the account tab; any other value shows the
    /// general tab.
    /// </summary>
    private int _tab;
    private readonly List<ServerLocation> _servers;
    private string _excludesText;
    private bool _notifyAuto, _launchAtLogin;
    private string _m365ClientId;
    /// <summary>
    /// Read from the stored preferences rather than State.Config, because the appearance is saved
    /// separately from the other settings.
    /// </summary>
    private string _appearance = AppState.Prefs.Load().Appearance;
    /// <summary>
    /// These start empty each time the sheet opens and never go through Save.
    /// </summary>
    private string _cloudServer = "", _cloudCode = "", _licenseKey = "";
    private bool _busy;
    private string? _message;
    /// <summary>
    /// Selects the bad or the good colour for _message.
    /// </summary>
    private bool _messageIsError;

    public SettingsSheet(MainWindow window, int tab)
    {
        _window = window;
        _tab = tab;
        var s = State.Config.Settings;
        // The sheet edits copies; only "Speichern" hands them to AppState.SaveSettings.
        _servers = s.Servers.Select(x => new ServerLocation { Id = x.Id, Name = x.Name, Host = x.Host }).ToList();
        _excludesText = string.Join(", ", s.DefaultExcludes);
        _notifyAuto = s.NotifyAuto;
        _launchAtLogin = s.LaunchAtLogin;
        _m365ClientId = s.M365App.ClientId;
        Build();
    }

    private void Build()
    {
        var body = Ui.VStack(18, Ui.Segmented(["Allgemein", "Microsoft 365", "Velveren-Konto"], _tab, i =>
        {
            // Switching tabs clears the message, so the result of one tab's action does not linger
            // on another.
            _tab = i;
            _message = null;
            Build();
        }));
        body.Children.Add(_tab switch { 1 => M365Tab(), 2 => AccountTab(), _ => GeneralTab() });
        if (_message is not null) body.Children.Add(Ui.Label(_message, 12, _messageIsError ? Ui.BadColor : Ui.GoodColor, wrap: true));
        // Schließen discards pending edits; only changes that were already applied immediately
        // remain.
        Content = Sheet.Chrome("Einstellungen", "Gilt für alle Projekte auf diesem PC", body,
            Sheet.Footer(Ui.RaisedButton("Schließen", _window.CloseSheet), Ui.PaperButton("Speichern", Save)));
    }

    private FrameworkElement GeneralTab()
    {
        var servers = Ui.VStack(8, Ui.SectionTitle("Server (NAS)"));
        foreach (var server in _servers)
        {
            var name = Ui.DarkTextBox("Name", server.Name);
            // Writes into the copied ServerLocation object itself; the name is kept as typed,
            // while the host is trimmed.
            name.TextChanged += (_, _) => server.Name = name.Text;
            var host = Ui.DarkTextBox("Host oder IP", server.Host, mono: true);
            host.TextChanged += (_, _) => server.Host = host.Text.Trim();
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(name);
            Grid.SetColumn(host, 1);
            row.Children.Add(host);
            // Removes the server only from the pending list; the stored settings change on Save.
            var remove = Ui.IconButton("\uE74D", () => { _servers.Remove(server); Build(); }, "Entfernen");
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            servers.Children.Add(row);
        }
        // A new server is kept by Save only once its host is non-empty.
        servers.Children.Add(Ui.RaisedButton("Server hinzufügen", () => { _servers.Add(new ServerLocation()); Build(); }));

        var excludes = Ui.DarkTextBox("z. B. node_modules, *.tmp", _excludesText, mono: true);
        excludes.TextChanged += (_, _) => _excludesText = excludes.Text;

        // Maps "light" to 1 and "dark" to 2; any other stored value, "system" included, selects 0.
        var appearance = Ui.Segmented(["System", "Hell", "Dunkel"], _appearance switch { "light" => 1, "dark" => 2, _ => 0 }, i =>
        {
            _appearance = i switch { 1 => "light", 2 => "dark", _ => "system" };
            // Saved to the preferences and applied right away, independent of Speichern, so the
            // window repaints in the new theme before the sheet is closed.
            var prefs = AppState.Prefs.Load();
            prefs.Appearance = _appearance;
            prefs.Save();
            Theme.Apply(_appearance);
            _window.OnThemeChanged();
            Build();
        });

        return Ui.VStack(18,
            Ui.Inset(servers),
            Ui.Inset(Ui.VStack(8, Ui.SectionTitle("Ausschlüsse für neue Projekte"), excludes)),
            Ui.Inset(Ui.VStack(10, Ui.SectionTitle("Verhalten"),
                Ui.DarkCheck("Nach automatischen Backups benachrichtigen", _notifyAuto, v => _notifyAuto = v),
                Ui.DarkCheck("Velveren bei der Anmeldung starten", _launchAtLogin, v => _launchAtLogin = v))),
            Ui.Inset(Ui.VStack(8, Ui.SectionTitle("Darstellung"), appearance)),
            Ui.Inset(Ui.VStack(8, Ui.SectionTitle("Übernahme"),
                Ui.Label("Projekte aus einer früheren Konfigurationsdatei übernehmen (ersetzt die aktuelle Konfiguration).", 11.5, Ui.MutedColor, wrap: true),
                Ui.RaisedButton("Konfiguration importieren …", () => _ = ImportAsync()))));
    }

    private FrameworkElement M365Tab()
    {
        var client = Ui.DarkTextBox("Anwendungs-ID (Client-ID)", _m365ClientId, mono: true);
        client.TextChanged += (_, _) => _m365ClientId = client.Text.Trim();
        return Ui.Inset(Ui.VStack(10, Ui.SectionTitle("App-Registrierung"),
            Ui.Label("Mit dieser App meldet sich der Administrator bei „Mit Microsoft 365 verbinden“ an; Projekte ohne eigene Client-ID erben sie.", 11.5, Ui.MutedColor, wrap: true),
            Ui.FieldLabel("Client-ID"), client));
    }

    private FrameworkElement AccountTab()
    {
        var account = Ui.VStack(10, Ui.SectionTitle("Velveren-Konto"));
        // When a pairing exists, its details and Entkoppeln are shown; otherwise the pairing form
        // is shown.
        if (State.CloudPairing is { } pairing)
        {
            account.Children.Add(Ui.Label($"Gekoppelt als „{pairing.DeviceName}“ · {pairing.Account}", 13));
            account.Children.Add(Ui.Label(pairing.Server, 11, Ui.DimColor, mono: true));
            // Unpairing takes effect immediately, with no confirmation and no need for Save.
            account.Children.Add(Ui.DangerButton("Entkoppeln", () => { State.CloudUnpair(); Build(); }));
        }
        else
        {
            var server = Ui.DarkTextBox("z. B. velveren.example", _cloudServer, mono: true);
            server.TextChanged += (_, _) => _cloudServer = server.Text;
            var code = Ui.DarkTextBox("Kopplungscode aus dem Portal", _cloudCode, mono: true);
            code.TextChanged += (_, _) => _cloudCode = code.Text;
            // The label and the enabled state follow _busy, so a second pairing cannot start while
            // one is running.
            var pair = Ui.PaperButton(_busy ? "Koppelt …" : "Koppeln", () => _ = PairAsync());
            pair.IsEnabled = !_busy;
            account.Children.Add(Ui.Label("Im Portal unter „Geräte“ einen Kopplungscode erzeugen und hier eingeben.", 11.5, Ui.MutedColor, wrap: true));
            account.Children.Add(Ui.FieldLabel("Portal"));
            account.Children.Add(server);
            account.Children.Add(Ui.FieldLabel("Code"));
            account.Children.Add(code);
            account.Children.Add(pair);
        }

        var license = Ui.VStack(10, Ui.SectionTitle("Lizenz"));
        // The expiry is converted to local time before it is formatted as day, month and year.
        license.Children.Add(State.Entitlement is { } e
            ? Ui.Label($"Plan „{e.Plan}“ · gültig bis {e.Expires.ToLocalTime():dd.MM.yyyy}", 13, Ui.GoodColor)
            : Ui.Label("Keine Lizenz aktiv.", 13, Ui.MutedColor));
        var key = Ui.DarkTextBox("Lizenzschlüssel", _licenseKey, mono: true);
        key.TextChanged += (_, _) => _licenseKey = key.Text;
        license.Children.Add(key);
        license.Children.Add(Ui.HStack(8, Ui.RaisedButton("Schlüssel anwenden", ApplyLicense),
            Ui.RaisedButton("Lizenz entfernen", () => { State.RemoveLicense(); Build(); })));

        var vault = Ui.VStack(8, Ui.SectionTitle("Recovery-Code"),
            Ui.Label("Mit diesem Code lassen sich verschlüsselte Sicherungen auf einem anderen PC öffnen. Ausdrucken und sicher aufbewahren.", 11.5, Ui.MutedColor, wrap: true),
            State.VaultRecoveryCode is { } recovery
                ? Ui.Label(recovery, 13, Ui.TextColor, mono: true, wrap: true)
                : Ui.Label("Noch kein Schlüssel – er entsteht mit der ersten verschlüsselten Sicherung.", 12, Ui.DimColor, wrap: true));
        return Ui.VStack(18, Ui.Inset(account), Ui.Inset(license), Ui.Inset(vault));
    }

    private async Task PairAsync()
    {
        _busy = true;
        // Rebuilt before awaiting, so the button shows "Koppelt …" and is disabled during the
        // call.
        Build();
        try
        {
            await State.CloudPairAsync(_cloudServer, _cloudCode);
            _message = "Dieser PC ist jetzt mit dem Konto gekoppelt.";
            _messageIsError = false;
            // The code is cleared only on success, so a mistyped code stays in the box for
            // correction.
            _cloudCode = "";
        }
        catch (Exception e)
        {
            _message = e.Message;
            _messageIsError = true;
        }
        _busy = false;
        Build();
    }

    private void ApplyLicense()
    {
        try
        {
            State.ApplyLicense(_licenseKey);
            _message = "Lizenz übernommen.";
            _messageIsError = false;
            // The key is cleared only on success, the same as the pairing code.
            _licenseKey = "";
        }
        catch (Exception e)
        {
            _message = e.Message;
            _messageIsError = true;
        }
        Build();
    }

    private async Task ImportAsync()
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".json");
        // In a desktop WinUI app the picker must be tied to a window handle before it can be
        // shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_window));
        // A cancelled pick returns null, and the method leaves without showing a message.
        if (await picker.PickSingleFileAsync() is not { } file) return;
        try
        {
            var count = State.ImportLegacyConfig(file.Path);
            // For example, 1 gives "1 Projekt" and 3 gives "3 Projekte".
            _message = $"{count} Projekt{(count == 1 ? "" : "e")} übernommen.";
            _messageIsError = false;
        }
        catch (Exception e)
        {
            _message = "Import fehlgeschlagen: " + e.Message;
            _messageIsError = true;
        }
        Build();
    }

    private void Save()
    {
        State.SaveSettings(new AppSettings
        {
            Servers = _servers.Where(s => s.Host.Length > 0).ToList(),
            DefaultExcludes = _excludesText.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(),
            NotifyAuto = _notifyAuto,
            LaunchAtLogin = _launchAtLogin,
            M365App = new M365AppSettings { ClientId = _m365ClientId, RedirectUri = State.Config.Settings.M365App.RedirectUri },
        });
        _window.CloseSheet();
    }
}
