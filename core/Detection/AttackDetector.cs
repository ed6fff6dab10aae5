/*
 * Turns detection hints into an ordered timeline of attack steps. ExtractPaths finds file and
 * folder paths in free text by regex start positions and picks the longest word run that exists or
 * looks like a file name. Analyze maps each distinct hint reason to its rule's phase and adds
 * file-system traces for up to 20 extracted paths. It then hands the lists to
 * WindowsSources.Traces, sorts the steps by time and chooses advice from the most severe phase
 * reached.
 */
using System.Text.RegularExpressions;

namespace SecManager.Core.Detection;

/// <summary>
/// Declaration order matters: Analyze takes the maximum phase, so later members count as more
/// severe.
/// </summary>
public enum AttackPhase { InitialAccess, Execution, Persistence, DefenseEvasion, Impact }

/// <summary>
/// A step without a time is sorted after all timed steps.
/// </summary>
public sealed record VectorStep(AttackPhase Phase, DateTime? Time, string Text);
public sealed record VectorReport(IReadOnlyList<VectorStep> Steps, IReadOnlyList<string> OpenTraces,
    IReadOnlyList<string> Findings, string Recommendation);

/// <summary>Rekonstruiert den Angriffsweg.</summary>
public static class AttackDetector
{
    // A path starts at a drive letter, a UNC prefix or a leading slash that is not part of a URL or a word.
    private static readonly Regex Start = new(@"(?<![A-Za-z])[A-Za-z]:\\|\\\\(?=[^\\\s])|(?<![\w.:/~\\-])/(?=[^\s/])");
    /// <summary>
    /// A trailing dot followed by one to eight letters or digits counts as a file extension.
    /// </summary>
    private static readonly Regex Ext = new(@"\.[A-Za-z0-9]{1,8}$");
    /// <summary>
    /// Characters at which a path candidate is cut off.
    /// </summary>
    private static readonly char[] Stops = "\"'<>|*?\r\n\t;".ToCharArray();
    /// <summary>
    /// Trimmed from the end of a candidate, so "C:\x\a.exe." at the end of a sentence becomes
    /// "C:\x\a.exe".
    /// </summary>
    private static readonly char[] Trail = " .,:;)]}".ToCharArray();

    /// <summary>
    /// Impact and any value not listed get the last label.
    /// </summary>
    public static string PhaseName(AttackPhase phase) => phase switch
    {
        AttackPhase.InitialAccess => "Eindringen",
        AttackPhase.Execution => "Ausführung",
        AttackPhase.Persistence => "Verankerung",
        AttackPhase.DefenseEvasion => "Verschleierung",
        _ => "Schaden"
    };

    /// <summary>Die Datei- und Ordnerpfade in einem Text (Windows-, UNC- und Unix-Pfade).</summary>
    public static IEnumerable<string> ExtractPaths(string text)
    {
        // Each match starts a candidate, which runs up to the next match or the end of the text.
        var starts = Start.Matches(text).Select(m => m.Index).ToList();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < starts.Count; i++)
        {
            var raw = text[starts[i]..(i + 1 < starts.Count ? starts[i + 1] : text.Length)];
            if (raw.IndexOfAny(Stops) is var stop and >= 0) raw = raw[..stop];
            // Paths may hold spaces: the longest run of words that exists or ends in a file extension wins.
            var words = raw.Split(' ');
            string? pick = null;
            // Tries all words first and drops one from the right per round; for "C:\Program
            // Files\app.exe wurde gestartet" the four- and three-word runs fail, and the two-word
            // run "C:\Program Files\app.exe" matches Ext and wins.
            for (int n = words.Length; n > 0 && pick == null; n--)
            {
                var c = string.Join(' ', words[..n]).TrimEnd(Trail);
                if (File.Exists(c) || Directory.Exists(c) || Ext.IsMatch(c)) pick = c;
            }
            // Without any match the first word is used.
            pick ??= words[0].TrimEnd(Trail);
            // Candidates of three characters or fewer, such as a bare "C:\", are dropped, as are
            // case-insensitive duplicates.
            if (pick.Length > 3 && seen.Add(pick)) yield return pick;
        }
    }

    /// <summary>Empfehlung zur schwersten erreichten Phase.</summary>
    internal static string Advice(AttackPhase phase) => phase switch
    {
        AttackPhase.Impact => "Sofort handeln: verdächtige Programme beenden, bei laufender Verschlüsselung das Netzwerk trennen, ein Beweispaket sichern und danach aus der letzten sauberen Sicherung zurückspielen.",
        AttackPhase.DefenseEvasion => "Schutzfunktionen (Microsoft Defender, Protokolle) wieder einschalten, Administratorkonten prüfen und einen Schnellscan ausführen.",
        AttackPhase.Persistence => "Den neuen Autostart-Eintrag, Dienst oder das Konto prüfen und entfernen, wenn Sie es nicht kennen; danach einen Schnellscan ausführen.",
        AttackPhase.Execution => "Die genannte Datei in Quarantäne verschieben und einen Schnellscan ausführen.",
        _ => "Die Herkunft prüfen (Download, USB-Stick) und einen Schnellscan ausführen."
    };

    /// <summary>
    /// Orders the hints and the file traces of the named paths into phases; on Windows adds the
    /// origin of downloaded files, Prefetch (program starts) and the shadow copies.
    /// </summary>
    internal static VectorReport Analyze(IReadOnlyList<Hint> hints, DateTime from, DateTime to)
    {
        // Hints with the same reason text give one step, taking the phase from the rule table for
        // the hint's kind.
        var steps = hints.DistinctBy(h => h.Reason).Select(h => new VectorStep(Rules.Kinds[h.Kind].Phase, h.Time, h.Reason)).ToList();
        var open = new List<string>();
        var findings = new List<string>();
        // Hints without evidence text are skipped; at most 20 distinct paths are examined.
        var paths = hints.Select(h => h.Evidence).OfType<string>().SelectMany(ExtractPaths)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();
        foreach (var p in paths)
        {
            try
            {
                if (File.Exists(p))
                {
                    var fi = new FileInfo(p);
                    steps.Add(new(AttackPhase.InitialAccess, fi.CreationTime, "Datei angelegt: " + p));
                    // A last write more than a minute after creation counts as a separate
                    // execution step.
                    if (fi.LastWriteTime - fi.CreationTime > TimeSpan.FromMinutes(1))
                        steps.Add(new(AttackPhase.Execution, fi.LastWriteTime, "Datei zuletzt geändert: " + p));
                    if (WindowsSources.Origin(p) is { } origin) findings.Add($"{fi.Name} stammt aus dem Internet: {origin}");
                    // Lists up to five sibling files created within ten minutes before or after
                    // this file.
                    findings.AddRange(fi.Directory!.EnumerateFiles()
                        .Where(x => x.FullName != fi.FullName && (x.CreationTime - fi.CreationTime).Duration() <= TimeSpan.FromMinutes(10))
                        .Take(5).Select(x => "Zur selben Zeit entstanden: " + x.FullName));
                }
                else if (Directory.Exists(p))
                {
                    // Counts files changed within the incident span, looking at no more than the
                    // first 5000 files found.
                    var n = new DirectoryInfo(p).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                        .Take(5000).Count(f => f.LastWriteTime >= from && f.LastWriteTime <= to);
                    if (n > 0) findings.Add($"{n} Datei(en) in {p} wurden im Zeitraum des Vorfalls geändert.");
                }
                else open.Add(p + " ist nicht mehr vorhanden (gelöscht, umbenannt oder in Quarantäne).");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                open.Add(p + " ist nicht lesbar: " + ex.Message);
            }
        }
        // Receives the same lists before sorting, so its entries take part in the ordering and the
        // phase choice.
        WindowsSources.Traces(paths, from, to, steps, findings);
        // With no steps at all, the advice for initial access is given.
        var phase = steps.Count == 0 ? AttackPhase.InitialAccess : steps.Max(s => s.Phase);
        // Untimed steps go last; any open trace adds a closing sentence to the advice.
        return new(steps.OrderBy(s => s.Time ?? DateTime.MaxValue).ToList(), open, findings,
            Advice(phase) + (open.Count > 0 ? " Die offenen Spuren klären, bevor Sie die Warnung schließen." : ""));
    }
}
