/*
 * Holds the assistant's settings, checks their ranges, reads the machine role from the registry
 * and derives the effective autonomy level. Clone is a shallow copy, which is enough because every
 * property is a value or a string. DescribeChanges compares every public property of two instances
 * as invariant-culture text, so MinConfidence 0.7 to 0.8 yields "MinConfidence: 0.7 → 0.8", and
 * several changes are joined with "; ". AiPolicy.EffectiveLevel gives 0 when disabled or kill
 * switch is on, otherwise clamps, so an admin setting of 3 acts as 2.
 */
using System.Runtime.Versioning;

namespace SecManager.Core.Ai;

/// <summary>Einstellungen des KI-Assistenten (standardmäßig aus).</summary>
public sealed class AiSettings
{
    /// <summary>
    /// False by default, so the assistant stays off until it is enabled.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>"None", "Cloud" oder "Ollama".</summary>
    public string Provider { get; set; } = "None";
    public string Model { get; set; } = "";
    public string OllamaUrl { get; set; } = "http://localhost:11434";
    /// <summary>
    /// Range 0 to 3 per the validator, where 0 only observes.
    /// </summary>
    public int AutonomyUserPc { get; set; }
    public int AutonomyAdminPc { get; set; }
    /// <summary>"never" oder "warn_and_decide".</summary>
    public string ProcessTermination { get; set; } = "warn_and_decide";
    /// <summary>
    /// Findings below this confidence have their actions downgraded to notify only.
    /// </summary>
    public double MinConfidence { get; set; } = 0.7;
    /// <summary>
    /// A value of 0 refuses every approval, since a count of 0 already reaches the limit.
    /// </summary>
    public int MaxActionsPer15Min { get; set; } = 3;
    /// <summary>
    /// A value of 0 blocks every cloud call in the same way.
    /// </summary>
    public int MaxCloudCallsPerHour { get; set; } = 6;
    /// <summary>
    /// Enforced only when at least one of the two prices is above zero.
    /// </summary>
    public decimal MonthlyBudgetEur { get; set; } = 10;
    public decimal InputPricePerMTokEur { get; set; }
    public decimal OutputPricePerMTokEur { get; set; }
    /// <summary>
    /// AuditLog reads this on every append and treats values below 1 as one day.
    /// </summary>
    public int RetentionDays { get; set; } = 90;
    /// <summary>
    /// Forces level 0 and refuses every analysis and approval.
    /// </summary>
    public bool KillSwitch { get; set; }

    /// <summary>Kopie (alle Felder sind Werte oder Zeichenketten).</summary>
    public AiSettings Clone() => (AiSettings)MemberwiseClone();

    /// <summary>Lesbare Liste der geänderten Felder; leer, wenn nichts geändert wurde.</summary>
    public static string DescribeChanges(AiSettings before, AiSettings after) => string.Join("; ",
        typeof(AiSettings).GetProperties()
            .Select(p => (p.Name, Old: Convert.ToString(p.GetValue(before), System.Globalization.CultureInfo.InvariantCulture),
                                  New: Convert.ToString(p.GetValue(after), System.Globalization.CultureInfo.InvariantCulture)))
            .Where(c => c.Old != c.New)
            .Select(c => $"{c.Name}: {c.Old} → {c.New}"));
}

/// <summary>Prüft die Einstellungen auf gültige Bereiche.</summary>
public static class AiSettingsValidator
{
    /// <summary>
    /// Collects every problem rather than stopping at the first. An empty list means the settings
    /// are valid.
    /// </summary>
    public static IReadOnlyList<string> Validate(AiSettings s)
    {
        var e = new List<string>();
        if (s.Provider is not ("None" or "Cloud" or "Ollama")) e.Add($"Unbekannter Anbieter „{s.Provider}“.");
        // A model is required for every provider except "None".
        if (s.Provider != "None" && string.IsNullOrWhiteSpace(s.Model)) e.Add("Bitte ein Modell angeben.");
        if (s.Provider == "Ollama" && !(Uri.TryCreate(s.OllamaUrl, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"))
            e.Add("Die Ollama-Adresse muss mit http:// oder https:// beginnen, z. B. http://localhost:11434.");
        if (s.AutonomyUserPc is < 0 or > 3) e.Add("Die Stufe für Benutzer-PCs muss zwischen 0 und 3 liegen.");
        // Admin PCs stop at 2, because level 3 applies only to user PCs.
        if (s.AutonomyAdminPc is < 0 or > 2) e.Add("Die Stufe für Admin-PCs muss zwischen 0 und 2 liegen.");
        if (s.ProcessTermination is not ("never" or "warn_and_decide")) e.Add("Unbekannte Regel für das Beenden von Prozessen.");
        // NaN is checked separately because every comparison with NaN is false, so the range
        // pattern alone would let it through.
        if (s.MinConfidence is < 0 or > 1 || double.IsNaN(s.MinConfidence)) e.Add("Die Mindest-Konfidenz muss zwischen 0 und 1 liegen.");
        if (s.MaxActionsPer15Min is < 0 or > 100) e.Add("Maßnahmen je 15 Minuten: 0 bis 100.");
        if (s.MaxCloudCallsPerHour is < 0 or > 1000) e.Add("Cloud-Aufrufe je Stunde: 0 bis 1000.");
        if (s.MonthlyBudgetEur < 0 || s.InputPricePerMTokEur < 0 || s.OutputPricePerMTokEur < 0) e.Add("Budget und Preise dürfen nicht negativ sein.");
        if (s.RetentionDays is < 1 or > 3650) e.Add("Aufbewahrung: 1 bis 3650 Tage.");
        return e;
    }
}

public enum DeviceRole { UserPc, AdminPc }

/// <summary>Rolle des Rechners aus dem lokalen Richtlinienspeicher (Registry); ohne Eintrag Admin-PC.</summary>
public static class RoleStore
{
    /// <summary>
    /// Read under HKEY_LOCAL_MACHINE.
    /// </summary>
    internal const string PolicyKey = @"SOFTWARE\Policies\SecManager\Ai";

    /// <summary>
    /// Any platform other than Windows counts as an admin PC.
    /// </summary>
    public static DeviceRole Read() => OperatingSystem.IsWindows() ? ReadWindows() : DeviceRole.AdminPc;

    [SupportedOSPlatform("windows")]
    private static DeviceRole ReadWindows()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PolicyKey);
            // Only the value "UserPc", trimmed and in any case, gives UserPc. A missing key, any
            // other value or a non-string value gives AdminPc.
            return k?.GetValue("Role") is string r && r.Trim().Equals("UserPc", StringComparison.OrdinalIgnoreCase)
                ? DeviceRole.UserPc : DeviceRole.AdminPc;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return DeviceRole.AdminPc; }
    }
}

/// <summary>Wirksame Autonomiestufe je Rolle.</summary>
public static class AiPolicy
{
    /// <summary>Aus oder Notaus: 0. Admin-PC höchstens 2; Stufe 3 (Dienst) nur auf Benutzer-PCs.</summary>
    public static int EffectiveLevel(AiSettings s, DeviceRole role) =>
        !s.Enabled || s.KillSwitch ? 0
        : role == DeviceRole.AdminPc ? Math.Clamp(s.AutonomyAdminPc, 0, 2) : Math.Clamp(s.AutonomyUserPc, 0, 3);
}
