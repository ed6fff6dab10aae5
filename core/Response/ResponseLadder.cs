using SecManager.Core.Backup;
using SecManager.Core.Detection;
using SecManager.Core.Events;

namespace SecManager.Core.Response;

public enum ResponseStage { Warnung, Prozess, NetzwerkProgramm, Netzwerk, Rollback }

public sealed record StageInfo(ResponseStage Stage, string Title, string What, string Consequence, string Undo);
public sealed record ProcessCandidate(string Name, int Pid, string Path, string Reason);
public sealed record MeasureResult(bool Ok, string Message);
public sealed record ActiveMeasure(string Id, DateTime Time, ResponseStage Stage, string Description, string Target);

/// <summary>Gestaffelte Reaktion auf einen Angriff; jede Stufe nur nach Bestätigung und zurücknehmbar.</summary>
public sealed class ResponseLadder
{
    public ResponseLadder(EventLog events, string dataDir, SelfElevatingRunner runner, BackupService backup,
        object? processes, object? network, Func<ResponseSettings> settings) =>
        throw new NotImplementedException("Response");

    public static IReadOnlyList<StageInfo> Stages => throw new NotImplementedException("Response");
    public event Action? Changed;
    public IReadOnlyList<ActiveMeasure> Active => throw new NotImplementedException("Response");

    public IReadOnlyList<ProcessCandidate> Candidates(DetectionAlert alert) => throw new NotImplementedException("Response");
    public MeasureResult Pause(ProcessCandidate candidate, string by) => throw new NotImplementedException("Response");
    public MeasureResult Terminate(ProcessCandidate candidate, string by) => throw new NotImplementedException("Response");
    public MeasureResult BlockProgram(string exe, string by) => throw new NotImplementedException("Response");
    public IReadOnlyList<string> NetworkAdapters() => throw new NotImplementedException("Response");
    public MeasureResult DisableNetwork(IReadOnlyList<string> adapters, string by) => throw new NotImplementedException("Response");
    public BackupGeneration? RollbackTarget(DetectionAlert alert) => throw new NotImplementedException("Response");
    public MeasureResult Rollback(DetectionAlert alert, string by) => throw new NotImplementedException("Response");
    public MeasureResult Undo(string id, string by) => throw new NotImplementedException("Response");
}
