namespace SecManager.Core.Detection;

public enum AttackPhase { InitialAccess, Execution, Persistence, DefenseEvasion, Impact }

public sealed record VectorStep(AttackPhase Phase, DateTime? Time, string Text);
public sealed record VectorReport(IReadOnlyList<VectorStep> Steps, IReadOnlyList<string> OpenTraces,
    IReadOnlyList<string> Findings, string Recommendation);

/// <summary>Rekonstruiert den Angriffsweg.</summary>
public static class AttackDetector
{
    public static string PhaseName(AttackPhase phase) => throw new NotImplementedException("Detection");
    public static IEnumerable<string> ExtractPaths(string text) => throw new NotImplementedException("Detection");
}
