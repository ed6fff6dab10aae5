/*
 * Builds a zip evidence package for a detection alert. Files gathers the files that the alert's
 * evidence texts point to. Collect sorts them into ransom-note candidates, found by keywords, and
 * encrypted-looking files, found by byte entropy. It then writes numbered samples, the notes,
 * optionally the backed-up originals, nearby events, the alert and a manifest into the zip. Sample
 * hashes are kept in sample order and reused by Originals, both for numbering and to reject stored
 * copies identical to the sample. After the zip is closed, its SHA-256 goes into a side file and
 * the event log.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SecManager.Core.Backup;
using SecManager.Core.Detection;
using SecManager.Core.Events;

namespace SecManager.Core.Forensics;

public sealed class EvidenceOptions
{
    public bool IncludeOriginals { get; set; }
}

public sealed record EvidenceResult(int Samples, int EncryptedFound, int Notes, string ZipPath, string ZipSha256,
    IReadOnlyList<string> Warnings);

/// <summary>Beweispaket zu einer Warnung.</summary>
public sealed class EvidenceCollector
{
    /// <summary>
    /// Up to 20 samples are taken, each cut to 1 MiB in the zip; note candidates must be under 256
    /// KiB.
    /// </summary>
    private const int MaxSamples = 20, SampleBytes = 1 << 20, NoteBytes = 256 * 1024;
    /// <summary>
    /// Files with these extensions are never collected, even when the alert names them.
    /// </summary>
    private static readonly HashSet<string> Programs = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".dll", ".scr", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".sys", ".hta", ".lnk", ".jar" };
    private static readonly HashSet<string> NoteTypes = new(StringComparer.OrdinalIgnoreCase) { ".txt", ".html", ".htm", ".rtf" };
    /// <summary>
    /// A text counts as a note only with at least two distinct matches after lowercasing, so
    /// "Bitcoin" and "BITCOIN" together count as one.
    /// </summary>
    private static readonly Regex NoteWords = new(@"bitcoin|decrypt|encrypted|ransom|\.onion|tor browser|verschlüsselt|entschlüssel|lösegeld", RegexOptions.IgnoreCase);
    // File heads of formats that are compressed by nature and therefore look random.
    private static readonly byte[][] Packed =
        [[0x50, 0x4B, 0x03, 0x04], [0x89, 0x50, 0x4E, 0x47], [0xFF, 0xD8, 0xFF], [0x25, 0x50, 0x44, 0x46], [0x1F, 0x8B],
         [0x37, 0x7A, 0xBC, 0xAF], [0x52, 0x61, 0x72, 0x21], [0x47, 0x49, 0x46, 0x38], [0x4F, 0x67, 0x67, 0x53], [0x49, 0x44, 0x33]];

    private readonly Func<AppSettings> _settings;
    private readonly EventLog _events;
    private readonly string _version;
    private readonly BackupService _backup;
    /// <summary>
    /// Applied to the event and alert JSON before it enters the zip; the built-in Scrub is used
    /// when null is passed.
    /// </summary>
    private readonly Func<string, string> _scrub;

    public EvidenceCollector(Func<AppSettings> settings, EventLog events, string dataDir, BackupService backup,
        Func<string, string>? scrub, string version)
    {
        _settings = settings;
        _events = events;
        _backup = backup;
        _scrub = scrub ?? Scrub;
        _version = version;
    }

    /// <summary>Ersetzt Benutzer-, Rechner- und Domänennamen.</summary>
    private static string Scrub(string text)
    {
        // Names shorter than two characters are left alone. The lookarounds demand a non-word
        // character or text edge on both sides, so machine name "PC01" is replaced in
        // "\\PC01\share" but not in "PC010".
        foreach (var (name, mark) in new[] { (Environment.UserName, "[BENUTZER]"), (Environment.MachineName, "[RECHNER]"), (Environment.UserDomainName, "[DOMÄNE]") })
            if (name.Length >= 2) text = Regex.Replace(text, $@"(?<![\w]){Regex.Escape(name)}(?![\w])", mark, RegexOptions.IgnoreCase);
        return text;
    }

    /// <summary>
    /// Writes a zip with the alert, its events, samples of the encrypted-looking files it names
    /// (numbered, never programs, large files cut) and the ransom notes; with IncludeOriginals
    /// also the same files from the last clean backup generation before the alert.
    /// </summary>
    public EvidenceResult Collect(DetectionAlert alert, string dir, EvidenceOptions options)
    {
        Directory.CreateDirectory(dir);
        // The alert id plus local time to the second keeps packages for the same alert apart,
        // unless two are made within one second.
        var zipPath = Path.Combine(dir, $"beweispaket-{alert.Id}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        var warnings = new List<string>();
        var encrypted = new List<(FileInfo File, byte[] Head, double Entropy)>();
        var notes = new List<FileInfo>();
        foreach (var f in Files(alert))
        {
            try
            {
                // The note test reads the whole text first. Anything not judged a note, note types
                // included, is then tested as encrypted: at least 256 head bytes, at least 7.2
                // bits per byte over the first 4 KiB, and no known compressed-format head. For
                // example, 256 bytes holding every value once score 8.0, while one repeated byte
                // scores 0.
                if (NoteTypes.Contains(f.Extension) && f.Length < NoteBytes && NoteWords.Matches(File.ReadAllText(f.FullName)).Select(m => m.Value.ToLowerInvariant()).Distinct().Count() >= 2)
                    notes.Add(f);
                else if (Head(f.FullName, 4096) is { Length: >= 256 } head && Entropy(head) is var h and >= 7.2
                         && !Packed.Any(p => head.AsSpan().StartsWith(p)))
                    encrypted.Add((f, head, h));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file that shrinks between the size check and the read raises
                // EndOfStreamException, an IOException, and also ends up here. The warning names
                // only the exception type, not the file.
                warnings.Add($"Eine Datei war nicht lesbar ({ex.GetType().Name}).");
            }
        }
        // Samples are the first 20 encrypted-looking files in the order Files yields them.
        // Gefunden and EncryptedFound still report all of them.
        var samples = encrypted.Take(MaxSamples).ToList();
        var manifest = new List<object>();
        var hashes = new List<string>();
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            for (int i = 0; i < samples.Count; i++)
            {
                var (f, head, h) = samples[i];
                // The entry gets at most SampleBytes of the file. The hash below reads the whole
                // file through a fresh stream, so it identifies the full file even when the entry
                // is cut.
                using (var src = Open(f.FullName))
                using (var dst = zip.CreateEntry($"stichproben/{i + 1:000}.bin").Open())
                    CopyAtMost(src, dst, SampleBytes);
                // hashes[i] belongs to samples[i]; Originals relies on that index pairing.
                using (var all = Open(f.FullName)) hashes.Add(Convert.ToHexStringLower(SHA256.HashData(all)));
                // Dateikopf uses 16 bytes, which are always there because every sample head holds
                // at least 256.
                manifest.Add(new
                {
                    Nr = i + 1, Endung = f.Extension, Bytes = f.Length, Gekuerzt = f.Length > SampleBytes,
                    Sha256 = hashes[i], Entropie = Math.Round(h, 3),
                    Dateikopf = Convert.ToHexString(head, 0, 16), Erstellt = f.CreationTime, Geaendert = f.LastWriteTime
                });
            }
            // Notes are stored whole, with two-digit numbers and their own extension, e.g.
            // notizen/01.txt.
            for (int i = 0; i < notes.Count; i++)
                zip.CreateEntryFromFile(notes[i].FullName, $"notizen/{i + 1:00}{notes[i].Extension}");
            if (options.IncludeOriginals) Originals(zip, alert, samples.Select(s => s.File).ToList(), hashes, warnings);
            // An event counts if it falls between one hour before the alert's first time and one
            // hour after its last, or if an alert hint names its id. Since && binds tighter than
            // ||, the hint test bypasses the window. Only the 2000 events from Recent are
            // considered.
            var events = _events.Recent(2000).Reverse()
                .Where(e => e.Time >= alert.FirstTime.AddHours(-1) && e.Time <= alert.LastTime.AddHours(1) || alert.Hints.Any(h => h.EventId == e.Id));
            // JSON Lines: one scrubbed event object per line.
            Add(zip, "ereignisse.jsonl", string.Concat(events.Select(e => _scrub(JsonSerializer.Serialize(e)) + "\n")));
            Add(zip, "warnung.json", _scrub(JsonSerializer.Serialize(alert, AppSettings.Json)));
            Add(zip, "manifest.json", JsonSerializer.Serialize(new
            {
                Programm = _version, Erstellt = DateTime.Now, Warnung = alert.Id, Angriffserkennung = _settings().Detection,
                Gefunden = encrypted.Count, Stichproben = manifest, Notizen = notes.Count, Hinweise = warnings
            }, AppSettings.Json));
        }
        string sha;
        // The using block has already closed the zip, so the hash covers the finished archive,
        // central directory included.
        using (var z = Open(zipPath)) sha = Convert.ToHexStringLower(SHA256.HashData(z));
        // The side file uses the common "hash, two spaces, file name" checksum line.
        File.WriteAllText(zipPath + ".sha256", $"{sha}  {Path.GetFileName(zipPath)}\n");
        _events.Write(EventLevel.Info, "Angriffserkennung", "Beweispaket erstellt.", $"{zipPath}\nSHA-256: {sha}");
        return new(samples.Count, encrypted.Count, notes.Count, zipPath, sha, warnings);
    }

    /// <summary>Die Dateien, die die Warnung nennt, und in genannten Ordnern die im Zeitraum geänderten.</summary>
    private static IEnumerable<FileInfo> Files(DetectionAlert alert)
    {
        // Named folders are searched three levels deep for files changed since one hour before the
        // alert began, skipping inaccessible entries, at most 2000 per folder. Named files are
        // taken regardless of time. Deduplication by full path, ignoring case, lists a file named
        // directly and also found in its folder only once.
        var since = alert.FirstTime.AddHours(-1);
        var opts = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
        return alert.EvidenceTexts.SelectMany(AttackDetector.ExtractPaths)
            .SelectMany(p => File.Exists(p) ? [new FileInfo(p)]
                : Directory.Exists(p) ? new DirectoryInfo(p).EnumerateFiles("*", opts).Where(f => f.LastWriteTime >= since).Take(2000)
                : [])
            .Where(f => !Programs.Contains(f.Extension))
            .DistinctBy(f => f.FullName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Legt die Originale der Stichproben aus der letzten sauberen Generation vor der Warnung bei (wie das Zurückholen;
    /// nur unverändert gespeicherte, nie eine Kopie mit dem Inhalt der Stichprobe selbst).
    /// </summary>
    private void Originals(ZipArchive zip, DetectionAlert alert, List<FileInfo> samples, List<string> hashes, List<string> warnings)
    {
        // LastClean gets the alert's start in UTC. Without such a generation no originals are
        // added, and the package records why.
        if (_backup.LastClean(alert.FirstTime.ToUniversalTime()) is not { } gen)
        {
            warnings.Add("Es gibt keine saubere Sicherung vor dem Vorfall; Originale wurden nicht beigelegt.");
            return;
        }
        var stored = _backup.FilesOf(gen.Id).ToList();
        int found = 0;
        for (int i = 0; i < samples.Count; i++)
        {
            var f = samples[i];
            // Ransomware mostly appends its own extension: "bericht.docx.locked" was "bericht.docx".
            var names = new[] { f.FullName, Path.Combine(f.DirectoryName ?? "", Path.GetFileNameWithoutExtension(f.Name)) };
            // The hash inequality rejects stored copies whose content equals the sample, such as a
            // backup made after encryption. Stored paths are normalised with GetFullPath and
            // compared ignoring case.
            var match = stored.FirstOrDefault(s => s.Hash != hashes[i] && names.Contains(Path.GetFullPath(s.Original), StringComparer.OrdinalIgnoreCase));
            // A match is used only if its blob still exists and rehashes to the recorded hash.
            // Otherwise the sample counts as lacking an original in the warning.
            if (match.Blob == null || !File.Exists(match.Blob) || BackupService.HashFile(match.Blob) != match.Hash) continue;
            // Named by the sample number plus the original's extension, so originale/003.docx
            // pairs with stichproben/003.bin.
            zip.CreateEntryFromFile(match.Blob, $"originale/{i + 1:000}{Path.GetExtension(match.Original)}");
            found++;
        }
        if (found < samples.Count)
            warnings.Add($"Zu {samples.Count - found} Stichprobe(n) fand sich kein Original in der Sicherung vom {gen.TimeUtc.ToLocalTime():dd.MM.yyyy HH:mm}.");
    }

    /// <summary>
    /// Sharing read, write and delete lets a file be read while other processes hold it open or are
    /// deleting it.
    /// </summary>
    private static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// Files shorter than max yield their whole content.
    /// </summary>
    private static byte[] Head(string path, int max)
    {
        using var s = Open(path);
        var buf = new byte[Math.Min(max, s.Length)];
        s.ReadExactly(buf);
        return buf;
    }

    /// <summary>Shannon-Entropie in Bit je Byte (0 bis 8).</summary>
    internal static double Entropy(byte[] data)
    {
        // Sums -p·log2 p over the byte values present, with p = count / length. An empty array
        // gives 0 because no count passes the filter.
        var counts = new int[256];
        foreach (var b in data) counts[b]++;
        return -counts.Where(c => c > 0).Sum(c => (double)c / data.Length * Math.Log2((double)c / data.Length));
    }

    private static void CopyAtMost(Stream src, Stream dst, int max)
    {
        var buf = new byte[81920];
        // Each read asks for no more than what is left of max, so min(max, length) bytes are
        // copied. For example, a 2.5 MiB file with a 1 MiB limit copies 1 MiB.
        for (int n; max > 0 && (n = src.Read(buf, 0, Math.Min(buf.Length, max))) > 0; max -= n) dst.Write(buf, 0, n);
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // UTF-8 without a byte-order mark; disposing the writer flushes and closes the entry
        // stream.
        using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write(text);
    }
}
