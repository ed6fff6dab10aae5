namespace SecManager.Core.Ai;

public sealed record ExecutionResult(bool Ok, string Message, string? RollbackToken);

/// <summary>Führt freigegebene Maßnahmen aus.</summary>
public sealed class ResponseExecutor
{
    public ResponseExecutor(Func<AiSettings> settings, string quarantineDir, Func<DateTime>? clock, Func<string, string?> scanForMeasure) =>
        throw new NotImplementedException("Ai");

    public ExecutionResult Execute(ProposedAction action, Decision decision, bool dryRun, string approvedBy,
        IReadOnlyList<string> allowedTargets) => throw new NotImplementedException("Ai");
    public ExecutionResult Rollback(string token) => throw new NotImplementedException("Ai");
}
