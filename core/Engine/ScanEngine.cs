/*
 * Scans files and folder trees against the loaded signature database. Scan walks the given paths
 * lazily and has parallel workers read each file into memory and hand it to a new Job, which
 * checks whole-file hashes, PE section hashes, byte patterns and heuristics, then recurses into
 * ZIP entries. Each worker collects findings and gaps in its own lists and merges them into
 * concurrent collections afterwards. Anything not fully checked is recorded as skipped, and the
 * report is complete only when that list is empty.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;

namespace SecManager.Core.Engine;

public enum Verdict { Clean, Suspicious, Malicious }

/// <summary>Befund zu einer Datei (bei Archiven „archiv!eintrag“).</summary>
public sealed record FileVerdict(string Path, Verdict Verdict, int Score, string Summary);

public sealed record ScanReport(IReadOnlyList<FileVerdict> Findings, IReadOnlyList<string> Skipped, int FilesScanned, bool Complete)
{
    public int MaliciousCount => Findings.Count(f => f.Verdict == Verdict.Malicious);
    public int SuspiciousCount => Findings.Count(f => f.Verdict == Verdict.Suspicious);
}

/// <summary>NEMESIS Engine: prüft Dateien mit Signaturen und Heuristiken.</summary>
public sealed class ScanEngine
{
    /// <summary>Größte geprüfte Datei bzw. größter Archiveintrag.</summary>
    internal const int MaxContent = 128 << 20;
    /// <summary>EICAR-Testzeichenfolge, zur Laufzeit zusammengesetzt.</summary>
    internal static readonly string Eicar = string.Concat(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$", "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
    /// <summary>
    /// Serializes LoadSignatures calls; Check reads Signatures.Db without taking this lock.
    /// </summary>
    readonly Lock _load = new();

    public SignatureStore Signatures { get; } = new();

    /// <summary>Zeitlimit der Mustersuche je Datei.</summary>
    internal TimeSpan PatternTimeLimit { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Lädt den Signaturordner neu; beschädigte Dateien meldet danach eine IOException.</summary>
    public void LoadSignatures(string? dir = null)
    {
        var problems = new List<string>();
        lock (_load) Signatures.Set(SignatureDb.Load(dir ?? SignatureStore.DefaultDir, Signatures.AllowExtended, problems));
        // The readable part of the database is already installed here, so callers get it together
        // with the exception.
        if (problems.Count > 0) throw new IOException("Nicht lesbar: " + string.Join("; ", problems));
    }

    /// <summary>Prüft Dateien und Ordner rekursiv und parallel.</summary>
    public ScanReport Scan(IEnumerable<string> paths, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var findings = new ConcurrentBag<FileVerdict>();
        var skipped = new ConcurrentQueue<string>();
        int scanned = 0;
        Parallel.ForEach(Files(paths, skipped), new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount }, file =>
        {
            // Per-file lists mean Check and its Job never touch the shared collections while
            // working.
            var found = new List<FileVerdict>();
            var missing = new List<string>();
            // Only files that were actually read count as scanned; a skipped file reuses the
            // current count, which still feeds the progress throttle.
            int n = Check(file, found, missing, ct) ? Interlocked.Increment(ref scanned) : Volatile.Read(ref scanned);
            found.ForEach(findings.Add);
            missing.ForEach(skipped.Enqueue);
            // Reports when n is 1, 26, 51 and so on; because skipped files reuse the last count,
            // the same n can be reported more than once.
            if (n % 25 == 1) progress?.Report($"Prüfe … {n:N0} Datei(en): {Path.GetFileName(file)}");
        });
        var skip = skipped.Order(StringComparer.Ordinal).ToList();
        // Both lists are sorted ordinally, so the report order does not depend on thread timing.
        return new([.. findings.OrderBy(f => f.Path, StringComparer.Ordinal)], skip, scanned, skip.Count == 0);
    }

    /// <summary>Prüft eine Datei; Lücken der Prüfung landen in <paramref name="incomplete"/>.</summary>
    public IReadOnlyList<FileVerdict> ScanFile(string path, List<string> incomplete, CancellationToken ct, out bool complete)
    {
        int before = incomplete.Count;
        var found = new List<FileVerdict>();
        Check(path, found, incomplete, ct);
        // Completeness is judged only by whether this call appended to incomplete, so the caller's
        // list may already hold entries from earlier files.
        complete = incomplete.Count == before;
        return found;
    }

    /// <summary>
    /// Depth-first walk with an explicit stack that yields files lazily, so checking can start
    /// before the walk ends; an unreadable folder is queued as skipped and the walk goes on, and a
    /// root that is not a folder is yielded unchanged.
    /// </summary>
    static IEnumerable<string> Files(IEnumerable<string> roots, ConcurrentQueue<string> skipped)
    {
        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
            {
                yield return root; // a missing path is reported by Check
                continue;
            }
            var stack = new Stack<DirectoryInfo>([new DirectoryInfo(root)]);
            while (stack.TryPop(out var dir))
            {
                FileSystemInfo[] entries;
                try
                {
                    entries = dir.GetFileSystemInfos();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    skipped.Enqueue($"{dir.FullName}: {Reason(ex)}");
                    continue;
                }
                foreach (var e in entries)
                {
                    // Linked folders are not followed (loops; the target lies elsewhere).
                    if (e is DirectoryInfo sub) { if (!sub.Attributes.HasFlag(FileAttributes.ReparsePoint)) stack.Push(sub); }
                    else yield return e.FullName;
                }
            }
        }
    }

    /// <summary>
    /// FileNotFoundException is an IOException, so it needs its own case before the message
    /// fallback.
    /// </summary>
    static string Reason(Exception ex) => ex switch
    {
        FileNotFoundException => "nicht gefunden",
        UnauthorizedAccessException => "Zugriff verweigert",
        _ => ex.Message,
    };

    /// <summary>
    /// Returns true when the file was read, even if its Job then failed, and false when it was too
    /// large or unreadable; the result decides whether the scanned counter is incremented.
    /// </summary>
    bool Check(string path, List<FileVerdict> found, List<string> incomplete, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        byte[] data;
        try
        {
            // ReadWrite and Delete sharing let files that other programs hold open be read without
            // blocking them.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The size is checked before allocating, so no buffer over 128 MB is created;
            // MaxContent >> 20 gives the 128 in the message.
            if (fs.Length > MaxContent)
            {
                incomplete.Add($"{path}: größer als {MaxContent >> 20} MB, nicht geprüft");
                return false;
            }
            data = new byte[fs.Length];
            // If the file shrank after Length was read, ReadExactly throws EndOfStreamException,
            // an IOException, which the catch below records.
            fs.ReadExactly(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            incomplete.Add($"{path}: {Reason(ex)}");
            return false;
        }
        try
        {
            // A new Job per file gives each file its own unpack budget; depth 0 and the real path
            // as disk mark a file on disk.
            new Job(Signatures.Db, found, incomplete, PatternTimeLimit, ct).Item(path, Path.GetFileName(path), data, 0, path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A hostile file must not end the whole scan; it counts as not fully checked.
            incomplete.Add($"{path}: Prüfung abgebrochen ({ex.GetType().Name})");
        }
        return true;
    }

    /// <summary>
    /// A 70-byte file of the 68 characters plus CR LF passes; one with any other trailing byte, or
    /// a byte changed inside the first 68, does not.
    /// </summary>
    static bool IsEicar(byte[] d)
    {
        // The 68 characters, then only white space, at most 128 bytes in all.
        return d.Length is >= 68 and <= 128 && d.Select((b, i) => i < 68 ? b == Eicar[i] : b is 9 or 10 or 13 or 26 or 32).All(x => x);
    }

    /// <summary>
    /// Kind codes passed to the pattern search: 1 for PE, 6 for ELF, 10 when "%PDF-" occurs in the
    /// first 1024 bytes, 0 otherwise; the order of tests means a PE containing "%PDF-" stays kind
    /// 1.
    /// </summary>
    static byte Kind(byte[] d, PeFile? pe) =>
        pe != null ? (byte)1
        : d.AsSpan().StartsWith("\u007FELF"u8) ? (byte)6
        : d.AsSpan(0, Math.Min(d.Length, 1024)).IndexOf("%PDF-"u8) >= 0 ? (byte)10 : (byte)0;

    // RAR, 7-Zip, CAB, gzip
    static bool OtherArchive(byte[] d) => d is [0x52, 0x61, 0x72, 0x21, ..] or [0x37, 0x7A, 0xBC, 0xAF, ..] or [0x4D, 0x53, 0x43, 0x46, ..] or [0x1F, 0x8B, ..];

    /// <summary>
    /// Holds the check of one top-level file: the output lists it appends to and one unpack budget
    /// that all nested archives of that file draw from.
    /// </summary>
    sealed class Job(SignatureDb db, List<FileVerdict> found, List<string> incomplete, TimeSpan limit, CancellationToken ct)
    {
        /// <summary>
        /// 4 × 128 MB = 512 MB; each ZIP entry is charged its declared length before it is read.
        /// </summary>
        long _budget = 4L * MaxContent; // bytes unpacked from archives per file

        /// <summary>
        /// Checks one buffer, either a file or an archive entry: shown is the report path, name
        /// feeds the script heuristic, and disk is non-null only for a real file.
        /// </summary>
        internal void Item(string shown, string name, byte[] data, int depth, string? disk)
        {
            ct.ThrowIfCancellationRequested();
            // Only the digest kinds present in the loaded file signatures are computed; with none,
            // keys is empty and the allow list cannot match.
            var keys = HashKey.Of(new MemoryStream(data, false), db.FileKinds);
            if (keys.Any(db.IsAllowed)) return; // allow list (.fp/.sfp): the file and its content are trusted
            var bad = new List<string>();
            var odd = new List<(int Score, string Text)>();
            // PUA names score 50 and hits on validly signed files 60 as suspicious; names on the
            // ignore list are dropped, and every other hit is malicious.
            void Hit(string? hit, string kind, bool signed = false)
            {
                // PUA and hits on validly signed files are not clear-cut malware.
                if (hit == null || db.Ignored.Contains(hit)) return;
                if (hit.StartsWith("PUA.", StringComparison.Ordinal)) odd.Add((50, $"potenziell unerwünschte Anwendung ({kind} {hit})"));
                else if (signed) odd.Add((60, $"{kind} {hit} – Datei mit gültiger Herstellersignatur, daher nur verdächtig"));
                else bad.Add($"{kind} {hit}");
            }
            void Odd((int Score, string Text)? h, string label)
            {
                if (h is { } x) odd.Add((x.Score, label + x.Text));
            }
            // Each digest is looked up for its exact size first, then as a size-independent entry.
            foreach (var k in keys) Hit(SignatureDb.Find(db.Hashes, k, db.Names), "Signatur");
            if (IsEicar(data)) bad.Add("EICAR-Testdatei (harmlose Prüfdatei für Virenschutzprogramme)");
            var pe = PeFile.Parse(data);
            // Section hashes run only when section signatures are loaded, and empty sections are
            // skipped.
            foreach (var s in db.SectionKinds == 0 ? [] : pe?.Sections.Where(s => s.RawSize > 0) ?? [])
                foreach (var k in HashKey.Of(new MemoryStream(data, s.Raw, s.RawSize, false), db.SectionKinds))
                    Hit(SignatureDb.Find(db.Sections, k, db.Names), "PE-Abschnitt");
            try
            {
                // Only a file on disk has a publisher signature WinVerifyTrust can check.
                if (db.Patterns.Find(data, Kind(data, pe), pe, db.Ignored, Stopwatch.GetTimestamp() + (long)(limit.TotalSeconds * Stopwatch.Frequency), ct) is { } hit)
                    Hit(hit.Name, hit.Kind, disk != null && pe is { HasCertificate: true } && Authenticode.IsValid(disk));
            }
            catch (TimeoutException)
            {
                incomplete.Add($"{shown}: Zeitlimit der Mustersuche überschritten");
            }
            Odd(Heuristics.IsScript(name) ? Heuristics.Script(Heuristics.Text(data)) : null, "Skript-Heuristik: ");
            Odd(Heuristics.Program(name, pe), "Programm-Heuristik: ");
            Odd(VbaMacros.IsOle2(data) && VbaMacros.Source(data) is { } code ? Heuristics.Script(code) : null, "Makro-Heuristik: ");
            // Any hard hit makes the item malicious with score 100 and lists suspicious reasons
            // after it; otherwise the highest score wins, e.g. a PUA hit (50) and a signed-file
            // hit (60) give Suspicious 60.
            if (bad.Count > 0) found.Add(new(shown, Verdict.Malicious, 100, string.Join("; ", bad.Concat(odd.Select(o => o.Text)))));
            else if (odd.Count > 0) found.Add(new(shown, Verdict.Suspicious, odd.Max(o => o.Score), string.Join("; ", odd.Select(o => o.Text))));
            // Archives are entered after the item's own verdict, so a ZIP can be reported itself
            // and its entries again under "!" paths.
            if (data.AsSpan().StartsWith("PK\x03\x04"u8)) Zip(shown, data, depth);
            else if (OtherArchive(data)) incomplete.Add($"{shown}: Archivformat wird nicht entpackt, Inhalt nicht geprüft");
        }

        /// <summary>
        /// Nesting stops at depth 3: the top file is depth 0, so archive content up to three levels
        /// below it is checked.
        /// </summary>
        void Zip(string shown, byte[] data, int depth)
        {
            if (depth >= 3)
            {
                incomplete.Add($"{shown}: Archiv zu tief verschachtelt, Inhalt nicht geprüft");
                return;
            }
            try
            {
                using var zip = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read);
                // Entries with an empty Name are folders.
                foreach (var e in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    string inner = shown + "!" + e.FullName;
                    // An encrypted or oversized entry is refused before being charged; once the
                    // budget is negative, every later entry of this file's archives is refused as
                    // too large.
                    if (e.IsEncrypted || e.Length > MaxContent || (_budget -= e.Length) < 0)
                    {
                        incomplete.Add($"{inner}: {(e.IsEncrypted ? "verschlüsselt" : "zu groß")}, nicht geprüft");
                        continue;
                    }
                    var buf = new byte[e.Length];
                    try
                    {
                        using var s = e.Open();
                        s.ReadExactly(buf);
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException)
                    {
                        incomplete.Add($"{inner}: nicht lesbar ({ex.Message})");
                        continue;
                    }
                    // disk is null, so entries never get an Authenticode check.
                    Item(inner, e.Name, buf, depth + 1, null);
                }
            }
            catch (InvalidDataException)
            {
                // Entries checked before the damage was hit keep their findings.
                incomplete.Add($"{shown}: Archiv beschädigt, Inhalt nicht geprüft");
            }
        }
    }
}
