/*
 * Checks a model's reply against the expected finding format and turns it into an AiFinding,
 * collecting all problems instead of stopping at the first. Both providers append Instructions to
 * the system text. Parse receives the reply plus the evidence IDs actually sent, and AiService
 * discards the reply when any error is present. PolicyEngine derives a score from 0 to 10 out of
 * severity and confidence.
 */
using System.Text.Json;

namespace SecManager.Core.Ai;

public sealed record ParseResult(bool Ok, AiFinding? Finding, IReadOnlyList<string> Errors);

/// <summary>Das JSON-Schema, in dem die KI antworten muss, und seine Prüfung.</summary>
public static class FindingSchema
{
    /// <summary>
    /// The array index becomes the FindingSeverity value, so the order must match the enum.
    /// </summary>
    internal static readonly string[] Severities = ["info", "low", "medium", "high", "critical"];
    /// <summary>
    /// The array index becomes the ActionType value, so the order must match the enum.
    /// </summary>
    internal static readonly string[] Actions = ["notify", "check_file", "quarantine_file", "terminate_process", "restrict_usb", "isolate_network"];

    /// <summary>Wird jedem Systemtext angehängt, damit jedes Modell dasselbe Format kennt.</summary>
    internal const string Instructions =
        "Antwortformat: genau EIN JSON-Objekt ohne weiteren Text: {\"title\": string, \"severity\": \"info\"|\"low\"|\"medium\"|\"high\"|\"critical\", " +
        "\"confidence\": Zahl 0..1, \"summary\": string, \"evidenceIds\": [ids aus der Eingabe, mindestens eine], " +
        "\"actions\": [{\"type\": \"notify\"|\"check_file\"|\"quarantine_file\"|\"terminate_process\"|\"restrict_usb\"|\"isolate_network\", " +
        "\"target\": Dateipfad, Prozessname oder PID genau wie in den Belegen (bei notify der Hinweistext), \"reason\": string}]}.";

    /// <summary>Liest die Antwort; Beleg-IDs, die nicht gesendet wurden, sind ein Fehler.</summary>
    public static ParseResult Parse(string json, ISet<string> allowedEvidenceIds)
    {
        var errors = new List<string>();
        var text = json.Trim();
        // Some models wrap the object in a Markdown code fence.
        if (text.StartsWith("```")) text = text[(text.IndexOf('\n') + 1)..].TrimEnd('`', ' ', '\n', '\r');
        JsonElement r;
        try { r = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { return Fail("Die Antwort ist kein gültiges JSON."); }
        if (r.ValueKind != JsonValueKind.Object) return Fail("Die Antwort ist kein JSON-Objekt.");

        // A required field must be a non-empty string after trimming. An optional one silently
        // yields "" when missing or not a string. Both return the trimmed value.
        string Str(JsonElement o, string name, bool required = true)
        {
            if (o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && (!required || v.GetString()!.Trim().Length > 0))
                return v.GetString()!.Trim();
            if (required) errors.Add($"Feld „{name}“ fehlt oder ist leer.");
            return "";
        }
        var title = Str(r, "title");
        var summary = Str(r, "summary");
        var sevText = Str(r, "severity");
        // Matched case-insensitively, so "High" gives 3. An empty severity was already reported by
        // Str, so no second error is added.
        var sev = Array.IndexOf(Severities, sevText.ToLowerInvariant());
        if (sev < 0 && sevText.Length > 0) errors.Add("Unbekannte Schwere (erlaubt: " + string.Join(", ", Severities) + ").");
        double conf = -1;
        // conf is assigned only when the value is a number. 1.2 or -0.1 is an error, while 0 and 1
        // are accepted.
        if (!r.TryGetProperty("confidence", out var c) || c.ValueKind != JsonValueKind.Number || (conf = c.GetDouble()) is < 0 or > 1)
            errors.Add("Konfidenz fehlt oder liegt nicht zwischen 0 und 1.");

        var ids = new List<string>();
        if (r.TryGetProperty("evidenceIds", out var ev) && ev.ValueKind == JsonValueKind.Array)
            foreach (var id in ev.EnumerateArray())
            {
                // Numeric IDs become their JSON text, so 42 becomes "42" and can match the string
                // IDs that were sent.
                var s = id.ValueKind == JsonValueKind.String ? id.GetString()! : id.ToString();
                // Duplicate IDs are dropped silently.
                if (!allowedEvidenceIds.Contains(s)) errors.Add($"Beleg-ID „{s}“ wurde nicht gesendet.");
                else if (!ids.Contains(s)) ids.Add(s);
            }
        // Avoids a second message when IDs were given but all of them were rejected.
        if (ids.Count == 0 && !errors.Any(e => e.StartsWith("Beleg"))) errors.Add("Keine Beleg-ID angegeben.");

        var actions = new List<ProposedAction>();
        // Only the first 10 actions are read, and extras are ignored without an error.
        if (r.TryGetProperty("actions", out var acts) && acts.ValueKind == JsonValueKind.Array)
            foreach (var a in acts.EnumerateArray().Take(10))
            {
                if (a.ValueKind != JsonValueKind.Object) { errors.Add("Eine Maßnahme ist kein Objekt."); continue; }
                var type = Str(a, "type");
                var t = Array.IndexOf(Actions, type.ToLowerInvariant());
                // A missing type was already reported by Str. The action is skipped either way.
                if (t < 0) { if (type.Length > 0) errors.Add($"Unbekannte Maßnahme „{type}“."); continue; }
                // Empty target and reason are allowed here. Decide later blocks file and process
                // actions without a target.
                actions.Add(new ProposedAction((ActionType)t, Str(a, "target", false), Str(a, "reason", false)));
            }
        else errors.Add("Feld „actions“ fehlt.");

        // Any single error discards the whole finding.
        return errors.Count > 0 ? new ParseResult(false, null, errors)
            : new ParseResult(true, new AiFinding(title, (FindingSeverity)sev, conf, summary, ids, actions), errors);

        ParseResult Fail(string e) => new(false, null, [e]);
    }
}

/// <summary>Bewertung eines Befunds: Schwere mal Konfidenz, 0 bis 10.</summary>
public static class PolicyEngine
{
    /// <summary>
    /// High (3) at confidence 0.8 gives 3 × 2.5 × 0.8 = 6, Critical at 1 gives 10, and Info always
    /// gives 0.
    /// </summary>
    public static double Score(AiFinding f) => Math.Round((int)f.Severity * 2.5 * Math.Clamp(f.Confidence, 0, 1), 2);
}
