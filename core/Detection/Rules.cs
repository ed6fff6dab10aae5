using System.Text.RegularExpressions;
using SecManager.Core.Events;

namespace SecManager.Core.Detection;

/// <summary>Ein einzelner Hinweis; aus zusammenhängenden Hinweisen entsteht eine Warnung.</summary>
internal sealed record Hint(DateTime Time, string Kind, double Weight, string Reason, string? Evidence, string? EventId);

/// <summary>Art eines Hinweises. Defender: behandelt ein aktiver Defender selbst; Files: nennt Dateien, auf die Maßnahmen zielen.</summary>
internal sealed record Rule(string Title, double Weight, AttackPhase Phase, string Says, bool Defender = false, bool Files = false);

/// <summary>Die festen, erklärbaren Regeln der Angriffserkennung.</summary>
internal static class Rules
{
    public const string Own = "Angriffserkennung";
    /// <summary>Hinweise mit höchstens diesem Abstand gehören zu einer Warnung.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);

    public static readonly Dictionary<string, Rule> Kinds = new()
    {
        ["malware"] = new("Schadsoftware gefunden", 6, AttackPhase.Execution, "Der Dateiwächter meldet Schadsoftware", Defender: true, Files: true),
        ["suspicious"] = new("Verdächtige Datei", 2, AttackPhase.Execution, "Der Dateiwächter meldet eine verdächtige Datei", Files: true),
        ["decoy"] = new("Köder berührt", 6, AttackPhase.Impact, "Ein Köder wurde berührt, das tut kein gewöhnliches Programm"),
        ["ransomware"] = new("Verdacht auf Ransomware", 10, AttackPhase.Impact, "Verdacht auf Verschlüsselung vieler Dateien (Ransomware-Warnung)"),
        ["integrity"] = new("Integritätsrisiko", 2, AttackPhase.Persistence, "Die Integritätsprüfung meldet ein Risiko"),
        ["usb"] = new("Wechseldatenträger", 2, AttackPhase.InitialAccess, "Auffälligkeit an einem Wechseldatenträger"),
        ["logcleared"] = new("Windows-Protokoll gelöscht", 6, AttackPhase.DefenseEvasion, "Ein Windows-Ereignisprotokoll wurde gelöscht (Spuren verwischt?)"),
        ["defenderoff"] = new("Virenschutz abgeschaltet", 6, AttackPhase.DefenseEvasion, "Microsoft Defender wurde ganz oder teilweise abgeschaltet"),
        ["defenderhit"] = new("Fund von Microsoft Defender", 4, AttackPhase.Execution, "Microsoft Defender meldet einen Fund", Defender: true, Files: true),
        ["service"] = new("Neuer Dienst", 3, AttackPhase.Persistence, "Ein neuer Windows-Dienst wurde eingerichtet", Files: true),
        ["task"] = new("Neue geplante Aufgabe", 2, AttackPhase.Persistence, "Eine neue geplante Aufgabe wurde angelegt"),
        ["account"] = new("Neues Benutzerkonto", 3, AttackPhase.Persistence, "Ein neues Benutzerkonto wurde angelegt"),
        ["group"] = new("Sicherheitsgruppe geändert", 3, AttackPhase.Persistence, "Ein Konto wurde einer lokalen Sicherheitsgruppe hinzugefügt"),
        ["persistence"] = new("Neuer Autostart-Eintrag", 3, AttackPhase.Persistence, "Neuer oder geänderter Autostart-Eintrag", Files: true),
    };

    private static readonly Regex Ransom = new("ransomware|verschlüssel", RegexOptions.IgnoreCase);

    public static Hint Make(string kind, DateTime time, string text, string? evidence, string? eventId, double factor = 1)
    {
        var r = Kinds[kind];
        return new(time, kind, r.Weight * factor, $"{r.Says}: {text}", evidence, eventId);
    }

    /// <summary>Ordnet ein Ereignis des Programms einer Regel zu; null, wenn es nichts bedeutet.</summary>
    public static Hint? Classify(SecurityEvent e)
    {
        if (e.Level == EventLevel.Info || e.Source == Own) return null;
        bool crit = e.Level == EventLevel.Critical;
        var text = string.IsNullOrEmpty(e.Detail) ? e.Message : $"{e.Message} ({e.Detail})";
        // The ransomware watch is matched by level and wording, whatever source it writes under. Of the
        // file guard and the integrity watch only their findings count (a scan verdict's message is the
        // file's path), not their own failures such as an unwatchable download folder.
        var kind = e.Source switch
        {
            "Deception" => crit ? "decoy" : null,
            "Dateiwächter" when Path.IsPathFullyQualified(e.Message) => crit ? "malware" : "suspicious",
            _ when crit && Ransom.IsMatch(e.Source + " " + text) => "ransomware",
            "Integrität" when e.Message.StartsWith("Integritätsprüfung: ") => "integrity",
            "USB" => "usb",
            _ => null
        };
        return kind == null ? null
            : Make(kind, e.Time, text, e.Message + "\n" + e.Detail, e.Id, crit && kind is "integrity" or "usb" ? 2 : 1);
    }

    /// <summary>Neue oder geänderte Autostart-Einträge gegenüber der Grundlinie.</summary>
    public static IEnumerable<Hint> NewEntries(IReadOnlyDictionary<string, string> baseline, IReadOnlyDictionary<string, string> now, DateTime time) =>
        now.Where(p => !baseline.TryGetValue(p.Key, out var old) || old != p.Value)
           .Select(p => Make("persistence", time, $"{p.Key} → {p.Value}", p.Value, null));

    /// <summary>
    /// Each kind counts once with its strongest hint, further hints of that kind add 1 point each
    /// (at most 3), and every further kind adds 2 points for the correlation.
    /// </summary>
    public static double Score(IEnumerable<Hint> hints)
    {
        var kinds = hints.GroupBy(h => h.Kind).ToList();
        return kinds.Sum(g => g.Max(h => h.Weight) + Math.Min(3, g.Count() - 1)) + 2 * Math.Max(0, kinds.Count - 1);
    }

    public static AlertSeverity Severity(double score) =>
        score >= 10 ? AlertSeverity.Gefahr : score >= 7 ? AlertSeverity.Hoch : score >= 4 ? AlertSeverity.Mittel : AlertSeverity.Niedrig;

    /// <summary>Ab dieser Punktzahl wird gewarnt; die Empfindlichkeit verschiebt die Schwelle.</summary>
    public static double Threshold(string sensitivity) => sensitivity switch { "low" => 6, "high" => 2, _ => 4 };

    /// <summary>Berechnet Titel, Gründe, Punktzahl und Schwere einer Warnung aus ihren Hinweisen neu.</summary>
    public static void Rebuild(DetectionAlert a)
    {
        var hs = a.Hints.OrderBy(h => h.Time).ToList();
        var kinds = hs.GroupBy(h => h.Kind).OrderByDescending(g => g.Max(h => h.Weight)).Select(g => Kinds[g.Key]).ToList();
        a.FirstTime = hs[0].Time;
        a.LastTime = hs[^1].Time;
        a.Score = Score(hs);
        a.Severity = Severity(a.Score);
        a.Title = string.Join(" + ", kinds.Take(3).Select(k => k.Title));
        var reasons = hs.Select(h => h.Reason).Distinct().ToList();
        if (kinds.Count > 1)
            reasons.Add($"{kinds.Count} verschiedene Arten von Hinweisen innerhalb von {Window.TotalMinutes:0} Minuten: zusammen bewertet (je weitere Art +2 Punkte).");
        a.Reasons = reasons;
        a.EvidenceTexts = hs.Select(h => h.Evidence).OfType<string>().Distinct().ToList();
        a.Summary = $"{hs.Count} Hinweis(e) von {a.FirstTime:dd.MM. HH:mm} bis {a.LastTime:HH:mm} Uhr. "
                    + AttackDetector.Advice(kinds.Max(k => k.Phase));
    }
}
