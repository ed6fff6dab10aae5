using SecManager.Core.Events;

namespace SecManager.Core.Compliance;

public enum CheckStatus { Pass, Fail, Unknown, Skipped }

public sealed record CheckDef(string Id, string Title, string Category, string Remedy);
public sealed record CheckResult(CheckDef Def, CheckStatus Status, string Detail);

public sealed record ComplianceReport(string PolicyName, DateTime Time, IReadOnlyList<CheckResult> Results)
{
    public int Known => Results.Count(r => r.Status is CheckStatus.Pass or CheckStatus.Fail);
    public int Failed => Results.Count(r => r.Status == CheckStatus.Fail);
    public int UnknownCount => Results.Count(r => r.Status == CheckStatus.Unknown);
    /// <summary>Anteil erfüllter unter den bekannten Ergebnissen, in Prozent.</summary>
    public int Score => Known == 0 ? 0 : (int)Math.Round(100.0 * (Known - Failed) / Known);
}

/// <summary>Compliance-Prüfung gegen eine Grundlinie von Windows-Einstellungen.</summary>
public sealed class ComplianceService
{
    public static IReadOnlyList<CheckDef> Catalog => throw new NotImplementedException("Compliance");
    public ComplianceReport? LastReport { get; private set; }

    public ComplianceReport Run(CompliancePolicy policy) => throw new NotImplementedException("Compliance");
    public void Log(ComplianceReport report, EventLog events) => throw new NotImplementedException("Compliance");
    public static string ToHtml(ComplianceReport report, string machine) => throw new NotImplementedException("Compliance");
    public static string ToCsv(ComplianceReport report, string machine) => throw new NotImplementedException("Compliance");
}
