/*
 * Runs the Business-only watchers: a USB watcher that logs new removable drives and can scan them,
 * and a ransomware watch that alarms when many files in the user folders are renamed or rewritten
 * with a new extension within a short window. BusinessMonitors owns both together with SIEM and
 * heartbeat, and Restart, under one lock, matches them to the settings and the Business check. USB
 * arrivals come from WMI events, scans run on Task.Run and update the shared _seen list under its
 * lock, and ransomware hits share a time-ordered queue locked the same way.
 */
using System.Management;
using System.Runtime.Versioning;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Siem;

namespace SecManager.Core.Monitoring;

/// <summary>Ein gesehenes Wechsellaufwerk (Zeile der Tabelle).</summary>
public sealed record UsbDrive(DateTime Zeit, string Laufwerk, string Bezeichnung, string Ergebnis);

/// <summary>USB-Überwachung: meldet neue Wechsellaufwerke (Windows) und prüft sie auf Wunsch mit der Engine.</summary>
public sealed class UsbWatcher
{
    private const string Source = "USB";
    private readonly ScanEngine _engine;
    private readonly EventLog _events;
    private readonly Func<bool> _autoScan;
    private readonly List<UsbDrive> _seen = new();
    /// <summary>
    /// Cancelled and replaced when watching stops, so earlier scans see cancellation and later ones
    /// get a fresh token.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private Action? _stopWmi;

    internal UsbWatcher(ScanEngine engine, EventLog events, Func<bool> autoScan) =>
        (_engine, _events, _autoScan) = (engine, events, autoScan);

    /// <summary>Die gesehenen Laufwerke, neueste zuerst (Momentaufnahme).</summary>
    public IReadOnlyList<UsbDrive> Seen { get { lock (_seen) return _seen.ToArray(); } }

    internal void Run(bool on)
    {
        // Running is inferred from _stopWmi, so on a non-Windows system or after a WMI failure a
        // later Run(true) tries again and Run(false) returns at once.
        if (on == (_stopWmi != null)) return;
        if (!on)
        {
            _stopWmi?.Invoke();
            _stopWmi = null;
            _cts.Cancel();
            _cts = new CancellationTokenSource();
        }
        else if (OperatingSystem.IsWindows()) _stopWmi = StartWmi();
    }

    [SupportedOSPlatform("windows")]
    private Action? StartWmi()
    {
        // EventType 2 = a volume arrived.
        var w = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2"));
        w.EventArrived += (_, e) =>
        {
            // DriveName is like "E:"; trimming any backslash and appending one gives the root
            // "E:\" for DriveInfo.
            if (e.NewEvent["DriveName"] is not string name) return;
            try
            {
                var d = new DriveInfo(name.TrimEnd('\\') + "\\");
                // Only removable drives count; the label is read only from a ready drive,
                // otherwise it stays empty.
                if (d.DriveType == DriveType.Removable) Arrived(d.Name, d.IsReady ? d.VolumeLabel : "");
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        };
        try { w.Start(); return () => { w.Stop(); w.Dispose(); }; }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            // If WMI cannot start, the watcher is disposed, a warning is logged, and returning
            // null leaves the watcher marked as stopped.
            w.Dispose();
            _events.Write(EventLevel.Warning, Source, "USB-Überwachung nicht verfügbar (WMI).", ex.Message);
            return null;
        }
    }

    /// <summary>Ein Wechsellaufwerk wurde angeschlossen: Zeile, Ereignis und auf Wunsch Prüfung.</summary>
    internal void Arrived(string root, string label)
    {
        bool scan = _autoScan();
        var row = new UsbDrive(DateTime.Now, root, label, scan ? "wird geprüft …" : "nicht geprüft");
        lock (_seen)
        {
            // Newest rows go first; beyond 100 the oldest is dropped.
            _seen.Insert(0, row);
            if (_seen.Count > 100) _seen.RemoveAt(_seen.Count - 1);
        }
        _events.Write(EventLevel.Info, Source, $"Wechsellaufwerk {root} angeschlossen" + (label == "" ? "." : $" („{label}“)."));
        if (!scan) return;
        // The token is taken before Task.Run so a Run(false) that swaps _cts still cancels this
        // scan.
        var ct = _cts.Token;
        _ = Task.Run(() => Scan(row, ct));
    }

    private void Scan(UsbDrive row, CancellationToken ct)
    {
        var level = EventLevel.Info;
        string result;
        string? detail = null;
        try
        {
            if (!_engine.Signatures.Loaded) result = "nicht geprüft (Signaturen nicht geladen)";
            else
            {
                // Malicious findings outrank suspicious ones: 2 malicious and 5 suspicious give
                // Critical "2 Schadsoftware-Fund(e)"; with neither, Info reports the file count
                // and marks an incomplete scan.
                var r = _engine.Scan([row.Laufwerk], null, ct);
                (level, result) = r.MaliciousCount > 0 ? (EventLevel.Critical, $"{r.MaliciousCount} Schadsoftware-Fund(e)")
                    : r.SuspiciousCount > 0 ? (EventLevel.Warning, $"{r.SuspiciousCount} verdächtige Datei(en)")
                    : (EventLevel.Info, $"nichts gefunden ({r.FilesScanned} Dateien{(r.Complete ? "" : ", unvollständig")})");
                detail = r.Findings.Count == 0 ? null : string.Join("\n", r.Findings.Take(20).Select(f => $"{f.Summary}: {f.Path}"));
            }
        }
        catch (OperationCanceledException) { result = "Prüfung abgebrochen"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            (level, result) = (EventLevel.Warning, "nicht prüfbar: " + ex.Message);
        }
        lock (_seen)
        {
            // Matched by reference because records compare by value; a row already pushed out of
            // the 100 is not updated, but the event is still written.
            var i = _seen.FindIndex(x => ReferenceEquals(x, row));
            if (i >= 0) _seen[i] = row with { Ergebnis = result };
        }
        _events.Write(level, Source, $"USB-Prüfung {row.Laufwerk}: {result}", detail);
    }
}

/// <summary>Ransomware-Wache: viele umbenannte oder mit neuer Endung neu geschriebene Dateien in kurzer Zeit.</summary>
internal sealed class RansomwareWatch : IDisposable
{
    // Build output, version control, caches and temp files rename and rewrite files in bursts.
    private static readonly HashSet<string> IgnoredDirs = new(StringComparer.OrdinalIgnoreCase)
        { "bin", "obj", "node_modules", "target", "build", "out", "dist", "packages", "__pycache__", "temp", "tmp", "$recycle.bin" };
    private static readonly HashSet<string> IgnoredExt = new(StringComparer.OrdinalIgnoreCase)
        { ".tmp", ".temp", ".bak", ".swp", ".swo", ".part", ".partial", ".crdownload", ".download", ".lock", ".lck", ".log",
          ".cache", ".obj", ".o", ".pdb", ".dll", ".exe", ".pyc", ".class", ".ilk", ".idb", ".cs~", ".journal" };

    private readonly EventLog _events;
    private readonly int _threshold;
    private readonly TimeSpan _window;
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Qualifying events in arrival order; entries older than _window are pruned at each hit.
    /// </summary>
    private readonly Queue<(DateTime Time, string Path)> _hits = new();
    private DateTime _quietUntil;

    internal RansomwareWatch(IEnumerable<string> folders, EventLog events, int threshold, TimeSpan window)
    {
        (_events, _threshold, _window) = (events, threshold, window);
        // Blank and missing folders are dropped and the rest normalised to full paths without a
        // trailing separator; appending the separator in the prefix test keeps "C:\Docs2" from
        // counting as inside "C:\Docs".
        var roots = folders.Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f))
            .Select(f => Path.TrimEndingDirectorySeparator(Path.GetFullPath(f))).Distinct().ToList();
        // A folder inside another watched one would count every event twice.
        foreach (var root in roots.Where(f => !roots.Any(o => f != o && f.StartsWith(o + Path.DirectorySeparatorChar))))
        {
            try
            {
                // Only file name changes and writes are requested; only Renamed and Created are
                // handled, and a folder that cannot be watched is skipped without a message.
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true, InternalBufferSize = 64 * 1024,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };
                w.Renamed += (_, e) => { if (Counts(e.OldName ?? "", e.Name ?? "")) Hit(e.FullPath); };
                w.Created += (_, e) => { if (Rewritten(root, e.Name ?? "")) Hit(e.FullPath); };
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException) { }
        }
    }

    /// <summary>True when a path relative to a watched folder is build output, hidden, or a temp file.</summary>
    internal static bool Ignored(string relative)
    {
        // "src\obj\a.txt" is ignored through "obj", ".git\config" through the leading dot,
        // "~$Brief.docx" through the tilde.
        var parts = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = parts[^1];
        return name.StartsWith('~') || name.StartsWith(".~") || name.EndsWith('~') || IgnoredExt.Contains(Path.GetExtension(name))
            || parts[..^1].Any(d => d.StartsWith('.') || IgnoredDirs.Contains(d));
    }

    /// <summary>A rename counts when a file that had an extension gets another one.</summary>
    internal static bool Counts(string oldRelative, string newRelative)
    {
        // "report.docx" renamed to "report.docx.locked" counts; "notes" to "notes.txt" does not
        // (no old extension), nor does "a.TXT" to "a.txt" (same extension ignoring case).
        var o = Path.GetExtension(oldRelative);
        return o != "" && !o.Equals(Path.GetExtension(newRelative), StringComparison.OrdinalIgnoreCase)
            && !Ignored(oldRelative) && !Ignored(newRelative);
    }

    /// <summary>A new file "name.ext.neu" beside its original "name.ext" is a rewrite with a new extension.</summary>
    private static bool Rewritten(string root, string relative)
    {
        // For a created "photo.jpg.enc", ".enc" is cut off to give "photo.jpg", which must itself
        // have an extension and exist under the root.
        var ext = Path.GetExtension(relative);
        if (ext == "" || Ignored(relative)) return false;
        var original = relative[..^ext.Length];
        return Path.GetExtension(original) != "" && File.Exists(Path.Combine(root, original));
    }

    private void Hit(string path)
    {
        List<string> burst;
        lock (_hits)
        {
            var now = DateTime.UtcNow;
            while (_hits.Count > 0 && now - _hits.Peek().Time > _window) _hits.Dequeue();
            _hits.Enqueue((now, path));
            // Hits below the threshold or during the quiet period stay queued and only age out.
            // With threshold 20 and a 30-second window, the 20th hit within 30 seconds raises one
            // Critical event listing the first 10 paths, empties the queue and mutes alarms for
            // five minutes; the event is written outside the lock.
            if (_hits.Count < _threshold || now < _quietUntil) return;
            burst = _hits.Select(h => h.Path).ToList();
            _hits.Clear();
            // One alarm per attack is enough; the next can come after five quiet minutes.
            _quietUntil = now + TimeSpan.FromMinutes(5);
        }
        _events.Write(EventLevel.Critical, "Ransomware",
            $"Verdacht auf Ransomware: {burst.Count} Dateien in {_window.TotalSeconds:0} Sekunden umbenannt oder mit neuer Endung neu geschrieben.",
            string.Join("\n", burst.Take(10)));
    }

    public void Dispose()
    {
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
    }
}

/// <summary>Business-Überwachung: SIEM, Heartbeat, USB- und Ransomware-Wache.</summary>
public sealed class BusinessMonitors : IDisposable
{
    private readonly AppSettings _settings;
    private readonly EventLog _events;
    private readonly Func<bool> _isBusiness;
    private readonly object _lock = new();
    private RansomwareWatch? _ransom;

    /// <summary>Die bewachten Benutzerordner (Dokumente, Desktop, Bilder, Musik, Videos, Downloads).</summary>
    internal Func<IEnumerable<string>> RansomFolders { get; set; }
    /// <summary>
    /// Threshold and window are read only when Restart creates a watch, so changes apply to the
    /// next one.
    /// </summary>
    internal int RansomThreshold { get; set; } = 20;
    internal TimeSpan RansomWindow { get; set; } = TimeSpan.FromSeconds(30);
    internal RansomwareWatch? Ransom => _ransom;

    public BusinessMonitors(AppSettings settings, ScanEngine engine, EventLog events, SiemForwarder siem,
        HeartbeatService heartbeat, Func<bool> isBusiness)
    {
        (_settings, _events, _isBusiness, Siem, Heartbeat) = (settings, events, isBusiness, siem, heartbeat);
        // The setting is read through a lambda, so toggling auto-scan applies to the next arrival
        // without a restart.
        Usb = new UsbWatcher(engine, events, () => settings.UsbAutoScan);
        // Evaluated each time Restart creates a watch; a missing special folder yields an empty
        // path, which the watch drops.
        RansomFolders = () => new[]
        {
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos
        }.Select(Environment.GetFolderPath).Append(settings.DownloadFolder);
    }

    public SiemForwarder Siem { get; }
    public HeartbeatService Heartbeat { get; }
    public UsbWatcher Usb { get; }

    /// <summary>Startet oder stoppt SIEM, Heartbeat, USB- und Ransomware-Wache nach Einstellungen und Lizenz.</summary>
    public void Restart()
    {
        lock (_lock)
        {
            bool business = _isBusiness();
            // SIEM and heartbeat are restarted on every call, without the Business check made
            // here.
            Siem.Restart();
            Heartbeat.Restart();
            Usb.Run(business && _settings.UsbWatchEnabled);
            // ??= keeps a running watch, so new folders, threshold or window take effect only
            // after the watch is switched off and on.
            if (business && _settings.RansomwareWatch)
                _ransom ??= new RansomwareWatch(RansomFolders(), _events, RansomThreshold, RansomWindow);
            else
            {
                _ransom?.Dispose();
                _ransom = null;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // The watchers stop under the lock so a concurrent Restart cannot interleave; SIEM and
            // heartbeat are disposed afterwards.
            Usb.Run(false);
            _ransom?.Dispose();
            _ransom = null;
        }
        Siem.Dispose();
        Heartbeat.Dispose();
    }
}
