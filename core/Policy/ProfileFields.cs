/*
 * Lists the settings a policy profile may carry and reads them back from profile JSON. Each Field
 * finds its property by reflection along a dot path, starting from CompliancePolicy for the
 * "compliance" area and from AppSettings for every other area. Its Valid check accepts a value,
 * and its Weakens check flags a change that lowers protection: On flags a switch from on to off,
 * Num flags a move in the weaker direction, Text flags a step down in its ranked list, and
 * DisabledChecks flags any newly disabled check. Values parses a payload area by area and keeps
 * only known, valid settings. Same and Show let the profile service compare values and display
 * them.
 */
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using SecManager.Core.Compliance;
using SecManager.Core.Siem;

namespace SecManager.Core.Policy;

/// <summary>Eine Einstellung, die ein Profil tragen kann: ihr Pfad in den Einstellungen (im Bereich „compliance“ in der
/// Richtlinie), ihr Name und was ihre Änderung bedeutet.</summary>
internal sealed record Field(string Area, string Path, string Label, Func<object, bool> Valid, Func<object, object, bool> Weakens, bool Sensitive)
{
    /// <summary>
    /// Resolves each dot-path segment on the type reached so far. For "Detection.Sensitivity" it
    /// reads AppSettings.Detection, then Sensitivity on that property's type. Every segment must
    /// name a public property, and the array is rebuilt on each access.
    /// </summary>
    private PropertyInfo[] Chain
    {
        get
        {
            // Only the area "compliance" starts at the policy; the monitoring, SIEM, AI and other
            // areas all start at the application settings.
            var t = Area == "compliance" ? typeof(CompliancePolicy) : typeof(AppSettings);
            return Path.Split('.').Select(n => { var p = t.GetProperty(n)!; t = p.PropertyType; return p; }).ToArray();
        }
    }

    /// <summary>
    /// The declared type of the final property; JSON values are deserialized to it and serialized
    /// by it.
    /// </summary>
    public Type Type => Chain[^1].PropertyType;

    /// <summary>
    /// Follows every segment except the last, starting from the root object. A one-segment path
    /// like "MonitorEnabled" gets an empty slice, so the owner is the root itself; for "Siem.Port"
    /// the owner is the object in settings.Siem.
    /// </summary>
    private object Owner(AppSettings s, CompliancePolicy p) =>
        Chain[..^1].Aggregate(Area == "compliance" ? p : (object)s, (o, prop) => prop.GetValue(o)!);

    /// <summary>
    /// Get and Set share Owner, so both act on the same nested object that the path reaches.
    /// </summary>
    public object Get(AppSettings s, CompliancePolicy p) => Chain[^1].GetValue(Owner(s, p))!;
    public void Set(AppSettings s, CompliancePolicy p, object value) => Chain[^1].SetValue(Owner(s, p), value);
}

/// <summary>Die Einstellungen eines Profils, nach Bereichen (Überwachung … KI-Funktion).</summary>
internal static class ProfileFields
{
    /// <summary>
    /// These strings are both Field.Area values and the top-level property names of a profile
    /// payload.
    /// </summary>
    private const string Mon = "monitoring", Msg = "notifications", Out = "siem", Beat = "heartbeat", Cmp = "compliance", Ki = "ai";

    /// <summary>
    /// Besides giving display names for Diff, the keys form the set of areas that Values accepts.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Groups = new Dictionary<string, string>
    {
        [Mon] = "Überwachung", [Msg] = "Benachrichtigungen", [Out] = "SIEM", [Beat] = "Heartbeat", [Cmp] = "Compliance", [Ki] = "KI-Funktion",
    };

    /// <summary>Ist der Bereich in den Exportoptionen gewählt?</summary>
    public static bool Chosen(ExportOptions o, string area) => area switch
    {
        Mon => o.Monitoring, Msg => o.Notifications, Out => o.Siem, Beat => o.Heartbeat, Cmp => o.Compliance, _ => o.Ai,
    };

    // protects: switching it off lowers protection.
    private static Field On(string area, string path, string label, bool protects = true, bool sensitive = false) =>
        new(area, path, label, v => v is bool, (c, n) => protects && (bool)c && !(bool)n, sensitive);

    // weaker: +1 a higher value lowers protection, -1 a lower one, 0 neither.
    private static Field Num<T>(string area, string path, string label, T min, T max, int weaker = 0, bool sensitive = false)
        where T : INumber<T> =>
        new(area, path, label, v => v is T t && t >= min && t <= max,
            (c, n) => weaker > 0 ? (T)n > (T)c : weaker < 0 && (T)n < (T)c, sensitive);

    // allowed: the valid values; ranked: they are ordered from weakest to strongest protection.
    private static Field Text(string area, string path, string label, string[]? allowed = null, bool ranked = false,
        bool url = false, bool sensitive = false) =>
        new(area, path, label,
            v => v is string s && (allowed?.Contains(s) ?? (s.Length <= 1000 && (!url || s.Length == 0 || IsWebAddress(s)))),
            (c, n) => ranked && Array.IndexOf(allowed!, n) < Array.IndexOf(allowed!, c), sensitive);

    private static bool IsWebAddress(string v) => Uri.TryCreate(v, UriKind.Absolute, out var u) && u.Scheme is "http" or "https";

    // The SIEM token is never part of a profile: the token of this PC stays as it is.
    public static readonly Field[] All =
    [
        On(Mon, "MonitorEnabled", "Echtzeit-Überwachung"),
        On(Mon, "DownloadScanEnabled", "Downloadordner prüfen"),
        Num(Mon, "IntegrityIntervalMinutes", "Integritätsprüfung alle … Minuten", 5, 10080, 1),
        On(Mon, "AutoUpdateSignatures", "Signaturen automatisch aktualisieren"),
        Num(Mon, "SignatureUpdateHours", "Signaturen aktualisieren alle … Stunden", 1, 168, 1),
        On(Mon, "DefenderSecondOpinion", "Microsoft Defender als zweite Meinung"),
        On(Mon, "UsbWatchEnabled", "USB-Überwachung"),
        On(Mon, "UsbAutoScan", "USB-Laufwerke automatisch prüfen"),
        On(Mon, "RansomwareWatch", "Ransomware-Warnung"),
        On(Mon, "Detection.Enabled", "Angriffserkennung"),
        On(Mon, "Detection.ReadWindowsLogs", "Angriffserkennung: Windows-Protokolle lesen"),
        On(Mon, "Detection.CheckPersistence", "Angriffserkennung: Autostarts prüfen"),
        On(Mon, "Detection.DefenderFirst", "Angriffserkennung: Defender hat Vortritt", false),
        Text(Mon, "Detection.Sensitivity", "Empfindlichkeit der Angriffserkennung", ["low", "normal", "high"], true),
        On(Msg, "Notify.Popups", "Mitteilungen anzeigen"),
        On(Msg, "Notify.UseWindowsToast", "Windows-Mitteilungen verwenden", false),
        On(Msg, "Notify.Security", "Sicherheitsmeldungen"),
        On(Msg, "Notify.Status", "Statusmeldungen", false),
        On(Msg, "Notify.Report", "Wochenbericht", false),
        On(Msg, "Notify.Tips", "Tipps", false),
        On(Msg, "Notify.Promo", "Angebote", false),
        On(Out, "Siem.Enabled", "SIEM-Weiterleitung", sensitive: true),
        Text(Out, "Siem.Mode", "SIEM-Verfahren", SiemSettings.Modes.ToArray(), sensitive: true),
        Text(Out, "Siem.Host", "SIEM-Zieladresse", sensitive: true),
        Num(Out, "Siem.Port", "SIEM-Port", 1, 65535, sensitive: true),
        Text(Out, "Siem.Format", "SIEM-Format", ["CEF", "RFC5424"]),
        Text(Out, "Siem.Url", "SIEM-URL", url: true, sensitive: true),
        Text(Out, "Siem.MinLevel", "SIEM-Mindeststufe", ["Info", "Warning", "Critical"], sensitive: true),
        On(Beat, "HeartbeatEnabled", "Heartbeat", sensitive: true),
        Text(Beat, "HeartbeatUrl", "Heartbeat-Adresse", url: true, sensitive: true),
        Num(Beat, "HeartbeatMinutes", "Heartbeat alle … Minuten", 1, 1440, 1),
        new(Cmp, "Name", "Name der Richtlinie", v => v is string { Length: > 0 and <= 200 } s && s.Trim().Length > 0, (_, _) => false, false),
        new(Cmp, "DisabledChecks", "Abgeschaltete Prüfungen", v => v is List<string> { Count: <= 100 } l && l.All(id => id is { Length: > 0 and <= 100 }),
            (c, n) => ((List<string>)n).Except((List<string>)c).Any(), false),
        On(Ki, "Ai.Enabled", "KI-Funktion", false, true),
        Text(Ki, "Ai.Provider", "KI-Anbieter", ["None", "Cloud", "Ollama"], sensitive: true),
        Text(Ki, "Ai.Model", "KI-Modell"),
        Text(Ki, "Ai.OllamaUrl", "Ollama-Adresse", url: true, sensitive: true),
        Num(Ki, "Ai.AutonomyUserPc", "Selbstständigkeit auf Arbeitsplätzen", 0, 3, 1),
        Num(Ki, "Ai.AutonomyAdminPc", "Selbstständigkeit auf Admin-PCs", 0, 2, 1),
        Text(Ki, "Ai.ProcessTermination", "KI darf Prozesse beenden", ["warn_and_decide", "never"], true),
        Num(Ki, "Ai.MinConfidence", "Mindestsicherheit der KI", 0.0, 1.0, -1),
        Num(Ki, "Ai.MaxActionsPer15Min", "Höchstens Maßnahmen je 15 Minuten", 0, 100, 1),
        Num(Ki, "Ai.MaxCloudCallsPerHour", "Höchstens Cloud-Aufrufe je Stunde", 0, 1000, sensitive: true),
        Num(Ki, "Ai.MonthlyBudgetEur", "Monatsbudget (€)", 0m, 100000m),
        Num(Ki, "Ai.RetentionDays", "Aufbewahrung (Tage)", 1, 3650),
        On(Ki, "Ai.KillSwitch", "Notaus der KI"),
    ];

    /// <summary>Die gültigen Werte der Nutzdaten; Unbekanntes und Ungültiges wird übergangen und in <paramref name="warnings"/> genannt.</summary>
    public static IEnumerable<(Field F, object Value)> Values(JsonObject data, List<string>? warnings)
    {
        // Runs lazily through yield, so warnings only fill as the caller enumerates. Changes
        // passes null and gets no warnings.
        foreach (var (area, node) in data)
        {
            // "meta" holds name, issuer, created and description rather than settings, so it is
            // skipped without a warning.
            if (area == "meta") continue;
            // An area counts only if it is a JSON object and one of the Groups keys; an array or
            // an unknown name is reported.
            if (node is not JsonObject values || !Groups.ContainsKey(area))
            {
                warnings?.Add($"Unbekannter Bereich „{area}“ wird übergangen.");
                continue;
            }
            // Each key is the field's full dot path, e.g. "Detection.Enabled" inside "monitoring".
            foreach (var (key, v) in values)
            {
                // Matches on area and path together, so a path placed under the wrong area is
                // reported as unknown.
                var f = All.FirstOrDefault(x => x.Area == area && x.Path == key);
                // JSON null leaves value null, and the value is then reported as invalid.
                object? value = null;
                // A type mismatch such as "5" (a string) for an int field throws one of the caught
                // exceptions, which also leaves value null.
                try { if (f != null) value = v?.Deserialize(f.Type); }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException) { }
                // A value can deserialize and still fail Valid: IntegrityIntervalMinutes 3 is an
                // int but lies below the range 5–10080, so it is skipped with the field's label.
                if (f != null && value != null && f.Valid(value)) yield return (f, value);
                else warnings?.Add(f is null ? $"Unbekannte Einstellung „{area}.{key}“ wird übergangen."
                    : $"Ungültiger Wert für „{f.Label}“ wird übergangen.");
            }
        }
    }

    /// <summary>
    /// Compares lists as sets, so ["a","b"] and ["b","a","a"] count as the same. Other values use
    /// Equals, which compares boxed numbers and booleans by value.
    /// </summary>
    public static bool Same(object a, object b) =>
        a is List<string> x && b is List<string> y ? x.ToHashSet().SetEquals(y) : Equals(a, b);

    /// <summary>
    /// Builds display text for the diff. Numbers are formatted in German culture, so 0.5 shows as
    /// "0,5". Check IDs show as their catalog title, or as the raw ID if the catalog has no entry
    /// for it.
    /// </summary>
    public static string Show(object v) => v switch
    {
        bool b => b ? "an" : "aus",
        string { Length: 0 } => "(leer)",
        List<string> { Count: 0 } => "(keine)",
        List<string> l => string.Join(", ", l.Select(id => ComplianceService.Catalog.FirstOrDefault(d => d.Id == id)?.Title ?? id)),
        IFormattable f => f.ToString(null, CultureInfo.GetCultureInfo("de-DE")),
        _ => v.ToString() ?? "",
    };
}
