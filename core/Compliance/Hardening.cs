namespace SecManager.Core.Compliance;

/// <summary>Automatische Behebung fehlgeschlagener Compliance-Prüfungen.</summary>
public static class Hardening
{
    public static bool IsElevated() => throw new NotImplementedException("Compliance");
    public static IReadOnlyList<CheckResult> Fixable(ComplianceReport? report) => throw new NotImplementedException("Compliance");
    public static (bool Ok, string Message) Fix(CheckResult item) => throw new NotImplementedException("Compliance");
}
