/*
 * Records security-relevant system state as "area|entry" → value pairs and compares it with a
 * stored baseline to report changes and risks. Take reads each area separately and adds a scope
 * prefix only for areas read without an exception. Compare looks only at keys covered by a scope
 * in both snapshots, so an area that failed to read is not reported as emptied. Run keeps the
 * baseline and last report in memory and in JSON files in the data folder, and merges areas seen
 * for the first time into the baseline. Judge then derives fixed risk findings from the changes
 * and the current values.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecManager.Core.Integrity;

public enum Severity { Info, Warning, Critical }

/// <summary>Aufnahme des Systemzustands.</summary>
public sealed class IntegritySnapshot
{
    public DateTime Taken { get; set; }
    /// <summary>„Bereich|Eintrag“ → Wert.</summary>
    public Dictionary<string, string> Items { get; set; } = new();
    /// <summary>Schlüsselanfänge der gelesenen Teile („hosts|“, „Ordner|C:\Daten\“); nur sie werden verglichen.</summary>
    public List<string> Scopes { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>Abweichung von der Grundlinie (Zeile der Tabelle).</summary>
public sealed record IntegrityChange(string Bereich, string Eintrag, string Art, string Vorher, string Nachher, Severity Severity);
/// <summary>Risiko (Zeile der Tabelle).</summary>
public sealed record IntegrityRisk(string Bereich, string Befund, string Empfehlung, Severity Severity);

public sealed record IntegrityReport(IntegritySnapshot Current, DateTime? BaselineTaken, bool FirstRun,
    IReadOnlyList<IntegrityChange> Changes, IReadOnlyList<IntegrityRisk> Risks);

/// <summary>Integritätsprüfung gegen eine gespeicherte Grundlinie.</summary>
public sealed class IntegrityService
{
    /// <summary>
    /// The budget is shared by all watched folders in one snapshot, not applied per folder.
    /// </summary>
    private const int MaxFolderFiles = 20000;
    /// <summary>
    /// Enums are stored as names, so the JSON files stay readable and independent of enum order.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// A new or changed watched-folder file with one of these extensions becomes a risk in Judge;
    /// the extension is lowercased before the test.
    /// </summary>
    private static readonly string[] Executable = [".exe", ".dll", ".scr", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".lnk", ".sh"];
    /// <summary>
    /// A hosts entry for one of these domains, or any subdomain of them, is a critical risk.
    /// </summary>
    private static readonly string[] KnownDomains = ["microsoft.com", "windowsupdate.com", "windows.com", "windows.net", "live.com",
        "office.com", "microsoftonline.com", "msftncsi.com", "google.com", "googleapis.com", "apple.com", "amazon.com", "paypal.com",
        "facebook.com", "github.com", "clamav.net", "sparkasse.de", "dkb.de", "ing.de", "commerzbank.de", "deutsche-bank.de", "postbank.de"];
    /// <summary>
    /// One of these ports reachable from the network is a warning labelled with the service name.
    /// </summary>
    private static readonly Dictionary<int, string> RiskyPorts = new()
        { [21] = "FTP", [23] = "Telnet", [3389] = "Remotedesktop", [5900] = "VNC" };

    /// <summary>
    /// Serialises Run and AcceptAsBaseline over Baseline, LastReport and their files.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _basePath, _reportPath;
    private readonly Func<List<string>> _watchFolders;
    private readonly Func<bool> _isPro;

    /// <summary>Pfad der hosts-Datei (Prüfnaht).</summary>
    internal string HostsPath { get; set; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts") : "/etc/hosts";
    /// <summary>Lauschende TCP-Endpunkte (Prüfnaht).</summary>
    internal Func<IPEndPoint[]> Listeners { get; set; } = () => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

    public IntegrityService(string dataDir, Func<List<string>> watchFolders, Func<bool> isPro)
    {
        (_watchFolders, _isPro) = (watchFolders, isPro);
        _basePath = Path.Combine(dataDir, "integrity-baseline.json");
        _reportPath = Path.Combine(dataDir, "integrity-report.json");
        // A missing, locked or malformed file leaves Baseline null, so the next Run starts as a
        // first run.
        Baseline = Load<IntegritySnapshot>(_basePath);
        LastReport = Load<IntegrityReport>(_reportPath);
    }

    public IntegritySnapshot? Baseline { get; private set; }
    public IntegrityReport? LastReport { get; private set; }

    /// <summary>Nimmt den Zustand auf und vergleicht ihn mit der Grundlinie; der erste Lauf legt sie an.</summary>
    public IntegrityReport Run()
    {
        // The slow system read runs outside the lock; only merging, comparing and saving are
        // serialised.
        var cur = Take();
        lock (_lock)
        {
            var first = Baseline == null;
            // On the first run the current snapshot itself becomes the baseline, so there is
            // nothing to compare and changes stay empty. Judge still reports risks in the current
            // state.
            var b = Baseline ??= cur;
            // A part read for the first time (a new watched folder, a part unreadable before) starts its baseline now.
            var fresh = cur.Scopes.Except(b.Scopes).ToList();
            foreach (var scope in fresh)
            {
                b.Scopes.Add(scope);
                // Example: a newly watched D:\X\ yields the fresh scope "Ordner|D:\X\". Its files
                // are copied into the baseline before comparing, so they are not reported as new.
                foreach (var (k, v) in cur.Items.Where(i => i.Key.StartsWith(scope, StringComparison.Ordinal))) b.Items[k] = v;
            }
            // The file is rewritten only when the baseline was created or gained scopes. Other
            // differences never update it; AcceptAsBaseline does that.
            if (first || fresh.Count > 0) Save(_basePath, b);
            var changes = first ? [] : Compare(b, cur);
            var report = new IntegrityReport(cur, b.Taken, first, changes, Judge(cur, changes));
            LastReport = report;
            // The report is stored on every run, the first included.
            Save(_reportPath, report);
            return report;
        }
    }

    /// <summary>Übernimmt eine Aufnahme als neue Grundlinie.</summary>
    public void AcceptAsBaseline(IntegritySnapshot snapshot)
    {
        lock (_lock)
        {
            Baseline = snapshot;
            // The view has no catch here: the accepted baseline holds for this session even if it can't be stored.
            try { Save(_basePath, snapshot); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private IntegritySnapshot Take()
    {
        var s = new IntegritySnapshot { Taken = DateTime.Now };
        // Part prefixes every key with the area and '|'. TryAdd keeps the first value when a
        // reader yields a key twice.
        void Part(string area, Func<IEnumerable<KeyValuePair<string, string>>> read, string scope = "")
        {
            // Each part fails on its own (registry, WMI, a process, the file system); the gap is reported, not hidden.
            try
            {
                foreach (var (k, v) in read()) s.Items.TryAdd(area + "|" + k, v);
                // The scope is added only after the reader has finished, so a failed area has no
                // scope and Compare leaves its keys out.
                s.Scopes.Add(area + "|" + scope);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { s.Warnings.Add($"{area}: {ex.Message}"); }
        }
        if (OperatingSystem.IsWindows())
        {
            Part("Autostart", WindowsParts.Autostart);
            Part("Dienste", WindowsParts.Services);
            Part("Aufgaben", WindowsParts.Tasks);
            Part("Konten", WindowsParts.Accounts);
            Part("Administratoren", WindowsParts.Administrators);
            Part("Einstellungen", WindowsParts.Settings);
            Part("Software", WindowsParts.Software);
        }
        else s.Warnings.Add("Autostart, Dienste, Aufgaben, Konten, Administratoren, Einstellungen, Software: nur unter Windows ermittelbar.");
        // hosts and Ports are read on every platform, with the area-wide scopes "hosts|" and
        // "Ports|".
        Part("hosts", Hosts);
        Part("Ports", Ports);
        var budget = MaxFolderFiles;
        // Watched folders are read only when _isPro returns true; identical list entries are read
        // once.
        foreach (var folder in _isPro() ? _watchFolders().Distinct() : [])
        {
            // The full path with exactly one trailing separator means scope "Ordner|C:\Daten\"
            // never prefix-matches files under C:\Daten2\.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            if (!Directory.Exists(root)) { s.Warnings.Add($"Ordner nicht gefunden: {folder}"); continue; }
            int unread = 0;
            // The folder is its own scope, so a folder added later gets its own baseline.
            Part("Ordner", () => Hashes(root, ref budget, ref unread), root);
            if (unread > 0) s.Warnings.Add($"Ordner {folder}: {unread} Datei(en) nicht lesbar.");
        }
        // Hashes decrements before checking, so the budget reaches 0 or below once the cap has
        // been used up.
        if (budget <= 0) s.Warnings.Add($"Überwachte Ordner: nur die ersten {MaxFolderFiles} Dateien geprüft.");
        return s;
    }

    private IEnumerable<KeyValuePair<string, string>> Hosts()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing hosts file yields no entries but still counts as read, so hosts entries in the
        // baseline then show as removed.
        if (!File.Exists(HostsPath)) return map;
        foreach (var line in File.ReadAllLines(HostsPath))
        {
            var t = line.Split('#')[0].Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            foreach (var name in t.Skip(1))
                map[name] = map.TryGetValue(name, out var ip) ? ip + ", " + t[0] : t[0];
        }
        return map;
    }

    /// <summary>
    /// Gives one item per port, keyed like "TCP 445", with that port's distinct listening addresses
    /// joined in sorted order.
    /// </summary>
    private IEnumerable<KeyValuePair<string, string>> Ports() =>
        // Loopback listeners are unreachable from the network; ports from the dynamic range change with every start.
        Listeners().Where(e => !IPAddress.IsLoopback(e.Address) && e.Port < 49152)
            .GroupBy(e => e.Port).OrderBy(g => g.Key)
            .Select(g => KeyValuePair.Create("TCP " + g.Key, string.Join(", ", g.Select(e => e.Address.ToString()).Distinct().Order())));

    private static List<KeyValuePair<string, string>> Hashes(string root, ref int budget, ref int unread)
    {
        var list = new List<KeyValuePair<string, string>>();
        // Setting AttributesToSkip replaces the default that skips hidden and system files, so
        // those are fingerprinted too; only reparse points are skipped.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var f in Directory.EnumerateFiles(root, "*", opts))
        {
            // Post-decrement: once the budget is 0 the file is skipped and the shared value drops
            // below zero.
            if (budget-- <= 0) break;
            // Keys are full file paths. An unreadable file is counted in unread instead of failing
            // the whole folder.
            try { list.Add(KeyValuePair.Create(f, Fingerprint(f))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unread++; }
        }
        return list;
    }

    /// <summary>Größe und gekürzte SHA-256-Prüfsumme einer Datei.</summary>
    internal static string Fingerprint(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The value is the size plus the first 16 hex digits (64 bits) of the SHA-256.
        return $"{fs.Length} B, SHA-256 {Convert.ToHexString(SHA256.HashData(fs))[..16]}";
    }

    internal static List<IntegrityChange> Compare(IntegritySnapshot b, IntegritySnapshot cur)
    {
        // A key counts only if each snapshot has a scope that is a prefix of it. Example: if
        // Autostart failed this time, "Autostart|" is missing from cur.Scopes, so none of its
        // entries show as removed.
        bool Both(string key) => b.Scopes.Any(p => key.StartsWith(p, StringComparison.Ordinal)) && cur.Scopes.Any(p => key.StartsWith(p, StringComparison.Ordinal));
        var list = new List<IntegrityChange>();
        foreach (var key in b.Items.Keys.Union(cur.Items.Keys).Where(Both))
        {
            // Missing values become empty strings, so a new entry has Vorher "" and a removed one
            // Nachher "".
            var (had, was) = (b.Items.TryGetValue(key, out var w), w ?? "");
            var (has, now) = (cur.Items.TryGetValue(key, out var n), n ?? "");
            if (had && has && was == now) continue;
            // The area is the text before the first '|' and the entry everything after it; folder
            // entries keep their full path.
            var area = key[..key.IndexOf('|')];
            var art = !had ? "neu" : !has ? "entfernt" : "geändert";
            list.Add(new(area, key[(area.Length + 1)..], art, was, now, Weigh(area, art)));
        }
        // Severity descends Critical, Warning, Info by enum order, then sorting goes by area and
        // entry.
        return list.OrderByDescending(c => c.Severity).ThenBy(c => c.Bereich).ThenBy(c => c.Eintrag).ToList();
    }

    /// <summary>
    /// Examples: a new administrator is Critical. Any Software change and a new folder file are
    /// Info. A removal is Info except in hosts, Einstellungen and Ordner, where it is Warning.
    /// Everything else, such as a changed service, is Warning.
    /// </summary>
    private static Severity Weigh(string area, string art) =>
        area == "Administratoren" && art == "neu" ? Severity.Critical
        : area == "Software" || (area == "Ordner" && art == "neu")
          || (art == "entfernt" && area is not ("hosts" or "Einstellungen" or "Ordner")) ? Severity.Info
        : Severity.Warning;

    /// <summary>Feste Regeln über den aktuellen Zustand und die Abweichungen.</summary>
    internal static List<IntegrityRisk> Judge(IntegritySnapshot cur, IReadOnlyList<IntegrityChange> changes)
    {
        var list = new List<IntegrityRisk>();
        // Removals never produce a risk. An Autostart entry or an executable folder file does so
        // when new or changed; the other areas only when new.
        foreach (var c in changes.Where(c => c.Art != "entfernt"))
        {
            var added = c.Art == "neu";
            IntegrityRisk? r = c.Bereich switch
            {
                "Administratoren" when added => new(c.Bereich, $"Neues Mitglied der Administratoren: {c.Eintrag}",
                    "Prüfen, ob das Konto bekannt ist; sonst aus der Gruppe entfernen.", Severity.Critical),
                "Autostart" => new(c.Bereich, $"{(added ? "Neuer" : "Geänderter")} Autostart-Eintrag: {c.Eintrag} → {c.Nachher}",
                    "Herkunft prüfen; unbekannte Einträge entfernen.", Severity.Warning),
                "Dienste" when added => new(c.Bereich, $"Neuer Dienst: {c.Eintrag} ({c.Nachher})",
                    "Prüfen, welches Programm den Dienst eingerichtet hat.", Severity.Warning),
                "Aufgaben" when added => new(c.Bereich, $"Neue geplante Aufgabe: {c.Eintrag} → {c.Nachher}",
                    "Prüfen, welches Programm die Aufgabe angelegt hat.", Severity.Warning),
                "Konten" when added => new(c.Bereich, $"Neues Benutzerkonto: {c.Eintrag}",
                    "Prüfen, ob das Konto bekannt ist; sonst deaktivieren.", Severity.Warning),
                "Ordner" when Executable.Contains(Path.GetExtension(c.Eintrag).ToLowerInvariant()) => new(c.Bereich,
                    $"{(added ? "Neue" : "Geänderte")} ausführbare Datei: {c.Eintrag}", "Datei im Dateiwächter prüfen.", Severity.Warning),
                _ => null
            };
            if (r != null) list.Add(r);
        }
        // This pass judges the current state itself, so these risks recur on every run, the first
        // included, whether or not anything changed.
        foreach (var (key, value) in cur.Items)
        {
            var area = key[..key.IndexOf('|')];
            var entry = key[(area.Length + 1)..];
            // hosts matches a listed domain exactly or as "." plus the domain, so a name merely
            // ending in the same letters does not match. Port keys look like "TCP 3389", so
            // entry[4..] is the number.
            IntegrityRisk? r = area switch
            {
                "hosts" when KnownDomains.Any(d => entry.Equals(d, StringComparison.OrdinalIgnoreCase) || entry.EndsWith("." + d, StringComparison.OrdinalIgnoreCase))
                    => new(area, $"hosts leitet {entry} nach {value} um", "Eintrag entfernen, wenn Sie ihn nicht selbst gesetzt haben.", Severity.Critical),
                "Einstellungen" when WindowsParts.RiskOf(entry, value) is { } s => new(area, $"{entry}: {value}", s.Advice, s.Severity),
                "Konten" when value == "aktiv (Gastkonto)" => new(area, $"Gastkonto {entry} ist aktiv", "Gastkonto deaktivieren.", Severity.Warning),
                "Ports" when int.TryParse(entry[4..], out var p) && RiskyPorts.TryGetValue(p, out var svc)
                    => new(area, $"{svc} ist aus dem Netzwerk erreichbar ({entry} auf {value})", $"{svc} abschalten oder in der Firewall sperren, wenn nicht gebraucht.", Severity.Warning),
                _ => null
            };
            if (r != null) list.Add(r);
        }
        // Sorted by severity, then by area.
        return list.OrderByDescending(r => r.Severity).ThenBy(r => r.Bereich).ToList();
    }

    private static T? Load<T>(string path) where T : class
    {
        // Missing, locked or malformed files all give null instead of throwing.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
    }

    private static void Save(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to .tmp and then moving it over the target means the target is replaced only by
        // a completely written file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Json));
        File.Move(path + ".tmp", path, true);
    }
}
