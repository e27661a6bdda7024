namespace Velveren.Core.Cloud;

/// <summary>
/// Führt Aufträge aus, die per Fernzugriff angenommen wurden – ein Typ je Art, mit Ausgang gemeldet,
/// sobald er feststeht. Was an der App hängt (Dateidialog, Lauf, Wiederherstellung) kommt als Aufgabe
/// herein: diese Schicht kennt es nicht, und sie soll es nicht kennenlernen müssen.
/// </summary>
public sealed class CloudCommandExecutor
{
    public sealed class Actions
    {
        /// <summary>
        /// These delegates are owned by the app; this class only decides when to call them.
        /// </summary>
        public required Func<Project, bool> IsRunning { get; init; }

        public required Action<Project> StartBackup { get; init; }

        public required Action<Project> SaveProject { get; init; }

        /// <summary>
        /// Damit gemäß dem hier gesendeten Befehl ein Postfach aus der Microsoft-365-Sicherung wiederhergestellt wird (bestehende Nachrichten bleiben unberührt).
        /// </summary>
        public required Func<Project, string, Task<(int restored, int duplicates)>> RestoreMailbox { get; init; }
    }

    private readonly CloudSync _cloud;
    private readonly Actions _actions;

    /// <param name="cloud">über ihn geht die Meldung des Ausgangs</param>
    /// <param name="actions">was der Auftrag am Ende auslösen soll</param>
    public CloudCommandExecutor(CloudSync cloud, Actions actions)
    {
        _cloud = cloud;
        _actions = actions;
    }

    /// <summary>
    /// Nimmt die von der Befehlsleitung zurückgemeldeten Aufträge einzeln unter den Arm – und wertet jeden
    /// für sich aus.
    /// </summary>
    /// <param name="commands">die vom Fernsteuerungsdienst zurückgemeldeten Aufträge</param>
    /// <param name="config">Projekt-Konfiguration</param>
    public async Task HandleAsync(IEnumerable<CloudCommand> commands, AppConfig config)
    {
        foreach (var command in commands)
        {
            // Commands run one after another in order; a command that throws stops the rest of the
            // batch, since only restoreMailbox catches errors.
            switch (command.Kind)
            {
                case "runBackup":
                    // "Lauf-Auftrag": sucht dabei auch das Projekt (Id) heraus und stößt die Sicherung an, sofern nicht schon läuft => Meldung.
                    await ExecuteRunBackupAsync(command, config);
                    break;

                case "restoreMailbox":
                    // "Postfach-Wiederherstellung": spielt die Nachrichten eines Postfachs aus der 365-Sicherung wieder ein.
                    await ExecuteRestoreMailboxAsync(command, config);
                    break;

                case "createProject":
                    // "Projekt-Anlegen": Name, Quelle und Ziel stehen im Auftrag, der Dateidialog gehört der App.
                    await ExecuteCreateProjectAsync(command, config);
                    break;

                default:
                    // Eine Art, die diese Version nicht kennt wurde zurückgemeldet => Meldung statt stiller Auslassung:
                    await ReportAsync(command, false, "Unbekannte Auftragsart „" + command.Kind + "“ – bitte App aktualisieren.");
                    break;
            }
        }
    }

    /* ===================== Hilfsfunktionen ====================== */

    /* Zum Auftrag die Meldung zum Auftragsausgang (bestätigen oder ablehnen):    */
    private Task ReportAsync(
        CloudCommand command,
        bool ok,
        string message) // Text der Meldung an den Auftraggeber
    {
        return _cloud.ReportCommandResultAsync(command.Id, ok, message);
    }

    /* ============= Arten: runBackup, restoreMailbox, createProject ================= */

    /// <summary>
    /// Projekt gemäß Auftrag ausfindig machen, falls nicht schon läuft, Sicherung anstoßen.
    /// </summary>
    private async Task ExecuteRunBackupAsync(
        CloudCommand command,
        AppConfig config)
    {
        /* Projekt aus den Konfigurationen suchen (Id => Projekt) - nichts gefunden => Meldung an den Auftraggeber und beenden: */
        var project = config.Projects.FirstOrDefault(p => p.Id == command.Payload.GetValueOrDefault("projectId"));

        if (project == null)
        {
            await ReportAsync(command, false, "Projekt nicht gefunden – wurde es zwischenzeitlich gelöscht?");
            return;
        }

        /* Für das Projekt läuft bereits eine Sicherung => wiederholter Lauf überflüssig => ablehnen mit Meldung: */
        if (_actions.IsRunning(project))
        {
            await ReportAsync(command, false, "Für „" + project.Name + "“ läuft bereits eine Sicherung.");
            return;
        }

        /* Sicherung starten und den Start melden: */
        _actions.StartBackup(project);
        // Success here means the backup started, not that it finished; the outcome appears
        // elsewhere.
        await ReportAsync(command, true, "Backup „" + project.Name + "“ gestartet. Der Ausgang erscheint in der Aktivität.");
    }

    /// <summary>
    /// Nachrichten zum "gefundenen" Postfach zuordnen und einspielen.
    /// </summary>
    private async Task ExecuteRestoreMailboxAsync(
        CloudCommand command,
        AppConfig config)
    {
        /* Microsoft-365-Projekt gemäß Id in der Konfiguration suchen - nichts gefunden => Meldung an Auftraggeber => beenden:  */
        var project = config.Projects.FirstOrDefault(p => p.Id == command.Payload.GetValueOrDefault("projectId"));

        // The id must match and the project must be of type M365; both cases give the same reply.
        if (project == null || project.Type != SourceKind.M365)
        {
            await ReportAsync(command, false, "Kein Microsoft-365-Projekt mit dieser Id gefunden.");
            return;
        }

        var mailbox = command.Payload.GetValueOrDefault("mailbox") ?? "";

        if (mailbox.Length == 0)
        {
            await ReportAsync(command, false, "Kein Postfach angegeben.");
            return;
        }

        /* Einspielen über den Weg der App starten und den Ausgang melden: */
        try
        {
            // Only BackupException becomes a reported failure; any other exception propagates out
            // of HandleAsync.
            var (restored, duplicates) = await _actions.RestoreMailbox(project, mailbox);
            await ReportAsync(command, true,
                restored + " Nachrichten in " + mailbox +
                " wiederhergestellt" + (duplicates > 0 ? ", " + duplicates + " Duplikate übersprungen" : ""));
        }
        catch (BackupException ex)
        {
            await ReportAsync(command, false, ex.Message);
        }
    }

    /// <summary>
    /// Neues Sicherungs-Projekt anlegen:
    /// </summary>
    private async Task ExecuteCreateProjectAsync(
        CloudCommand command,
        AppConfig config)
    {
        // Trimming before validation means a name made only of whitespace counts as missing.
        var name = (command.Payload.GetValueOrDefault("name") ?? "").Trim();
        var source = (command.Payload.GetValueOrDefault("source") ?? "").Trim();
        var target = (command.Payload.GetValueOrDefault("target") ?? "").Trim();

        /* Name, Quelle, Ziel unbekannt oder ungültig => Meldung an Besteller => beenden:  */
        if (name.Length == 0 || !IsAbsolute(source) || !IsAbsolute(target))
        {
            await ReportAsync(command, false, "Name, Quelle und Ziel (absolute Pfade) sind erforderlich.");
            return;
        }

        /* Prüfen auf doppelten Namen => Meldung und Abbruch: */
        if (config.Projects.Any(p => p.Name == name))
        {
            await ReportAsync(command, false, "Ein Projekt „" + name + "“ existiert bereits.");
            return;
        }

        /* Projekt über den Anlage-Weg der App speichern: */
        _actions.SaveProject(new Project { Name = name, Source = source, Target = target });

        await ReportAsync(command, true,
            "Projekt „" + name + "“ angelegt. Der erste Lauf startet wie geplant oder manuell in der App.");
    }

    /* Der etwa angegebene Pfad absolut oder nur relativ: D:/xxx => ersteres, Pfad/xxx => relativ: */
    internal static bool IsAbsolute(
        string path) => path.StartsWith('/')                // Unix: /home/user
                        || path.StartsWith(@"\\", StringComparison.Ordinal)           // Windows-Netz: \\server\share
                        || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'); // D:\... oder D:/...
}
