using SecManager.Core.Events;
using SecManager.Core.Response;

namespace SecManager.Core.Detection;

/// <summary>Schwere einer Warnung; geordnet, damit „schlimmer“ größer ist.</summary>
public enum AlertSeverity { Niedrig, Mittel, Hoch, Gefahr }
public enum AlertStatus { Neu, Gesehen, Bearbeitet, Ignoriert }
public enum MeasureKind { CheckFile, Quarantine, KillProcess, QuickScan }

/// <summary>Gegenmaßnahme zu einer Warnung (Schaltfläche der Seite).</summary>
public sealed record Measure(MeasureKind Kind, string Target, string Title, string Tip);

public sealed record DefenderStatus(bool Known, bool Active, bool RealTime, bool ServiceEnabled, int SignatureAgeDays);

/// <summary>Warnung der Angriffserkennung.</summary>
public sealed class DetectionAlert
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public AlertSeverity Severity { get; set; }
    public AlertStatus Status { get; set; }
    public DateTime FirstTime { get; set; }
    public DateTime LastTime { get; set; }
    public double Score { get; set; }
    public List<string> Reasons { get; set; } = new();
    public List<string> Actions { get; set; } = new();
    public List<string> EvidenceTexts { get; set; } = new();
}

/// <summary>Angriffserkennung: feste Regeln über Ereignisse und Windows-Protokolle.</summary>
public sealed class DetectionService : IDisposable
{
    public DetectionService(Func<AppSettings> settings, EventLog events, string dataDir, Func<string, string?> scanForMeasure) =>
        throw new NotImplementedException("Detection");

    public event Action? Changed;
    public IReadOnlyList<DetectionAlert> Alerts => throw new NotImplementedException("Detection");
    public int OpenCount => throw new NotImplementedException("Detection");
    public AlertSeverity? WorstOpen => throw new NotImplementedException("Detection");
    public DateTime? LastRun => throw new NotImplementedException("Detection");
    public DefenderStatus DefenderState => throw new NotImplementedException("Detection");

    public static string SeverityName(AlertSeverity severity) => throw new NotImplementedException("Detection");
    public void Start() => throw new NotImplementedException("Detection");
    public IReadOnlyList<DetectionAlert> RunOnce() => throw new NotImplementedException("Detection");
    public void SetStatus(string id, AlertStatus status) => throw new NotImplementedException("Detection");
    public IReadOnlyList<Measure> MeasuresFor(DetectionAlert alert) => throw new NotImplementedException("Detection");
    public MeasureResult Apply(string id, Measure measure, string user) => throw new NotImplementedException("Detection");
    public VectorReport AnalyzeVector(string id) => throw new NotImplementedException("Detection");
    public void Dispose() => throw new NotImplementedException("Detection");
}
