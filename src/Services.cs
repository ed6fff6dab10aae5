/*
 * Builds the app-wide service graph as static properties and wires each service to the settings,
 * the event log and license checks. Most wiring uses delegates that read current values on every
 * call, so later changes to settings or license take effect without rebuilding services. Init must
 * run before any other member is used, and Shutdown disposes the long-running services at exit.
 * Policy comes from a managed path or a local file through ReloadPolicy. Profile import runs
 * OpenProfileImport → ApplyProfile → ApplySideEffects, which saves, restarts dependent services
 * and raises PolicyChanged, while static events let the UI react to notifications and navigation
 * requests.
 */
using System.IO;
using System.Windows;
using SecManager.Core;
using SecManager.Core.Compliance;
using SecManager.Core.Detection;
using SecManager.Core.Devices;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Autopilot;
using SecManager.Core.Backup;
using SecManager.Core.Deception;
using SecManager.Core.Export;
using SecManager.Core.Forensics;
using SecManager.Core.Response;
using SecManager.Core.Integrity;
using SecManager.Core.Licensing;
using SecManager.Core.Monitoring;
using SecManager.Core.Notifications;
using SecManager.Core.Policy;
using SecManager.Core.Security;
using System.Windows.Threading;
using SecManager.Core.Siem;
using SecManager.Core.Suite;

namespace SecManager.App;

/// <summary>
/// Shared application services and user preferences.
/// </summary>
public static class Services
{
    /// <summary>
    /// Starts as default settings so reads before Init find an object; Init replaces it with the
    /// loaded file.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// Marked null! because only Init assigns it, like the other null! properties here; reading any
    /// of them before Init yields null despite the non-nullable type.
    /// </summary>
    public static EventLog Events { get; private set; } = null!;
    public static ScanEngine Engine { get; private set; } = null!;
    public static IntegrityService Integrity { get; private set; } = null!;
    public static MonitorService Monitor { get; private set; } = null!;
    public static LicenseService License { get; private set; } = null!;
    public static ComplianceService Compliance { get; private set; } = null!;
    /// <summary>
    /// Publicly settable and replaced wholesale by ReloadPolicy, ApplyProfile and ProfileSync, so
    /// code that keeps an old instance sees stale values.
    /// </summary>
    public static CompliancePolicy Policy { get; set; } = new();
    public static BusinessMonitors Business { get; private set; } = null!;
    /// <summary>Sicherung, Vergleich und Anwendung von Profilen.</summary>
    public static ProfileService Profiles { get; } = new();
    public static SecManager.Core.Ai.AiService Ai { get; private set; } = null!;
    public static DetectionService Detection { get; private set; } = null!;
    public static EventExportHub Export { get; private set; } = null!;
    public static CanaryService Canary { get; private set; } = null!;
    public static BackupService Backup { get; private set; } = null!;
    public static ResponseLadder Response { get; private set; } = null!;
    public static AutopilotService Autopilot { get; private set; } = null!;
    public static EvidenceCollector Evidence { get; private set; } = null!;
    public static ProfileSync Sync { get; private set; } = null!;
    public static DeviceAgent Device { get; private set; } = null!;
    public static NotificationService Notifications { get; private set; } = null!;
    /// <summary>
    /// Kept only so Shutdown can dispose it.
    /// </summary>
    private static NotificationScheduler _scheduler = null!;

    public static string Version => AppInfo.Full;
    /// <summary>
    /// Target folder for the backups ApplyProfile writes before it applies a profile.
    /// </summary>
    public static string BackupDir => Path.Combine(AppState.DataDir, "profile-backups");
    /// <summary>Wird nach übernommener Richtlinie ausgelöst, damit die Oberfläche sich neu einrichten kann.</summary>
    public static event System.Action? PolicyChanged;

    /// <summary>Präsentation erkannt.</summary>
    public static bool PresentationDnd { get; set; }
    /// <summary>Manuell gewählt.</summary>
    public static bool ManualDnd { get; set; }
    /// <summary>
    /// True when either source sets it; NotificationService reads it through a delegate on each
    /// call, so toggling either flag takes effect without re-creating that service.
    /// </summary>
    public static bool DoNotDisturb => PresentationDnd || ManualDnd;

    /// <summary>Ein Hinweis wurde gelesen, gelöscht oder kam neu hinzu.</summary>
    public static event System.Action? UnreadChanged;
    /// <summary>
    /// Lets the UI raise UnreadChanged itself, for example after marking notices read; Init also
    /// forwards NotificationService.Posted to the same event.
    /// </summary>
    public static void RaiseUnreadChanged() => UnreadChanged?.Invoke();

    /// <summary>Lokal gespeicherte Richtlinie.</summary>
    public static string LocalPolicyPath => Path.Combine(AppState.DataDir, "policy.json");

    /// <summary>
    /// A configured path whose file does not exist counts as unmanaged, so ReloadPolicy falls back
    /// to the local file and SavePolicy writes again.
    /// </summary>
    public static bool PolicyManaged => !string.IsNullOrWhiteSpace(Settings.PolicyPath) && File.Exists(Settings.PolicyPath);

    public static event System.Action<string>? NavigateRequested;
    /// <summary>
    /// Passes a page name to subscribers; with no subscriber the call does nothing.
    /// </summary>
    public static void RequestNavigate(string page) => NavigateRequested?.Invoke(page);

    /// <summary>
    /// Order matters: settings and language come first, the event log before every service that
    /// writes to it, and ReloadPolicy before Monitor can trigger RunCompliance.
    /// </summary>
    public static void Init()
    {
        var dir = AppState.DataDir;
        // Settings are read from the data directory; SuiteLink values are then laid over them when
        // available.
        Settings = AppSettings.Load(Path.Combine(dir, "settings.json"));
        // Resolved before any service writes localized text.
        Loc.Lang = Loc.Resolve(Settings.Language);
        // Gekoppelte Einstellungen übernehmen, falls vorhanden
        if (SuiteLink.FetchSettings() is { } s)
            SuiteLink.Apply(Settings, s);

        // Created first among services because nearly every later one writes to it or attaches to
        // it.
        Events = new EventLog(Path.Combine(dir, "events.jsonl"));
        Engine = new ScanEngine();
        License = new LicenseService(Path.Combine(dir, "license.json"));
        Notifications = new NotificationService(Settings, Path.Combine(dir, "notify-state.json"), () => DoNotDisturb);
        Notifications.Attach(Events);
        // Forwards every new notice to UnreadChanged so badge counts refresh.
        Notifications.Posted += (_, _) => UnreadChanged?.Invoke();
        Compliance = new ComplianceService();
        // The AI service gets its own ResponseExecutor that quarantines into the data directory
        // and scans with ScanForMeasure; the Business check runs per call through the delegate.
        Ai = new SecManager.Core.Ai.AiService(() => Settings, Events, dir, null, null, new SecManager.Core.Ai.ResponseExecutor(() => Settings.Ai, Path.Combine(dir, "quarantine"), null, ScanForMeasure), null, null, () => License.IsBusiness);
        Ai.StartAuto();

        // Started only when detection is enabled at startup; this method does not react to the
        // flag changing later.
        Detection = new DetectionService(() => Settings, Events, dir, ScanForMeasure);
        if (Settings.Detection.Enabled) Detection.Start();
        // Machine name and version are passed once and used by the export hub as fixed values.
        Export = new EventExportHub(() => Settings.Export, dir, Environment.MachineName, Version);
        Export.Attach(Events);
        Canary = new CanaryService(() => Settings, Events, dir);
        if (Settings.Deception.Enabled) Canary.Start();
        Backup = new BackupService(() => Settings, Events, dir, new WmiVssEngine());
        Backup.Attach(Events);
        // Writes only while export is enabled and overwrites backup-metadata.json each time; IO
        // errors are swallowed so a failed write does not reach the backup service.
        Backup.MetadataExport = json =>
        {
            if (!Settings.Export.Enabled) return;
            try { Directory.CreateDirectory(Export.Directory); File.WriteAllText(Path.Combine(Export.Directory, "backup-metadata.json"), json); }
            catch (IOException) { }
        };
        if (Settings.Backup.Enabled) Backup.Start();
        Evidence = new EvidenceCollector(() => Settings, Events, dir, Backup, null, Version);
        // Response settings are read through the delegate at each use, so edits apply without
        // re-creating the ladder.
        Response = new ResponseLadder(Events, dir, new SelfElevatingRunner(), Backup, null, null, () => Settings.Response);
        // Loads the policy before Monitor exists, because Monitor.AfterIntegrity calls
        // RunCompliance.
        ReloadPolicy();
        // Without Pro the watch-folder delegate returns an empty list; with Pro it returns a fresh
        // copy of the configured folders on each call.
        Integrity = new IntegrityService(dir, () => License.IsPro ? Settings.WatchFolders.ToList() : [], () => License.IsPro);
        Monitor = new MonitorService(Settings, Engine, Integrity, Events, () => License.IsPro);
        // Nach jedem Integritätslauf die Richtlinie prüfen.
        Monitor.AfterIntegrity = () => RunCompliance();
        // The SIEM forwarder and heartbeat are local and reachable afterwards only through
        // BusinessMonitors.
        var siem = new SiemForwarder(Settings, Events, dir, () => License.IsBusiness, Version);
        // The heartbeat payload is built anew on each call; score and change count are null until
        // the first compliance or integrity report exists.
        var heartbeat = new HeartbeatService(Settings, Events, () => new
        {
            version = Version,
            edition = License.Edition.ToString(),
            complianceScore = Compliance.LastReport?.Score,
            pendingChanges = Integrity.LastReport?.Changes.Count,
            signatures = Engine.Signatures.Count,
            monitorRunning = Monitor.Running
        }, () => License.IsBusiness);
        Business = new BusinessMonitors(Settings, Engine, Events, siem, heartbeat, () => License.IsBusiness);

        // A policy pushed by sync is stored and saved locally, then Monitor and Business restart
        // and PolicyChanged lets the UI rebuild.
        Sync = new ProfileSync(Settings, Profiles, Events,
            () => Policy,
            pol => { Policy = pol; SaveLocalPolicy(); },
            () => { Monitor.Restart(); Business.Restart(); PolicyChanged?.Invoke(); },
            () => License.IsBusiness);

        // AllowExtended must be set before LoadSignatures so the reload uses the new tier. The
        // reload runs off the calling thread; IO and access errors are logged as at the start.
        License.Changed += () =>
        {
            // Every license change uses the same key "license", with title and text picked from
            // the new tier, Business first, then Pro, then Free.
            Notifications.Notify("license", NotifyKind.Set, EventLevel.Info,
                License.IsPro ? "Premium aktiviert" : "Lizenz geändert",
                License.IsBusiness ? "Alle Funktionen sind freigeschaltet."
                  : License.IsPro ? "Die Pro-Funktionen sind freigeschaltet."
                  : "Es gilt wieder die kostenlose Free-Version.",
                "Lizenz", TimeSpan.FromSeconds(10));
            Events.Write(EventLevel.Info, "Lizenz",
                License.IsPro ? "Premium aktiviert." : $"Lizenz geändert: {License.Edition}.");
            Engine.Signatures.AllowExtended = License.IsPro;
            // Runs without awaiting; only IO and access errors are caught and logged, as in the
            // startup load below.
            _ = System.Threading.Tasks.Task.Run(() => { try { Engine.LoadSignatures(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Events.Write(EventLevel.Warning, "Engine", "Signaturen konnten nicht geladen werden.", ex.Message); } });
            // Same condition as the startup Monitor.Start, so Monitor restarts only if at least
            // one of its three features is on.
            if (Settings.MonitorEnabled || Settings.DownloadScanEnabled || Settings.AutoUpdateSignatures) Monitor.Restart();
            Business.Restart();
        };

        // Signaturen laden, Überwachung starten
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Set before loading for the same reason as in the License.Changed handler.
                Engine.Signatures.AllowExtended = License.IsPro;
                Engine.LoadSignatures();
                Events.Write(EventLevel.Info, "Engine",
                    $"NEMESIS Engine bereit: {Engine.Signatures.Count:N0} Hash-Signaturen geladen.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Events.Write(EventLevel.Warning, "Engine", "Signaturen konnten nicht geladen werden.", ex.Message);
            }
        });
        // Monitor may start while signatures are still loading on the background task.
        if (Settings.MonitorEnabled || Settings.DownloadScanEnabled || Settings.AutoUpdateSignatures) Monitor.Start();
        Business.Restart();
        // The scheduler receives delegates only, so it reads signature state, last integrity run,
        // security status, tier and compliance score at the time it checks.
        _scheduler = new NotificationScheduler(Notifications, Events,
            () => Engine.Signatures.Loaded,
            () => Engine.Signatures.Newest,
            LastIntegrityRun,
            () => new SecurityStatusService().GetStatusAsync(),
            () => License.IsPro,
            () => Compliance.LastReport?.Score);
        _scheduler.Start();
        Sync.Start();

        // The device posture is the collected Windows data plus open and critical alert counts
        // added by WithAlerts.
        Device = new DeviceAgent(Path.Combine(dir, "device.json"), new PinnedDeviceTransport(),
            () => WithAlerts(WindowsPosture.Collect()), "windows");
        // Each command is logged first; the handler returns a success flag and a short message for
        // the sender.
        Device.OnCommand = (type, msg) =>
        {
            Events.Write(EventLevel.Info, "NEMESIS Master", "Befehl vom Master: " + type);
            switch (type)
            {
                case "notify":
                    // Ticks in the key make each master message a separate notice instead of
                    // replacing the previous one.
                    Notifications.Notify("master|" + DateTime.Now.Ticks, NotifyKind.Set, EventLevel.Warning,
                        "Nachricht vom NEMESIS Master",
                        string.IsNullOrWhiteSpace(msg) ? "Bitte melden Sie sich bei Ihrer IT." : msg,
                        expiresAfter: TimeSpan.Zero);
                    return (true, "Hinweis angezeigt");
                case "defend":
                    Notifications.Notify("gate|" + DateTime.Now.Ticks, NotifyKind.Set, EventLevel.Warning,
                        "Nachricht vom NEMESIS Gate",
                        string.IsNullOrWhiteSpace(msg) ? "Das Gate verdächtigt dieses Gerät. Bitte prüfen." : msg,
                        expiresAfter: TimeSpan.Zero);
                    // Autopilot is assigned later in Init, so a "defend" command arriving before
                    // then only shows the notice.
                    Autopilot?.Tick();
                    return (true, "Prüfung angestoßen");
                case "scan":
                // "scan" and "report" take no action in this handler and only report success.
                case "report":
                    return (true, "Zustand neu erfasst");
                // Any other command type is answered with failure.
                default:
                    return (false, "nicht unterstützt");
            }
        };
        Device.Start();
        // Queued on the UI dispatcher; when no WPF application exists the call is skipped.
        Application.Current?.Dispatcher.BeginInvoke(LocUi.Start);

        // A second executor instance for Autopilot, separate from the AI service's, using the same
        // quarantine folder and scan callback.
        var apExecutor = new SecManager.Core.Ai.ResponseExecutor(
            () => Settings.Ai, Path.Combine(dir, "quarantine"), null,
            scanForMeasure: ScanForMeasure);
        var apHost = new AutopilotHost
        {
            SignaturesNewest = () => Engine.Signatures.Newest,
            UpdateSignatures = () => Monitor.UpdateSignaturesAsync(),
            OpenAlerts = () => Detection.Alerts,
            QuickScan = () =>
            {
                // Collects only existing folders; for example, with a missing download folder and
                // an existing desktop, only the desktop is scanned.
                var folders = new List<string>();
                if (Directory.Exists(Settings.DownloadFolder)) folders.Add(Settings.DownloadFolder);
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (Directory.Exists(desktop)) folders.Add(desktop);
                // Returns an empty list when no folder exists or signatures are not yet loaded, so
                // no scan runs against an empty signature set.
                return folders.Count == 0 || !Engine.Signatures.Loaded
                    ? (IReadOnlyList<FileVerdict>)[]
                    : Engine.Scan(folders).Findings;
            },
            Quarantine = p => apExecutor.Execute(
                new SecManager.Core.Ai.ProposedAction(SecManager.Core.Ai.ActionType.QuarantineFile, p, "Autopilot"),
                SecManager.Core.Ai.Decision.HigherLevel, false, "Autopilot", [p]),
            RestoreQuarantine = t => apExecutor.Rollback(t),
            Candidates = a => Response.Candidates(a),
            Pause = c => Response.Pause(c, "Autopilot"),
            UndoMeasure = id => Response.Undo(id, "Autopilot"),
            BlockProgram = c => Response.BlockProgram(c.Path, "Autopilot"),
            CutNetwork = () => Response.DisableNetwork(Response.NetworkAdapters(), "Autopilot"),
            ActiveMeasures = () => Response.Active,
            IsElevated = Hardening.IsElevated,
            FixableFailures = () => Hardening.Fixable(Compliance.LastReport),
            Fix = Hardening.Fix,
            LastBackup = () => Backup.Generations.FirstOrDefault()?.TimeUtc.ToLocalTime(),
            BackupEnabled = () => Settings.Backup.Enabled,
            RunBackup = () => { Backup.RunAsync("autopilot", "Autopilot: Sicherung veraltet"); return true; },
            RunIntegrity = n => { _ = Monitor.RunIntegrityAsync(); return true; },
            Notify = (t, m, l) => Notifications.Notify("autopilot|" + t + "|" + DateTime.Now.Ticks, NotifyKind.Info, l, t, m,
                "Autopilot", TimeSpan.FromSeconds(5))
        };
        Autopilot = new AutopilotService(() => Settings, Events, dir, apHost);
        // Checked per call, so a license change reaches Autopilot without a restart.
        Autopilot.Licensed = () => License.IsPro;
        // Started unless the mode is Off.
        if (Settings.Autopilot.Mode != AutopilotMode.Off) Autopilot.Start();

        // Runs last so settings and notifications are ready.
        AnnounceUpdate();
    }

    /// <summary>Nach einem Update wird einmalig auf die neue Version hingewiesen.
    /// Die Erstinstallation bekommt keinen Update-Hinweis.</summary>
    private static void AnnounceUpdate()
    {
        // Same version as last run means the notice was already shown.
        var last = Settings.LastRunVersion;
        if (last == AppInfo.Full) return;                                     // schon gesehen

        // First install means no welcome notice was ever sent and no version was stored; a stored
        // version or an earlier welcome both count as an update.
        var firstInstall = Notifications.LastSent("welcome") is null && last is null;
        // Saved before any notice is sent, so the next start returns early; for example, last
        // "1.2" and current "1.3" stores "1.3" and posts the key "update|1.3".
        Settings.LastRunVersion = AppInfo.Full;
        Settings.Save();
        if (firstInstall) return;                                             // Installation meldet sich selbst

        Notifications.Notify("update|" + AppInfo.Full, NotifyKind.Set, EventLevel.Info,
            "Update auf " + AppInfo.Display,
            "Die Neuerungen finden Sie unter „Info“.", "Info", TimeSpan.FromDays(1));
    }

    /// <summary>
    /// Writes to the local path whatever PolicyManaged says and logs IO errors, unlike SavePolicy,
    /// which skips managed policies and stays silent.
    /// </summary>
    private static void SaveLocalPolicy()
    {
        try { Policy.Save(LocalPolicyPath); }
        catch (IOException ex) { Events.Write(EventLevel.Warning, "Richtlinie", "Richtlinie konnte nicht gespeichert werden.", ex.Message); }
    }

    /// <summary>Speichert Einstellungen und Richtlinie und startet die abhängigen Dienste neu.</summary>
    private static void ApplySideEffects()
    {
        // Persists first, then restarts services, then raises PolicyChanged so listeners see the
        // saved state.
        Settings.Save();
        SaveLocalPolicy();
        Monitor.Restart();
        Business.Restart();
        Sync.Start();
        PolicyChanged?.Invoke();
    }

    /// <summary>Übernimmt ein geprüftes Profil: sichert vorher, schreibt Einstellungen und Zielwerte und
    /// löst danach die Folgeschritte aus.
    /// Ohne Business-Lizenz wird die Übernahme verweigert.</summary>
    public static void ApplyProfile(LoadedProfile loaded, string source, bool restore = false)
    {
        // The tier check comes before any signature check, so without Business no profile is
        // looked at.
        if (!License.IsBusiness)
            throw new ProfileException("Der Richtlinienmanager ist eine Business-Funktion.");
        // Eine nicht vertrauenswürdige Signatur schließt das Anwenden aus; ein Rückzug ist der einzige Ausnahmepfad.
        if (!restore && Settings.RequireSignedProfiles && loaded.Status != SignatureStatus.Valid)
            throw new ProfileException("Diese Installation akzeptiert nur Profile vertrauenswürdiger Aussteller.");
        // Tampered signatures are refused even on restore.
        if (loaded.Status == SignatureStatus.Tampered)
            throw new ProfileException("Die Signatur des Profils ist ungültig.");

        // Apply takes the policy by ref and may replace it; the result becomes the active Policy.
        var before = Policy;
        // On restore no new backup is written.
        if (!restore)
            Profiles.Backup(Settings, before, BackupDir, loaded.Payload.Meta.Name);
        var changed = Profiles.Apply(loaded, Settings, ref before);
        Policy = before;

        // Records the source only when Apply set an applied profile.
        if (Settings.AppliedProfile is { } ap) ap.Source = source;     // Herkunft
        ApplySideEffects();
        Events.Write(EventLevel.Info, "Richtlinie",
            $"Profil „{loaded.Payload.Meta.Name}“ angewendet ({changed} Änderung(en)).",
            Settings.AppliedProfile?.Signature);
        // Keyed by the profile hash, so applying the same file again reuses that key.
        Notifications.Notify("profile|" + loaded.Sha256, NotifyKind.Set, EventLevel.Info,
            "Profil angewendet",
            $"„{loaded.Payload.Meta.Name}“: {changed} Einstellung(en) geändert.",
            "Richtlinien", TimeSpan.FromSeconds(5));
    }

    /// <summary>Lädt/prüft eine Profildatei und zeigt den geführten Import an. Mit <paramref name="silent"/>
    /// kein Fenster: signierte, geänderte Profile werden direkt übernommen,
    /// alles andere wird protokolliert und ignoriert.</summary>
    public static void OpenProfileImport(string path, bool silent = false, bool restore = false)
    {
        // Without Business a silent import only logs, while an interactive one shows the upgrade
        // prompt.
        if (!License.IsBusiness)
        {
            if (silent) { Events.Write(EventLevel.Warning, "Richtlinie", "Profil nicht angewendet: Richtlinienmanager ist eine Premium-Funktion.", path); return; }
            RequireBusiness("Richtlinienmanager"); return;
        }

        LoadedProfile loaded;
        List<ProfileChange> changes;
        try
        {
            if (!File.Exists(path)) throw new ProfileException("Datei nicht gefunden: " + path);
            // Files larger than 1048576 bytes (1 MiB) are refused before being read into memory.
            if (new FileInfo(path).Length > 1048576)
                throw new ProfileException("Die Profildatei ist zu groß.");
            loaded = Profiles.Load(File.ReadAllText(path), Settings.TrustedKeys);
            changes = Profiles.Diff(loaded, Settings, Policy);
        }
        catch (Exception ex) when (ex is ProfileException or IOException or UnauthorizedAccessException)
        {
            // Only the first line of the message goes to the log; the dialog shows it whole.
            if (silent)
                Events.Write(EventLevel.Warning, "Richtlinie", "Profil nicht angewendet: " + ex.Message.Split('\n')[0], path);
            else
                Ui.Error(ex.Message);
            return;
        }

        if (silent)
        {
            // Silent import always requires a Valid signature, whatever RequireSignedProfiles
            // says.
            if (loaded.Status != SignatureStatus.Valid)
            { Events.Write(EventLevel.Warning, "Richtlinie", "Profil nicht still angewendet: nur signierte Profile vertrauenswürdiger Aussteller sind erlaubt.", path); return; }
            // With nothing to change, the profile is logged as current and not applied, so no
            // backup or restart happens.
            if (changes.Count == 0) { Events.Write(EventLevel.Info, "Richtlinie", "Profil „" + loaded.Payload.Meta.Name + "“ ist bereits aktuell."); return; }
            // ApplyProfile can still refuse, for example if the license changed; that is logged
            // too.
            try { ApplyProfile(loaded, path, false); }
            catch (ProfileException ex) { Events.Write(EventLevel.Warning, "Richtlinie", "Profil nicht angewendet: " + ex.Message.Split('\n')[0], path); }
            return;
        }

        // Modal dialog owned by the main window; the apply step depends on the window.
        new ProfileImportWindow(loaded, changes, path, restore) { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    /// <summary>Jüngster Prüflauf aus Überwachung, Integritätsbericht oder Laufliste.</summary>
    private static DateTime? LastIntegrityRun()
    {
        // Takes the newest of up to three sources; for example, a monitor run at 10:00 and a
        // report taken at 11:00 give 11:00, and no source gives null.
        var runs = new List<DateTime>();
        if (Monitor.LastIntegrityRun is { } i) runs.Add(i);
        if (Integrity.LastReport is { } report) runs.Add(report.Current.Taken);
        if (AppState.Runs.TryGetValue("Integrität", out var own)) runs.Add(own.When);
        return runs.Count == 0 ? null : runs.Max();
    }

    /// <summary>Lädt die verwaltete oder die lokale Richtlinie.</summary>
    public static void ReloadPolicy()
    {
        // Precedence is managed file, then local file, then defaults; exceptions from Load are not
        // caught here.
        Policy = PolicyManaged
            ? CompliancePolicy.Load(Settings.PolicyPath!)
            : File.Exists(LocalPolicyPath)
                ? CompliancePolicy.Load(LocalPolicyPath)
                : new CompliancePolicy();
    }

    public static void SavePolicy()
    {
        // A managed policy is never written back, and IO errors while saving are ignored.
        if (PolicyManaged) return;
        try { Policy.Save(LocalPolicyPath); } catch (IOException) { }
    }

    public static ComplianceReport? RunCompliance()
    {
        // Returns null without Business; the policy is reloaded each run so edits on disk take
        // effect.
        if (!License.IsBusiness) return null;
        ReloadPolicy();
        var report = Compliance.Run(Policy);
        Compliance.Log(report, Events);
        return report;
    }

    /// <summary>
    /// Adds the counts to the given dictionary and returns that same instance; on any error except
    /// out-of-memory the keys are simply left out.
    /// </summary>
    private static Dictionary<string, string> WithAlerts(Dictionary<string, string> data)
    {
        try
        {
            // Only Neu and Gesehen alerts count as open. Critical means open with severity Hoch
            // or above.
            var open = Detection.Alerts.Where(a => a.Status is AlertStatus.Neu or AlertStatus.Gesehen).ToList();
            // For example, three open alerts, one of them rated Hoch, give openAlerts "3" and
            // criticalAlerts "1".
            data["openAlerts"] = open.Count.ToString();
            data["criticalAlerts"] = open.Count(a => a.Severity >= AlertSeverity.Hoch).ToString();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        return data;
    }

    /// <summary>
    /// Null-conditional calls let Shutdown run even if Init stopped partway.
    /// </summary>
    public static void Shutdown()
    {
        Autopilot?.Dispose();
        Canary?.Dispose();
        Backup?.Dispose();
        Export?.Dispose();
        Detection?.Dispose();
        Sync?.Dispose();
        _scheduler?.Dispose();
        Business?.Dispose();
        Monitor?.Dispose();
    }

    /// <summary>Prüft EINE Datei synchron. Meldet ausdrücklich, wenn die Datei
    /// nicht vollständig geprüft werden konnte – kein pauschales „Harmlos" nach vorzeitigem Abbruch.</summary>
    private static string? ScanForMeasure(string path)
    {
        // Incomplete collects the reasons the scan could not finish; complete reports whether it
        // finished.
        var incomplete = new List<string>();
        var verdicts = Engine.ScanFile(path, incomplete, CancellationToken.None, out var complete);
        // Findings come first: two verdicts give text like "V1: s1; V2: s2", even if the scan was
        // incomplete.
        if (verdicts.Count > 0)
            return string.Join("; ", verdicts.Select(f => $"{f.Verdict}: {f.Summary}"));
        // With no finding but an unfinished scan, only the first two reasons are listed.
        if (!complete)
            return "Datei konnte nicht vollständig geprüft werden: " + string.Join("; ", incomplete.Take(2));
        // A clean result notes when no signatures were loaded, since then only heuristics ran.
        return "Keine Auffälligkeit gefunden (das ist keine Garantie)" +
               (Engine.Signatures.Count == 0 ? "; keine Signaturen geladen, nur Heuristik." : ".");
    }

    public static bool RequirePro(string feature) => RequireTier(feature, business: false);
    public static bool RequireBusiness(string feature) => RequireTier(feature, business: true);

    /// <summary>
    /// Returns true when the tier is present; otherwise it asks and, on Yes, navigates to the
    /// license page, returning false either way.
    /// </summary>
    private static bool RequireTier(string feature, bool business)
    {
        if (business ? License.IsBusiness : License.IsPro) return true;
        var result = MessageBox.Show(
            $"„{feature}“ ist in NEMESIS Shield {(business ? "Business" : "Pro")} enthalten.\n\nZur Lizenzseite wechseln?",
            "NEMESIS Shield Lizenz", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (result == MessageBoxResult.Yes) RequestNavigate("Lizenz");
        return false;
    }
}
