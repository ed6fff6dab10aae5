/*
 * Runs the autopilot. A timer or Tick starts at most one cycle at a time. Each cycle first checks
 * mode, licence and pause, then runs the rules in a fixed order: alerts, signatures, daily scan,
 * quarantine, hardening and backup, all through the delegates in AutopilotHost. Every action goes
 * through Do, which in observe mode only logs. In active mode, Do runs the action within an hourly
 * limit and records the result and any undo data. Handled keys with their times, the decision log
 * and pending malware paths form one State, guarded by _lock and saved to autopilot.json.
 */
using SecManager.Core.Ai;
using SecManager.Core.Backup;
using SecManager.Core.Compliance;
using SecManager.Core.Detection;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Response;

namespace SecManager.Core.Autopilot;

/// <summary>
/// Observe only logs decisions. Active acts only once ConsentAt is set.
/// </summary>
public enum AutopilotMode { Off, Observe, Active }

/// <summary>Was der Autopilot vom übrigen Programm braucht; Services füllt die Delegaten.</summary>
public sealed class AutopilotHost
{
    private const string None = "Nicht angebunden.";
    /// <summary>
    /// Unbound delegates return nothing, false or the None message, so the rules run without any
    /// effect.
    /// </summary>
    public Func<DateTime?> SignaturesNewest { get; set; } = () => null;
    public Func<Task<bool>> UpdateSignatures { get; set; } = () => Task.FromResult(false);
    public Func<IReadOnlyList<DetectionAlert>> OpenAlerts { get; set; } = () => [];
    public Func<IReadOnlyList<FileVerdict>> QuickScan { get; set; } = () => [];
    /// <summary>
    /// Takes a file path. A successful result carries the rollback token that RestoreQuarantine
    /// later accepts.
    /// </summary>
    public Func<string, ExecutionResult> Quarantine { get; set; } = _ => new(false, None, null);
    public Func<string, ExecutionResult> RestoreQuarantine { get; set; } = _ => new(false, None, null);
    public Func<DetectionAlert, IReadOnlyList<ProcessCandidate>> Candidates { get; set; } = _ => [];
    public Func<ProcessCandidate, MeasureResult> Pause { get; set; } = _ => new(false, None);
    public Func<string, MeasureResult> UndoMeasure { get; set; } = _ => new(false, None);
    public Func<ProcessCandidate, MeasureResult> BlockProgram { get; set; } = _ => new(false, None);
    public Func<MeasureResult> CutNetwork { get; set; } = () => new(false, None);
    public Func<IReadOnlyList<ActiveMeasure>> ActiveMeasures { get; set; } = () => [];
    public Func<bool> IsElevated { get; set; } = () => false;
    public Func<IReadOnlyList<CheckResult>> FixableFailures { get; set; } = () => [];
    public Func<CheckResult, (bool Ok, string Message)> Fix { get; set; } = _ => (false, None);
    public Func<DateTime?> LastBackup { get; set; } = () => null;
    public Func<bool> BackupEnabled { get; set; } = () => false;
    public Func<bool> RunBackup { get; set; } = () => false;
    public Func<string, bool> RunIntegrity { get; set; } = _ => false;
    public Action<string, string, EventLevel> Notify { get; set; } = (_, _, _) => { };
}

/// <summary>Eine Entscheidung des Autopiloten (Protokollzeile).</summary>
public sealed class AutopilotDecision
{
    /// <summary>
    /// The first 12 hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = "";
    public DateTime Time { get; set; }
    /// <summary>
    /// Either Acting ("Aktiv") or Observing ("Beobachten"). ActionsLastHour counts only Acting.
    /// </summary>
    public string Mode { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string Result { get; set; } = "";
    /// <summary>"quarantine" (UndoData: Rückgängig-Kennzeichen) oder "measure" (UndoData: Kennung der Maßnahme).</summary>
    public string? UndoKind { get; set; }
    public string? UndoData { get; set; }
    /// <summary>
    /// Set by Undo. Pending skips a file whose quarantine was undone, so it is not quarantined
    /// again.
    /// </summary>
    public bool Undone { get; set; }
}

/// <summary>Autopilot: hält die Sicherheit des Geräts aktiv aufrecht (experimentell, standardmäßig aus).</summary>
public sealed class AutopilotService : IDisposable
{
    private const string Src = "Autopilot", Observing = "Beobachten", Acting = "Aktiv";
    /// <summary>
    /// The decision log keeps at most this many entries, newest first.
    /// </summary>
    private const int Keep = 500;

    /// <summary>Gespeicherter Stand (autopilot.json): Protokoll, Erledigtes, noch offene Funde.</summary>
    private sealed class State
    {
        public List<AutopilotDecision> Decisions { get; set; } = new();
        /// <summary>Schlüssel "Modus|Regel|Ziel" → Zeitpunkt der Entscheidung.</summary>
        public Dictionary<string, DateTime> Handled { get; set; } = new();
        /// <summary>Eindeutige Schadsoftware aus der letzten Prüfung, um die sich noch niemand gekümmert hat.</summary>
        public List<string> Pending { get; set; } = new();
    }

    /// <summary>
    /// UndoKind and UndoData reach the log only when Ok is true.
    /// </summary>
    private sealed record Outcome(bool Ok, string Message, string? UndoKind = null, string? UndoData = null);

    private readonly Func<AppSettings> _settings;
    private readonly EventLog _events;
    private readonly AutopilotHost _host;
    private readonly string _path;
    private readonly object _lock = new();
    private readonly State _s;
    private Timer? _timer;
    /// <summary>
    /// The running cycle, or the last one. Run starts a new cycle only after this one has
    /// completed.
    /// </summary>
    private Task _cycle = Task.CompletedTask;
    private bool _disposed;
    private string _status = "";
    private DateTime? _lastCycle;
    // Per cycle (only one runs at a time).
    private bool _active, _limited;
    private int _acted, _observed;

    /// <summary>
    /// Can be replaced so tests control every time comparison.
    /// </summary>
    internal Func<DateTime> Now = () => DateTime.Now;
    internal TimeSpan Interval = TimeSpan.FromMinutes(5);

    public AutopilotService(Func<AppSettings> settings, EventLog events, string dataDir, AutopilotHost host)
    {
        _settings = settings; _events = events; _host = host;
        _path = Path.Combine(dataDir, "autopilot.json");
        // Starts with an empty state when nothing can be read.
        _s = BackupService.ReadJson<State>(_path) ?? new State();
    }

    public event Action? Changed;
    /// <summary>
    /// Until this is set, Gate reports the autopilot as inactive.
    /// </summary>
    public Func<bool> Licensed { get; set; } = () => false;

    /// <summary>Leer, solange nichts zu sagen ist (die Ansicht zeigt dann „Aus“ oder „bereit“).</summary>
    public string StatusText =>
        _settings().Autopilot.Mode == AutopilotMode.Off ? "" : !Licensed() ? "inaktiv – nur mit Pro-Lizenz" : _status;

    public DateTime? LastCycle => _lastCycle;

    /// <summary>Im aktiven Modus ausgeführte (auch gescheiterte) Maßnahmen der letzten Stunde.</summary>
    public int ActionsLastHour
    {
        get
        {
            var since = Now().AddHours(-1);
            // Time is compared with a strict greater-than, so a decision exactly one hour old no
            // longer counts.
            lock (_lock) return _s.Decisions.Count(d => d.Mode == Acting && d.Time > since);
        }
    }

    /// <summary>Neueste zuerst.</summary>
    public IReadOnlyList<AutopilotDecision> Decisions { get { lock (_lock) return _s.Decisions.ToList(); } }

    /// <summary>Startet den Zeitgeber; der erste Zyklus folgt nach einem Intervall.</summary>
    public void Start()
    {
        lock (_lock)
            if (!_disposed) _timer ??= new Timer(_ => Run(false), null, Interval, Interval);
    }

    /// <summary>Nach geänderten Einstellungen: ohne Betriebsart kein Zeitgeber.</summary>
    public void Restart()
    {
        // The old timer is always dropped. A new one is started only if the mode is not Off, and
        // Start itself refuses after Dispose.
        lock (_lock) { _timer?.Dispose(); _timer = null; _status = ""; }
        if (_settings().Autopilot.Mode != AutopilotMode.Off) Start();
        Changed?.Invoke();
    }

    /// <summary>Ein Zyklus sofort, mit der Prüfung der Dateien; läuft schon einer, wird auf ihn gewartet.</summary>
    public Task Tick() => Run(true);

    /// <summary>Notaus: bis Ablauf der Dauer handelt der Autopilot nicht.</summary>
    public void Pause(TimeSpan duration)
    {
        var app = _settings();
        // The end time goes into the settings and is saved there, where Gate reads it. A failed
        // Save is ignored.
        app.Autopilot.PausedUntil = Now() + duration;
        app.Save();
        _events.Write(EventLevel.Warning, Src, $"Autopilot pausiert bis {app.Autopilot.PausedUntil:HH:mm} (Notaus).");
        Changed?.Invoke();
    }

    /// <summary>Nimmt eine protokollierte Maßnahme zurück (Quarantäne oder Maßnahme der Reaktion).</summary>
    public MeasureResult Undo(string id)
    {
        AutopilotDecision? d;
        lock (_lock) d = _s.Decisions.FirstOrDefault(x => x.Id == id);
        if (d == null) return new(false, "Dieser Eintrag ist nicht (mehr) im Protokoll.");
        // An entry without undo data, which covers every observe-mode decision, cannot be undone,
        // and neither can one undone already.
        if (d.Undone || d.UndoKind == null || d.UndoData == null) return new(false, "Diese Maßnahme lässt sich nicht zurücknehmen.");
        MeasureResult r;
        try
        {
            // The quarantine token goes to RestoreQuarantine. Any other kind is treated as a
            // response measure id.
            if (d.UndoKind == "quarantine") { var q = _host.RestoreQuarantine(d.UndoData); r = new(q.Ok, q.Message); }
            else r = _host.UndoMeasure(d.UndoData);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { r = new(false, "Rücknahme fehlgeschlagen: " + ex.Message); }
        // On failure Undone stays false, so the undo can be tried again.
        if (!r.Ok) return r;
        lock (_lock) d.Undone = true;
        Save();
        _events.Write(EventLevel.Info, Src, $"Zurückgenommen: {d.Action} – {d.Target}", r.Message);
        Changed?.Invoke();
        return r;
    }

    public void Dispose()
    {
        Task running;
        // Setting _disposed under the lock stops Run from starting cycles and makes Do return
        // false, so the running cycle stops at its next action.
        lock (_lock) { _disposed = true; _timer?.Dispose(); _timer = null; running = _cycle; }
        // The host delegates reach services that are disposed right after this one.
        running.Wait(TimeSpan.FromSeconds(5));
    }

    private Task Run(bool manual)
    {
        lock (_lock)
        {
            if (_disposed) return Task.CompletedTask;
            // Only one cycle runs at a time, which the per-cycle fields rely on.
            if (_cycle.IsCompleted) _cycle = Task.Run(() => Cycle(manual));
            return _cycle;
        }
    }

    private void Cycle(bool manual)
    {
        try
        {
            // When Gate blocks, only the status changes. The counters and _lastCycle keep their
            // values from the last cycle that ran.
            if (Gate() is { } why) { _status = why; return; }
            // Resets the per-cycle counters that Do increments and the status text below reads.
            _acted = _observed = 0; _limited = false;
            Rules(manual);
            _lastCycle = Now();
            var max = _settings().Autopilot.MaxActionsPerHour;
            // For example, an active cycle with two actions shows "aktiv – 2 Maßnahme(n)
            // ausgeführt". The hourly limit message takes priority over the counts.
            _status = (_active ? "aktiv" : "beobachtet") + " – "
                      + (_limited ? $"Stundengrenze erreicht ({max}), weitere Maßnahmen warten"
                         : _acted + _observed == 0 ? "nichts zu tun"
                         : _active ? $"{_acted} Maßnahme(n) ausgeführt" : $"{_observed} Entscheidung(en) protokolliert");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Each rule is wrapped in Guard, so this mainly catches failures in Gate, in reading
            // the settings or in the final Save.
            _status = "Zyklus abgebrochen: " + ex.Message;
            _events.Write(EventLevel.Warning, Src, "Autopilot-Zyklus abgebrochen.", ex.ToString());
        }
        finally { Changed?.Invoke(); }
    }

    /// <summary>Warum gerade nichts geschieht, oder null.</summary>
    private string? Gate()
    {
        var set = _settings().Autopilot;
        if (set.Mode == AutopilotMode.Off) return "Aus";
        if (!Licensed()) return "inaktiv – nur mit Pro-Lizenz";
        if (set.PausedUntil is { } p && p > Now()) return "pausiert";
        // Without consent the active mode only observes.
        _active = set.Mode == AutopilotMode.Active && set.ConsentAt != null;
        return null;
    }

    private void Rules(bool manual)
    {
        var app = _settings();
        var set = app.Autopilot;
        // For example, 0 becomes 1 and 5 becomes 3.
        var level = Math.Clamp(set.Level, 1, 3);
        bool block = set.BlockPrograms && level >= 2, cut = set.IsolateNetwork && level >= 3;

        // Attacks first: pause at every level, block programs from level 2, cut the network at level 3 for "Gefahr".
        if (set.StopSuspiciousProcesses || block || cut)
            Guard("Angriffe", () =>
            {
                // Only alerts that are new or seen and have a severity of Hoch or more are
                // handled.
                foreach (var a in _host.OpenAlerts().Where(a => a.Status is AlertStatus.Neu or AlertStatus.Gesehen && a.Severity >= AlertSeverity.Hoch))
                {
                    // The key includes the mode and the last occurrence, so an alert that occurs
                    // again, or a switch from observing to active, handles it again.
                    var key = $"{Mode}|alert|{a.Id}|{a.LastTime.Ticks}";
                    if (Handled(key, null)) continue;
                    // The alert counts as done only if every Do returned true. Otherwise it is
                    // checked again next cycle, and the per-action keys skip steps that already
                    // ran.
                    var done = true;
                    if (set.StopSuspiciousProcesses || block)
                        foreach (var c in _host.Candidates(a))
                        {
                            if (set.StopSuspiciousProcesses)
                                done &= Do($"pause|{a.Id}|{c.Pid}", null, "Programm anhalten", $"{c.Name} (PID {c.Pid})", EventLevel.Warning, () => Measure(() => _host.Pause(c)));
                            if (block && c.Path.Length > 0)
                                done &= Do("block|" + c.Path, null, "Programm blockieren", c.Path, EventLevel.Warning, () => Measure(() => _host.BlockProgram(c)));
                        }
                    // The network is cut only for Gefahr, and only while no network measure is
                    // already active.
                    if (cut && a.Severity == AlertSeverity.Gefahr && !_host.ActiveMeasures().Any(m => m.Stage == ResponseStage.Netzwerk))
                        done &= Do("net|" + a.Id, null, "Netzwerk trennen", a.Title, EventLevel.Critical, () => Measure(_host.CutNetwork));
                    if (done) Mark(key);
                }
            });

        // For example, 24 hours: an update is decided once signatures are older than that, and at
        // most once per 24 hours.
        var sigAge = TimeSpan.FromHours(Math.Max(1, app.SignatureUpdateHours));
        if (set.KeepSignatures)
            Guard("Signaturen", () =>
            {
                if (_host.SignaturesNewest() is { } n && Now() - n <= sigAge) return;
                Do("signatures", sigAge, "Signaturen aktualisieren", "Signaturen", EventLevel.Info, () =>
                    _host.UpdateSignatures().GetAwaiter().GetResult() ? new(true, "Signaturen aktualisiert.")
                        : new(false, "Die Signaturen ließen sich nicht aktualisieren."));
            });

        // The daily check only reads; it runs in both modes, and "Jetzt ausführen" always runs it.
        if (set.DailyScan && (manual || !Handled("scan", TimeSpan.FromDays(1))))
            Guard("Tägliche Prüfung", () =>
            {
                // Marked before scanning, so a scan that throws is not repeated until the next day
                // or a manual run.
                Mark("scan");
                var found = _host.QuickScan();
                // Findings inside an archive are reduced to the archive path, and duplicates are
                // removed.
                var bad = found.Where(v => v.Verdict == Verdict.Malicious).Select(v => Container(v.Path)).Distinct().ToList();
                // New findings are added to the earlier pending ones, ignoring case.
                lock (_lock) _s.Pending = _s.Pending.Union(bad, StringComparer.OrdinalIgnoreCase).ToList();
                var integrity = _host.RunIntegrity(Src);
                _events.Write(bad.Count > 0 ? EventLevel.Critical : EventLevel.Info, Src,
                    $"Tägliche Prüfung: {bad.Count} Schadsoftware, {found.Count(v => v.Verdict == Verdict.Suspicious)} verdächtig"
                    + (integrity ? ", Integritätsprüfung gestartet." : "."),
                    string.Join("\n", found.Select(v => $"{v.Verdict}: {v.Path} – {v.Summary}")));
            });

        if (set.QuarantineMalware)
            Guard("Quarantäne", () =>
            {
                // Pending() has already dropped files that vanished and files whose quarantine was
                // undone.
                foreach (var file in Pending())
                {
                    // A failed quarantine is tried again after a day if the next check still finds the file.
                    var ok = Do("quarantine|" + file, TimeSpan.FromDays(1), "In Quarantäne verschieben", file, EventLevel.Critical, () =>
                    {
                        var r = _host.Quarantine(file);
                        return new(r.Ok, r.Message, r.RollbackToken == null ? null : "quarantine", r.RollbackToken);
                    });
                    // False means the hourly limit or Dispose; the remaining files wait for a
                    // later cycle.
                    if (!ok) break;
                    // In active mode a file leaves Pending after its decision, even a failed one.
                    // In observe mode it stays until the autopilot acts.
                    if (_active) lock (_lock) _s.Pending.Remove(file);
                }
            });

        if (set.Harden && level >= 2)
            Guard("Härtung", () =>
            {
                // Without administrator rights Fix cannot change anything: nothing is decided.
                if (!_host.IsElevated()) return;
                foreach (var f in _host.FixableFailures())
                    if (!Do("fix|" + f.Def.Id, TimeSpan.FromDays(1), "Härtungslücke schließen", f.Def.Title, EventLevel.Info,
                            () => { var (ok, msg) = _host.Fix(f); return new(ok, msg); })) break;
            });

        var every = TimeSpan.FromHours(Math.Max(1, app.Backup.IntervalHours));
        if (set.KeepBackupFresh)
            Guard("Sicherung", () =>
            {
                // The backup keeps its own schedule; only a missed one (twice the interval) counts as stale.
                if (!_host.BackupEnabled() || _host.LastBackup() is { } last && Now() - last <= every * 2) return;
                // The backup is started at most once per interval.
                Do("backup", every, "Sicherung starten", "Sicherung", EventLevel.Info, () =>
                    _host.RunBackup() ? new(true, "Sicherung gestartet.") : new(false, "Die Sicherung ließ sich nicht starten."));
            });
        // Persists Pending and any Handled keys marked without a Do call, such as "scan".
        Save();
    }

    private string Mode => _active ? Acting : Observing;

    /// <summary>Offene Funde, die noch da sind und nicht schon einmal zurückgenommen wurden.</summary>
    private List<string> Pending()
    {
        lock (_lock)
        {
            // Drops missing files, and files whose quarantine was undone, before the quarantine
            // rule runs.
            _s.Pending.RemoveAll(f => !File.Exists(f) || _s.Decisions.Any(d => d.Undone && d.UndoKind == "quarantine"
                                                                               && d.Target.Equals(f, StringComparison.OrdinalIgnoreCase)));
            return _s.Pending.ToList();
        }
    }

    /// <summary>Ein Fund in einem Archiv ("a.zip!b.exe") betrifft das Archiv selbst.</summary>
    private static string Container(string path) =>
        !File.Exists(path) && path.IndexOf('!') is var i and > 0 ? path[..i] : path;

    /// <summary>
    /// Handelt im aktiven Modus oder protokolliert nur, jeweils einmal je Ziel (oder je <paramref name="again"/>).
    /// false: die Stundengrenze (oder das Beenden) hält die Maßnahme auf; sie wartet auf einen späteren Zyklus.
    /// </summary>
    private bool Do(string rule, TimeSpan? again, string action, string target, EventLevel level, Func<Outcome> run)
    {
        // The mode prefix keeps observe-mode decisions from counting as done in active mode.
        var key = Mode + "|" + rule;
        // A decision already made counts as success, so the callers move on.
        if (Handled(key, again)) return true;
        if (_disposed) return false;
        var d = new AutopilotDecision { Id = Guid.NewGuid().ToString("N")[..12], Time = Now(), Mode = Mode, Action = action, Target = target };
        if (!_active)
        {
            d.Result = "Nur beobachtet – nichts geändert.";
            _observed++;
        }
        else
        {
            var max = _settings().Autopilot.MaxActionsPerHour;
            // With a limit of 12 and 12 active decisions in the last hour, the action waits.
            if (ActionsLastHour >= max)
            {
                // Warns at most once per cycle and once per hour.
                if (!_limited && !Handled("limit", TimeSpan.FromHours(1)))
                {
                    Mark("limit");
                    // A warning becomes a notice by itself (Notifications.Attach).
                    _events.Write(EventLevel.Warning, Src, $"Stundengrenze von {max} Maßnahmen erreicht; weitere warten.");
                }
                _limited = true;
                // Nothing is logged or marked, so the same action is tried in a later cycle.
                return false;
            }
            Outcome o;
            // Exceptions from the action are recorded as a failed decision and never stop the
            // cycle.
            try { o = run(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { o = new(false, "Fehler: " + ex.Message); }
            (d.Result, d.UndoKind, d.UndoData) = (o.Message, o.Ok ? o.UndoKind : null, o.Ok ? o.UndoData : null);
            _acted++;
            // A failed action is reported at least as a warning, whatever level was asked for.
            if (!o.Ok) level = EventLevel.Warning;
        }
        lock (_lock)
        {
            _s.Decisions.Insert(0, d);
            // The newest entry is inserted first, and the oldest are cut beyond Keep.
            if (_s.Decisions.Count > Keep) _s.Decisions.RemoveRange(Keep, _s.Decisions.Count - Keep);
        }
        // Marked even on failure, so a retry waits for `again`, or never comes when `again` is
        // null.
        Mark(key);
        Save();
        var title = $"Autopilot ({d.Mode}): {action}";
        _events.Write(level, Src, $"{title} – {target}", d.Result);
        // Warnings and critical events already become a notice (Notifications.Attach): one notice per decision.
        if (level < EventLevel.Warning) _host.Notify(title, $"{target}\n{d.Result}", level);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Eine Maßnahme der Reaktion; ihre Kennung (für die Rücknahme) ist die neu hinzugekommene aktive Maßnahme.</summary>
    private Outcome Measure(Func<MeasureResult> run)
    {
        // The measure's id is found by comparing active measure ids before and after. If no new id
        // appears, the decision has no undo data.
        var before = _host.ActiveMeasures().Select(m => m.Id).ToHashSet();
        var r = run();
        var id = r.Ok ? _host.ActiveMeasures().FirstOrDefault(m => !before.Contains(m.Id))?.Id : null;
        return new(r.Ok, r.Message, id == null ? null : "measure", id);
    }

    /// <summary>Eine Regel, deren Fehler den übrigen Zyklus nicht aufhält.</summary>
    private void Guard(string rule, Action body)
    {
        // Errors are logged as warnings, and the next rule still runs.
        try { body(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _events.Write(EventLevel.Warning, Src, $"Autopilot: {rule} nicht möglich: {ex.Message}", ex.ToString());
        }
    }

    private bool Handled(string key, TimeSpan? again)
    {
        // Without `again`, any earlier mark counts. With `again`, only a recent one: for one day,
        // a mark 23 hours ago counts and one 25 hours ago does not.
        lock (_lock)
            return _s.Handled.TryGetValue(key, out var t) && (again is not { } a || Now() - t < a);
    }

    private void Mark(string key)
    {
        lock (_lock) _s.Handled[key] = Now();
    }

    private void Save()
    {
        lock (_lock)
        {
            // Entries older than 30 days are removed, after which a key marked once counts as
            // unhandled again.
            var old = Now().AddDays(-30);
            foreach (var k in _s.Handled.Where(h => h.Value < old).Select(h => h.Key).ToList()) _s.Handled.Remove(k);
            BackupService.WriteJson(_path, _s);
        }
    }
}
