namespace SecManager.Core.Compliance;

/// <summary>Automatische Behebung fehlgeschlagener Compliance-Prüfungen.</summary>
public static class Hardening
{
    /// <summary>Läuft das Programm unter Windows mit Administratorrechten?</summary>
    public static bool IsElevated() => OperatingSystem.IsWindows() && Environment.IsPrivilegedProcess;

    /// <summary>Die nicht erfüllten Prüfungen des Berichts, für die es eine automatische Behebung gibt.</summary>
    public static IReadOnlyList<CheckResult> Fixable(ComplianceReport? report) =>
        report?.Results.Where(r => r.Status == CheckStatus.Fail && r.Def.AutoFix).ToList() ?? [];

    /// <summary>Behebt eine nicht erfüllte Prüfung (nur Windows, nur mit Administratorrechten) und sagt, was geschah.</summary>
    public static (bool Ok, string Message) Fix(CheckResult item)
    {
        if (item.Status != CheckStatus.Fail || !item.Def.AutoFix)
            return (false, $"„{item.Def.Title}“: keine automatische Behebung nötig oder vorhanden.");
        if (!OperatingSystem.IsWindows()) return (false, "Automatische Behebung ist nur unter Windows möglich.");
        if (!IsElevated()) return (false, $"„{item.Def.Title}“: für die Behebung sind Administratorrechte nötig.");
        try { return (true, WindowsChecks.Fix(item.Def.Id)); }
        catch (Exception ex) { return (false, $"„{item.Def.Title}“ nicht behoben: {ex.Message}"); }
    }
}
