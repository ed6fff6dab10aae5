using SecManager.Core.Ai;
using SecManager.Core.Compliance;
using SecManager.Core.Detection;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Response;

namespace SecManager.Core.Autopilot;

public enum AutopilotMode { Off, Observe, Active }

/// <summary>Was der Autopilot vom übrigen Programm braucht; Services füllt die Delegaten.</summary>
public sealed class AutopilotHost
{
    public Func<DateTime?> SignaturesNewest { get; set; } = () => null;
    public Func<Task<bool>> UpdateSignatures { get; set; } = () => Task.FromResult(false);
    public Func<IReadOnlyList<DetectionAlert>> OpenAlerts { get; set; } = () => [];
    public Func<IReadOnlyList<FileVerdict>> QuickScan { get; set; } = () => [];
    public Func<string, ExecutionResult> Quarantine { get; set; } = null!;
    public Func<string, ExecutionResult> RestoreQuarantine { get; set; } = null!;
    public Func<DetectionAlert, IReadOnlyList<ProcessCandidate>> Candidates { get; set; } = _ => [];
    public Func<ProcessCandidate, MeasureResult> Pause { get; set; } = null!;
    public Func<string, MeasureResult> UndoMeasure { get; set; } = null!;
    public Func<ProcessCandidate, MeasureResult> BlockProgram { get; set; } = null!;
    public Func<MeasureResult> CutNetwork { get; set; } = null!;
    public Func<IReadOnlyList<ActiveMeasure>> ActiveMeasures { get; set; } = () => [];
    public Func<bool> IsElevated { get; set; } = () => false;
    public Func<IReadOnlyList<CheckResult>> FixableFailures { get; set; } = () => [];
    public Func<CheckResult, (bool Ok, string Message)> Fix { get; set; } = null!;
    public Func<DateTime?> LastBackup { get; set; } = () => null;
    public Func<bool> BackupEnabled { get; set; } = () => false;
    public Func<bool> RunBackup { get; set; } = () => false;
    public Func<string, bool> RunIntegrity { get; set; } = _ => false;
    public Action<string, string, EventLevel> Notify { get; set; } = (_, _, _) => { };
}

/// <summary>Eine Entscheidung des Autopiloten (Protokollzeile).</summary>
public sealed class AutopilotDecision
{
    public string Id { get; set; } = "";
    public DateTime Time { get; set; }
    public string Mode { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string Result { get; set; } = "";
    public string? UndoKind { get; set; }
    public string? UndoData { get; set; }
    public bool Undone { get; set; }
}

/// <summary>Autopilot: hält die Sicherheit des Geräts aktiv aufrecht (experimentell, standardmäßig aus).</summary>
public sealed class AutopilotService : IDisposable
{
    public AutopilotService(Func<AppSettings> settings, EventLog events, string dataDir, AutopilotHost host) =>
        throw new NotImplementedException("Autopilot");

    public event Action? Changed;
    public Func<bool> Licensed { get; set; } = () => false;
    public string StatusText => throw new NotImplementedException("Autopilot");
    public DateTime? LastCycle => throw new NotImplementedException("Autopilot");
    public int ActionsLastHour => throw new NotImplementedException("Autopilot");
    public IReadOnlyList<AutopilotDecision> Decisions => throw new NotImplementedException("Autopilot");

    public void Start() => throw new NotImplementedException("Autopilot");
    public void Restart() => throw new NotImplementedException("Autopilot");
    public Task Tick() => throw new NotImplementedException("Autopilot");
    public void Pause(TimeSpan duration) => throw new NotImplementedException("Autopilot");
    public MeasureResult Undo(string id) => throw new NotImplementedException("Autopilot");
    public void Dispose() => throw new NotImplementedException("Autopilot");
}
