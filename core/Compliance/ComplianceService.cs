using System.Net;
using System.Text;
using SecManager.Core.Events;

namespace SecManager.Core.Compliance;

/// <summary>Ergebnis einer Prüfung; <see cref="Skipped"/> heißt: durch die Richtlinie abgeschaltet.</summary>
public enum CheckStatus { Pass, Fail, Unknown, Skipped }

public sealed record CheckDef(string Id, string Title, string Category, string Remedy)
{
    /// <summary>Für diese Prüfung gibt es eine automatische Behebung (<see cref="Hardening.Fix"/>).</summary>
    internal bool AutoFix { get; init; }
}

public sealed record CheckResult(CheckDef Def, CheckStatus Status, string Detail);

public sealed record ComplianceReport(string PolicyName, DateTime Time, IReadOnlyList<CheckResult> Results)
{
    /// <summary>
    /// Only Pass and Fail are known; Unknown and Skipped count neither for nor against Score. For
    /// 12 checks with 2 skipped, 1 unknown and 2 failed, Known is 9 and Score is round(700 / 9 =
    /// 77.8) = 78. Math.Round rounds a midpoint to even, so 5 of 8 (62.5) gives 62. Known 0 gives
    /// Score 0, which ScoreText shows as "–".
    /// </summary>
    public int Known => Results.Count(r => r.Status is CheckStatus.Pass or CheckStatus.Fail);
    public int Failed => Results.Count(r => r.Status == CheckStatus.Fail);
    public int UnknownCount => Results.Count(r => r.Status == CheckStatus.Unknown);
    /// <summary>Anteil erfüllter unter den bekannten Ergebnissen, in Prozent.</summary>
    public int Score => Known == 0 ? 0 : (int)Math.Round(100.0 * (Known - Failed) / Known);
}

/// <summary>Compliance-Prüfung gegen eine Grundlinie von Windows-Einstellungen.</summary>
public sealed class ComplianceService
{
    /// <summary>
    /// fix defaults to true; only "bitlocker" and "admins" pass false, and Hardening has no Fix
    /// case for them.
    /// </summary>
    private static CheckDef Def(string id, string category, string title, string remedy, bool fix = true) =>
        new(id, title, category, remedy) { AutoFix = fix };

    public static IReadOnlyList<CheckDef> Catalog { get; } =
    [
        Def("firewall", "Netzwerk", "Firewall ist für alle Netzwerkprofile aktiv",
            "Windows-Sicherheit → Firewall- & Netzwerkschutz: Firewall für Domäne, privat und öffentlich einschalten."),
        Def("av-realtime", "Virenschutz", "Echtzeitschutz des Virenschutzes ist aktiv",
            "Windows-Sicherheit → Viren- & Bedrohungsschutz: Echtzeitschutz einschalten."),
        Def("av-signatures", "Virenschutz", "Virendefinitionen sind aktuell",
            "Windows-Sicherheit → Viren- & Bedrohungsschutz → Schutzupdates: nach Updates suchen."),
        Def("bitlocker", "Datenschutz", "Systemlaufwerk ist verschlüsselt (BitLocker)",
            "Systemsteuerung → BitLocker-Laufwerkverschlüsselung: für das Systemlaufwerk aktivieren und den Wiederherstellungsschlüssel sicher ablegen.", false),
        Def("updates", "Updates", "Automatische Windows-Updates sind aktiv",
            "Dienst „Windows Update“ nicht deaktivieren und die Richtlinie „Keine automatischen Updates“ entfernen."),
        Def("uac", "Konten", "Benutzerkontensteuerung (UAC) ist aktiv und fragt nach",
            "Benutzerkontensteuerung auf die Standardstufe stellen (EnableLUA = 1); wirksam nach Neustart."),
        Def("guest", "Konten", "Gastkonto ist deaktiviert",
            "Computerverwaltung → Lokale Benutzer: das Gastkonto deaktivieren."),
        Def("admins", "Konten", "Höchstens drei Administratoren, keine verwaisten Konten",
            "Administratorgruppe prüfen: nicht benötigte und verwaiste (gelöschte) Konten entfernen.", false),
        Def("passwords", "Konten", "Kennwörter mit mindestens 8 Zeichen, Sperre nach höchstens 10 Fehlversuchen",
            "Lokale Sicherheitsrichtlinie: minimale Kennwortlänge 8, Kontosperrschwelle zwischen 1 und 10."),
        Def("screen-lock", "Arbeitsplatz", "Bildschirm sperrt nach höchstens 15 Minuten Inaktivität",
            "Bildschirmschoner mit Anmeldung bei Reaktivierung oder die Richtlinie „Inaktivitätsgrenze“ auf höchstens 900 Sekunden setzen."),
        Def("smb1", "Netzwerk", "SMBv1 ist abgeschaltet",
            "Windows-Features: „SMB 1.0/CIFS-Dateifreigabeunterstützung“ entfernen oder SMB1 im Serverdienst abschalten."),
        Def("rdp-nla", "Netzwerk", "Remotedesktop nur mit Authentifizierung auf Netzwerkebene (NLA)",
            "Systemeigenschaften → Remote: nur Verbindungen mit Authentifizierung auf Netzwerkebene zulassen oder Remotedesktop ausschalten."),
    ];

    /// <summary>Liest eine Prüfung; wirft, wenn sie nicht lesbar ist.</summary>
    internal Func<CheckDef, (CheckStatus Status, string Detail)> Probe { get; init; } = Read;

    /// <summary>
    /// Set only by Run, so it stays null until the first run.
    /// </summary>
    public ComplianceReport? LastReport { get; private set; }

    private static (CheckStatus, string) Read(CheckDef d) =>
        OperatingSystem.IsWindows() ? WindowsChecks.Probe(d.Id) : (CheckStatus.Unknown, "Nur unter Windows prüfbar.");

    /// <summary>Prüft alle Punkte des Katalogs, die die Richtlinie nicht abschaltet (blockiert; im Hintergrund aufrufen).</summary>
    public ComplianceReport Run(CompliancePolicy policy)
    {
        // ToList runs every probe inside Run, so LastReport is assigned only once all results
        // exist.
        var results = Catalog.Select(d =>
        {
            if (policy.DisabledChecks.Contains(d.Id)) return new CheckResult(d, CheckStatus.Skipped, "Durch die Richtlinie abgeschaltet.");
            try
            {
                var (status, detail) = Probe(d);
                return new CheckResult(d, status, detail);
            }
            catch (Exception ex) { return new CheckResult(d, CheckStatus.Unknown, "Nicht lesbar: " + ex.Message); }
        }).ToList();
        return LastReport = new ComplianceReport(policy.Name, DateTime.Now, results);
    }

    /// <summary>Schreibt das Ergebnis ins Ereignisprotokoll; nicht erfüllte Punkte als Warnung.</summary>
    public void Log(ComplianceReport report, EventLog events)
    {
        var failed = report.Results.Where(r => r.Status == CheckStatus.Fail).Select(r => r.Def.Title).ToList();
        // Only a Fail raises the level to Warning; Unknown results alone are logged as Info. The
        // detail is null when nothing failed.
        events.Write(failed.Count > 0 ? EventLevel.Warning : EventLevel.Info, "Compliance",
            $"Compliance-Prüfung ({report.PolicyName}): {ScoreText(report)}, " +
            $"{report.Failed} nicht erfüllt, {report.UnknownCount} unbekannt.",
            failed.Count > 0 ? "Nicht erfüllt: " + string.Join("; ", failed) : null);
    }

    /// <summary>
    /// The default arm covers Skipped.
    /// </summary>
    private static string StatusText(CheckStatus s) => s switch
    {
        CheckStatus.Pass => "Erfüllt",
        CheckStatus.Fail => "Nicht erfüllt",
        CheckStatus.Unknown => "Unbekannt",
        _ => "Übersprungen",
    };

    private static string ScoreText(ComplianceReport r) => r.Known == 0 ? "–" : r.Score + " %";

    /// <summary>Bericht als eigenständige HTML-Seite.</summary>
    public static string ToHtml(ComplianceReport report, string machine)
    {
        static string H(string s) => WebUtility.HtmlEncode(s);
        // The row class is the enum name, matching the .Pass and .Fail styles; Unknown and Skipped
        // rows stay unstyled. StatusText is not encoded because it returns only fixed strings. The
        // remedy is shown only for failed checks.
        var rows = string.Concat(report.Results.Select(r => $"<tr class=\"{r.Status}\"><td>{StatusText(r.Status)}</td>" +
            $"<td>{H(r.Def.Category)}</td><td>{H(r.Def.Title)}</td><td>{H(r.Detail)}</td>" +
            $"<td>{(r.Status == CheckStatus.Fail ? H(r.Def.Remedy) : "")}</td></tr>\n"));
        // In this $$ raw string, single braces are literal CSS and double braces interpolate. The
        // blank line before the closing quotes adds a trailing newline.
        return $$"""
            <!DOCTYPE html>
            <html lang="de"><head><meta charset="utf-8"><title>Compliance-Bericht {{H(machine)}}</title>
            <style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px} table{border-collapse:collapse;width:100%}
            th,td{border:1px solid #ccc;padding:6px;text-align:left} .Pass{color:#15803d} .Fail{color:#b91c1c;font-weight:bold}</style></head><body>
            <h1>Compliance-Bericht</h1>
            <p>Rechner: <b>{{H(machine)}}</b><br>Richtlinie: {{H(report.PolicyName)}}<br>Geprüft: {{report.Time:dd.MM.yyyy HH:mm}}<br>
            Ergebnis: <b>{{ScoreText(report)}}</b> ({{report.Known - report.Failed}} erfüllt, {{report.Failed}} nicht erfüllt, {{report.UnknownCount}} unbekannt)</p>
            <table><tr><th>Status</th><th>Bereich</th><th>Prüfung</th><th>Befund</th><th>Abhilfe</th></tr>
            {{rows}}</table></body></html>

            """;
    }

    /// <summary>Bericht als CSV (Semikolon, für Excel mit deutscher Ländereinstellung).</summary>
    public static string ToCsv(ComplianceReport report, string machine)
    {
        // Fields are quoted; a leading = + - @ is defused so a spreadsheet never reads a cell as a formula.
        static string C(string s) => "\"" + (s.Length > 0 && "=+-@".Contains(s[0]) ? "'" + s : s).Replace("\"", "\"\"") + "\"";
        // Rows end in CRLF, and the fixed header is written unquoted.
        var sb = new StringBuilder("Rechner;Richtlinie;Geprüft;ID;Bereich;Prüfung;Status;Befund;Abhilfe\r\n");
        // A fixed format keeps the file independent of the culture; the HTML report uses
        // dd.MM.yyyy instead.
        var time = report.Time.ToString("yyyy-MM-dd HH:mm");
        foreach (var r in report.Results)
            sb.AppendJoin(';', C(machine), C(report.PolicyName), C(time), C(r.Def.Id), C(r.Def.Category), C(r.Def.Title),
                C(StatusText(r.Status)), C(r.Detail), C(r.Status == CheckStatus.Fail ? r.Def.Remedy : "")).Append("\r\n");
        return sb.ToString();
    }
}
