/*
 * Shows the user that a newer app version is available, with the installed assembly version next
 * to the offered one, and lets them dismiss the sheet or install now. The install button runs
 * InstallAsync, which awaits the installer download, starts the downloaded file and then exits the
 * app. A shared busy flag and disabled buttons block a second install and stop the sheet from
 * closing while the download runs. On failure, both are released and the error appears in the
 * status line.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Velveren.App;

/// <summary>
/// Update-Hinweis: zeigt an, dass eine neuere App‑Version bereitliegt, und
/// installiert sie auf Wunsch direkt.
/// </summary>
public sealed class UpdateSheet : UserControl
{
    private readonly MainWindow _window;
    private readonly Velveren.Core.UpdateInfo _update;
    private readonly TextBlock _status;
    private readonly Button _later;
    private readonly Button _install;
    /// <summary>
    /// Stays true from the start of InstallAsync until a failure, so a double click cannot start
    /// two installs and "Später" cannot close the sheet mid-download.
    /// </summary>
    private bool _busy;

    public UpdateSheet(MainWindow window, Velveren.Core.UpdateInfo update)
    {
        _window = window;
        _update = update;

        // Reads this assembly's own version; if it has none, the text shows a question mark
        // instead.
        var installed = GetType().Assembly.GetName().Version;
        var installedLabel = installed is null ? "?" : Velveren.Core.AppUpdate.Label(installed);

        _status = Ui.Label("", 12, Ui.MutedColor);
        _status.Visibility = Visibility.Collapsed;

        var body = Ui.VStack(14,
            Ui.Label($"Velveren {update.VersionLabel} steht auf velveren.example " +
                     $"bereit – installiert ist {installedLabel}.", 13),
            Ui.Label("Die Aktualisierung dauert weniger als eine Minute. Velveren wird dazu kurz " +
                     "beendet und startet danach automatisch neu.", 12, Ui.MutedColor),
            _status);

        _later = Ui.PaperButton("Später", () => { if (!_busy) _window.CloseSheet(); });
        // The returned task is discarded, so failures are only surfaced through InstallAsync's own
        // catch block.
        _install = Ui.RaisedButton("Jetzt aktualisieren", () => { _ = InstallAsync(); });

        Content = Sheet.Chrome("Update verfügbar", "Neue Version der Velveren-App",
            body, Sheet.Footer(_later, _install));
    }

    private async Task InstallAsync()
    {
        if (_busy) return;
        _busy = true;
        _later.IsEnabled = false;
        _install.IsEnabled = false;
        _status.Visibility = Visibility.Visible;
        _status.Text = "Update wird geladen …";
        try
        {
            var path = await Velveren.Core.AppUpdate.DownloadInstallerAsync(_update);
            _status.Text = "Installer wird gestartet …";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                Arguments = "/SILENT /CLOSEAPPLICATIONS",
                UseShellExecute = true,
            });
            // Velveren schliesst sich, damit der Installer keine gesperrte
            // EXE austauschen muss.
            Microsoft.UI.Xaml.Application.Current.Exit();
        }
        catch (Exception ex)
        {
            // Resets the flag and both buttons so the user can retry or close the sheet; the
            // status line stays visible, now in the error colour.
            _busy = false;
            _later.IsEnabled = true;
            _install.IsEnabled = true;
            _status.Foreground = Ui.Bad;
            _status.Text = "Download fehlgeschlagen: " + ex.Message +
                           " – bitte später erneut versuchen oder von velveren.example/download laden.";
        }
    }
}
