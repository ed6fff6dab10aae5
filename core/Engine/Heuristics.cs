/*
 * Scores scripts by their text, and programs by their name and PE sections, against weighted
 * rules. Script lowercases the text and strips common keyword-splitting tricks before matching;
 * Program checks the name and, given PE data, its extension and sections. Both sum the weights in
 * Result, which reports totals from Threshold up, capped at 95.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SecManager.Core.Engine;

/// <summary>Skript-, Makro- und Programm-Heuristik. Ergibt höchstens „verdächtig“, nie „Schadsoftware“.</summary>
internal static partial class Heuristics
{
    /// <summary>Ab dieser Punktzahl wird gemeldet; ein einzelnes schwaches Merkmal reicht nicht.</summary>
    internal const int Threshold = 50;

    /// <summary>
    /// Each rule adds its weight once, however many of its keys occur; keys are lowercase to match
    /// the lowercased text.
    /// </summary>
    static readonly (int Weight, string Text, string[] Keys)[] ScriptRules =
    [
        (25, "lädt Daten aus dem Internet", ["downloadstring", "downloadfile", "downloaddata", "invoke-webrequest", "net.webclient", "urldownloadtofile",
            "xmlhttp", "winhttprequest", "bitsadmin /transfer", "certutil -urlcache", "start-bitstransfer"]),
        (20, "führt erzeugten Code aus", ["invoke-expression", "iex(", "iex (", "|iex", "| iex", "eval(", "executeglobal", "execute("]),
        (20, "dekodiert verborgene Inhalte", ["frombase64string", "-encodedcommand", " -enc ", " -ec ", "certutil -decode", "atob("]),
        (15, "versteckt sich oder umgeht Richtlinien", ["-windowstyle hidden", "-w hidden", "executionpolicy bypass", "-ep bypass", "-exec bypass"]),
        (15, "startet Programme", ["wscript.shell", "shell.application", "shellexecute", "start-process", "win32_process", "shell(", ".run("]),
        (50, "löscht Schattenkopien oder die Wiederherstellung", ["delete shadows", "shadowcopy delete", "wbadmin delete catalog", "recoveryenabled no"]),
        (35, "schaltet den Virenschutz ab", ["disablerealtimemonitoring", "add-mppreference -exclusionpath", "set-mppreference -disable"]),
        (15, "richtet Autostart ein", ["\\currentversion\\run", "schtasks /create", "register-scheduledtask", "\\start menu\\programs\\startup"]),
        (15, "startet beim Öffnen automatisch", ["autoopen", "auto_open", "document_open", "workbook_open", "autoexec"]),
    ];

    static readonly string[] Scripts = [".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".bat", ".cmd"];
    static readonly string[] Runnable = [.. Scripts, ".exe", ".scr", ".com", ".pif", ".lnk", ".msi"];
    static readonly string[] Documents = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".jpg", ".jpeg", ".png", ".zip"];

    [GeneratedRegex("[a-z0-9+/]{200,}")]
    private static partial Regex LongBase64();

    internal static bool IsScript(string name) => Scripts.Contains(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>
    /// A UTF-16 little-endian byte-order mark selects UTF-16 decoding after the mark; all other
    /// data is read as UTF-8.
    /// </summary>
    internal static string Text(byte[] d) =>
        d.Length > 1 && d[0] == 0xFF && d[1] == 0xFE ? Encoding.Unicode.GetString(d, 2, d.Length - 2) : Encoding.UTF8.GetString(d);

    internal static (int Score, string Text)? Script(string text)
    {
        // Carets, backticks and split string literals are common ways to hide keywords.
        var t = text.ToLowerInvariant().Replace("^", "").Replace("`", "").Replace("\"+\"", "").Replace("'+'", "").Replace("\" & \"", "");
        // Example: iex( and frombase64string give 20+20=40, below Threshold, so Script returns
        // null; with -w hidden as well the score is 55.
        var why = ScriptRules.Where(r => r.Keys.Any(t.Contains)).Select(r => (r.Weight, r.Text)).ToList();
        if (LongBase64().IsMatch(t)) why.Add((15, "enthält lange kodierte Daten"));
        return Result(why);
    }

    internal static (int Score, string Text)? Program(string name, PeFile? pe)
    {
        var why = new List<(int, string)>();
        // inner is the extension before the last one once trailing spaces are cut, e.g.
        // "rechnung.pdf .exe" gives ext .exe and inner .pdf.
        string ext = Path.GetExtension(name).ToLowerInvariant(), inner = Path.GetExtension(Path.GetFileNameWithoutExtension(name).TrimEnd()).ToLowerInvariant();
        if (name.Contains('\u202E')) why.Add((60, "Dateiname mit umgekehrter Schreibrichtung (getarnte Endung)"));
        // This scores 40, so on its own it stays below Threshold and needs another sign.
        if (Runnable.Contains(ext) && Documents.Contains(inner)) why.Add((40, $"doppelte Dateiendung ({inner}{ext})"));
        if (pe != null)
        {
            if (Documents.Contains(ext)) why.Add((50, $"Programm mit Dokument-Endung ({ext})"));
            // Both bits of the mask must be set for a section to count.
            if (pe.Sections.Any(s => (s.Flags & 0xA0000000) == 0xA0000000)) why.Add((20, "Abschnitt zugleich beschreib- und ausführbar"));
        }
        return Result(why);
    }

    static (int, string)? Result(List<(int Weight, string Text)> why)
    {
        int score = why.Sum(w => w.Weight);
        // Example: a reversed-text name (60) and such a section (20) give 80 with both texts
        // joined; a total of 110 would be reported as 95.
        return score >= Threshold ? (Math.Min(score, 95), string.Join(", ", why.Select(w => w.Text))) : null;
    }
}
