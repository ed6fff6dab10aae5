/*
 * Keeps versioned local backups in a content-addressed store: each run walks the configured source
 * folders (optionally through a shadow copy), stores every file under its SHA-256 hex name in
 * objects/, and writes a per-generation file list under generations/. The generation index lives
 * in index.json under the target root, is cached in _gens, and is guarded by _lock. Runs come from
 * a self-rearming one-shot timer, from critical events of an attached log, or from RunAsync, and
 * only one runs at a time. After a run, Prune drops old generations and unreferenced objects, and
 * Publish saves the index and notifies listeners. Verify, restore and rescue export read the file
 * lists back and recheck every hash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SecManager.Core.Events;

namespace SecManager.Core.Backup;

/// <summary>Eine Sicherungsgeneration.</summary>
public sealed class BackupGeneration
{
    /// <summary>
    /// NewId builds this from local time as yyyyMMdd-HHmmss and appends -2, -3 and so on when it
    /// collides; it also names the generation's file list.
    /// </summary>
    public string Id { get; set; } = "";
    public DateTime TimeUtc { get; set; }
    /// <summary>"manual", "scheduled", "alert" oder "autopilot".</summary>
    public string Kind { get; set; } = "manual";
    /// <summary>
    /// Files counts every listed entry, while Stored counts only blobs newly written by this run,
    /// so unchanged or duplicate content adds nothing to Stored.
    /// </summary>
    public int Files { get; set; }
    public int Stored { get; set; }
    /// <summary>
    /// Sum of the lengths of all listed files, unchanged ones included, so it is the logical size
    /// and not the new disk usage.
    /// </summary>
    public long Bytes { get; set; }
    /// <summary>
    /// False as soon as one source folder or file could not be read; Verified can then never become
    /// true.
    /// </summary>
    public bool Complete { get; set; }
    public bool Verified { get; set; }
    /// <summary>
    /// PinRescue leaves this set on one generation only, and Prune never deletes a generation
    /// marked this way.
    /// </summary>
    public bool Rescue { get; set; }
}

/// <summary>
/// Ok is true when no entry failed its hash check, even for an incomplete generation.
/// </summary>
public sealed record VerifyResult(string Id, bool Ok, string Message);
public sealed record IsolationInfo(bool Separate, string Description);

/// <summary>Gesicherte Datei: Quelle (Index), relativer Pfad, SHA-256, Länge, Änderungszeit.</summary>
internal sealed record StoredFile(int S, string P, string H, long L, long M);
/// <summary>Dateiliste einer Generation.</summary>
internal sealed record FileList(List<string> Sources, List<StoredFile> Files);

/// <summary>Versionierte lokale Sicherung mit Prüfsummen.</summary>
public sealed class BackupService(Func<AppSettings> settings, EventLog events, string dataDir, WmiVssEngine vss) : IDisposable
{
    /// <summary>
    /// Event source of this service; OnEvent ignores critical events from it, so a failed
    /// verification never triggers an alert backup of its own.
    /// </summary>
    private const string Src = "Sicherung";
    /// <summary>
    /// At most one alert-triggered backup starts within any 15-minute window.
    /// </summary>
    private static readonly TimeSpan AlertGap = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Skipping reparse points keeps links and junctions from leading the walk out of the source
    /// tree; unreadable entries are skipped instead of ending the enumeration.
    /// </summary>
    private static readonly EnumerationOptions Walk = new()
        { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
    internal static readonly StringComparison PathCase =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Guards _gens, _loaded, _timer, _lastAlert and _disposed; _running is handled with
    /// Interlocked instead.
    /// </summary>
    private readonly object _lock = new();
    private List<BackupGeneration> _gens = [];
    /// <summary>
    /// Root that _gens was read from; Index reloads whenever Root resolves to something else.
    /// </summary>
    private string? _loaded;
    private int _running;
    private Timer? _timer;
    private EventLog? _attached;
    private DateTime _lastAlert = DateTime.MinValue;
    private bool _disposed;

    /// <summary>Frühester Lauf nach Start().</summary>
    internal TimeSpan MinDelay = TimeSpan.FromMinutes(2);

    public event Action? Changed;
    /// <summary>Metadaten aller Generationen als JSON, nach jeder Änderung.</summary>
    public Action<string>? MetadataExport { get; set; }

    /// <summary>Neueste zuerst.</summary>
    public IReadOnlyList<BackupGeneration> Generations { get { lock (_lock) return Index().ToList(); } }

    /// <summary>
    /// Re-read on every access, so a changed TargetDir takes effect at the next Index call; a blank
    /// value falls back to dataDir/backup.
    /// </summary>
    internal string Root => Path.GetFullPath(settings().Backup.TargetDir.Trim() is { Length: > 0 } t ? t : Path.Combine(dataDir, "backup"));

    /// <summary>(Neu-)Start des Zeitplans.</summary>
    public void Start() => Schedule(null);

    /// <summary>
    /// Replaces any armed timer with a new one-shot timer. With due null the delay is the newest
    /// generation's time plus IntervalHours minus now, clamped up to MinDelay.
    /// </summary>
    private void Schedule(TimeSpan? due)
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            var b = settings().Backup;
            if (_disposed || !b.Enabled) return;
            // Example: last backup 20 h ago with a 24 h interval gives 4 h; with no generations
            // MinValue makes the delay negative, so MinDelay applies.
            var next = due ?? (Index().FirstOrDefault()?.TimeUtc.AddHours(b.IntervalHours) ?? DateTime.MinValue) - DateTime.UtcNow;
            if (next < MinDelay) next = MinDelay;
            // A failed run waits a whole interval instead of retrying (and logging) every few minutes.
            _timer = new Timer(_ => Schedule(Run("scheduled", "nach Zeitplan") == null
                ? TimeSpan.FromHours(settings().Backup.IntervalHours) : null), null, next, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Sicherung bei einem kritischen Ereignis (SnapshotOnAlert).</summary>
    public void Attach(EventLog log) => (_attached = log).Raised += OnEvent;

    /// <summary>
    /// Ignores non-critical events and events from this service or "Reaktion"; the gap check and
    /// the _lastAlert update share one lock, so simultaneous alerts start only one run.
    /// </summary>
    private void OnEvent(SecurityEvent e)
    {
        if (e.Level != EventLevel.Critical || e.Source is Src or "Reaktion") return;
        var b = settings().Backup;
        lock (_lock)
        {
            if (_disposed || !b.Enabled || !b.SnapshotOnAlert || DateTime.UtcNow - _lastAlert < AlertGap) return;
            _lastAlert = DateTime.UtcNow;
        }
        // Fire-and-forget; if a run is already active, Run just logs and returns null.
        _ = RunAsync("alert", "Alarm: " + e.Message);
    }

    /// <summary>Neue Generation; null, wenn eine läuft oder Quelle bzw. Ziel fehlt.</summary>
    public Task<BackupGeneration?> RunAsync(string trigger, string reason) => Task.Run(() => Run(trigger, reason));

    /// <summary>
    /// Interlocked.Exchange makes this single-flight: a second concurrent caller logs and gets
    /// null, and the finally clears the flag even if RunCore throws.
    /// </summary>
    private BackupGeneration? Run(string kind, string reason)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            Log(EventLevel.Info, "Eine Sicherung läuft bereits.", reason);
            return null;
        }
        try { return RunCore(kind, reason); }
        finally { _running = 0; }
    }

    private BackupGeneration? RunCore(string kind, string reason)
    {
        var b = settings().Backup;
        // Sources are trimmed, made absolute and deduplicated with the platform's case rule; a
        // file's position in this list becomes StoredFile.S, so the list is saved with the files.
        var sources = b.Sources.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => Path.GetFullPath(s.Trim()))
            .Distinct(StringComparer.FromComparison(PathCase)).ToList();
        var missing = sources.Where(s => !Directory.Exists(s)).ToList();
        // One missing source aborts the whole run rather than backing up the others.
        if (sources.Count == 0 || missing.Count > 0)
            return Fail(sources.Count == 0 ? "kein Quellordner gewählt." : "Quelle fehlt: " + string.Join(", ", missing), reason);
        var root = Root;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "objects"));
            Directory.CreateDirectory(Path.Combine(root, "generations"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Fail($"Ziel {root} nicht erreichbar: {ex.Message}", reason);
        }

        // A file with the same length and time as last time keeps its checksum unread.
        var prev = new Dictionary<string, StoredFile>(StringComparer.FromComparison(PathCase));
        BackupGeneration? last;
        lock (_lock) last = Index().FirstOrDefault();
        // Keys are original absolute paths from the newest generation; if its list is unreadable,
        // every file is hashed again.
        if (last != null && ReadList(root, last.Id) is { } pl)
            foreach (var f in pl.Files) prev[Path.Combine(pl.Sources[f.S], f.P)] = f;

        string? why = null;
        using var shadow = b.UseVss ? vss.Open(sources, out why) : null;
        // Without a shadow copy the run continues on the live files and only logs the reason.
        if (b.UseVss && shadow == null)
            Log(EventLevel.Info, $"Schattenkopie nicht möglich ({why}); Dateien werden direkt kopiert.");

        var files = new List<StoredFile>();
        var failed = new List<string>();
        int stored = 0;
        for (int i = 0; i < sources.Count; i++)
        {
            // Enumeration reads through the shadow path, but relative paths and prev keys use the
            // original source path.
            var read = shadow?.Map(sources[i]) ?? sources[i];
            List<string> all;
            try { all = Directory.EnumerateFiles(read, "*", Walk).ToList(); }
            catch (Exception ex) when (Io(ex)) { failed.Add(sources[i]); continue; }
            foreach (var f in all)
            {
                var rel = Path.GetRelativePath(read, f);
                var original = Path.Combine(sources[i], rel);
                // Skips files inside the backup target, so a target nested in a source never backs
                // itself up.
                if (Under(original, root)) continue;
                try
                {
                    var fi = new FileInfo(f);
                    long len = fi.Length, time = fi.LastWriteTimeUtc.Ticks;
                    string h;
                    // The old hash is reused only if length, write time and blob all still match;
                    // otherwise Store reads the file, and a false result means the content already
                    // existed.
                    if (prev.TryGetValue(original, out var p) && p.L == len && p.M == time && File.Exists(Blob(root, p.H))) h = p.H;
                    else if (Store(root, f, out h)) stored++;
                    files.Add(new(i, rel, h, len, time));
                }
                catch (Exception ex) when (Io(ex)) { failed.Add(original); }
            }
        }

        var gen = new BackupGeneration
        {
            Id = NewId(root), TimeUtc = DateTime.UtcNow, Kind = kind, Files = files.Count, Stored = stored,
            Bytes = files.Sum(f => f.L), Complete = failed.Count == 0
        };
        // The list is written before the index entry; if this fails, blobs already stored stay
        // until a later Prune collects them as unreferenced.
        if (!WriteJson(ListPath(root, gen.Id), new FileList(sources, files)))
            return Fail("Die Dateiliste ließ sich nicht schreiben: " + root, reason);
        // Rehashes every blob of the new generation with a fresh cache; incomplete generations are
        // never marked verified.
        gen.Verified = gen.Complete && Check(root, files, new()) == 0;
        // MaxSizeGb is scaled by 2^30, e.g. 5 gives 5368709120 bytes.
        long size, max = b.MaxSizeGb * (1L << 30);
        lock (_lock)
        {
            Index().Insert(0, gen);
            size = Prune(root, b.KeepGenerations, max);
        }
        Log(gen.Complete ? EventLevel.Info : EventLevel.Warning,
            $"Sicherung {gen.Id} ({kind}): {gen.Files} Dateien, {gen.Stored} neu oder geändert"
            + (gen.Complete ? "." : $"; {failed.Count} nicht lesbar, Generation unvollständig."),
            reason + (failed.Count > 0 ? "\n" + string.Join("\n", failed.Take(20)) : ""));
        // Prune never removes the newest or the rescue generation, so the size can still exceed
        // the limit afterwards.
        if (size > max) Log(EventLevel.Warning, $"Größenlimit {b.MaxSizeGb} GB überschritten.");
        Publish(root);
        return gen;
    }

    /// <summary>Löscht alte Generationen über dem Limit (nie die Rettung) und verwaiste Dateien; gibt die Größe zurück.</summary>
    private long Prune(string root, int keep, long max)
    {
        // File lists of all generations; Size counts each distinct hash once, so content shared
        // between generations counts once.
        var lists = _gens.ToDictionary(g => g.Id, g => ReadList(root, g.Id));
        long Size() => lists.Values.SelectMany(l => l?.Files ?? []).DistinctBy(f => f.H).Sum(f => f.L);
        // The victim is the oldest non-rescue generation other than the newest. Example: keep 3,
        // newest-first A B C D E with E pinned: D goes, then C, leaving A B E.
        while (_gens.Skip(1).LastOrDefault(g => !g.Rescue) is { } victim && (_gens.Count > keep || Size() > max))
        {
            _gens.Remove(victim);
            lists.Remove(victim.Id);
            Quiet(() => File.Delete(ListPath(root, victim.Id)));
        }
        // An unreadable file list might still need its files: then nothing is collected.
        if (lists.Values.All(l => l != null))
        {
            // Objects are matched by file name against referenced hashes, so leftover tmp- files
            // are deleted too.
            var used = lists.Values.SelectMany(l => l!.Files).Select(f => f.H).ToHashSet();
            foreach (var f in Directory.EnumerateFiles(Path.Combine(root, "objects"), "*", Walk))
                if (!used.Contains(Path.GetFileName(f))) Quiet(() => File.Delete(f));
        }
        return Size();
    }

    /// <summary>Prüft alle Generationen gegen ihre Prüfsummen.</summary>
    public IReadOnlyList<VerifyResult> VerifyAll()
    {
        var root = Root;
        // Shared across generations, so each blob is hashed at most once per call.
        var cache = new Dictionary<string, bool>();
        var results = new List<VerifyResult>();
        foreach (var g in Generations)
        {
            var list = ReadList(root, g.Id);
            // -1 marks an unreadable file list, which counts as a failure.
            int bad = list == null ? -1 : Check(root, list.Files, cache);
            g.Verified = g.Complete && bad == 0;
            var msg = bad < 0 ? "Dateiliste unlesbar." : bad > 0 ? $"{bad} Datei(en) beschädigt oder verändert."
                : g.Complete ? "in Ordnung" : "in Ordnung, aber unvollständig";
            results.Add(new(g.Id, bad == 0, msg));
            if (bad != 0) Log(EventLevel.Critical, $"Sicherung {g.Id}: {msg}");
        }
        // With no generations nothing is logged or published.
        if (results.Count == 0) return results;
        Log(EventLevel.Info, $"{results.Count} Generation(en) geprüft, {results.Count(r => !r.Ok)} mit Fehlern.");
        Publish(root);
        return results;
    }

    /// <summary>Stellt eine Generation in einen Unterordner von dest her, ohne zu überschreiben.</summary>
    public (int Count, string Folder) RestoreToFolder(string id, string dest)
    {
        // Extract skips files that already exist, so restoring again into the same folder only
        // fills in the missing ones.
        var folder = Path.Combine(dest, "Wiederherstellung " + id);
        var n = Extract(id, folder, out var bad);
        Log(bad == 0 ? EventLevel.Info : EventLevel.Warning, $"{id}: {n} Datei(en) nach {folder}" + (bad > 0 ? $", {bad} beschädigt." : "."));
        return (n, folder);
    }

    /// <summary>Legt die Rettungsgeneration fest (nur vollständige).</summary>
    public bool PinRescue(string id)
    {
        lock (_lock)
        {
            var g = Index().FirstOrDefault(x => x.Id == id);
            // Only complete generations can be pinned; the loop clears the flag on all the others.
            if (g is not { Complete: true }) return false;
            foreach (var x in _gens) x.Rescue = x == g;
        }
        Log(EventLevel.Info, $"Generation {id} ist jetzt die Rettungsgeneration.");
        Publish(Root);
        return true;
    }

    /// <summary>Kopiert eine Generation mit Prüfsummen in einen neuen Ordner (z. B. USB).</summary>
    public string ExportRescueCopy(string id, string dest)
    {
        var folder = Path.Combine(dest, "SecManager-Rettungskopie " + id);
        // A rescue copy always goes into a new folder, never over an earlier one.
        if (Directory.Exists(folder)) throw new IOException("Der Ordner existiert bereits: " + folder);
        Directory.CreateDirectory(folder);
        var sums = new List<string>();
        var n = Extract(id, folder, out var bad, sums);
        // The checksums are written even when files are damaged, and the exception follows; each
        // line is the hash, two spaces and a forward-slash path.
        File.WriteAllLines(Path.Combine(folder, "Prüfsummen.sha256"), sums);
        if (bad > 0) throw new IOException($"{bad} Datei(en) beschädigt; {folder} ist unvollständig.");
        Log(EventLevel.Info, $"Rettungskopie der Generation {id}: {n} Dateien nach {folder}.");
        return folder;
    }

    /// <summary>Neueste vollständige, geprüfte Generation, die nicht bei einem Alarm entstand (mit <paramref name="beforeUtc"/>: davor).</summary>
    public BackupGeneration? LastClean(DateTime? beforeUtc = null)
    {
        // With beforeUtc null the comparison yields false, so the negation applies no time limit.
        lock (_lock) return Index().FirstOrDefault(g => IsClean(g) && !(g.TimeUtc >= beforeUtc));
    }

    internal static bool IsClean(BackupGeneration g) => g.Complete && g.Verified && g.Kind != "alert";

    /// <summary>Liegt das Ziel auf einem anderen Laufwerk als Windows?</summary>
    public IsolationInfo Isolation()
    {
        List<(string, DriveType)> drives;
        // If the drive list fails, Drive falls back to the path root with type Unknown.
        try { drives = DriveInfo.GetDrives().Select(d => (d.Name, d.DriveType)).ToList(); }
        catch (Exception ex) when (Io(ex)) { drives = []; }
        return Isolation(Root, OperatingSystem.IsWindows() ? Path.GetPathRoot(Environment.SystemDirectory)! : "/", drives);
    }

    /// <summary>
    /// Drive picks the longest drive name containing the path: with "/" and "/mnt/usb", target
    /// /mnt/usb/backup maps to /mnt/usb, which differs from the system's "/".
    /// </summary>
    internal static IsolationInfo Isolation(string target, string system, IReadOnlyList<(string Name, DriveType Type)> drives)
    {
        (string Name, DriveType Type) Drive(string p) =>
            drives.Where(d => Under(p, d.Name)).MaxBy(d => d.Name.Length) is { Name: not null } d ? d : (Path.GetPathRoot(p) ?? p, DriveType.Unknown);
        var (root, type) = Drive(target);
        if (string.Equals(root, Drive(system).Name, PathCase))
            return new(false, $"Das Ziel liegt auf dem Windows-Laufwerk {root} und wäre bei einer Kompromittierung mitbetroffen.");
        return new(true, type switch
        {
            DriveType.Removable => $"Wechseldatenträger {root}; nach der Sicherung abziehen.",
            DriveType.Network => $"Netzlaufwerk {root}; es bleibt vom Rechner aus beschreibbar.",
            _ => $"Laufwerk {root}; solange es verbunden ist, bleibt es erreichbar."
        });
    }

    /// <summary>Dateien einer Generation: Originalort, gespeicherte Kopie, Prüfsumme.</summary>
    internal IEnumerable<(string Original, string Blob, string Hash)> FilesOf(string id)
    {
        // Load throws for an unknown id or an unreadable list.
        var (list, root) = Load(id);
        return list.Files.Select(f => (Path.Combine(list.Sources[f.S], f.P), Blob(root, f.H), f.H));
    }

    /// <summary>Neue Kopie einer gespeicherten Datei; false (ohne Rest), wenn sie fehlt oder nicht stimmt.</summary>
    internal static bool CopyVerified(string blob, string dest, string hash)
    {
        // CreateNew throws if dest exists; the hash is computed while copying, and a mismatch
        // deletes the partial copy.
        if (!File.Exists(blob)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        string got;
        using (var src = File.OpenRead(blob))
        using (var dst = new FileStream(dest, FileMode.CreateNew)) got = Hash(src, dst);
        if (got == hash) return true;
        File.Delete(dest);
        return false;
    }

    internal static string HashFile(string path)
    {
        // The share flags let files still open for writing elsewhere be read.
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Hash(s);
    }

    internal static bool Io(Exception ex) => ex is IOException or UnauthorizedAccessException;

    internal static void Quiet(Action a)
    {
        try { a(); }
        catch (Exception ex) when (Io(ex)) { }
    }

    /// <summary>
    /// Trailing separators are trimmed and equal paths count as inside; "C:\Data2\x" is not under
    /// "C:\Data", because a separator must follow the prefix.
    /// </summary>
    internal static bool Under(string path, string dir)
    {
        var d = dir.TrimEnd('\\', '/');
        return path.TrimEnd('\\', '/').Equals(d, PathCase)
               || path.StartsWith(d + Path.DirectorySeparatorChar, PathCase) || path.StartsWith(d + '/', PathCase);
    }

    /// <summary>
    /// Returns null for a missing, unreadable or malformed file, so callers treat all three alike.
    /// </summary>
    internal static T? ReadJson<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), AppSettings.Json) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Writes a .tmp file and moves it over the target, so an interrupted write leaves the previous
    /// file whole.
    /// </summary>
    internal static bool WriteJson(string path, object value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, AppSettings.Json));
            File.Move(path + ".tmp", path, true);
            return true;
        }
        catch (Exception ex) when (Io(ex)) { return false; }
    }

    public void Dispose()
    {
        // A timer callback already running can still call Schedule, which sees _disposed and arms
        // nothing.
        lock (_lock)
        {
            _disposed = true;
            _timer?.Dispose();
        }
        if (_attached != null) _attached.Raised -= OnEvent;
    }

    /// <summary>
    /// Must be called while holding _lock; the loaded list is sorted newest first, which
    /// FirstOrDefault and Insert(0) rely on.
    /// </summary>
    private List<BackupGeneration> Index()
    {
        var root = Root;
        if (_loaded == root) return _gens;
        _loaded = root;
        _gens = ReadJson<List<BackupGeneration>>(Path.Combine(root, "index.json")) ?? [];
        _gens.Sort((a, b) => b.TimeUtc.CompareTo(a.TimeUtc));
        return _gens;
    }

    private void Publish(string root)
    {
        string json;
        bool saved;
        // The index file and the JSON snapshot are taken together under the lock; Changed and
        // MetadataExport then run outside it.
        lock (_lock)
        {
            saved = WriteJson(Path.Combine(root, "index.json"), _gens);
            json = JsonSerializer.Serialize(new { target = root, generations = _gens }, AppSettings.Json);
        }
        if (!saved) Log(EventLevel.Warning, "Verzeichnis nicht schreibbar: " + root);
        Changed?.Invoke();
        // IO errors of the export are ignored; other exceptions reach the caller.
        try { MetadataExport?.Invoke(json); }
        catch (Exception ex) when (Io(ex)) { }
    }

    private (FileList List, string Root) Load(string id)
    {
        var root = Root;
        lock (_lock)
            if (Index().All(g => g.Id != id)) throw new InvalidOperationException("Diese Generation gibt es nicht mehr.");
        return (ReadList(root, id) ?? throw new IOException("Dateiliste unlesbar."), root);
    }

    private int Extract(string id, string folder, out int bad, List<string>? sums = null)
    {
        var (list, root) = Load(id);
        var labels = new List<string>();
        foreach (var s in list.Sources)
        {
            // Labels come from the last folder name, or "Laufwerk" plus the first character for a
            // drive root; a repeated name gets its position, e.g. D:\Foto and E:\Foto become
            // "Foto" and "Foto (2)".
            var name = Path.GetFileName(s.TrimEnd('\\', '/')) is { Length: > 0 } f ? f : "Laufwerk " + s[0];
            labels.Add(labels.Contains(name, StringComparer.OrdinalIgnoreCase) ? $"{name} ({labels.Count + 1})" : name);
        }
        var full = Path.GetFullPath(folder);
        int n = 0;
        bad = 0;
        foreach (var f in list.Files)
        {
            var rel = Path.Combine(labels[f.S], f.P);
            var target = Path.GetFullPath(Path.Combine(full, rel));
            // Skips targets that would resolve outside the folder and files already present.
            if (!Under(target, full) || File.Exists(target)) continue;
            if (CopyVerified(Blob(root, f.H), target, f.H))
            {
                n++;
                sums?.Add($"{f.H}  {rel.Replace('\\', '/')}");
            }
            else bad++;
        }
        return n;
    }

    private static int Check(string root, IEnumerable<StoredFile> files, Dictionary<string, bool> cache) =>
        files.Count(f => !(cache.TryGetValue(f.H, out var ok) ? ok : cache[f.H] = BlobOk(root, f.H)));

    private static bool BlobOk(string root, string h)
    {
        try { return HashFile(Blob(root, h)) == h; }
        catch (Exception ex) when (Io(ex)) { return false; }
    }

    /// <summary>Speichert eine Datei unter ihrer Prüfsumme; false, wenn schon vorhanden.</summary>
    private static bool Store(string root, string file, out string h)
    {
        // A unique temp name in objects/ keeps the later move on the same volume.
        var tmp = Path.Combine(root, "objects", "tmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Hashing while copying reads the source only once; when the blob already exists the
            // copy is discarded.
            using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = new FileStream(tmp, FileMode.CreateNew)) h = Hash(src, dst);
            var blob = Blob(root, h);
            if (File.Exists(blob)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
            File.Move(tmp, blob);
            return true;
        }
        finally { File.Delete(tmp); }
    }

    /// <summary>
    /// Reads in 80 KB chunks, optionally mirrors each chunk into copy, and returns 64 lowercase hex
    /// characters.
    /// </summary>
    private static string Hash(Stream src, Stream? copy = null)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[81920];
        int n;
        while ((n = src.Read(buf)) > 0)
        {
            sha.AppendData(buf, 0, n);
            copy?.Write(buf, 0, n);
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    private string NewId(string root)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var id = stamp;
        lock (_lock)
            for (int k = 2; Index().Any(g => g.Id == id) || File.Exists(ListPath(root, id)); k++) id = $"{stamp}-{k}";
        return id;
    }

    /// <summary>
    /// Blobs are spread into subfolders named by the first two hex characters of the hash.
    /// </summary>
    private static string Blob(string root, string h) => Path.Combine(root, "objects", h[..2], h);
    private static string ListPath(string root, string id) => Path.Combine(root, "generations", id + ".json");
    private static FileList? ReadList(string root, string id) => ReadJson<FileList>(ListPath(root, id));
    private void Log(EventLevel level, string message, string? detail = null) => events.Write(level, Src, message, detail);

    /// <summary>
    /// Logs a warning and returns null; on the timer path null delays the next attempt by a full
    /// interval.
    /// </summary>
    private BackupGeneration? Fail(string message, string reason)
    {
        Log(EventLevel.Warning, "Sicherung nicht möglich: " + message, reason);
        return null;
    }
}
