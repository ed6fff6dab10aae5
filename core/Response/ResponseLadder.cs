/*
 * Carries out the response stages a user picks after a detection alert and tracks each active
 * measure until it is undone. Every measure passes through Add. Add records the measure with its
 * undo arguments, saves the list to response-measures.json and schedules a timer when a restore
 * time is set. It then writes an event and raises Changed. Pausing and resuming act on the process
 * directly, firewall and adapter steps go through the elevated runner, and rollback uses
 * BackupService with a journal for undo. Undo takes the entry out under the lock before acting and
 * puts it back if acting fails. The constructor reloads saved entries and reschedules them.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using SecManager.Core.Backup;
using SecManager.Core.Detection;
using SecManager.Core.Events;
using EventLog = SecManager.Core.Events.EventLog;

namespace SecManager.Core.Response;

public enum ResponseStage { Warnung, Prozess, NetzwerkProgramm, Netzwerk, Rollback }

public sealed record StageInfo(ResponseStage Stage, string Title, string What, string Consequence, string Undo);
public sealed record ProcessCandidate(string Name, int Pid, string Path, string Reason);
public sealed record MeasureResult(bool Ok, string Message);
/// <summary>
/// Id is the handle that Undo looks up. Target is the program path, adapter list or backup
/// generation id the measure acted on.
/// </summary>
public sealed record ActiveMeasure(string Id, DateTime Time, ResponseStage Stage, string Description, string Target);

/// <summary>Aktive Maßnahme mit dem Auftrag, der sie zurücknimmt, und der Zeit der automatischen Rücknahme.</summary>
internal sealed record MeasureEntry(ActiveMeasure Measure, string[] UndoArgs, DateTime? RestoreAtUtc);
/// <summary>Rollback-Schritt: wiederhergestellte Datei und, falls sie abwich, wo die vorherige liegt.</summary>
internal sealed record RollbackStep(string Original, string? Saved);

/// <summary>Gestaffelte Reaktion auf einen Angriff; jede Stufe nur nach Bestätigung und zurücknehmbar.</summary>
public sealed class ResponseLadder
{
    private const string Src = "Reaktion";
    /// <summary>
    /// 2 MiB per second, e.g. 6 MiB written during a 2 s sample gives 3 MiB/s and makes the process
    /// a candidate.
    /// </summary>
    private const double RateLimit = 2 * 1048576; // bytes per second that make a process a candidate

    private readonly EventLog _events;
    private readonly string _dataDir;
    private readonly string _file;
    private readonly SelfElevatingRunner _runner;
    private readonly BackupService _backup;
    /// <summary>
    /// Returns the cumulative bytes a process has written, or null when they cannot be read;
    /// Candidates uses the difference of two readings.
    /// </summary>
    private readonly Func<int, long?> _written;
    private readonly Func<IReadOnlyList<string>> _adapters;
    private readonly Func<ResponseSettings> _settings;
    /// <summary>
    /// Guards _entries and _timers, which both direct callers and timer callbacks touch.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<MeasureEntry> _entries;
    /// <summary>
    /// Holds one pending restore timer per measure id; Undo removes and disposes it after a
    /// successful undo.
    /// </summary>
    private readonly Dictionary<string, Timer> _timers = [];

    /// <summary>Messzeit der Schreibrate.</summary>
    internal TimeSpan SampleTime = TimeSpan.FromSeconds(2);
    /// <summary>Wartezeit bis zum automatischen Wiedereinschalten.</summary>
    internal Func<int, TimeSpan> RestoreDelay = m => TimeSpan.FromMinutes(m);

    /// <param name="writtenBytes">Geschriebene Bytes eines Prozesses (null: Zähler des Systems).</param>
    /// <param name="adapters">Trennbare Netzwerkadapter (null: die aktiven dieses Rechners).</param>
    public ResponseLadder(EventLog events, string dataDir, SelfElevatingRunner runner, BackupService backup,
        Func<int, long?>? writtenBytes, Func<IReadOnlyList<string>>? adapters, Func<ResponseSettings> settings)
    {
        _events = events;
        _dataDir = dataDir;
        _file = Path.Combine(dataDir, "response-measures.json");
        _runner = runner;
        _backup = backup;
        // Null delegates fall back to the system's own write counters and to the adapters that are
        // up.
        _written = writtenBytes ?? WrittenBytes;
        _adapters = adapters ?? ActiveAdapters;
        _settings = settings;
        // A paused process that has ended leaves nothing to undo.
        _entries = (BackupService.ReadJson<List<MeasureEntry>>(_file) ?? [])
            .Where(e => e.UndoArgs[0] != "resume" || Running(int.Parse(e.UndoArgs[1]))).ToList();
        // Saved entries with a restore time get a new timer. One already past due fires at once,
        // so a network left off across a restart comes back immediately.
        foreach (var e in _entries) Schedule(e);
    }

    /// <summary>
    /// Descriptive text, one entry per ResponseStage in ladder order; nothing in this class reads
    /// it.
    /// </summary>
    public static IReadOnlyList<StageInfo> Stages { get; } =
    [
        new(ResponseStage.Warnung, "1 · Warnung", "Sie werden gewarnt und sehen die Begründung.", "keine, es wird nichts verändert.", "nicht nötig"),
        new(ResponseStage.Prozess, "2 · Prozess anhalten", "Ein verdächtiger Prozess wird pausiert oder beendet.",
            "Das Programm friert ein; beim Beenden gehen ungespeicherte Daten darin verloren.", "Pausieren unter „Absicherung“ fortsetzen, Beenden nicht"),
        new(ResponseStage.NetzwerkProgramm, "3 · Programm blockieren", "Eine Windows-Firewall-Regel sperrt die ausgehenden Verbindungen eines Programms.",
            "Das Programm kann nichts mehr ins Netzwerk senden.", "Regel unter „Absicherung“ entfernen (Windows-Rückfrage)"),
        new(ResponseStage.Netzwerk, "4 · Netzwerk trennen", "Die gewählten Netzwerkadapter werden abgeschaltet.",
            "Der Rechner ist offline; Downloads, Cloud und Fernwartung brechen ab.", "unter „Absicherung“ oder automatisch nach der eingestellten Zeit"),
        new(ResponseStage.Rollback, "5 · Rollback", "Dateien werden aus der letzten sauberen, geprüften Sicherung vor dem Vorfall zurückgeholt.",
            "Änderungen seit der Sicherung gehen im Originalordner verloren.", "abweichende Dateien liegen im Rücknahme-Ordner; „Zurücknehmen“ stellt sie wieder her")
    ];

    /// <summary>
    /// Raised after each successful change, outside the lock. Handlers can run on a timer thread
    /// when an automatic undo fires.
    /// </summary>
    public event Action? Changed;

    /// <summary>Neueste zuerst.</summary>
    public IReadOnlyList<ActiveMeasure> Active
    {
        // Returns a copy ordered by local creation time, so callers can iterate without holding
        // the lock.
        get { lock (_lock) return _entries.Select(e => e.Measure).OrderByDescending(m => m.Time).ToList(); }
    }

    /// <summary>Prozesse aus der Warnung und mit hoher Schreibrate (misst etwa 2 s); nie System, Sicherheitssoftware oder dieses Programm.</summary>
    public IReadOnlyList<ProcessCandidate> Candidates(DetectionAlert alert)
    {
        // All alert text is joined into one string, so PIDs and program paths are searched in one
        // place.
        var text = string.Join("\n", alert.EvidenceTexts.Concat(alert.Reasons).Append(alert.Summary));
        // Accepts up to three non-digits between PID and the number, e.g. "PID 1234", "pid: 1234"
        // or "PID=1234".
        var pids = Regex.Matches(text, @"PID\D{0,3}(\d+)", RegexOptions.IgnoreCase).Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();
        var procs = Process.GetProcesses();
        // First reading of the write counters for every process; the thread then blocks for
        // SampleTime.
        var before = procs.ToDictionary(p => p.Id, p => _written(p.Id));
        // The elapsed time is measured rather than assumed, so a longer sleep still gives the
        // right rate.
        var watch = Stopwatch.StartNew();
        Thread.Sleep(SampleTime);
        var found = new List<(ProcessCandidate C, double Rank)>();
        // Each process is disposed after its check, and protected ones are skipped before any
        // other test.
        foreach (var p in procs)
            using (p)
            {
                var path = PathOf(p);
                if (IsProtected(p.Id, p.ProcessName, path)) continue;
                // A process named in the alert by PID or path ranks above every rate-based one.
                if (pids.Contains(p.Id) || path.Length > 0 && text.Contains(path, StringComparison.OrdinalIgnoreCase))
                    found.Add((new(p.ProcessName, p.Id, path, "Steht in der Warnung"), double.MaxValue));
                else if (path.Length > 0 && before[p.Id] is { } a && _written(p.Id) is { } b
                         && (b - a) / watch.Elapsed.TotalSeconds is var rate and >= RateLimit)
                    found.Add((new(p.ProcessName, p.Id, path, $"Schreibt {rate / 1048576:0.0} MB/s"), rate));
            }
        // Alert matches come first, then processes by descending rate; at most 15 are returned.
        return found.OrderByDescending(f => f.Rank).Take(15).Select(f => f.C).ToList();
    }

    /// <summary>Hält den Prozess an (Windows: NtSuspendProcess, sonst SIGSTOP).</summary>
    public MeasureResult Pause(ProcessCandidate candidate, string by)
    {
        // Refuse checks again that the PID still belongs to the named process and is not
        // protected, since the candidate may have been picked a while ago.
        if (Refuse(candidate) is { } no) return no;
        var pid = candidate.Pid.ToString();
        // A PID that already has a resume entry is not paused again, which keeps one undo per
        // pause.
        lock (_lock)
            if (_entries.Any(e => e.UndoArgs is ["resume", var p] && p == pid)) return new(false, "Dieser Prozess ist bereits pausiert.");
        if (!Signal(candidate.Pid, true)) return new(false, $"{candidate.Name} ließ sich nicht anhalten.");
        // The undo arguments resume and the PID let Undo continue the process without elevation.
        // No restore time is set, so the process stays paused until someone undoes it.
        return Add(ResponseStage.Prozess, $"Prozess pausiert: {candidate.Name} (PID {pid})", candidate.Path, ["resume", pid], null, by);
    }

    /// <summary>Beendet den Prozess; nicht umkehrbar.</summary>
    public MeasureResult Terminate(ProcessCandidate candidate, string by)
    {
        if (Refuse(candidate) is { } no) return no;
        try
        {
            using var p = Process.GetProcessById(candidate.Pid);
            p.Kill();
            p.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            return new(false, $"{candidate.Name} ließ sich nicht beenden: {ex.Message}");
        }
        // Any pause entry for this PID is dropped, since there is nothing left to resume. The list
        // is saved and the event written here directly instead of through Add, so no undoable
        // measure is created.
        lock (_lock) _entries.RemoveAll(e => e.UndoArgs is ["resume", var p] && p == candidate.Pid.ToString());
        Save();
        _events.Write(EventLevel.Warning, Src, $"Prozess beendet: {candidate.Name} (PID {candidate.Pid}) durch {by}", candidate.Path);
        Changed?.Invoke();
        return new(true, $"{candidate.Name} (PID {candidate.Pid}) wurde beendet.");
    }

    /// <summary>Firewall-Regel gegen ausgehende Verbindungen eines Programms (Windows, Administratorrechte).</summary>
    public MeasureResult BlockProgram(string exe, string by)
    {
        // Accepts only an existing, fully qualified path, which is the exact string the firewall
        // rule receives.
        if (string.IsNullOrWhiteSpace(exe) || !Path.IsPathFullyQualified(exe) || !File.Exists(exe))
            return new(false, "Programm nicht gefunden: " + exe);
        if (ElevatedActions.IsNeverBlocked(exe)) return new(false, "System- und Sicherheitsprogramme werden nie blockiert.");
        // Duplicates are found by Target using BackupService.PathCase, so each program is blocked
        // by at most one rule.
        lock (_lock)
            if (_entries.Any(e => e.Measure.Stage == ResponseStage.NetzwerkProgramm && e.Measure.Target.Equals(exe, BackupService.PathCase)))
                return new(false, "Dieses Programm ist bereits blockiert.");
        // The rule name is the prefix plus eight hex characters of a new GUID. It passes
        // HelperMain's prefix check and lets the undo remove exactly this rule.
        var rule = ElevatedActions.RulePrefix + Guid.NewGuid().ToString("N")[..8];
        var rc = _runner.Run("firewall-add", rule, exe);
        if (rc != 0) return Failed(rc, "Die Firewall-Regel");
        return Add(ResponseStage.NetzwerkProgramm, $"Ausgehende Verbindungen gesperrt: {Path.GetFileName(exe)} (Regel {rule})", exe, ["firewall-remove", rule], null, by);
    }

    public IReadOnlyList<string> NetworkAdapters() => _adapters();

    /// <summary>Schaltet Adapter ab (Windows, Administratorrechte); nach NetworkRestoreMinutes wieder an.</summary>
    public MeasureResult DisableNetwork(IReadOnlyList<string> adapters, string by)
    {
        // Blank names are dropped and duplicates removed before the helper gets them.
        var names = adapters.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (names.Count == 0) return new(false, "Es ist kein Netzwerkadapter gewählt.");
        var rc = _runner.Run(["adapter-off", .. names]);
        if (rc != 0) return Failed(rc, "Das Trennen des Netzwerks");
        // The setting is read on each call, so a change applies to the next disconnect; 0 or less
        // means no automatic restore.
        var minutes = _settings().NetworkRestoreMinutes;
        // E.g. 15 minutes at 10:00 UTC gives a restore at 10:15 UTC; the description shows that
        // time in local time.
        DateTime? at = minutes > 0 ? DateTime.UtcNow + RestoreDelay(minutes) : null;
        var list = string.Join(", ", names);
        return Add(ResponseStage.Netzwerk, $"Netzwerk getrennt: {list} (" + (at is { } t ? $"wieder an um {t.ToLocalTime():HH:mm})"
            : "bis „Absicherung › Zurücknehmen“)"), list, ["adapter-on", .. names], at, by);
    }

    /// <summary>Letzte saubere, geprüfte Generation vor dem Vorfall.</summary>
    public BackupGeneration? RollbackTarget(DetectionAlert alert) => _backup.LastClean(alert.FirstTime.ToUniversalTime());

    /// <summary>Holt die Dateien an ihren Ort zurück; abweichende kommen vorher in den Rücknahme-Ordner.</summary>
    public MeasureResult Rollback(DetectionAlert alert, string by)
    {
        // Only the last clean, checked generation before the alert's first time qualifies. Without
        // one, nothing is touched.
        if (RollbackTarget(alert) is not { } gen) return new(false, "Es gibt keine geprüfte, saubere Sicherung vor diesem Vorfall.");
        var id = Guid.NewGuid().ToString("N")[..8];
        // Each rollback gets its own folder under rollback, which holds the displaced files and
        // the journal.
        var dir = Path.Combine(_dataDir, "rollback", id);
        var steps = new List<RollbackStep>();
        int failed = 0;
        // Each file of the generation is handled on its own, so one failure does not stop the
        // rest.
        foreach (var (original, blob, hash) in _backup.FilesOf(gen.Id))
        {
            string? saved = null;
            try
            {
                if (File.Exists(original))
                {
                    // A file that already matches the backup hash is skipped and not recorded.
                    if (BackupService.HashFile(original) == hash) continue;
                    // The displaced file is named after the number of steps recorded so far, e.g.
                    // the third recorded step stores its old file as 2.
                    saved = Path.Combine(dir, steps.Count.ToString());
                    Directory.CreateDirectory(dir);
                    File.Move(original, saved);
                }
                // Only when CopyVerified returns true is the step recorded; a false result counts
                // as a failure.
                if (BackupService.CopyVerified(blob, original, hash)) { steps.Add(new(original, saved)); continue; }
                failed++;
            }
            catch (Exception ex) when (BackupService.Io(ex)) { failed++; }
            // Nothing restored: the moved file goes back.
            if (saved != null && File.Exists(saved) && !File.Exists(original)) BackupService.Quiet(() => File.Move(saved, original));
        }
        var time = gen.TimeUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        var moved = steps.Count(s => s.Saved != null);
        var msg = $"Rollback auf die Sicherung vom {time}: {steps.Count} Datei(en) wiederhergestellt"
                  + (moved > 0 ? $", {moved} abweichende in den Rücknahme-Ordner verschoben" : "")
                  + (failed > 0 ? $"; {failed} Datei(en) nicht möglich." : ".");
        // A measure is created only when something was restored and the journal was written, since
        // Undo needs that journal. Otherwise the outcome is only logged.
        if (steps.Count > 0 && BackupService.WriteJson(Path.Combine(dir, "journal.json"), steps))
            Add(ResponseStage.Rollback, msg, gen.Id, ["rollback-undo", dir], null, by);
        else _events.Write(failed > 0 ? EventLevel.Warning : EventLevel.Info, Src, $"{msg} (durch {by})");
        // Ok means no file failed. When nothing was restored and nothing failed, the message says
        // every file already matches.
        return new(failed == 0, steps.Count == 0 && failed == 0 ? "Alle Dateien entsprechen bereits der Sicherung vom " + time + "." : msg);
    }

    /// <summary>Nimmt eine aktive Maßnahme zurück.</summary>
    public MeasureResult Undo(string id, string by)
    {
        MeasureEntry? e;
        // Taken out first, so the timer and a click cannot undo it twice.
        lock (_lock)
        {
            e = _entries.FirstOrDefault(x => x.Measure.Id == id);
            if (e != null) _entries.Remove(e);
        }
        if (e == null) return new(false, "Diese Maßnahme ist nicht mehr aktiv.");
        // resume and rollback-undo run in this process. Every other undo, such as firewall-remove
        // or adapter-on, goes through the elevated runner.
        var r = e.UndoArgs[0] switch
        {
            "resume" => Resume(int.Parse(e.UndoArgs[1])),
            "rollback-undo" => UndoRollback(e.UndoArgs[1]),
            _ => Elevated(e.UndoArgs)
        };
        // On failure the entry goes back into the list and its timer is left as it is, so the undo
        // can be tried again.
        if (!r.Ok)
        {
            lock (_lock) _entries.Add(e);
            _events.Write(EventLevel.Warning, Src, $"Rücknahme fehlgeschlagen: {e.Measure.Description} ({r.Message})");
            return r;
        }
        // The timer is removed only after success. When the timer itself started this call, the
        // timer being disposed is the one that just fired.
        lock (_lock)
            if (_timers.Remove(id, out var t)) t.Dispose();
        Save();
        _events.Write(EventLevel.Info, Src, $"Zurückgenommen: {e.Measure.Description} (durch {by})");
        Changed?.Invoke();
        // E.g. the description "Prozess pausiert: x (PID 42)" with the message "Der Prozess läuft
        // weiter." gives "Zurückgenommen: Prozess pausiert: x (PID 42). Der Prozess läuft
        // weiter."; an empty message leaves no trailing space.
        return new(true, $"Zurückgenommen: {e.Measure.Description.TrimEnd('.')}. {r.Message}".TrimEnd());
    }

    /// <summary>
    /// Exit code 0 is success with no extra text; any other code is turned into a message by
    /// Failed.
    /// </summary>
    private MeasureResult Elevated(string[] args) => _runner.Run(args) is var rc && rc == 0 ? new(true, "") : Failed(rc, "Die Rücknahme");

    private MeasureResult Resume(int pid)
    {
        // A process that has ended counts as resumed, so its entry is cleared instead of failing
        // on every try.
        if (!Running(pid)) return new(true, "Der Prozess läuft nicht mehr.");
        return Signal(pid, false) ? new(true, "Der Prozess läuft weiter.") : new(false, "Der Prozess ließ sich nicht fortsetzen.");
    }

    private static MeasureResult UndoRollback(string dir)
    {
        var steps = BackupService.ReadJson<List<RollbackStep>>(Path.Combine(dir, "journal.json"));
        // Without the journal nothing is changed, and Undo puts the entry back into the active
        // list.
        if (steps == null) return new(false, "Rollback-Protokoll fehlt: " + dir);
        int failed = 0;
        // Steps can be repeated: after a partial failure a second undo does what is left.
        foreach (var s in steps)
            try
            {
                // Saved is null when the file did not exist before the rollback, so undo deletes
                // it. Otherwise the displaced file overwrites the restored one.
                if (s.Saved == null) File.Delete(s.Original);
                else if (File.Exists(s.Saved)) File.Move(s.Saved, s.Original, true);
            }
            catch (Exception ex) when (BackupService.Io(ex)) { failed++; }
        // On any failure the folder is kept, since it still holds displaced files.
        if (failed > 0) return new(false, $"{failed} Datei(en) nicht zurückgelegt; sie liegen in {dir}.");
        BackupService.Quiet(() => Directory.Delete(dir, true));
        return new(true, $"{steps.Count} Datei(en) sind wieder im Stand vor dem Rollback.");
    }

    private MeasureResult Add(ResponseStage stage, string description, string target, string[] undo, DateTime? restoreAt, string by)
    {
        // Id is the first ten hex characters of a new GUID. Time is local time, which Active sorts
        // by.
        var e = new MeasureEntry(new(Guid.NewGuid().ToString("N")[..10], DateTime.Now, stage, description, target), undo, restoreAt);
        lock (_lock) _entries.Add(e);
        // The entry is saved before its timer is scheduled, so after a restart the constructor
        // finds it and reschedules it.
        Save();
        Schedule(e);
        _events.Write(EventLevel.Warning, Src, $"{description} (durch {by})", target);
        Changed?.Invoke();
        return new(true, description + ".");
    }

    private void Schedule(MeasureEntry e)
    {
        // Measures without a restore time get no timer.
        if (e.RestoreAtUtc is not { } at) return;
        var due = at - DateTime.UtcNow;
        // One-shot timer. A negative due time is clamped to zero, so the timer fires at once.
        lock (_lock)
            _timers[e.Measure.Id] = new Timer(_ => Undo(e.Measure.Id, "automatisch"), null,
                due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
    }

    private void Save()
    {
        List<MeasureEntry> copy;
        // The list is copied under the lock and written outside it. A failed write only logs a
        // warning and leaves the in-memory list unchanged.
        lock (_lock) copy = _entries.ToList();
        if (!BackupService.WriteJson(_file, copy))
            _events.Write(EventLevel.Warning, Src, "Maßnahmen nicht gespeichert: " + _file);
    }

    /// <summary>
    /// Maps runner codes to messages: a declined prompt and a missing Windows get fixed texts, and
    /// any other code is named with the failed step.
    /// </summary>
    private static MeasureResult Failed(int rc, string what) => new(false, rc switch
    {
        SelfElevatingRunner.Declined => "Die Windows-Rückfrage wurde abgelehnt; es wurde nichts verändert.",
        SelfElevatingRunner.NotAvailable => "Das geht nur unter Windows.",
        _ => $"{what} ist fehlgeschlagen (Code {rc})."
    });

    private static MeasureResult? Refuse(ProcessCandidate c)
    {
        try
        {
            using var p = Process.GetProcessById(c.Pid);
            // A PID now used by a process with a different name is treated as gone, so a reused
            // PID is never paused or killed by mistake.
            if (p.HasExited || !p.ProcessName.Equals(c.Name, StringComparison.OrdinalIgnoreCase))
                return new(false, "Der Prozess läuft nicht mehr.");
            if (IsProtected(p.Id, p.ProcessName, PathOf(p)))
                return new(false, "System, Sicherheitssoftware und NEMESIS Shield werden nie angehalten.");
            return null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return new(false, "Der Prozess läuft nicht mehr."); }
    }

    /// <summary>
    /// PIDs up to 4, this process, Protected names and never-blocked paths are all excluded; an
    /// empty path skips only the path check.
    /// </summary>
    private static bool IsProtected(int pid, string name, string path) =>
        pid <= 4 || pid == Environment.ProcessId || ElevatedActions.Protected.Contains(name)
        || path.Length > 0 && ElevatedActions.IsNeverBlocked(path);

    private static string PathOf(Process p)
    {
        // Empty when the main module cannot be read; callers treat an empty path as unknown.
        try { return p.MainModule?.FileName ?? ""; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { return ""; }
    }

    private static bool Running(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    private static IReadOnlyList<string> ActiveAdapters()
    {
        try
        {
            // Takes only interfaces that are up, excluding loopback and tunnel types. Their Name
            // values are what DisableNetwork passes on to adapter-off.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(n => n.Name).Distinct().ToList();
        }
        catch (NetworkInformationException) { return []; }
    }

    private static bool Signal(int pid, bool stop)
    {
        if (OperatingSystem.IsWindows())
        {
            var h = OpenProcess(0x0800, false, pid); // PROCESS_SUSPEND_RESUME
            if (h == 0) return false;
            // A zero return from the NT call means success, and the handle is closed in every
            // case.
            try { return (stop ? NtSuspendProcess(h) : NtResumeProcess(h)) == 0; }
            finally { CloseHandle(h); }
        }
        // SIGSTOP/SIGCONT: 19/18 on Linux, 17/19 on macOS and BSD.
        var bsd = OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD();
        return kill(pid, stop ? (bsd ? 17 : 19) : (bsd ? 19 : 18)) == 0;
    }

    private static long? WrittenBytes(int pid)
    {
        if (OperatingSystem.IsWindows())
        {
            var h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == 0) return null;
            // WriteTransferCount is the process's cumulative count of bytes written, across all
            // its I/O and not only files.
            try { return GetProcessIoCounters(h, out var c) ? (long)c.WriteTransferCount : null; }
            finally { CloseHandle(h); }
        }
        try
        {
            // Off Windows, /proc/<pid>/io is read; the number follows the 12-character label, e.g.
            // "write_bytes: 4096" gives 4096.
            foreach (var line in File.ReadLines($"/proc/{pid}/io"))
                if (line.StartsWith("write_bytes:")) return long.Parse(line[12..]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { }
        // null when the file is missing, unreadable or malformed; Candidates then skips the rate
        // check for that process.
        return null;
    }

    /// <summary>
    /// Sequential fields in the order the API fills them; only WriteTransferCount is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [DllImport("kernel32", SetLastError = true)] private static extern nint OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32")] private static extern bool GetProcessIoCounters(nint process, out IoCounters counters);
    [DllImport("ntdll")] private static extern int NtSuspendProcess(nint process);
    [DllImport("ntdll")] private static extern int NtResumeProcess(nint process);
    [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int sig);
}
