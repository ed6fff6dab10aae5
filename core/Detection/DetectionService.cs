/*
 * Runs rule-based attack detection on a timer or on demand. RunOnce gathers hints from the
 * program's own not yet classified events, from Windows logs and from autostart entries new
 * against a stored baseline, and halves the weight of Defender-handled kinds while Defender is
 * active. Correlate merges the hints into current alerts or groups them into new ones once a group
 * reaches the threshold. _run serializes whole runs, while _gate guards the shared DetectionState,
 * which is written to detection.json after each change. MeasuresFor offers countermeasures that
 * Apply checks again before running and records on the alert; AnalyzeVector passes an alert's
 * hints to AttackDetector.
 */
using System.ComponentModel;
using Process = System.Diagnostics.Process;
using System.Text.Json;
using System.Text.Json.Serialization;
using SecManager.Core.Events;
using SecManager.Core.Response;

namespace SecManager.Core.Detection;

/// <summary>Schwere einer Warnung; geordnet, damit „schlimmer“ größer ist.</summary>
public enum AlertSeverity { Niedrig, Mittel, Hoch, Gefahr }
/// <summary>
/// Neu and Gesehen count as open; Bearbeitet alerts take no further hints in Correlate.
/// </summary>
public enum AlertStatus { Neu, Gesehen, Bearbeitet, Ignoriert }
public enum MeasureKind { CheckFile, Quarantine, KillProcess, QuickScan }

/// <summary>Gegenmaßnahme zu einer Warnung (Schaltfläche der Seite).</summary>
public sealed record Measure(MeasureKind Kind, string Target, string Title, string Tip);

public sealed record DefenderStatus(bool Known, bool Active, bool RealTime, bool ServiceEnabled, int SignatureAgeDays);

/// <summary>Warnung der Angriffserkennung.</summary>
public sealed class DetectionAlert
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public AlertSeverity Severity { get; set; }
    public AlertStatus Status { get; set; }
    public DateTime FirstTime { get; set; }
    public DateTime LastTime { get; set; }
    public double Score { get; set; }
    public List<string> Reasons { get; set; } = new();
    /// <summary>
    /// Apply appends one timestamped line per executed measure.
    /// </summary>
    public List<string> Actions { get; set; } = new();
    public List<string> EvidenceTexts { get; set; } = new();
    /// <summary>Die Hinweise, aus denen die Warnung besteht (werden ersetzt, nie verändert).</summary>
    [JsonInclude] internal List<Hint> Hints { get; set; } = new();
}

/// <summary>Gespeicherter Zustand der Angriffserkennung (detection.json).</summary>
internal sealed class DetectionState
{
    public List<DetectionAlert> Alerts { get; set; } = new();
    /// <summary>Hinweise unter der Schwelle, die mit späteren noch eine Warnung ergeben können.</summary>
    public List<Hint> Pending { get; set; } = new();
    /// <summary>Schon bewertete Ereignisse des Programms.</summary>
    public List<string> Seen { get; set; } = new();
    public DateTime? LastRun { get; set; }
    /// <summary>
    /// End of the last Windows log read; the next run continues from there if it is less than a day
    /// old.
    /// </summary>
    public DateTime? WindowsSince { get; set; }
    /// <summary>
    /// Null means no snapshot yet, so the next read only records one.
    /// </summary>
    public Dictionary<string, string>? Baseline { get; set; }
}

/// <summary>Angriffserkennung: feste Regeln über Ereignisse und Windows-Protokolle.</summary>
public sealed class DetectionService : IDisposable
{
    /// <summary>
    /// Correlate trims to this count, keeping open alerts first.
    /// </summary>
    private const int MaxAlerts = 200;
    private readonly Func<AppSettings> _settings;
    private readonly EventLog _events;
    private readonly string _path, _quarantine;
    /// <summary>
    /// Returns a description of the finding or null; QuickScan treats an answer starting with
    /// "Keine Auffälligkeit" as clean.
    /// </summary>
    private readonly Func<string, string?> _scan;
    private readonly object _gate = new(), _run = new();
    private readonly DetectionState _s = new();
    private Timer? _timer;
    private bool _disposed;
    /// <summary>
    /// Written by RunOnce outside _gate and read from other threads through DefenderState, hence
    /// volatile.
    /// </summary>
    private volatile DefenderStatus _defender = new(false, false, false, false, 0);

    // Seams for tests; the defaults read Windows and report nothing elsewhere.
    internal TimeSpan Interval = TimeSpan.FromMinutes(5);
    internal Func<DateTime> Now = () => DateTime.Now;
    internal Func<DefenderStatus> ReadDefender = WindowsSources.Defender;
    internal Func<DateTime, DateTime, IReadOnlyList<Hint>> ReadWindowsLogs = WindowsSources.Logs;
    internal Func<Dictionary<string, string>?> ReadPersistence = WindowsSources.Persistence;

    public DetectionService(Func<AppSettings> settings, EventLog events, string dataDir, Func<string, string?> scanForMeasure)
    {
        _settings = settings;
        _events = events;
        _scan = scanForMeasure;
        _path = Path.Combine(dataDir, "detection.json");
        _quarantine = Path.Combine(dataDir, "quarantine");
        try
        {
            // An unreadable file or a null result leaves the empty default state.
            if (File.Exists(_path) && JsonSerializer.Deserialize<DetectionState>(File.ReadAllText(_path), AppSettings.Json) is { } s)
                _s = s;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Raised after runs, status changes and measures, always outside _gate.
    /// </summary>
    public event Action? Changed;

    public IReadOnlyList<DetectionAlert> Alerts
    {
        // A sorted copy, newest activity first.
        get { lock (_gate) return _s.Alerts.OrderByDescending(a => a.LastTime).ToList(); }
    }

    public int OpenCount => Alerts.Count(IsOpen);
    /// <summary>
    /// Null when no alert is open; Max uses the enum order, so Gefahr is the worst.
    /// </summary>
    public AlertSeverity? WorstOpen => Alerts.Where(IsOpen).Select(a => (AlertSeverity?)a.Severity).Max();
    public DateTime? LastRun { get { lock (_gate) return _s.LastRun; } }
    public DefenderStatus DefenderState => _defender;
    internal bool Running { get { lock (_gate) return _timer != null; } }

    private static bool IsOpen(DetectionAlert a) => a.Status is AlertStatus.Neu or AlertStatus.Gesehen;

    /// <summary>
    /// The German enum names serve as display text.
    /// </summary>
    public static string SeverityName(AlertSeverity severity) => severity.ToString();

    /// <summary>Startet die regelmäßige Prüfung neu, wenn sie eingeschaltet ist; sonst hält sie sie an.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // The old timer is always dropped, so a changed Interval or Enabled setting takes
            // effect.
            _timer?.Dispose();
            _timer = null;
            // After Dispose, Start never creates a timer again.
            if (_disposed || !_settings().Detection.Enabled) return;
            // The first check comes after at most 30 seconds: with a five-minute Interval after 30
            // seconds and then every five minutes, with a 10-second Interval after 10 seconds.
            var first = Interval < TimeSpan.FromSeconds(30) ? Interval : TimeSpan.FromSeconds(30);
            _timer = new Timer(_ => Tick(), null, first, Interval);
        }
    }

    private void Tick()
    {
        // TryEnter skips a tick while a run is still busy instead of queueing it; RunOnce locks
        // _run again, which Monitor allows on the same thread.
        if (!_settings().Detection.Enabled || !Monitor.TryEnter(_run)) return;
        // An exception on a timer thread would end the program; the next tick tries again.
        try { RunOnce(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        finally { Monitor.Exit(_run); }
    }

    /// <summary>Eine Prüfung, auch bei ausgeschalteter Beobachtung; liefert die neuen (oder verschärften) Warnungen.</summary>
    public IReadOnlyList<DetectionAlert> RunOnce()
    {
        // A manual call waits here until a running timer check has finished.
        lock (_run)
        {
            var now = Now();
            var d = _settings().Detection;
            var def = _defender = ReadDefender();
            List<string> seen;
            // Copied under _gate so the run reads a stable list.
            lock (_gate) seen = _s.Seen.ToList();
            var recent = _events.Recent(2000).Where(e => now - e.Time <= TimeSpan.FromDays(1)).ToList();
            // Only events not classified before are turned into hints; events that Classify does
            // not recognise are dropped.
            var fresh = recent.ExceptBy(seen, e => e.Id).Select(Rules.Classify).OfType<Hint>().ToList();
            // At most one day of Windows logs is read: if the last read was 3 hours ago reading
            // starts there, if it was 2 days ago it starts 24 hours back.
            var since = _s.WindowsSince is { } w && now - w < TimeSpan.FromDays(1) ? w : now.AddDays(-1);
            if (d.ReadWindowsLogs) fresh.AddRange(ReadWindowsLogs(since, now));
            var entries = d.CheckPersistence ? ReadPersistence() : null;
            // The first look at the autostart entries only records them as the baseline.
            if (entries != null && _s.Baseline != null) fresh.AddRange(Rules.NewEntries(_s.Baseline, entries, now));
            // Only kinds the rule table marks as Defender-handled are halved, and the reason says
            // so.
            if (d.DefenderFirst && def.Active)
                fresh = fresh.Select(h => Rules.Kinds[h.Kind].Defender
                    ? h with { Weight = h.Weight / 2, Reason = h.Reason + " – Microsoft Defender ist aktiv und behandelt solche Funde selbst, daher geringer gewichtet." }
                    : h).ToList();
            List<DetectionAlert> found;
            lock (_gate)
            {
                _s.Seen = recent.Select(e => e.Id).ToList();
                if (d.ReadWindowsLogs) _s.WindowsSince = now;
                // Switched off, the baseline is dropped, so switching on again starts with a fresh one.
                if (entries != null || !d.CheckPersistence) _s.Baseline = entries;
                // The sensitivity setting decides how high a group's score must be to become an
                // alert.
                found = Correlate(fresh, now, Rules.Threshold(d.Sensitivity));
                _s.LastRun = now;
                Save();
            }
            // Hoch and Gefahr are logged as critical, lower severities as warnings.
            foreach (var a in found)
                _events.Write(a.Severity >= AlertSeverity.Hoch ? EventLevel.Critical : EventLevel.Warning, Rules.Own,
                    $"{SeverityName(a.Severity)}: {a.Title}", string.Join("\n", a.Reasons));
            Changed?.Invoke();
            return found;
        }
    }

    /// <summary>
    /// Hints close in time join an alert that is not yet handled; an alert that was seen or
    /// dismissed comes back as new only when its severity rises. Other hints are grouped by time
    /// and become an alert once the group reaches the threshold, else they wait for more.
    /// </summary>
    private List<DetectionAlert> Correlate(List<Hint> fresh, DateTime now, double threshold)
    {
        var found = new List<DetectionAlert>();
        var groups = new List<List<Hint>>();
        // Pending hints older than the window expire; the rest are handled together with the new
        // ones in time order.
        foreach (var h in _s.Pending.Where(p => now - p.Time <= Rules.Window).Concat(fresh).OrderBy(h => h.Time))
        {
            // A hint joins the first alert not yet handled whose span, widened by the window on
            // both sides, contains the hint's time; Ignoriert alerts also take hints.
            var a = _s.Alerts.FirstOrDefault(a => a.Status != AlertStatus.Bearbeitet
                && h.Time - a.LastTime <= Rules.Window && a.FirstTime - h.Time <= Rules.Window);
            if (a != null)
            {
                // A kind that already has ten hints adds nothing more, and the hint is dropped.
                if (Full(a.Hints, h)) continue;
                var before = a.Severity;
                // Hints is replaced, not changed in place, before the alert is rebuilt.
                a.Hints = [.. a.Hints, h];
                Rules.Rebuild(a);
                // Only a rise in severity reopens a seen or dismissed alert and reports it again.
                if (a.Severity > before && a.Status != AlertStatus.Neu) a.Status = AlertStatus.Neu;
                if (a.Severity > before && !found.Contains(a)) found.Add(a);
                continue;
            }
            // A hint joins the first group whose latest hint lies within the window; with a window
            // W, hints at t, t+W/2 and t+2W form two groups, since 2W−W/2 exceeds W.
            var g = groups.FirstOrDefault(g => h.Time - g[^1].Time <= Rules.Window);
            if (g == null) groups.Add(g = new());
            if (!Full(g, h)) g.Add(h);
        }
        // Pending is rebuilt only from the groups below the threshold.
        _s.Pending.Clear();
        foreach (var g in groups)
        {
            if (Rules.Score(g) < threshold) { _s.Pending.AddRange(g); continue; }
            // The id is "A" followed by ten hex characters.
            var a = new DetectionAlert { Id = "A" + Guid.NewGuid().ToString("N")[..10], Hints = g };
            Rules.Rebuild(a);
            _s.Alerts.Add(a);
            found.Add(a);
        }
        if (_s.Alerts.Count > MaxAlerts)
            _s.Alerts = _s.Alerts.OrderByDescending(IsOpen).ThenByDescending(a => a.LastTime).Take(MaxAlerts).ToList();
        return found;
    }

    /// <summary>Mehr als zehn Hinweise derselben Art ändern nichts mehr an der Bewertung.</summary>
    private static bool Full(List<Hint> hints, Hint h) => hints.Count(x => x.Kind == h.Kind) >= 10;

    public void SetStatus(string id, AlertStatus status)
    {
        lock (_gate)
        {
            // An unknown id or an unchanged status does nothing and raises no Changed.
            if (Find(id) is not { } a || a.Status == status) return;
            a.Status = status;
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Die Maßnahmen, die zu den Dateien und Programmen dieser Warnung passen; der Schnellscan immer.</summary>
    public IReadOnlyList<Measure> MeasuresFor(DetectionAlert alert)
    {
        var list = new List<Measure>();
        // Up to three existing files from the evidence of file-related kinds, each with a check
        // and a quarantine measure.
        var files = alert.Hints.Where(h => Rules.Kinds[h.Kind].Files && h.Evidence != null)
            .SelectMany(h => AttackDetector.ExtractPaths(h.Evidence!)).Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(3);
        foreach (var f in files)
        {
            var n = Path.GetFileName(f);
            list.Add(new(MeasureKind.CheckFile, f, "Datei prüfen: " + n,
                $"Prüft {f} erneut mit der NEMESIS Engine; es wird nichts verändert."));
            list.Add(new(MeasureKind.Quarantine, f, "In Quarantäne verschieben: " + n,
                "Verschiebt die Datei in den Quarantäne-Ordner von NEMESIS, wo sie nicht mehr gestartet werden kann; sie lässt sich von dort zurückholen."));
        }
        // Up to five running processes whose executable matches a path named in the evidence.
        foreach (var (pid, name, path) in alert.EvidenceTexts.SelectMany(AttackDetector.ExtractPaths)
                     .Distinct(StringComparer.OrdinalIgnoreCase).SelectMany(RunningFrom).Take(5))
            list.Add(new(MeasureKind.KillProcess, pid.ToString(), $"Programm beenden: {name} (PID {pid})",
                $"Beendet {path}. Ungespeicherte Daten in diesem Programm gehen verloren."));
        // The quick scan is always offered last.
        list.Add(new(MeasureKind.QuickScan, "", "Schnellscan",
            "Prüft Downloads und Desktop mit der NEMESIS Engine auf Schadsoftware; es wird nichts verändert."));
        return list;
    }

    /// <summary>Laufende Prozesse, deren Programmdatei der Pfad ist.</summary>
    private static IEnumerable<(int Pid, string Name, string Path)> RunningFrom(string path)
    {
        var found = new List<(int, string, string)>();
        // Processes are found by name and kept only if their main module path matches exactly,
        // ignoring case; each Process object is disposed.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
            using (p)
            {
                try
                {
                    if (string.Equals(p.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
                        found.Add((p.Id, p.ProcessName, path));
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        return found;
    }

    /// <summary>Führt eine angebotene Maßnahme aus und vermerkt sie an der Warnung.</summary>
    public MeasureResult Apply(string id, Measure measure, string user)
    {
        DetectionAlert? a;
        // The measure itself runs outside _gate so a slow scan does not block readers.
        lock (_gate) a = Find(id);
        if (a == null) return new(false, "Diese Warnung gibt es nicht mehr.");
        // Compares by record equality, so a file that is gone or a process that has ended makes
        // the offered measure invalid.
        if (!MeasuresFor(a).Contains(measure)) return new(false, "Diese Maßnahme passt nicht (mehr) zu der Warnung.");
        MeasureResult r;
        try
        {
            r = measure.Kind switch
            {
                MeasureKind.CheckFile => new(true, $"{Path.GetFileName(measure.Target)}: {_scan(measure.Target) ?? "Keine Auffälligkeit gefunden."}"),
                MeasureKind.Quarantine => Quarantine(measure.Target, user),
                MeasureKind.KillProcess => Kill(int.Parse(measure.Target)),
                _ => QuickScan()
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or Win32Exception or ArgumentException)
        {
            r = new(false, $"{measure.Title}: nicht möglich ({ex.Message})");
        }
        lock (_gate)
        {
            // The action line is added by replacing the list, using the injectable clock.
            a.Actions = [.. a.Actions, $"{Now():dd.MM. HH:mm} {user}: {measure.Title} – {r.Message}"];
            // Only a successful quarantine or kill marks the alert as handled; checks and scans
            // leave its status alone.
            if (r.Ok && measure.Kind is MeasureKind.Quarantine or MeasureKind.KillProcess) a.Status = AlertStatus.Bearbeitet;
            Save();
        }
        _events.Write(r.Ok ? EventLevel.Info : EventLevel.Warning, Rules.Own,
            $"Maßnahme „{measure.Title}“ von {user} {(r.Ok ? "ausgeführt" : "fehlgeschlagen")}.", r.Message);
        Changed?.Invoke();
        return r;
    }

    // The same quarantine folder and record as the AI and the Autopilot use, so the file can be put back.
    private MeasureResult Quarantine(string path, string user)
    {
        // The returned token names the file inside the quarantine folder.
        var token = SecManager.Core.Ai.ResponseExecutor.MoveToQuarantine(_quarantine, path, user, Now());
        return new(true, $"{Path.GetFileName(path)} wurde in die Quarantäne verschoben: {path} → {Path.Combine(_quarantine, token + ".quarantine")}");
    }

    private static MeasureResult Kill(int pid)
    {
        using var p = Process.GetProcessById(pid);
        var name = p.ProcessName;
        p.Kill();
        // Waits up to five seconds but reports success either way.
        p.WaitForExit(5000);
        return new(true, $"{name} (PID {pid}) wurde beendet.");
    }

    private MeasureResult QuickScan()
    {
        // Looks two folder levels deep and examines at most 2000 files.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true };
        // Distinct avoids scanning twice when the download folder is the Desktop.
        var files = new[] { _settings().DownloadFolder, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) }
            .Where(Directory.Exists).Distinct().SelectMany(d => Directory.EnumerateFiles(d, "*", opts)).Take(2000).ToList();
        // Services' scan answers "Keine Auffälligkeit …" for a clean, fully checked file.
        var hits = files.Select(f => (f, r: _scan(f))).Where(x => x.r != null && !x.r.StartsWith("Keine Auffälligkeit"))
            .Select(x => $"{Path.GetFileName(x.f)}: {x.r}").ToList();
        // At most ten findings are spelled out in the message.
        return new(true, files.Count == 0 ? "Schnellscan: In Downloads und Desktop liegen keine Dateien."
            : hits.Count == 0 ? $"Schnellscan: {files.Count} Datei(en) geprüft, keine Auffälligkeit."
            : $"Schnellscan: {files.Count} Datei(en) geprüft, {hits.Count} mit Befund oder nicht vollständig prüfbar:\n"
              + string.Join("\n", hits.Take(10)));
    }

    /// <summary>Rekonstruiert den Angriffsweg, nur lesend, aus dem, was der Rechner festhält.</summary>
    public VectorReport AnalyzeVector(string id)
    {
        DetectionAlert a;
        // Throws when the alert is gone; callers must handle InvalidOperationException.
        lock (_gate) a = Find(id) ?? throw new InvalidOperationException("Die Warnung gibt es nicht mehr.");
        // From two hours before the first hint to one correlation window after the last.
        var from = a.FirstTime - TimeSpan.FromHours(2);
        var to = a.LastTime + Rules.Window;
        // Own events are classified again here, including ones already seen.
        var related = _events.Recent(2000).Where(e => e.Time >= from && e.Time <= to).Select(Rules.Classify).OfType<Hint>();
        // Windows logs are read for this span whatever the ReadWindowsLogs setting says.
        return AttackDetector.Analyze(a.Hints.Concat(related).Concat(ReadWindowsLogs(from, to)).ToList(), from, to);
    }

    private DetectionAlert? Find(string id) => _s.Alerts.FirstOrDefault(a => a.Id == id);

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temp file and moving it over the old one means an interrupted write
            // leaves the previous state file intact.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_s, AppSettings.Json));
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Stops the timer and blocks later Start calls; a run already in progress is not
            // waited for.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
