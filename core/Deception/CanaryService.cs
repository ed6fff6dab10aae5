/*
 * Places decoy Office files and one decoy registry key, stores each decoy's SHA-256 hash in
 * canaries.json and reports any decoy that later changed or vanished. Deploy creates missing
 * decoys and calls Start when the setting is on. Start sets up a polling timer and one
 * FileSystemWatcher per decoy folder, and both lead to Watch, which runs Check only while
 * Deception.Enabled is true. Check raises a critical event only the first time a location is found
 * touched, remembering it in Reported. Remove deletes untouched decoys and keeps changed ones. All
 * state changes happen under _lock and are persisted through Save.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using SecManager.Core.Backup;
using SecManager.Core.Events;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SecManager.Core.Deception;

public enum CanaryKind { File, Registry }

/// <summary>
/// Location is a full file path or KeyName for the registry decoy; Hash is the lowercase hex
/// SHA-256 of the file bytes or of KeyHash's name=value text.
/// </summary>
public sealed record CanaryItem(CanaryKind Kind, string Location, string Hash);

/// <summary>Köder-Dateien und -Schlüssel, deren Berührung einen Angriff verrät.</summary>
public sealed class CanaryService(Func<AppSettings> settings, EventLog events, string dataDir) : IDisposable
{
    private const string Src = "Deception";
    private const string KeyPath = @"Software\Zugangsdaten";
    /// <summary>
    /// The display form of the key, used as the registry item's Location and in messages; KeyPath
    /// is the path relative to the current user hive.
    /// </summary>
    private const string KeyName = @"HKCU\" + KeyPath;

    /// <summary>
    /// Reported holds locations already announced, so a touched decoy raises one critical event
    /// rather than one per check.
    /// </summary>
    private sealed record State(List<CanaryItem> Items, List<string> Reported);

    private readonly string _file = Path.Combine(dataDir, "canaries.json");
    private readonly object _lock = new();
    /// <summary>
    /// Loaded once at construction; a null result from ReadJson starts with empty lists.
    /// </summary>
    private readonly State _state = BackupService.ReadJson<State>(Path.Combine(dataDir, "canaries.json")) ?? new([], []);
    private readonly List<FileSystemWatcher> _watchers = [];
    private Timer? _timer;

    /// <summary>Nachkontrolle (Registrierung, verpasste Dateiereignisse).</summary>
    internal TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Returns a copy, so callers can enumerate it while Check, Deploy or Remove change the list.
    /// </summary>
    public IReadOnlyList<CanaryItem> Items { get { lock (_lock) return _state.Items.ToList(); } }

    /// <summary>Legt fehlende Köder an, ohne Vorhandenes zu überschreiben.</summary>
    public (int files, int keys, IReadOnlyList<string> skipped) Deploy()
    {
        var s = settings().Deception;
        // With no configured folders the decoys go to Documents and Desktop.
        var folders = s.Folders.Count > 0 ? s.Folders : [Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)];
        int files = 0, keys = 0;
        var skipped = new List<string>();
        lock (_lock)
        {
            // Distinct is case-sensitive; case variants of a folder are still caught by the
            // tracked-location check below.
            foreach (var folder in folders.Distinct())
            {
                // A blank or missing folder is reported as skipped and never created.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    skipped.Add($"{folder}: Ordner nicht vorhanden");
                    continue;
                }
                // Each content generator runs once per file, so every decoy gets its own random
                // secrets and its own hash.
                foreach (var (name, make) in new (string, Func<byte[]>)[] { ("Passwörter.xlsx", Xlsx), ("Kontodaten.docx", Docx) })
                {
                    var path = Path.Combine(folder, name);
                    // A location already tracked is skipped (compared with
                    // BackupService.PathCase), so calling Deploy again only fills gaps.
                    if (_state.Items.Any(i => i.Location.Equals(path, BackupService.PathCase))) continue;
                    try
                    {
                        var bytes = make();
                        // CreateNew throws IOException when the file exists, so a user's own file
                        // of that name is never overwritten; the first catch below then reports
                        // it.
                        using (var fs = new FileStream(path, FileMode.CreateNew)) fs.Write(bytes);
                        // The hash is taken from the bytes in memory; Touched later compares it
                        // with BackupService.HashFile's result for the file.
                        _state.Items.Add(new(CanaryKind.File, path, Convert.ToHexStringLower(SHA256.HashData(bytes))));
                        files++;
                    }
                    catch (IOException) when (File.Exists(path)) { skipped.Add($"{path}: Datei existiert bereits (nicht überschrieben)"); }
                    catch (Exception ex) when (BackupService.Io(ex)) { skipped.Add($"{path}: {ex.Message}"); }
                }
            }
            // Only one registry decoy exists in total, and only on Windows.
            if (OperatingSystem.IsWindows() && _state.Items.All(i => i.Kind != CanaryKind.Registry))
            {
                // DeployKey returns null on success, otherwise the reason it was skipped.
                if (DeployKey() is { } why) skipped.Add($"{KeyName}: {why}");
                else keys++;
            }
            Save();
        }
        // The event is written after the lock is released.
        if (files + keys > 0) events.Write(EventLevel.Info, Src, $"{files} Köder-Datei(en) und {keys} Köder-Schlüssel angelegt.");
        if (s.Enabled) Start();
        return (files, keys, skipped);
    }

    /// <summary>Berührte (veränderte, umbenannte, gelöschte) Köder; neu berührte melden ein kritisches Ereignis.</summary>
    public IReadOnlyList<CanaryItem> Check()
    {
        // hits collects every currently touched decoy, including ones already reported; fresh
        // holds only those reported for the first time.
        var hits = new List<CanaryItem>();
        var fresh = new List<(CanaryItem, string)>();
        lock (_lock)
        {
            foreach (var i in _state.Items)
            {
                if (Touched(i) is not { } how) continue;
                hits.Add(i);
                // Keyed by location; Remove drops the entry, so a decoy redeployed at the same
                // path can be reported again.
                if (!_state.Reported.Contains(i.Location)) { _state.Reported.Add(i.Location); fresh.Add((i, how)); }
            }
            // Only a change to Reported needs saving.
            if (fresh.Count > 0) Save();
        }
        // Events are written outside the lock so slow logging does not block the watchers.
        foreach (var (i, how) in fresh)
            events.Write(EventLevel.Critical, Src, $"Köder berührt: {i.Location} ({how})",
                "Niemand hat einen Grund, einen Köder anzufassen; das deutet auf einen Angreifer oder eine Verschlüsselung hin.");
        return hits;
    }

    /// <summary>Entfernt unberührte Köder; veränderte bleiben als Beweis liegen.</summary>
    public (int removed, IReadOnlyList<string> keptBecauseChanged) Remove()
    {
        int removed = 0;
        var kept = new List<string>();
        lock (_lock)
        {
            // Iterates a copy because items are removed from the list inside the loop.
            foreach (var i in _state.Items.ToList())
            {
                var how = Touched(i);
                try
                {
                    if (how == null)
                    {
                        // On non-Windows a registry item is counted as removed without touching
                        // anything.
                        if (i.Kind == CanaryKind.File) File.Delete(i.Location);
                        else if (OperatingSystem.IsWindows()) Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
                        removed++;
                    }
                    // A deleted or renamed decoy leaves nothing to keep.
                    else if (Exists(i)) { kept.Add(i.Location); continue; }
                    // Reached for a deleted decoy and for a touched decoy that no longer exists;
                    // both are forgotten, while changed decoys that still exist stay tracked.
                    _state.Items.Remove(i);
                    _state.Reported.Remove(i.Location);
                }
                catch (Exception ex) when (BackupService.Io(ex)) { kept.Add($"{i.Location} ({ex.Message})"); }
            }
            Save();
            // Watchers are refreshed only when monitoring already runs, so Remove never starts
            // monitoring itself.
            if (_timer != null) Rewatch();
        }
        events.Write(EventLevel.Info, Src, $"{removed} Köder entfernt" + (kept.Count > 0 ? $", {kept.Count} verändert und als Beweis behalten." : "."));
        return (removed, kept);
    }

    /// <summary>Überwacht die Köder, solange Deception.Enabled an ist.</summary>
    public void Start()
    {
        lock (_lock)
        {
            // ??= keeps repeated Start calls from creating extra timers; the first poll comes
            // after one PollInterval.
            _timer ??= new Timer(_ => Watch(), null, PollInterval, PollInterval);
            // Always called, so decoys added by a later Deploy get watchers.
            Rewatch();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
        }
    }

    /// <summary>
    /// Timer ticks and watcher events both arrive here; checking the setting each time lets
    /// switching Deception off silence alerts without disposing anything.
    /// </summary>
    private void Watch()
    {
        if (settings().Deception.Enabled) Check();
    }

    /// <summary>
    /// Callers hold _lock; existing watchers are thrown away and rebuilt from the current item
    /// list.
    /// </summary>
    private void Rewatch()
    {
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
        // One watcher per directory, with a filter for each decoy file name, so other files on the
        // Desktop or in Documents do not trigger checks.
        foreach (var g in _state.Items.Where(i => i.Kind == CanaryKind.File).GroupBy(i => Path.GetDirectoryName(i.Location)!))
        {
            try
            {
                // FileName is needed for delete and rename events, LastWrite and Size for content
                // changes.
                var w = new FileSystemWatcher(g.Key) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
                foreach (var i in g) w.Filters.Add(Path.GetFileName(i.Location));
                w.Changed += (_, _) => Watch();
                w.Deleted += (_, _) => Watch();
                w.Renamed += (_, _) => Watch();
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or PlatformNotSupportedException) { }
        }
    }

    /// <summary>
    /// Returns null for an untouched decoy, otherwise a short description of what happened.
    /// </summary>
    private string? Touched(CanaryItem i)
    {
        if (!Exists(i)) return "gelöscht oder umbenannt";
        try
        {
            // On non-Windows a registry item compares its stored hash with itself and so never
            // counts as changed.
            var hash = i.Kind == CanaryKind.File ? BackupService.HashFile(i.Location) : OperatingSystem.IsWindows() ? KeyHash() : i.Hash;
            return hash == i.Hash ? null : "verändert";
        }
        // Locked for the moment: checked again on the next event or poll.
        catch (Exception ex) when (BackupService.Io(ex)) { return null; }
    }

    /// <summary>
    /// A registry decoy always exists on non-Windows; on Windows it exists while KeyHash can open
    /// the key.
    /// </summary>
    private static bool Exists(CanaryItem i) => i.Kind == CanaryKind.File ? File.Exists(i.Location)
        : !OperatingSystem.IsWindows() || KeyHash() != null;

    private void Save()
    {
        // A failed write is only logged; the state stays in memory and is written again on the
        // next Save.
        if (!BackupService.WriteJson(_file, _state))
            events.Write(EventLevel.Warning, Src, "Köderliste nicht gespeichert: " + _file);
    }

    [SupportedOSPlatform("windows")]
    private string? DeployKey()
    {
        try
        {
            // An existing key is never overwritten, mirroring CreateNew for the files.
            using (var existing = Registry.CurrentUser.OpenSubKey(KeyPath))
                if (existing != null) return "Schlüssel existiert bereits (nicht überschrieben)";
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("Benutzer", "administrator");
                key.SetValue("Kennwort", Secret(14));
                key.SetValue("Server", "vpn.firma.local");
            }
            // The hash is read back from the registry so it has exactly the form Touched compares
            // against.
            _state.Items.Add(new(CanaryKind.Registry, KeyName, KeyHash()!));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return ex.Message; }
    }

    [SupportedOSPlatform("windows")]
    private static string? KeyHash()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        if (key == null) return null;
        // Values are sorted by name and joined as name=value lines, so enumeration order does not
        // matter; for the three values written above the text is Benutzer=…, Kennwort=… and
        // Server=… on separate lines, and adding, removing or changing any value changes the hash.
        var text = string.Join("\n", key.GetValueNames().Order().Select(n => $"{n}={key.GetValue(n)}"));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Draws each character uniformly from the given alphabet using the cryptographic generator.
    /// </summary>
    private static string Secret(int length) =>
        RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!$%&#", length);

    /// <summary>Kleine echte Excel-Datei mit falschen Zugangsdaten.</summary>
    private static byte[] Xlsx()
    {
        // A header row plus two entries with freshly generated passwords.
        string[][] rows =
        [
            ["Dienst", "Benutzer", "Passwort"],
            ["Online-Banking", "m.keller", Secret(12)],
            ["VPN Firma", "mkeller", Secret(12)]
        ];
        using var ms = new MemoryStream();
        // The inner using block closes the package so all parts are written to the stream before
        // ToArray.
        using (var doc = SpreadsheetDocument.Create(ms, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var book = doc.AddWorkbookPart();
            book.Workbook = new S.Workbook();
            var sheet = book.AddNewPart<WorksheetPart>();
            sheet.Worksheet = new S.Worksheet(new S.SheetData(rows.Select(r => new S.Row(r.Select(v =>
                new S.Cell { DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text(v)) })))));
            // The sheet refers to the worksheet part by its relationship id.
            book.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Zugänge" }));
        }
        return ms.ToArray();
    }

    /// <summary>Kleine echte Word-Datei mit falschen Kontodaten.</summary>
    private static byte[] Docx()
    {
        string[] lines =
        [
            "Kontoinhaber: Martin Keller", "IBAN: DE89 3704 0044 0532 0130 00", "PIN: " + RandomNumberGenerator.GetString("0123456789", 5)
        ];
        using var ms = new MemoryStream();
        // The document is closed at the end of this statement, before the stream is read.
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(lines.Select(l => new W.Paragraph(new W.Run(new W.Text(l))))));
        return ms.ToArray();
    }
}
