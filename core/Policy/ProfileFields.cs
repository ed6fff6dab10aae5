using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SecManager.Core.Compliance;
using SecManager.Core.Siem;

namespace SecManager.Core.Policy;

/// <summary>Eine Einstellung, die ein Profil tragen kann: wo sie steht, wie sie heißt und was ihre Änderung bedeutet.</summary>
internal sealed record Field(string Area, string Key, string Label, Type Type,
    Func<AppSettings, CompliancePolicy, object> Get, Action<AppSettings, CompliancePolicy, object> Set,
    Func<object, bool> Valid, Func<object, object, bool> Weakens, bool Sensitive);

/// <summary>Die Einstellungen eines Profils, nach Bereichen (Überwachung … KI-Funktion).</summary>
internal static class ProfileFields
{
    private const string Mon = "monitoring", Msg = "notifications", Out = "siem", Beat = "heartbeat", Cmp = "compliance", Ki = "ai";

    public static readonly IReadOnlyDictionary<string, string> Groups = new Dictionary<string, string>
    {
        [Mon] = "Überwachung", [Msg] = "Benachrichtigungen", [Out] = "SIEM", [Beat] = "Heartbeat", [Cmp] = "Compliance", [Ki] = "KI-Funktion",
    };

    /// <summary>Ist der Bereich in den Exportoptionen gewählt?</summary>
    public static bool Chosen(ExportOptions o, string area) => area switch
    {
        Mon => o.Monitoring, Msg => o.Notifications, Out => o.Siem, Beat => o.Heartbeat, Cmp => o.Compliance, _ => o.Ai,
    };

    private static Field F<T>(string area, string key, string label, Func<AppSettings, CompliancePolicy, T> get,
        Action<AppSettings, CompliancePolicy, T> set, Func<T, bool>? valid = null, Func<T, T, bool>? weakens = null,
        bool sensitive = false) where T : notnull =>
        new(area, key, label, typeof(T), (s, p) => get(s, p), (s, p, v) => set(s, p, (T)v),
            v => valid?.Invoke((T)v) ?? true, (c, n) => weakens?.Invoke((T)c, (T)n) ?? false, sensitive);

    // protects: switching it off lowers protection.
    private static Field On(string area, string key, string label, Func<AppSettings, bool> get, Action<AppSettings, bool> set,
        bool protects = true, bool sensitive = false) =>
        F(area, key, label, (s, _) => get(s), (s, _, v) => set(s, v), weakens: protects ? (c, n) => c && !n : null, sensitive: sensitive);

    // weaker: +1 a higher value lowers protection, -1 a lower one, 0 neither.
    private static Field Num<T>(string area, string key, string label, Func<AppSettings, T> get, Action<AppSettings, T> set,
        T min, T max, int weaker = 0, bool sensitive = false) where T : INumber<T> =>
        F(area, key, label, (s, _) => get(s), (s, _, v) => set(s, v), v => v >= min && v <= max,
            (c, n) => weaker > 0 ? n > c : weaker < 0 && n < c, sensitive);

    // allowed: the valid values; ranked: they are ordered from weakest to strongest protection.
    private static Field Text(string area, string key, string label, Func<AppSettings, string> get, Action<AppSettings, string> set,
        string[]? allowed = null, bool ranked = false, bool url = false, bool sensitive = false) =>
        F(area, key, label, (s, _) => get(s), (s, _, v) => set(s, v),
            v => allowed?.Contains(v) ?? (v.Length <= 1000 && (!url || v.Length == 0 || IsWebAddress(v))),
            ranked ? (c, n) => Array.IndexOf(allowed!, n) < Array.IndexOf(allowed!, c) : null, sensitive);

    private static bool IsWebAddress(string v) => Uri.TryCreate(v, UriKind.Absolute, out var u) && u.Scheme is "http" or "https";

    public static readonly Field[] All =
    [
        On(Mon, "monitorEnabled", "Echtzeit-Überwachung", s => s.MonitorEnabled, (s, v) => s.MonitorEnabled = v),
        On(Mon, "downloadScan", "Downloadordner prüfen", s => s.DownloadScanEnabled, (s, v) => s.DownloadScanEnabled = v),
        Num(Mon, "integrityMinutes", "Integritätsprüfung alle … Minuten", s => s.IntegrityIntervalMinutes, (s, v) => s.IntegrityIntervalMinutes = v, 5, 10080, 1),
        On(Mon, "autoUpdateSignatures", "Signaturen automatisch aktualisieren", s => s.AutoUpdateSignatures, (s, v) => s.AutoUpdateSignatures = v),
        Num(Mon, "signatureUpdateHours", "Signaturen aktualisieren alle … Stunden", s => s.SignatureUpdateHours, (s, v) => s.SignatureUpdateHours = v, 1, 168, 1),
        On(Mon, "defenderSecondOpinion", "Microsoft Defender als zweite Meinung", s => s.DefenderSecondOpinion, (s, v) => s.DefenderSecondOpinion = v),
        On(Mon, "usbWatch", "USB-Überwachung", s => s.UsbWatchEnabled, (s, v) => s.UsbWatchEnabled = v),
        On(Mon, "usbAutoScan", "USB-Laufwerke automatisch prüfen", s => s.UsbAutoScan, (s, v) => s.UsbAutoScan = v),
        On(Mon, "ransomwareWatch", "Ransomware-Warnung", s => s.RansomwareWatch, (s, v) => s.RansomwareWatch = v),
        On(Mon, "detection", "Angriffserkennung", s => s.Detection.Enabled, (s, v) => s.Detection.Enabled = v),
        On(Mon, "detectionWindowsLogs", "Angriffserkennung: Windows-Protokolle lesen", s => s.Detection.ReadWindowsLogs, (s, v) => s.Detection.ReadWindowsLogs = v),
        On(Mon, "detectionPersistence", "Angriffserkennung: Autostarts prüfen", s => s.Detection.CheckPersistence, (s, v) => s.Detection.CheckPersistence = v),
        On(Mon, "detectionDefenderFirst", "Angriffserkennung: Defender hat Vortritt", s => s.Detection.DefenderFirst, (s, v) => s.Detection.DefenderFirst = v, false),
        Text(Mon, "detectionSensitivity", "Empfindlichkeit der Angriffserkennung", s => s.Detection.Sensitivity, (s, v) => s.Detection.Sensitivity = v, ["low", "normal", "high"], true),

        On(Msg, "popups", "Mitteilungen anzeigen", s => s.Notify.Popups, (s, v) => s.Notify.Popups = v),
        On(Msg, "windowsToast", "Windows-Mitteilungen verwenden", s => s.Notify.UseWindowsToast, (s, v) => s.Notify.UseWindowsToast = v, false),
        On(Msg, "security", "Sicherheitsmeldungen", s => s.Notify.Security, (s, v) => s.Notify.Security = v),
        On(Msg, "status", "Statusmeldungen", s => s.Notify.Status, (s, v) => s.Notify.Status = v, false),
        On(Msg, "report", "Wochenbericht", s => s.Notify.Report, (s, v) => s.Notify.Report = v, false),
        On(Msg, "tips", "Tipps", s => s.Notify.Tips, (s, v) => s.Notify.Tips = v, false),
        On(Msg, "promo", "Angebote", s => s.Notify.Promo, (s, v) => s.Notify.Promo = v, false),

        // The SIEM token is never part of a profile: the token of this PC stays as it is.
        On(Out, "enabled", "SIEM-Weiterleitung", s => s.Siem.Enabled, (s, v) => s.Siem.Enabled = v, sensitive: true),
        Text(Out, "mode", "SIEM-Verfahren", s => s.Siem.Mode, (s, v) => s.Siem.Mode = v, SiemSettings.Modes.ToArray(), sensitive: true),
        Text(Out, "host", "SIEM-Zieladresse", s => s.Siem.Host, (s, v) => s.Siem.Host = v, sensitive: true),
        Num(Out, "port", "SIEM-Port", s => s.Siem.Port, (s, v) => s.Siem.Port = v, 1, 65535, sensitive: true),
        Text(Out, "format", "SIEM-Format", s => s.Siem.Format, (s, v) => s.Siem.Format = v, ["CEF", "RFC5424"]),
        Text(Out, "url", "SIEM-URL", s => s.Siem.Url, (s, v) => s.Siem.Url = v, url: true, sensitive: true),
        Text(Out, "minLevel", "SIEM-Mindeststufe", s => s.Siem.MinLevel, (s, v) => s.Siem.MinLevel = v, ["Info", "Warning", "Critical"], sensitive: true),

        On(Beat, "enabled", "Heartbeat", s => s.HeartbeatEnabled, (s, v) => s.HeartbeatEnabled = v, sensitive: true),
        Text(Beat, "url", "Heartbeat-Adresse", s => s.HeartbeatUrl, (s, v) => s.HeartbeatUrl = v, url: true, sensitive: true),
        Num(Beat, "minutes", "Heartbeat alle … Minuten", s => s.HeartbeatMinutes, (s, v) => s.HeartbeatMinutes = v, 1, 1440, 1),

        F(Cmp, "name", "Name der Richtlinie", (_, p) => p.Name, (_, p, v) => p.Name = v.Trim(), v => v.Trim().Length is > 0 and <= 200),
        F(Cmp, "disabledChecks", "Abgeschaltete Prüfungen", (_, p) => p.DisabledChecks.Order().ToList(),
            (_, p, v) => p.DisabledChecks = v.Distinct().ToList(), v => v.Count <= 100 && v.All(id => id is { Length: > 0 and <= 100 }),
            (c, n) => n.Except(c).Any()),

        On(Ki, "enabled", "KI-Funktion", s => s.Ai.Enabled, (s, v) => s.Ai.Enabled = v, false, true),
        Text(Ki, "provider", "KI-Anbieter", s => s.Ai.Provider, (s, v) => s.Ai.Provider = v, ["None", "Cloud", "Ollama"], sensitive: true),
        Text(Ki, "model", "KI-Modell", s => s.Ai.Model, (s, v) => s.Ai.Model = v),
        Text(Ki, "ollamaUrl", "Ollama-Adresse", s => s.Ai.OllamaUrl, (s, v) => s.Ai.OllamaUrl = v, url: true, sensitive: true),
        Num(Ki, "autonomyUserPc", "Selbstständigkeit auf Arbeitsplätzen", s => s.Ai.AutonomyUserPc, (s, v) => s.Ai.AutonomyUserPc = v, 0, 3, 1),
        Num(Ki, "autonomyAdminPc", "Selbstständigkeit auf Admin-PCs", s => s.Ai.AutonomyAdminPc, (s, v) => s.Ai.AutonomyAdminPc = v, 0, 2, 1),
        Text(Ki, "processTermination", "KI darf Prozesse beenden", s => s.Ai.ProcessTermination, (s, v) => s.Ai.ProcessTermination = v, ["warn_and_decide", "never"], true),
        Num(Ki, "minConfidence", "Mindestsicherheit der KI", s => s.Ai.MinConfidence, (s, v) => s.Ai.MinConfidence = v, 0.0, 1.0, -1),
        Num(Ki, "maxActionsPer15Min", "Höchstens Maßnahmen je 15 Minuten", s => s.Ai.MaxActionsPer15Min, (s, v) => s.Ai.MaxActionsPer15Min = v, 0, 100, 1),
        Num(Ki, "maxCloudCallsPerHour", "Höchstens Cloud-Aufrufe je Stunde", s => s.Ai.MaxCloudCallsPerHour, (s, v) => s.Ai.MaxCloudCallsPerHour = v, 0, 1000, sensitive: true),
        Num(Ki, "monthlyBudgetEur", "Monatsbudget (€)", s => s.Ai.MonthlyBudgetEur, (s, v) => s.Ai.MonthlyBudgetEur = v, 0m, 100000m),
        Num(Ki, "retentionDays", "Aufbewahrung (Tage)", s => s.Ai.RetentionDays, (s, v) => s.Ai.RetentionDays = v, 1, 3650),
        On(Ki, "killSwitch", "Notaus der KI", s => s.Ai.KillSwitch, (s, v) => s.Ai.KillSwitch = v),
    ];

    /// <summary>Die gültigen Werte der Nutzdaten; Unbekanntes und Ungültiges wird übergangen und in <paramref name="warnings"/> genannt.</summary>
    public static IEnumerable<(Field F, object Value)> Values(JsonObject data, List<string>? warnings)
    {
        foreach (var (area, node) in data)
        {
            if (area == "meta") continue;
            if (node is not JsonObject values || !Groups.ContainsKey(area))
            {
                warnings?.Add($"Unbekannter Bereich „{area}“ wird übergangen.");
                continue;
            }
            foreach (var (key, v) in values)
            {
                var f = All.FirstOrDefault(x => x.Area == area && x.Key == key);
                object? value = null;
                try { if (f != null) value = v?.Deserialize(f.Type); }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException) { }
                if (f != null && value != null && f.Valid(value)) yield return (f, value);
                else warnings?.Add(f is null ? $"Unbekannte Einstellung „{area}.{key}“ wird übergangen."
                    : $"Ungültiger Wert für „{f.Label}“ wird übergangen.");
            }
        }
    }

    public static bool Same(object a, object b) =>
        a is List<string> x && b is List<string> y ? x.ToHashSet().SetEquals(y) : Equals(a, b);

    public static string Show(object v) => v switch
    {
        bool b => b ? "an" : "aus",
        string { Length: 0 } => "(leer)",
        string s => s,
        List<string> l => l.Count == 0 ? "(keine)"
            : string.Join(", ", l.Select(id => ComplianceService.Catalog.FirstOrDefault(d => d.Id == id)?.Title ?? id)),
        IFormattable f => f.ToString(null, CultureInfo.GetCultureInfo("de-DE")),
        _ => v.ToString() ?? "",
    };
}
