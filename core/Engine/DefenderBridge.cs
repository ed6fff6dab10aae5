namespace SecManager.Core.Engine;

public enum DefenderOutcome { NoThreat, ThreatFound, Error, NotAvailable }
public sealed record DefenderResult(DefenderOutcome Outcome, string Output);

/// <summary>Microsoft Defender als zweite Meinung (MpCmdRun).</summary>
public static class DefenderBridge
{
    public static string? FindMpCmdRun() => throw new NotImplementedException("Engine");
    public static Task<DefenderResult> ScanAsync(string path, CancellationToken ct) => throw new NotImplementedException("Engine");
}
