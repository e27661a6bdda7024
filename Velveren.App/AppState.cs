/*
 * Holds the desktop app's live state and runs its backups: configuration, server reachability,
 * running jobs, disk usage, cloud pairing, licence and vault-agent pairing. It raises Changed on
 * the UI dispatcher when that state moves. A 60-second timer drives TickAsync, which probes
 * servers, refreshes storage, pushes a cloud snapshot and starts automatic backups that are due.
 * StartBackup checks the licence, then hands the project to a classic folder run, a snapshot run
 * or a Microsoft 365 run; each runs on a worker task that sends throttled progress back through
 * the dispatcher. A worker run that passes its folder checks ends in FinishJob or FailJob, and a
 * finished run can chain into an encrypted cloud mirror. Cloud pushes are debounced and may return
 * remote commands, which are executed and then followed by a fresh push.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Velveren.Core;
using Velveren.Core.Cloud;
using Velveren.Core.M365;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Velveren.App;

public sealed class AppState
{
    public readonly ConfigStore Store;
    public readonly CloudSync Cloud;
    public readonly CloudStorage CloudStore;
    public readonly ICloudVaultStore VaultStore;
    public readonly IAgentPairingStore AgentPairings;
    /// <summary>
    /// Replaced wholesale only by the constructor and ImportLegacyConfig; everything else mutates
    /// this instance in place and persists it through Store.Save or Store.AppendHistory.
    /// </summary>
    public AppConfig Config { get; private set; }
    public List<ServerStatus> ServerStatus { get; private set; } = new();
    /// <summary>
    /// Keyed by project id. After a manual run finishes, its entry stays here with its Result until
    /// DismissJob removes it. Automatic runs are removed as soon as they end.
    /// </summary>
    public Dictionary<string, JobState> Jobs { get; } = new();
    public List<VolumeUsage> Storage { get; private set; } = new();
    public CloudPairing? CloudPairing { get; private set; }
    public Entitlement? Entitlement { get; private set; }
    public AppOverview? AccountOverview { get; private set; }
    public AgentPairing? AgentPairing { get; private set; }

    /// <summary>
    /// Notify raises this on the dispatcher thread; code that already runs inside a Ui lambda
    /// invokes it directly.
    /// </summary>
    public event Action? Changed;
    private readonly DispatcherQueue _dispatcher;
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// One flag per project id. A new run, or the cloud mirror that follows a run, replaces the
    /// entry, so CancelBackup reaches whatever was started last for that project.
    /// </summary>
    private readonly Dictionary<string, CancelFlag> _cancelFlags = new();
    /// <summary>
    /// True while a delayed push from CloudJobsChanged is pending, so a burst of job changes
    /// collapses into one push.
    /// </summary>
    private bool _cloudSyncScheduled;
    /// <summary>
    /// MinValue makes the first due check pass at once, so the first cloud sync after pairing also
    /// refreshes the licence.
    /// </summary>
    private DateTimeOffset _lastEntitlementRefresh = DateTimeOffset.MinValue;
    private DateTimeOffset _lastOverviewRefresh = DateTimeOffset.MinValue;
    private readonly Prefs _prefs;

    /// <summary>
    /// Opens the stores, loads the config and preferences, takes up the saved cloud pairing,
    /// licence and agent pairing, and starts the 60-second timer with a first check at once.
    /// </summary>
    public AppState(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
        _prefs = Prefs.Load();
        Store = new ConfigStore();
        Config = Store.Load();
        Cloud = new CloudSync();
        CloudStore = new CloudStorage(Cloud);
        VaultStore = new CredentialVaultStore();
        AgentPairings = new CredentialAgentPairingStore();
        CloudPairing = Cloud.Pairing;
        Entitlement = Cloud.CurrentEntitlement();
        AgentPairing = AgentPairings.Load();
        _timer = dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(AutoCheckSeconds);
        _timer.Tick += OnTimer;
        _timer.Start();
        _ = TickAsync();
    }

    /// <summary>
    /// Runs the action inline when the caller is already on the dispatcher thread, otherwise queues
    /// it there. Background workers route their changes to Jobs, history and the public properties
    /// through this method.
    /// </summary>
    private void Ui(Action action)
    {
        if (_dispatcher.HasThreadAccess) action();
        else _dispatcher.TryEnqueue(() => action());
    }

    private void Notify() => Ui(() => Changed?.Invoke());

    public const double AutoCheckSeconds = 60;
    /// <summary>
    /// A missing entitlement counts as lacking every feature.
    /// </summary>
    public bool HasFeature(Feature feature) => Entitlement?.Has(feature) == true;

    public string? BackupBlockedReason
    {
        get
        {
            // A valid entitlement that carries CoreLocal is the one case that returns null and
            // lets backups run; every other combination yields a message for the user.
            if (Entitlement is { } entitlement && entitlement.IsValid() && entitlement.Has(Feature.CoreLocal))
                return null;
            // The first message covers a device with neither a pairing nor an entitlement; a
            // pairing or an entitlement without a usable licence gets the second message.
            if (CloudPairing is null && Entitlement is null)
                return "Sichern erfordert ein Velveren-Konto: Dieses Gerät in den Einstellungen unter „Velveren-Konto“ mit velveren.example koppeln. Dockuped Solo (1 Gerät) ist kostenlos.";
            return "Für dieses Konto ist keine Lizenz aktiv. Auf velveren.example unter „Preise“ eine Lizenz wählen – Dockuped Solo (1 Gerät) ist kostenlos.";
        }
    }

    /// <summary>
    /// StartBackup sets this for manual starts that are blocked; nothing in this class clears it
    /// again.
    /// </summary>
    public string? LicenseNotice { get; set; }

    public void ApplyLicense(string key)
    {
        // Cloud.ApplyLicense decides the new entitlement; if it throws, the old entitlement stays
        // and no change is raised.
        Entitlement = Cloud.ApplyLicense(key);
        Notify();
    }

    public void RemoveLicense()
    {
        // The local value is cleared before the stored entitlement is removed, so
        // BackupBlockedReason turns non-null immediately.
        Entitlement = null;
        Cloud.RemoveEntitlement();
        Notify();
    }

    public List<(Project Project, HistoryEntry Run)> AllRuns
    {
        get
        {
            // Only projects still in Config.Projects contribute. The merged list is sorted newest
            // first across all projects; entries with equal At keep project order because the LINQ
            // sort is stable.
            var view = new List<(Project, HistoryEntry)>();
            foreach (var project in Config.Projects)
                foreach (var entry in History(project.Id))
                    view.Add((project, entry));
            return view.OrderByDescending(r => r.Item2.At).ToList();
        }
    }

    /// <summary>
    /// Returns the stored list itself, so callers see later appends. A project with no history gets
    /// a fresh empty list that is not stored.
    /// </summary>
    public List<HistoryEntry> History(string projectId) =>
        Config.History.TryGetValue(projectId, out var list) ? list : new List<HistoryEntry>();

    /// <summary>
    /// Takes the first Ok entry in list order, which, as in TickAsync, treats the head of the list
    /// as the newest run.
    /// </summary>
    public HistoryEntry? LastOk(string projectId) =>
        History(projectId).FirstOrDefault(e => e.State == RunState.Ok);

    /// <summary>
    /// A filtered copy; later probes replace ServerStatus and leave this list untouched.
    /// </summary>
    public List<ServerStatus> ReachableServers => ServerStatus.Where(s => s.Reachable).ToList();

    // Mobile-Läufe kommen aus dem letzten History-Sync – read-only, losgelöst von den eigenen Projekten.
    public List<(string Name, DateTimeOffset At, long Size, bool Ok)> MobileRuns
    {
        // Only mobile devices from the last account overview count, and the list is empty until an
        // overview has arrived. Entries without a timestamp are dropped, a missing size counts as
        // 0 and a missing state as success. Fractional epoch seconds are truncated, so 12.9
        // becomes 12.
        get
        {
            var view = new List<(string, DateTimeOffset, long, bool)>();
            var overview = AccountOverview;
            if (overview is null) return view;
            foreach (var device in overview.Devices.Where(d => d.IsMobile))
                foreach (var item in device.History ?? Array.Empty<AppOverview.HistoryItem>())
                {
                    if (item.AtEpoch is double at)
                        view.Add((device.Name, DateTimeOffset.FromUnixTimeSeconds((long)at),
                                  item.SizeBytes ?? 0, (item.State ?? "ok") == "ok"));
                }
            return view;
        }
    }

    public void Save(Project project)
    {
        // Upsert by id: a known id replaces the stored project in place, and an unknown id appends
        // it.
        var index = Config.Projects.FindIndex(p => p.Id == project.Id);
        if (index >= 0) Config.Projects[index] = project;
        else Config.Projects.Add(project);
        Store.Save(Config);
        // The target may have changed, so disk usage is recomputed for the new set of target
        // paths.
        RefreshStorage();
        Notify();
    }

    public void Delete(string projectId)
    {
        // The project's history goes with it, so AllRuns no longer lists its runs.
        Config.Projects.RemoveAll(p => p.Id == projectId);
        Config.History.Remove(projectId);
        Store.Save(Config);
        Notify();
    }

    public void SaveSettings(AppSettings settings)
    {
        // Compared before Config.Settings is overwritten; the registry is only touched when the
        // flag actually flips.
        var launchChanged = settings.LaunchAtLogin != Config.Settings.LaunchAtLogin;
        Config.Settings = settings;
        Store.Save(Config);
        if (launchChanged) ApplyLaunchAtLogin(settings.LaunchAtLogin);
        // The server list may have changed, so reachability is probed again without waiting for
        // the next tick.
        _ = RefreshReachabilityAsync();
        Notify();
    }

    // Beim Autostart als HKCU-Run-Eintrag – ohne Prozessstart.
    private static void ApplyLaunchAtLogin(bool enabled)
    {
        // Writes the executable path, wrapped in quotes so a path with spaces stays one argument,
        // under the current user's Run key, which Windows reads at login. An unknown process path
        // writes nothing. Deleting with false as the second argument tolerates a value that is
        // already gone.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run")!;
            if (enabled)
            {
                var exe = Environment.ProcessPath ?? "";
                if (exe.Length > 0) key.SetValue("Velveren", "\"" + exe + "\"");
            }
            else key.DeleteValue("Velveren", false);
        }
        catch { /* Richtlinien können das verbieten – kein Absturz */ }
    }

    public int ImportLegacyConfig(string path)
    {
        // The imported config replaces the current one completely; the return value is the number
        // of projects it holds.
        Config = Store.ImportLegacy(path);
        _ = RefreshReachabilityAsync();
        RefreshStorage();
        Notify();
        return Config.Projects.Count;
    }

    // ── Microsoft 365 ───────────────────────────────────────────────────────

    /// <summary>App-Vorgaben aus den Einstellungen nachziehen: App-Registrierung und Graph-Geheimnis
    /// sind global eingerichtet und werden geerbt.</summary>
    public M365ProjectConfig ResolvedM365(Project project)
    {
        // An empty ClientId falls back to the global app registration, and an empty secret name
        // falls back to a fixed default entry. The mailbox and source lists are copied, so
        // StartM365Backup can filter Sources without altering the saved project.
        var raw = project.M365 ?? new M365ProjectConfig();
        return new M365ProjectConfig
        {
            TenantId = raw.TenantId,
            ClientId = raw.ClientId.Length > 0 ? raw.ClientId : Config.Settings.M365App.ClientId,
            SecretKeychain = raw.SecretKeychain.Length > 0 ? raw.SecretKeychain : "velveren-m365-app",
            Mailboxes = new List<string>(raw.Mailboxes),
            Sources = new List<string>(raw.Sources),
        };
    }

    /// <summary>
    /// Cancellation is cooperative: the flag is polled through the isCancelled callbacks. A project
    /// without a flag is ignored.
    /// </summary>
    public void CancelBackup(string projectId) => _cancelFlags.GetValueOrDefault(projectId)?.Cancel();

    public void DismissJob(string projectId)
    {
        // A running job cannot be dismissed; finished, failed, cancelled or gate-error entries
        // can.
        if (Jobs.GetValueOrDefault(projectId)?.IsRunning == true) return;
        Jobs.Remove(projectId);
        Notify();
    }

    // ── Backup ──────────────────────────────────────────────────────────────

    public void StartBackup(Project project, int? version, bool overwrite, bool auto = false)
    {
        // A second start while a run is active is ignored. A manual start that is blocked shows
        // its reason through LicenseNotice; automatic starts return silently and write no history,
        // so the next due tick simply tries again.
        if (Jobs.GetValueOrDefault(project.Id)?.IsRunning == true) return;

        if (BackupBlockedReason is { } blocked)
        {
            if (!auto) { LicenseNotice = blocked; Notify(); }
            return;
        }

        // Microsoft 365 projects are routed before the folder format is looked at; only plain
        // folder runs reach the classic engine below.
        if (project.Type == SourceKind.M365)
        {
            StartM365Backup(project, auto);
            return;
        }
        if (project.FolderFormat == FolderFormat.Snapshot)
        {
            StartSnapshotBackup(project, auto);
            return;
        }

        // The flag and the job entry are set on the calling thread before the worker starts, so
        // IsRunning already blocks a second start while the mount is still pending.
        var flag = new CancelFlag();
        _cancelFlags[project.Id] = flag;
        Jobs[project.Id] = new JobState { ProjectId = project.Id, Auto = auto };
        Notify();
        CloudJobsChanged();

        Task.Run(async () =>
        {
            var mounted = await Mounter.EnsureMountedAsync(project.Target, auto);
            // Only automatic runs give up when the source or target folder is absent, and they
            // leave no history; a manual run continues into the engine.
            if (auto && (!Directory.Exists(project.Source) || !Directory.Exists(project.Target)))
            {
                // Die Reachability-Probe sieht nur einen TCP-Port – ein freigegebener Pfad
                // unter einer Spontan-IP (vorher Shortcut-Ziel) kann trotzdem fehlen.
                Ui(() => { Jobs.Remove(project.Id); Changed?.Invoke(); });
                return;
            }
            // One throttle per run, shared by all progress callbacks of that run.
            var throttle = new Throttle();
            try
            {
                // Pruning is withheld while the project is quarantined, so older versions survive
                // until ReleaseQuarantine is called.
                var entry = BackupEngine.Run(project, project.Source, project.Target,
                    explicitVersion: version, explicitOverwrite: overwrite, auto: auto,
                    pruneAllowed: !IsQuarantined(project.Id),
                    isCancelled: () => flag.IsCancelled,
                    progress: p =>
                    {
                        if (throttle.ShouldSend(p.Phase))
                            Ui(() =>
                            {
                                // The job may have been dismissed or removed in the meantime, in
                                // which case the update is dropped.
                                if (!Jobs.TryGetValue(project.Id, out var state)) return;
                                state.Phase = p.Phase;
                                state.Message = p.Message;
                                state.DoneBytes = p.DoneBytes;
                                state.TotalBytes = p.TotalBytes;
                                state.CurrentFile = p.CurrentFile;
                                // An empty label keeps the previous one, so the label stays
                                // visible between phases that do not send one.
                                if (!string.IsNullOrEmpty(p.Label)) state.Label = p.Label;
                                Changed?.Invoke();
                            });
                    });
                // FinishJob and FailJob switch to the dispatcher themselves, so both can be called
                // from this worker thread.
                FinishJob(project, entry, auto);
            }
            catch (Exception error)
            {
                FailJob(project, error, auto);
            }
        });
    }

    // ── Snapshot-Backup ─────────────────────────────────────────────────────

    private void StartSnapshotBackup(Project project, bool auto)
    {
        // The vault key is loaded or created before any job entry exists, so a key failure shows
        // up as a history error without a job ever appearing.
        CloudVault? vault = null;
        if (project.SnapshotEncrypted)
            try { vault = EnsureVault(); }
            catch
            {
                Store.AppendHistory(new HistoryEntry
                {
                    State = RunState.Error, Auto = auto,
                    Message = "Der Master-Key konnte nicht erzeugt/geladen werden.",
                }, project.Id, Config);
                Notify();
                return;
            }

        // Agent-Projekte brauchen KEINE gemountete Share – das entfernte Ziel ist hier das Backupziel.
        var usesAgent = project.TargetKind == TargetKind.VaultAgent;
        if (usesAgent && AgentPairing is null)
        {
            // Fehlende Kopplung ist kein Ausreißer im Ziel-Betrieb – eine klare Ursache statt eines Pfadfehlers.
            Store.AppendHistory(new HistoryEntry
            {
                State = RunState.Error, Auto = auto,
                Message = "Dieser PC ist mit keinem Vault Agent gekoppelt. Kopplung in den Projekteinstellungen erneuern.",
            }, project.Id, Config);
            Notify();
            return;
        }

        // Registration happens only after the key and pairing checks, so those two failures never
        // leave a running job behind.
        var flag = new CancelFlag();
        _cancelFlags[project.Id] = flag;
        Jobs[project.Id] = new JobState { ProjectId = project.Id, Auto = auto };
        Notify();
        CloudJobsChanged();

        // Captured on the calling thread, so the worker keeps using this agent even if the pairing
        // changes while the run is in progress.
        var frozenPairing = usesAgent ? AgentPairing : null;

        Task.Run(async () =>
        {
            var start = DateTimeOffset.UtcNow;
            if (!usesAgent) await Mounter.EnsureMountedAsync(project.Target, auto);
            // Agent projects skip the target folder check, since their target is not a local path.
            if (auto && (!Directory.Exists(project.Source) || (!usesAgent && !Directory.Exists(project.Target))))
            {
                Ui(() => { Jobs.Remove(project.Id); Changed?.Invoke(); });
                return;
            }
            // The agent store is disposed through engine.Store in the finally block below; the
            // same block also disposes a local folder store if it implements IDisposable.
            AgentStore? agentStore = null;
            SnapshotEngine engine;
            // An agent target gets a store with the transport chain from AgentStoreFor; a folder
            // target gets a local store tagged with SnapshotDeviceId.
            if (frozenPairing is not null)
            {
                agentStore = AgentStoreFor(frozenPairing);
                var agentVault = project.SnapshotEncrypted ? vault : null;
                engine = new SnapshotEngine(agentStore, agentVault);
            }
            else engine = SnapshotEngineFor(project.Target, project.SnapshotEncrypted, vault);
            // Das Ziel-Präfix ist im Quellbaum NIE Teil des Quellbilds.
            var protectedPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: source C:\Data and target C:\Data\Backup produce the protected prefix
            // C:\Data\Backup, so the snapshot does not read its own output; a target on another
            // drive adds nothing.
            if (!usesAgent)
            {
                var sourceRoot = Path.GetFullPath(project.Source);
                var targetRoot = Path.GetFullPath(project.Target);
                if (targetRoot.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase))
                    protectedPrefixes.Add(targetRoot);
            }
            var throttle = new Throttle();
            try
            {
                // This runs inside the try, so a failure is recorded through FailJob like any
                // other snapshot error.
                if (agentStore is not null)
                    await agentStore.EnforceLanForFirstBackupAsync();
                var result = await engine.BackupWithReportAsync(
                    project.Source, project.Id, project.Name, project.Excludes, protectedPrefixes,
                    isCancelled: () => flag.IsCancelled,
                    progress: p =>
                    {
                        // Snapshot progress carries no phase, so every update is throttled as Copy
                        // and shown under the Snapshot label.
                        if (!throttle.ShouldSend(BackupPhase.Copy)) return;
                        Ui(() =>
                        {
                            if (!Jobs.TryGetValue(project.Id, out var state)) return;
                            state.Phase = BackupPhase.Copy; state.Message = p.Message;
                            state.DoneBytes = p.DoneBytes; state.TotalBytes = p.TotalBytes;
                            // An empty current file is shown as none rather than as a blank name.
                            state.CurrentFile = p.CurrentFile.Length == 0 ? null : p.CurrentFile;
                            state.Label = "Snapshot";
                            Changed?.Invoke();
                        });
                    });
                var manifest = result.Manifest;
                // The quarantine is set before the prune decision, so the run that raised the
                // alarm already skips retention, as does every later run until release.
                if (result.Anomaly.Suspicious)
                    SetQuarantine(project, result.Anomaly, manifest.RunId);
                var quarantined = IsQuarantined(project.Id);
                var pruned = 0;
                // A KeepVersions of zero or less disables pruning. A prune failure leaves pruned
                // at 0, and the run still counts as Ok.
                if (project.KeepVersions > 0 && !quarantined)
                    try { pruned = await engine.PruneAsync(project.Id, project.KeepVersions); }
                    catch { /* eine Retention-Notbremse kippt den fertigen Lauf nicht */ }
                var entry = new HistoryEntry
                {
                    At = DateTimeOffset.UtcNow, State = RunState.Ok, Label = "Snapshot",
                    Path = usesAgent ? ("Vault Agent " + AgentPairing?.AgentName).Trim() : project.Target,
                    Size = manifest.TotalBytes, Files = manifest.Files.Count,
                    Seconds = Math.Round((DateTimeOffset.UtcNow - start).TotalSeconds * 10) / 10,
                    Auto = auto, Pruned = pruned,
                    Anomaly = result.Anomaly.Suspicious ? result.Anomaly.Summary
                        : (quarantined ? "Projekt steht wegen eines früheren Verdachts unter Quarantäne – Aufbewahrung und Cloud pausiert." : null),
                };
                FinishJob(project, entry, auto);
            }
            catch (Exception error)
            {
                FailJob(project, error, auto, label: "Snapshot");
            }
            finally { (engine.Store as IDisposable)?.Dispose(); }
        });
    }

    // ── Microsoft 365 ───────────────────────────────────────────────────────

    private void StartM365Backup(Project project, bool auto)
    {
        // Plan-Gate wie bei Cloud-Backup/Server – ohne Lizenz laufen manuelle wie geplante Läufe als Fehler.
        if (!HasFeature(Feature.Microsoft365))
        {
            // Manual and automatic starts alike record a failed history entry here; only manual
            // starts also get a visible job in the error phase.
            RecordGateError(project, "Microsoft 365 ist nicht freigeschaltet – Plan in den Einstellungen aktivieren.", auto);
            return;
        }
        var m365 = ResolvedM365(project);
        // Gate je Quelle, nicht bloß pauschal: von SharePoint/Teams ausgeschlossene Pläne
        // laufen mit dem erlaubten Rest statt komplett abzublocken.
        if (!HasFeature(Feature.M365SharePoint))
            m365.Sources = m365.Sources.Where(s => s != "onedrive" && s != "sharepoint").ToList();
        if (!HasFeature(Feature.M365Teams))
            m365.Sources = m365.Sources.Where(s => s != "teams").ToList();
        // Example: the sources onedrive, sharepoint and teams on a plan without SharePoint and
        // without Teams leave nothing, so a gate error is recorded. With SharePoint but without
        // Teams, the run goes ahead with onedrive and sharepoint.
        if (m365.Sources.Count == 0)
        {
            RecordGateError(project, "Die gewählten M365-Quellen sind im aktuellen Plan nicht enthalten – Plan in den Einstellungen prüfen.", auto);
            return;
        }

        var flag = new CancelFlag();
        _cancelFlags[project.Id] = flag;
        // Microsoft 365 progress counts items, not bytes, and the job opens with the sign-in
        // message until the engine reports something else.
        Jobs[project.Id] = new JobState
        {
            ProjectId = project.Id, Message = "Anmeldung bei Microsoft Graph", Auto = auto,
            Unit = ProgressUnit.Items,
        };
        Notify();
        CloudJobsChanged();

        Task.Run(async () =>
        {
            await Mounter.EnsureMountedAsync(project.Target, auto);
            // Only the target folder is checked, since the data comes from Graph rather than from
            // a local source.
            if (auto && !Directory.Exists(project.Target))
            {
                Ui(() => { Jobs.Remove(project.Id); Changed?.Invoke(); });
                return;
            }
            var throttle = new Throttle();
            try
            {
                // The secret is loaded inside the try, so a missing or unreadable secret ends as a
                // failed run through FailJob.
                var secret = M365Admin.LoadSecret(m365.SecretKeychain);
                var entry = await M365Engine.RunAsync(m365, secret, project.Target, auto,
                    http: null, isCancelled: () => flag.IsCancelled,
                    progress: p =>
                    {
                        if (throttle.ShouldSend(p.Phase))
                            Ui(() =>
                            {
                                if (!Jobs.TryGetValue(project.Id, out var state)) return;
                                state.Phase = p.Phase;
                                // An empty message keeps the previous one, and the mailbox list is
                                // only replaced when the engine sends one.
                                if (!string.IsNullOrEmpty(p.Message)) state.Message = p.Message;
                                state.DoneBytes = p.DoneBytes;
                                state.TotalBytes = p.TotalBytes;
                                state.Unit = p.Unit;
                                if (!string.IsNullOrEmpty(p.Label)) state.Label = p.Label;
                                if (p.Mailboxes is not null) state.Mailboxes = p.Mailboxes;
                                Changed?.Invoke();
                            });
                    });
                FinishJob(project, entry, auto);
            }
            catch (Exception error)
            {
                FailJob(project, error, auto);
            }
        });
    }

    /// <summary>
    /// Writes a failed history entry without starting a worker. A manual start gets a job in the
    /// Error phase, which keeps IsRunning false so the job can be dismissed or started again.
    /// </summary>
    private void RecordGateError(Project project, string message, bool auto)
    {
        var entry = new HistoryEntry { State = RunState.Error, Auto = auto, Message = message };
        Store.AppendHistory(entry, project.Id, Config);
        if (!auto) Jobs[project.Id] = new JobState { ProjectId = project.Id, Auto = auto, Phase = BackupPhase.Error, Message = message };
        Notify();
    }

    /// <summary>
    /// Everything here runs on the dispatcher. History is appended and the job becomes Done with
    /// the entry as its Result; automatic jobs are removed and may raise a toast. Only after that
    /// is the cloud mirror started, so it sees the finished state.
    /// </summary>
    private void FinishJob(Project project, HistoryEntry entry, bool auto)
    {
        Ui(() =>
        {
            Store.AppendHistory(entry, project.Id, Config);
            var state = Jobs.GetValueOrDefault(project.Id) ?? new JobState { ProjectId = project.Id };
            state.Phase = BackupPhase.Done;
            state.Message = "Backup abgeschlossen";
            state.Result = entry;
            if (auto) Jobs.Remove(project.Id); else Jobs[project.Id] = state;
            RefreshStorage();
            if (auto) NotifyAutoResult(project.Name, entry);
            Changed?.Invoke();
            CloudJobsChanged();
            StartCloudMirror(project, auto);
        });
    }

    /// <summary>
    /// The quarantine lives in the saved config, so it persists across restarts until
    /// ReleaseQuarantine removes it.
    /// </summary>
    public bool IsQuarantined(string projectId) => Config.Quarantine.ContainsKey(projectId);

    public QuarantineRecord? QuarantineFor(string projectId) =>
        Config.Quarantine.GetValueOrDefault(projectId);

    /// <summary>
    /// Called from the snapshot worker with the run's report. The record is saved at once, and the
    /// toast is raised whatever the NotifyAuto setting says.
    /// </summary>
    private void SetQuarantine(Project project, AnomalyReport report, string runId)
    {
        Config.Quarantine[project.Id] = new QuarantineRecord
        {
            At = DateTimeOffset.UtcNow, RunId = runId,
            Reasons = report.Reasons.ToList(),
            ChangedRatio = report.ChangedRatio,
            DeletedRatio = report.DeletedRatio,
            EntropyJumps = report.EntropyJumps,
        };
        Store.Save(Config);
        NotifyAnomaly(project.Name, report);
    }

    public void ReleaseQuarantine(string projectId)
    {
        // An unknown id changes nothing and skips the save.
        if (!Config.Quarantine.Remove(projectId)) return;
        Store.Save(Config);
        Notify();
    }

    private void FailJob(Project project, Exception error, bool auto, string? label = null)
    {
        Ui(() =>
        {
            // A BackupCancelledException marks the run as cancelled; any other exception counts as
            // an error.
            var back = error is BackupCancelledException;
            var entry = new HistoryEntry
            {
                At = DateTimeOffset.UtcNow,
                State = back ? RunState.Cancelled : RunState.Error,
                Label = label ?? Jobs.GetValueOrDefault(project.Id)?.Label,
                Auto = auto, Message = error.Message,
            };
            // JobState.Label defaults to an empty string; it is turned into null so the history
            // entry carries no blank label.
            if (string.IsNullOrEmpty(entry.Label)) entry.Label = null;
            Store.AppendHistory(entry, project.Id, Config);
            var state = Jobs.GetValueOrDefault(project.Id) ?? new JobState { ProjectId = project.Id };
            state.Phase = back ? BackupPhase.Cancelled : BackupPhase.Error;
            state.Message = error.Message;
            // The same rule as in FinishJob: automatic jobs vanish, and manual ones stay with
            // their final phase until dismissed.
            if (auto) Jobs.Remove(project.Id); else Jobs[project.Id] = state;
            if (auto) NotifyAutoResult(project.Name, entry);
            Changed?.Invoke();
            CloudJobsChanged();
        });
    }

    private void NotifyAnomaly(string projectName, AnomalyReport report)
    {
        try
        {
            var toast = new AppNotificationBuilder()
                .AddText("Ungewöhnliche Änderungen in " + projectName)
                .AddText(report.Summary + " Die Sicherung wurde erstellt, ältere Versionen bleiben vorerst erhalten.")
                .BuildNotification();
            AppNotificationManager.Default.Show(toast);
        }
        catch { /* Benachrichtigung ist best-effort */ }
    }

    private void NotifyAutoResult(string projectName, HistoryEntry entry)
    {
        // Toasts appear only when NotifyAuto is on and never for cancelled runs. A success shows
        // the label and size, with a dash when the size is unknown; a failure shows the error
        // message.
        if (!Config.Settings.NotifyAuto) return;
        if (entry.State == RunState.Cancelled) return;
        try
        {
            var title = entry.State == RunState.Ok ? "Backup abgeschlossen" : "Backup fehlgeschlagen";
            var body = entry.State == RunState.Ok
                ? $"{projectName}: {entry.Label ?? ""} · {entry.SizeLabel ?? "–"}"
                : projectName + ": " + (entry.Message ?? "unbekannter Fehler");
            var toast = new AppNotificationBuilder()
                .AddText(title).AddText(body)
                .BuildNotification();
            AppNotificationManager.Default.Show(toast);
        }
        catch { /* Benachrichtigung ist best-effort */ }
    }

    // ── Snapshots ────────────────────────────────────────────────────────────

    public string SnapshotDeviceId
    {
        // Created on first use as "win-" plus the first eight hex digits of a new GUID, then
        // stored in the preferences, so snapshots from this PC keep one device id across restarts
        // as long as the preferences file can be written.
        get
        {
            if (!string.IsNullOrEmpty(_prefs.SnapshotDeviceId))
                return _prefs.SnapshotDeviceId;
            _prefs.SnapshotDeviceId = "win-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _prefs.Save();
            return _prefs.SnapshotDeviceId;
        }
    }

    /// <summary>
    /// The vault is passed on only for encrypted projects; unencrypted snapshots get null even when
    /// a vault is supplied.
    /// </summary>
    public SnapshotEngine SnapshotEngineFor(string targetPath, bool encrypted, CloudVault? vault) =>
        new(new LocalFolderStore(targetPath, SnapshotDeviceId), encrypted ? vault : null);

    // Für Vault-Agent-Ziele: fehlt die Kopplung, gibt es keinen Ersatzpfad.
    public SnapshotEngine? SnapshotEngineFor(Project project, CloudVault? vault)
    {
        // Returns null for an agent project without a pairing, so callers must handle the missing
        // engine themselves.
        if (project.TargetKind == TargetKind.VaultAgent)
        {
            if (AgentPairing is not { } pairing) return null;
            return new SnapshotEngine(AgentStoreFor(pairing), project.SnapshotEncrypted ? vault : null);
        }
        return SnapshotEngineFor(project.Target, project.SnapshotEncrypted, vault);
    }

    public AgentStore AgentStoreFor(AgentPairing pairing)
    {
        // The caller owns the returned store and disposes it, as AgentStatusAsync and the snapshot
        // worker do. Without a cloud pairing, the store is built with the pairing alone and no
        // transport chain.
        var cloud = CloudPairing;
        if (cloud is null) return new AgentStore(pairing);
        // Reihenfolge: direkt zur NAS (schnell, LAN) -> Cloud-Broker (WAN ohne neue Freigabe) -> DERP (letzter Ausweg).
        var brokered = new BrokeredTransport(cloud.Server, cloud.Token);
        return new AgentStore(pairing, null, new CompositeTransport(new IAgentTransport[]
        {
            new StoredAddressTransport(), brokered, RelayTransport.Shared(cloud.Server, cloud.Token),
        }));
    }

    public async Task AgentPairAsync(string server, string code, string agentName)
    {
        // The pairing response is stored with the name the user chose in place of the one it came
        // with.
        var pairing = await AgentPairingClient.PairAsync(server, code, SnapshotDeviceId, Environment.MachineName);
        pairing = pairing with { AgentName = agentName };
        AgentPairings.Save(pairing);
        Ui(() => { AgentPairing = pairing; Changed?.Invoke(); });
        // A new probe adds the agent's own reachability entry. A failed cloud hookup is swallowed,
        // and the pairing stays saved.
        _ = RefreshReachabilityAsync();
        if (CloudPairing is not null)
            try { await AgentConnectCloudAsync(); } catch { /* später erneuern */ }
    }

    // Bleibt im Fehlerfall gekoppelt.
    public async Task<bool> AgentConnectCloudAsync()
    {
        // Returns true at once when a cloud device id is already stored, so repeated calls
        // register the agent only once.
        var pairing = AgentPairing ?? throw new BackupException("Dieser PC ist mit keinem Vault Agent gekoppelt.");
        if (pairing.CloudDeviceId is not null) return true;
        var registration = await Cloud.RegisterVaultAgentAsync(pairing.AgentName, pairing.Fingerprint);
        // A store without the composite transport is used for this one call and disposed right
        // after it.
        using var store = new AgentStore(pairing);
        var warning = await store.ConnectCloudAsync(
            registration.Server, registration.DeviceToken,
            registration.DeviceId, registration.Entitlement);
        // Storing the device id makes later calls take the early return above.
        pairing = pairing with { CloudDeviceId = registration.DeviceId };
        AgentPairings.Save(pairing);
        Ui(() => { AgentPairing = pairing; Changed?.Invoke(); });
        return warning;
    }

    public void AdoptAgentCloudId(IReadOnlyList<AppOverview.Device> devices)
    {
        var pairing = AgentPairing;
        if (pairing is null) return;
        // Only devices whose platform is "vault" count as agents. A stored id that is still listed
        // is kept; otherwise the agent with the paired name is chosen, or the only agent when
        // there is exactly one.
        var agents = devices.Where(d => d.Platform == "vault").ToList();
        if (agents.Count == 0) return;
        var current = pairing.CloudDeviceId;
        if (current is not null && current.Length > 0 && agents.Any(a => a.Id == current)) return;
        // Example: a pairing named NAS with the agents NAS and Office takes NAS's id; agents A and
        // B with no name match change nothing; a lone agent is adopted whatever its name.
        var match = agents.FirstOrDefault(a => a.Name == pairing.AgentName)
                    ?? (agents.Count == 1 ? agents[0] : null);
        if (match is null || match.Id == pairing.CloudDeviceId) return;
        pairing = pairing with { CloudDeviceId = match.Id };
        AgentPairings.Save(pairing);
        // Called from the overview refresh on the dispatcher, so Changed is raised directly.
        AgentPairing = pairing;
        Changed?.Invoke();
    }

    public void AgentUnpair()
    {
        // The stored pairing is deleted locally; nothing is sent to the agent.
        AgentPairings.Delete(); AgentPairing = null; Notify();
    }

    public async Task<(AgentStatus Status, bool ViaRelay)> AgentStatusAsync()
    {
        var pairing = AgentPairing ?? throw new BackupException("Dieser PC ist mit keinem Vault Agent gekoppelt.");
        var store = AgentStoreFor(pairing);
        // ViaRelay is read after the status call, so it reflects the transport that actually
        // answered.
        try { return (await store.StatusAsync(), store.ViaRelay); } finally { store?.Dispose(); }
    }

    public CloudVault EnsureVault()
    {
        // The key is generated once and then persisted, so every later call returns the same
        // vault.
        var vault = VaultStore.Load();
        if (vault is not null) return vault;
        var generated = CloudVault.Generate();
        VaultStore.Save(generated);
        return generated;
    }

    /// <summary>
    /// Reads the vault store on each access and yields null while no vault exists.
    /// </summary>
    public string? VaultRecoveryCode => VaultStore.Load()?.RecoveryCode;

    // Der Spiegel läuft NACH einem fertigen Ordner-Backup und zieht dessen Änderung hoch.
    private void StartCloudMirror(Project project, bool auto)
    {
        // Runs only for projects with CloudBackup while a cloud pairing exists. A quarantine, a
        // missing CloudBackup feature or a vault failure each write a history entry labelled Cloud
        // and stop before any upload starts.
        if (!project.CloudBackup || CloudPairing is null) return;
        if (Config.Quarantine.GetValueOrDefault(project.Id) is { } record)
        {
            // Hochgeladener Ransomware-Stand ist nicht reparierbar – die alte, saubere Wolke bleibt.
            Store.AppendHistory(new HistoryEntry
            {
                State = RunState.Cancelled, Label = "Cloud", Auto = auto,
                Message = "Cloud-Spiegel pausiert – " + record.Summary, Anomaly = record.Summary,
            }, project.Id, Config);
            Notify();
            return;
        }
        if (!HasFeature(Feature.CloudBackup))
        {
            var entry = new HistoryEntry
            {
                State = RunState.Error, Label = "Cloud", Auto = auto,
                Message = "Cloud-Backup ist im aktuellen Plan nicht enthalten.",
            };
            Store.AppendHistory(entry, project.Id, Config);
            Notify();
            return;
        }
        CloudVault? vault;
        try { vault = EnsureVault(); }
        catch
        {
            // Without the key no mirror runs; the history says so, as for the snapshot run.
            Store.AppendHistory(new HistoryEntry
            {
                State = RunState.Error, Label = "Cloud", Auto = auto,
                Message = "Der Master-Key konnte nicht erzeugt/geladen werden.",
            }, project.Id, Config);
            Notify();
            return;
        }

        // Replacing the flag makes CancelBackup stop the upload rather than the backup run that
        // has already finished.
        var flag = new CancelFlag();
        _cancelFlags[project.Id] = flag;
        // Automatic mirrors show no job and no progress; a manual mirror reuses the finished job
        // entry to show the upload.
        if (!auto)
        {
            var state = Jobs.GetValueOrDefault(project.Id) ?? new JobState
                { ProjectId = project.Id, Auto = auto };
            state.Phase = BackupPhase.Copy;
            state.Message = "Verschlüsselt in die Velveren Cloud hochladen";
            state.Unit = ProgressUnit.Bytes; state.DoneBytes = 0; state.TotalBytes = 0;
            Jobs[project.Id] = state;
            Notify();
        }

        // Snapshot folder projects upload the source tree as a snapshot into cloud storage and
        // honour their excludes; every other project uploads the finished backup at its target
        // with no excludes.
        var mirrorsSource = project.Type == SourceKind.Folder && project.FolderFormat == FolderFormat.Snapshot;
        var root = mirrorsSource ? project.Source : project.Target;
        var excludes = mirrorsSource ? project.Excludes : new List<string>();
        Task.Run(async () =>
        {
            var throttle = new Throttle();
            void OnProgress(CloudProgress p)
            {
                // Automatic mirrors report nothing; manual ones are throttled like the backup
                // runs.
                if (auto || !throttle.ShouldSend(BackupPhase.Copy)) return;
                Ui(() =>
                {
                    if (!Jobs.TryGetValue(project.Id, out var state)) return;
                    state.Phase = BackupPhase.Copy;
                    state.Message = "Cloud-Upload: " + p.CurrentFile;
                    state.DoneBytes = p.DoneBytes; state.TotalBytes = p.TotalBytes;
                    Changed?.Invoke();
                });
            }
            try
            {
                CloudManifest manifest;
                if (mirrorsSource)
                    manifest = await new SnapshotEngine(CloudStore, vault).BackupAsync(root, project.Id, project.Name,
                        excludes, null, () => flag.IsCancelled, OnProgress);
                else
                    manifest = await CloudStore.UploadTreeAsync(root, project.Id, project.Name, vault!,
                        cancel: () => flag.IsCancelled, progress: OnProgress);
                var entry = new HistoryEntry
                {
                    State = RunState.Ok, Label = "Cloud",
                    Size = manifest.TotalBytes, Files = manifest.Files.Count,
                    Auto = auto, Message = "Verschlüsselt in die Velveren Cloud gespiegelt",
                };
                Ui(() =>
                {
                    Store.AppendHistory(entry, project.Id, Config);
                    var state = Jobs.GetValueOrDefault(project.Id);
                    // For automatic runs, FinishJob has already removed the job, so state is
                    // normally null here and only history and Changed are updated.
                    if (state is not null)
                    {
                        state.Phase = BackupPhase.Done;
                        state.Message = "Backup und Cloud-Upload abgeschlossen";
                        if (auto) Jobs.Remove(project.Id);
                    }
                    Changed?.Invoke();
                    CloudJobsChanged();
                });
            }
            catch (Exception error)
            {
                var back = error is BackupCancelledException;
                var entry = new HistoryEntry
                {
                    State = back ? RunState.Cancelled : RunState.Error, Label = "Cloud", Auto = auto,
                    Message = error.Message,
                };
                Ui(() =>
                {
                    Store.AppendHistory(entry, project.Id, Config);
                    var state = Jobs.GetValueOrDefault(project.Id);
                    if (state is not null)
                    {
                        // A cancelled upload is recorded as Cancelled with the Cloud label, apart
                        // from the backup entry written before it.
                        state.Phase = back ? BackupPhase.Cancelled : BackupPhase.Error;
                        state.Message = error.Message;
                        if (auto) Jobs.Remove(project.Id);
                    }
                    Changed?.Invoke();
                    CloudJobsChanged();
                });
            }
        });
    }

    /// <summary>
    /// Probes first, so the due check below works with fresh reachability; disk usage and the cloud
    /// push are then started without waiting for them.
    /// </summary>
    public async Task TickAsync()
    {
        await RefreshReachabilityAsync();
        RefreshStorage();
        CloudSyncNow();
        var reachable = ReachableServers.ToDictionary(s => s.Id);
        foreach (var project in Config.Projects.Where(p => p.Auto))
        {
            // A project tied to a server is skipped while that server is unreachable; a project
            // without a server id is always considered.
            if (project.ServerId.Length > 0 && !reachable.ContainsKey(project.ServerId)) continue;
            var interval = project.AutoIntervalHours > 0 ? project.AutoIntervalHours : 6.0;
            var last = History(project.Id).FirstOrDefault();
            // The newest history entry of any state resets the clock. Example: with the default 6
            // hours, a last entry 4 hours old skips the project and one 7 hours old starts it.
            if (last is not null && (DateTimeOffset.UtcNow - last.At).TotalHours < interval) continue;
            if (Jobs.GetValueOrDefault(project.Id)?.IsRunning == true) continue;
            StartBackup(project, null, false, auto: true);
        }
    }

    public async Task RefreshReachabilityAsync()
    {
        var status = await Reachability.ProbeAllAsync(Config.Settings.Servers, CancellationToken.None);
        // Ein Vault Agent ist freigabelos angebunden – er steht als eigener Eintrag neben den Freigaben.
        // „Reachable" spiegelt hier nur den LAN-Port.
        if (AgentPairing is { } pairing && Uri.TryCreate(pairing.Server, UriKind.Absolute, out var vaultUri) &&
            !status.Any(s => s.Host == vaultUri.Host))
        {
            // A URI with no explicit port falls back to the agent port. The agent is added only
            // when its host is not already among the probed shares.
            var reachable = await Reachability.ProbeAsync(vaultUri.Host, vaultUri.IsDefaultPort ? SubnetScan.AgentPort : vaultUri.Port);
            var label = string.IsNullOrWhiteSpace(pairing.AgentName) ? "Mein NAS" : pairing.AgentName;
            status.Add(new ServerStatus("vault-agent", label, vaultUri.Host, reachable));
        }
        // The probe result replaces ServerStatus as a whole on the dispatcher.
        Ui(() => { ServerStatus = status; Changed?.Invoke(); });
    }

    public void RefreshStorage()
    {
        // The paths are collected on the calling thread before the worker starts; empty targets
        // are left out.
        var paths = Config.Projects.Select(p => p.Target).Where(t => t.Length > 0).ToList();
        Task.Run(() =>
        {
            var usage = VolumeInfo.UsageForTargets(paths);
            Ui(() => { Storage = usage; Changed?.Invoke(); });
        });
    }

    // ── Cloud ───────────────────────────────────────────────────────────────

    public async Task CloudPairAsync(string server, string code)
    {
        // The machine name is sent as the device name for the new pairing.
        var name = Environment.MachineName;
        var pairing = await Cloud.PairAsync(server, code, name);
        Ui(() =>
        {
            CloudPairing = pairing;
            Entitlement = Cloud.CurrentEntitlement();
            // Moves the event marker passed to SnapshotBuilder to the pairing moment and persists
            // it, then pushes the first snapshot right away.
            _prefs.LastEventAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _prefs.Save();
            Changed?.Invoke();
            CloudSyncNow();
        });
    }

    public void CloudUnpair()
    {
        // Local state is cleared and shown first; the server call runs in the background and its
        // outcome is ignored.
        CloudPairing = null;
        Entitlement = null;
        AccountOverview = null;
        Notify();
        _ = Cloud.UnpairAsync();
    }

    public void CloudJobsChanged()
    {
        // Debounce: the first change schedules a push 5 seconds later, and changes within that
        // window are folded into it, so three job updates inside 5 seconds produce one push.
        if (CloudPairing is null || _cloudSyncScheduled) return;
        _cloudSyncScheduled = true;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            Ui(() => { _cloudSyncScheduled = false; CloudSyncNow(); });
        });
    }

    public void CloudSyncNow()
    {
        if (CloudPairing is null) return;
        // The snapshot is built on the calling thread from the current Jobs and Storage before the
        // push leaves that thread.
        var snapshot = BuildCloudSnapshot();
        _ = Task.Run(async () =>
        {
            try
            {
                var commands = await Cloud.PushAsync(snapshot);
                // Returned commands are executed on the dispatcher, and a new sync follows once
                // they are handled.
                if (commands.Count > 0) Ui(() => HandleCloudCommandsAsync(commands));
            }
            catch (CloudSyncRevokedException)
            {
                // A revoked device drops the pairing and licence locally, which in turn blocks
                // backups through BackupBlockedReason.
                Ui(() => { CloudPairing = null; Entitlement = null; Changed?.Invoke(); });
            }
            catch { /* best effort */ }
        });
        RefreshEntitlementIfDue();
        RefreshAccountOverviewIfDue();
    }

    private void RefreshEntitlementIfDue()
    {
        // Checked at most every 6 hours. The timestamp is set before the call, so a failed refresh
        // also waits the full interval.
        if (CloudPairing is null || (DateTimeOffset.UtcNow - _lastEntitlementRefresh).TotalHours < 6) return;
        _lastEntitlementRefresh = DateTimeOffset.UtcNow;
        _ = Task.Run(async () =>
        {
            try { var ent = await Cloud.RefreshEntitlementAsync(); Ui(() => { Entitlement = ent; Changed?.Invoke(); }); }
            catch (CloudSyncRevokedException)
            {
                Ui(() => { CloudPairing = null; Entitlement = null; Changed?.Invoke(); });
            }
            catch { /* best effort */ }
        });
    }

    private void RefreshAccountOverviewIfDue()
    {
        // The overview is fetched at most every 120 seconds and feeds MobileRuns and
        // AdoptAgentCloudId.
        if (CloudPairing is null || (DateTimeOffset.UtcNow - _lastOverviewRefresh).TotalSeconds < 120) return;
        _lastOverviewRefresh = DateTimeOffset.UtcNow;
        _ = Task.Run(async () =>
        {
            try
            {
                var overview = await Cloud.AccountOverviewAsync();
                Ui(() =>
                {
                    AccountOverview = overview;
                    AdoptAgentCloudId(overview.Devices);
                    Changed?.Invoke();
                });
            }
            catch (CloudSyncRevokedException)
            {
                Ui(() => { CloudPairing = null; Entitlement = null; AccountOverview = null; Changed?.Invoke(); });
            }
            catch { /* best effort */ }
        });
    }

    private CloudSnapshot BuildCloudSnapshot()
    {
        // Running jobs are sent with their label, or with the message when the label is still
        // empty, plus the progress fraction.
        var running = Jobs.Values.Where(j => j.IsRunning).Select(j => new SnapshotBuilder.RunningJob(
            j.ProjectId, j.Label.Length == 0 ? j.Message : j.Label, j.Fraction)).ToList();
        // Only the first volume from the last storage refresh is reported; without one, the
        // storage figure is null.
        var first = Storage.FirstOrDefault();
        var storage = first is null ? null : new SnapshotBuilder.StorageStat(first.Name, first.Total, first.Free);
        var result = SnapshotBuilder.Build(Config, running, storage, _prefs.LastEventAt, AppVersion, OsLabel);
        // The event marker only ever moves forward and is persisted, so the same events are not
        // reported again after a restart.
        if (result.NewEventMarker > _prefs.LastEventAt)
        {
            _prefs.LastEventAt = result.NewEventMarker;
            _prefs.Save();
        }
        return result.Snapshot;
    }

    /// <summary>
    /// Remote commands use the same entry points as the UI. A remote backup start counts as manual,
    /// so a blocked start shows LicenseNotice. A mailbox restore mounts the target, loads the Graph
    /// secret and returns the counts of restored and skipped items.
    /// </summary>
    private Task HandleCloudCommandsAsync(List<CloudCommand> commands) =>
        new CloudCommandExecutor(Cloud, new CloudCommandExecutor.Actions
        {
            IsRunning = p => Jobs.GetValueOrDefault(p.Id)?.IsRunning == true,
            StartBackup = p => StartBackup(p, null, false),
            SaveProject = Save,
            RestoreMailbox = async (project, mailbox) =>
            {
                var m365 = ResolvedM365(project);
                await Mounter.EnsureMountedAsync(project.Target, false);
                var secret = M365Admin.LoadSecret(m365.SecretKeychain);
                var graph = new GraphClient(m365.TenantId, m365.ClientId, secret);
                var result = await M365Restore.RestoreToMailboxAsync(
                    project.Target, mailbox, null, graph, null, null, null);
                return (result.Restored, result.Skipped);
            },
        }).HandleAsync(commands, Config).ContinueWith(_ =>
            Ui(CloudSyncNow));

    // ── Bekannte Pfade ──────────────────────────────────────────────────────

    public static string AppVersion =>
        typeof(AppState).Assembly.GetName().Version?.ToString(3) ?? "dev";

    /// <summary>
    /// Uses the runtime OS version number, for example "Windows 10.0.22631.0".
    /// </summary>
    public static string OsLabel => $"Windows {Environment.OSVersion.Version}";

    // ── kleine Helfer ───────────────────────────────────────────────────────

    public sealed class Prefs
    {
        /// <summary>
        /// Defaults used when the preferences file is missing or a key is absent.
        /// </summary>
        public string SnapshotDeviceId { get; set; } = "";
        public string VolRange { get; set; } = "m12";
        public string Appearance { get; set; } = "system";
        public double LastEventAt { get; set; } = 0;

        private static string PathFor() => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Velveren\ui-prefs.json");

        /// <summary>
        /// Any failure, such as a missing file or unreadable JSON, yields default preferences; keys
        /// that are missing fall back to the same defaults one by one.
        /// </summary>
        public static Prefs Load()
        {
            try
            {
                var json = JsonNode.Parse(System.IO.File.ReadAllText(PathFor()));
                return new Prefs
                {
                    LastEventAt = json.Dbl("lastEventAt") ?? 0,
                    SnapshotDeviceId = json.Str("snapshotDeviceId") ?? "",
                    VolRange = json.Str("volRange") ?? "m12",
                    Appearance = json.Str("appearance") ?? "system",
                };
            }
            catch { return new Prefs(); }
        }

        /// <summary>
        /// The folder is created on demand; a failed write is swallowed, and the values stay in
        /// memory for this session only.
        /// </summary>
        public void Save()
        {
            try
            {
                var obj = new JsonObject
                {
                    ["lastEventAt"] = LastEventAt,
                    ["snapshotDeviceId"] = SnapshotDeviceId,
                    ["volRange"] = VolRange,
                    ["appearance"] = Appearance,
                };
                var path = PathFor();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                System.IO.File.WriteAllText(path, obj.ToJsonString());
            }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Drops updates of the same phase that arrive within 0.1 s of the last one sent, while a phase
    /// change always passes. Example: Copy at 0 s is sent, Copy at 0.05 s is dropped, and Verify at
    /// 0.06 s is sent. The lock is needed because progress callbacks can come from engine threads.
    /// </summary>
    private sealed class Throttle
    {
        public bool ShouldSend(BackupPhase phase)
        {
            lock (_lock)
            {
                var now = DateTimeOffset.UtcNow;
                if (phase == _lastPhase && (now - _lastSent).TotalSeconds <= 0.1) return false;
                _lastSent = now;
                _lastPhase = phase;
                return true;
            }
        }

        private readonly object _lock = new();
        private DateTimeOffset _lastSent = DateTimeOffset.MinValue;
        private BackupPhase? _lastPhase;
    }

    /// <summary>
    /// Each tick starts a new check without waiting for the previous one.
    /// </summary>
    private void OnTimer(DispatcherQueueTimer sender, object e) => _ = TickAsync();
}

public sealed class JobState
{
    public required string ProjectId { get; init; }
    public BackupPhase Phase { get; set; }
    public string Message { get; set; } = "Backup wird vorbereitet";
    public long DoneBytes { get; set; }
    public long TotalBytes { get; set; }
    public string Label { get; set; } = "";
    public string? CurrentFile { get; set; }
    public List<MailboxProgress> Mailboxes { get; set; } = new();
    public bool Auto { get; set; }
    public HistoryEntry? Result { get; set; }

    public ProgressUnit Unit { get; set; }

    /// <summary>
    /// Relies on the enum order: every phase from Planning through Finalizing counts as running,
    /// while Done, Error, Cancelled and the default value do not.
    /// </summary>
    public bool IsRunning => Phase is >= BackupPhase.Planning and <= BackupPhase.Finalizing;

    /// <summary>
    /// Example: 3 of 4 bytes gives 0.75; a zero total gives 0, and a done count above the total is
    /// capped at 1.
    /// </summary>
    public double Fraction => TotalBytes > 0
        ? Math.Min(1.0, DoneBytes / (double)TotalBytes)
        : 0.0;
}
