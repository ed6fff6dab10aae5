/*
 * Runs background protection for Pro users: periodic integrity runs, periodic signature updates
 * through an external downloader, and scans of new files in the download folder. Start creates one
 * cancellation source that all loops and the watcher share. Stop cancels it and disposes the
 * watcher, so Restart picks up changed settings. A new download passes through Arrived, which
 * skips partial extensions and paths already pending. Settled then waits until the file stops
 * growing, and ScanDownload logs the findings. A semaphore keeps integrity runs from overlapping,
 * and only findings that are new since the previous report are logged.
 */
using System.Diagnostics;
using EventLog = SecManager.Core.Events.EventLog;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Integrity;

namespace SecManager.Core.Monitoring;

/// <summary>Dauerhafte Überwachung: Integritätsläufe, Download-Prüfung, Signatur-Updates.</summary>
public sealed class MonitorService : IDisposable
{
    /// <summary>
    /// Source names written with every event this class logs.
    /// </summary>
    private const string Guard = "Dateiwächter", Integ = "Integrität", Update = "Signaturen";
    // Browsers and download tools write to these first and rename the finished file.
    private static readonly string[] Partial = [".crdownload", ".part", ".partial", ".download", ".tmp", ".opdownload"];

    private readonly AppSettings _settings;
    private readonly ScanEngine _engine;
    private readonly IntegrityService _integrity;
    private readonly EventLog _events;
    private readonly Func<bool> _isPro;
    private readonly object _lock = new();
    /// <summary>
    /// Paths currently being waited on or scanned, compared case-insensitively. A Created and a
    /// Renamed event for the same file therefore start only one task.
    /// </summary>
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single slot; RunIntegrityAsync tries it with a zero timeout, so a second caller returns at
    /// once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _integrityGate = new(1, 1);
    private CancellationTokenSource? _cts;
    private FileSystemWatcher? _watcher;
    private bool _periodic;
    /// <summary>
    /// Latest update task, handed to every caller until it completes.
    /// </summary>
    private Task<bool>? _update;

    // Test seams: intervals, the wait for a download to settle, the downloader and its source, the signature folder.
    internal TimeSpan? IntegrityInterval { get; set; }
    internal TimeSpan SettlePoll { get; set; } = TimeSpan.FromSeconds(1);
    internal string? SeccavPath { get; set; }
    internal string SeccavSource { get; set; } = "auto";
    internal string? SignatureDir { get; set; }

    public MonitorService(AppSettings settings, ScanEngine engine, IntegrityService integrity, EventLog events, Func<bool> isPro) =>
        (_settings, _engine, _integrity, _events, _isPro) = (settings, engine, integrity, events, isPro);

    public Action? AfterIntegrity { get; set; }
    /// <summary>Läuft die Integritätsüberwachung oder die Download-Prüfung?</summary>
    public bool Running { get { lock (_lock) return _periodic || _watcher != null; } }
    public DateTime? LastIntegrityRun { get; private set; }

    /// <summary>Startet, was die Einstellungen verlangen (alles nur mit Pro); ein zweiter Aufruf ändert nichts.</summary>
    public void Start()
    {
        lock (_lock)
        {
            // A non-null _cts marks the service as started, so a second Start returns here.
            // Without Pro nothing starts at all.
            if (_cts != null || !_isPro()) return;
            var ct = (_cts = new CancellationTokenSource()).Token;
            if (_settings.MonitorEnabled)
            {
                _periodic = true;
                // Unless the test seam sets it, the interval is at least five minutes. The first
                // run comes after one interval, not at start.
                var every = IntegrityInterval ?? TimeSpan.FromMinutes(Math.Max(5, _settings.IntegrityIntervalMinutes));
                _ = Every(every, every, RunIntegrityAsync, ct);
            }
            if (_settings.AutoUpdateSignatures)
                _ = Every(TimeSpan.FromMinutes(2), TimeSpan.FromHours(Math.Max(1, _settings.SignatureUpdateHours)), UpdateSignaturesAsync, ct);
            if (_settings.DownloadScanEnabled) WatchDownloads(ct);
        }
    }

    /// <summary>Hält alles an und startet mit den aktuellen Einstellungen neu.</summary>
    public void Restart()
    {
        Stop();
        Start();
    }

    public void Dispose() => Stop();

    private void Stop()
    {
        lock (_lock)
        {
            // Cancelling ends the Every loops and any Settled waits through the shared token
            // before the source is disposed.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _watcher?.Dispose();
            _watcher = null;
            _periodic = false;
        }
    }

    /// <summary>
    /// Runs work once after the first delay, then after each tick. For example, with 2 minutes and
    /// 6 hours, updates run at 2 minutes, then at about 6 hours 2 minutes, and so on. Cancellation
    /// ends the loop quietly.
    /// </summary>
    private static async Task Every(TimeSpan first, TimeSpan every, Func<Task> work, CancellationToken ct)
    {
        try
        {
            await Task.Delay(first, ct);
            using var timer = new PeriodicTimer(every);
            do await work(); while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Ein Integritätslauf mit Meldung neuer Befunde, danach <see cref="AfterIntegrity"/>.</summary>
    public async Task RunIntegrityAsync()
    {
        // A run already under way (timer, autopilot) is not doubled.
        if (!await _integrityGate.WaitAsync(0)) return;
        try
        {
            // Taken before the run, so Log compares the new report with the one before it.
            var before = _integrity.LastReport;
            var report = await Task.Run(_integrity.Run);
            LastIntegrityRun = DateTime.Now;
            Log(report, before);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _events.Write(EventLevel.Warning, Integ, "Integritätsprüfung fehlgeschlagen.", ex.Message);
            // After a failed run the follow-up step is skipped; the finally block still frees the
            // gate.
            return;
        }
        finally { _integrityGate.Release(); }
        // The follow-up (the compliance check) runs on a timer thread: its failure is logged, it doesn't end the timer.
        try { AfterIntegrity?.Invoke(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _events.Write(EventLevel.Warning, Integ, "Folgeschritt nach der Integritätsprüfung fehlgeschlagen.", ex.Message);
        }
    }

    /// <summary>Schreibt nur, was seit dem vorigen Bericht neu ist, damit offene Abweichungen nicht stündlich wiederkehren.</summary>
    private void Log(IntegrityReport report, IntegrityReport? before)
    {
        // Findings are matched by their ToString text against the immediately previous report
        // only. A finding that is missing from one report and returns later is therefore logged
        // again.
        var seen = before == null ? new HashSet<string>()
            : before.Changes.Select(c => c.ToString()).Concat(before.Risks.Select(r => r.ToString())).ToHashSet();
        // Changes at Info severity are never logged; risks are logged at any severity.
        var changes = report.Changes.Where(c => c.Severity > Severity.Info && !seen.Contains(c.ToString())).ToList();
        var risks = report.Risks.Where(r => !seen.Contains(r.ToString())).ToList();
        if (changes.Count + risks.Count == 0) return;
        var critical = changes.Any(c => c.Severity == Severity.Critical) || risks.Any(r => r.Severity == Severity.Critical);
        var lines = risks.Select(r => $"Risiko: {r.Befund}").Concat(changes.Select(c => $"{c.Bereich} {c.Art}: {c.Eintrag}"));
        // The detail holds at most 30 lines, while the message counts every new finding.
        _events.Write(critical ? EventLevel.Critical : EventLevel.Warning, Integ,
            $"Integritätsprüfung: {changes.Count} neue Abweichung(en), {risks.Count} neue(s) Risiko(en).", string.Join("\n", lines.Take(30)));
    }

    private void WatchDownloads(CancellationToken ct)
    {
        var dir = _settings.DownloadFolder;
        try
        {
            // Only file-name changes are watched, so Created and Renamed fire but in-place writes
            // do not.
            var w = new FileSystemWatcher(dir) { NotifyFilter = NotifyFilters.FileName };
            w.Created += (_, e) => Arrived(e.FullPath, ct);
            w.Renamed += (_, e) => Arrived(e.FullPath, ct);
            w.EnableRaisingEvents = true;
            // If setup fails, _watcher stays null, and Running then reflects only the periodic
            // integrity work.
            _watcher = w;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            _events.Write(EventLevel.Warning, Guard, "Downloadordner kann nicht überwacht werden.", $"{dir}: {ex.Message}");
        }
    }

    private void Arrived(string path, CancellationToken ct)
    {
        // A file such as "setup.exe.crdownload" is skipped here; its later rename to "setup.exe"
        // raises Renamed and arrives again.
        if (Partial.Contains(Path.GetExtension(path).ToLowerInvariant())) return;
        // Add returns false when the path is already pending, so no second task starts for it.
        lock (_pending) if (!_pending.Add(path)) return;
        _ = Task.Run(async () =>
        {
            try { if (await Settled(path, ct)) ScanDownload(path, ct); }
            catch (OperationCanceledException) { }
            finally { lock (_pending) _pending.Remove(path); }
        });
    }

    /// <summary>Wartet, bis die Datei fertig geschrieben ist: zweimal dieselbe Größe und exklusiv zu öffnen.</summary>
    private async Task<bool> Settled(string path, CancellationToken ct)
    {
        // Starting at -1 means at least two successful polls are needed, because no real length
        // equals -1.
        long last = -1;
        // Gives up after about an hour of growth; the file is then scanned as it is.
        for (var i = 0; i < 3600; i++)
        {
            // With the default one-second poll, 3600 rounds come to about an hour.
            await Task.Delay(SettlePoll, ct);
            if (!File.Exists(path)) return false;
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                // The file is opened with FileShare.None, so a writer still holding it throws
                // IOException, which resets the size. For example, 5 MB and then 5 MB on two
                // exclusive opens counts as settled.
                if (fs.Length == last) return true;
                last = fs.Length;
            }
            catch (IOException) { last = -1; }
            catch (UnauthorizedAccessException) { return false; }
        }
        // After the round limit the file counts as settled, even if it was never opened
        // exclusively.
        return true;
    }

    private void ScanDownload(string path, CancellationToken ct)
    {
        var incomplete = new List<string>();
        try
        {
            // The engine adds what it could not inspect to incomplete; if complete is false, up to
            // 20 of those entries are logged.
            var found = _engine.ScanFile(path, incomplete, ct, out var complete);
            foreach (var f in found)
                _events.Write(f.Verdict == Verdict.Malicious ? EventLevel.Critical : EventLevel.Warning, Guard, f.Path, f.Summary);
            if (!complete)
                _events.Write(EventLevel.Info, Guard, $"Download nicht vollständig geprüft: {path}", string.Join("\n", incomplete.Take(20)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _events.Write(EventLevel.Info, Guard, $"Download nicht prüfbar: {path}", ex.Message);
        }
    }

    /// <summary>Startet den SECCAV Downloader und lädt danach die Signaturen neu; false mit Grund im Ereignisprotokoll.</summary>
    public Task<bool> UpdateSignaturesAsync()
    {
        lock (_lock)
        {
            // A second click or the timer while an update runs waits for the same update.
            if (_update is { IsCompleted: false }) return _update;
            // Task.Run starts the update off the lock, so the caller never runs the process while
            // holding it.
            return _update = Task.Run(UpdateCore);
        }
    }

    private async Task<bool> UpdateCore()
    {
        bool Fail(string message, string? detail = null)
        {
            _events.Write(EventLevel.Warning, Update, message, detail);
            return false;
        }
        // Checked again here because a manual call does not go through Start.
        if (!_isPro()) return Fail("Signatur-Updates (SECCAV) brauchen eine Pro-Lizenz.");
        var exe = SeccavPath ?? FindSeccav();
        if (exe == null || !File.Exists(exe))
            return Fail("SECCAV Downloader nicht gefunden.", $"Gesucht: {exe ?? Path.Combine(AppContext.BaseDirectory, Exe)} (oder Umgebungsvariable SECMANAGER_SECCAV)");
        var dir = SignatureDir ?? SignatureStore.DefaultDir;
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList passes each value as its own argument, so a target folder containing spaces
        // stays one argument.
        foreach (var a in new[] { "--target", dir, "--source", SeccavSource }) psi.ArgumentList.Add(a);
        try
        {
            Directory.CreateDirectory(dir);
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("Prozess nicht gestartet");
            // Both streams are drained while the process runs, so the child cannot block on a full
            // pipe.
            var output = Task.WhenAll(p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEndAsync());
            using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            try { await p.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                // Kill(true) also ends child processes of the downloader.
                p.Kill(true);
                return Fail("SECCAV Downloader nach 30 Minuten abgebrochen.");
            }
            // Empty outputs are dropped; the remaining stdout and stderr text becomes the failure
            // detail.
            var text = string.Join("\n", (await output).Where(t => t.Trim() != "")).Trim();
            if (p.ExitCode != 0) return Fail($"SECCAV Downloader meldet Fehler (Code {p.ExitCode}).", text);
            // Signatures are reloaded only after a zero exit code.
            await Task.Run(() => _engine.LoadSignatures(dir));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return Fail("Signatur-Update fehlgeschlagen.", ex.Message);
        }
        _events.Write(EventLevel.Info, Update, $"Signaturen aktualisiert: {_engine.Signatures.Count:N0} Hash-Signaturen.");
        return true;
    }

    private static string Exe => OperatingSystem.IsWindows() ? "seccav.exe" : "seccav";

    /// <summary>Der Downloader liegt neben dem Programm; SECMANAGER_SECCAV nennt einen anderen Ort.</summary>
    private static string? FindSeccav() =>
        Environment.GetEnvironmentVariable("SECMANAGER_SECCAV") is { Length: > 0 } env ? env
            : Path.Combine(AppContext.BaseDirectory, Exe) is var p && File.Exists(p) ? p : null;
}
