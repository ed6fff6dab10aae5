using SecManager.Core.Events;

namespace SecManager.Core.Ai;

public enum ActionType { Notify, CheckFile, QuarantineFile, TerminateProcess, RestrictUsb, IsolateNetwork }
public enum Decision { Blocked, NotifyOnly, ApprovalNeeded, HigherLevel }
public enum FindingSeverity { Info, Low, Medium, High, Critical }
public enum ProposalStatus { Open, Executed, Rejected, Expired }
public enum AiOutcome { Ok, Skipped, Disabled, NoKey, LimitReached, Failed, InvalidResponse }

public sealed record ProposedAction(ActionType Type, string Target, string Reason);
public sealed record ActionDecision(ProposedAction Action, Decision Decision, string Reason);

/// <summary>Einordnung durch die KI.</summary>
public sealed record AiFinding(string Title, FindingSeverity Severity, double Confidence, string Summary,
    IReadOnlyList<string> EvidenceIds, IReadOnlyList<ProposedAction> Actions);

/// <summary>Vorschlag mit einer Entscheidung je Maßnahme.</summary>
public sealed class Proposal
{
    public string Id { get; set; } = "";
    public DateTime Created { get; set; }
    public DateTime Expires { get; set; }
    public AiFinding Finding { get; set; } = null!;
    public ProposalStatus Status { get; set; }
    public List<ActionDecision> Decisions { get; set; } = new();
}

public sealed record AnalysisResult(AiOutcome Outcome, Proposal? Proposal, string Message);
public sealed record ApprovalResult(bool Ok, string Message);

/// <summary>KI-Assistent: ordnet auffällige Ereignisse ein und schlägt Maßnahmen vor.</summary>
public sealed class AiService
{
    public AiService(Func<AppSettings> settings, EventLog events, string dataDir, IAiProvider? provider,
        ApiKeyStore? key, ResponseExecutor? executor, Func<DateTime>? clock, Func<IReadOnlyList<SecurityEvent>>? source,
        Func<bool> isLicensed) => throw new NotImplementedException("Ai");

    public event Action? Changed;
    public ApiKeyStore Key => throw new NotImplementedException("Ai");
    public UsageLedger Ledger => throw new NotImplementedException("Ai");
    public AuditLog Audit => throw new NotImplementedException("Ai");
    public Pseudonymizer Pseudonymizer => throw new NotImplementedException("Ai");
    public IReadOnlyList<Proposal> Proposals => throw new NotImplementedException("Ai");

    public void StartAuto() => throw new NotImplementedException("Ai");
    public AiSettings Effective() => throw new NotImplementedException("Ai");
    public Task<AnalysisResult> AnalyzeAsync(CancellationToken ct) => throw new NotImplementedException("Ai");
    public ApprovalResult Approve(string id, int index, string user, bool dryRun) => throw new NotImplementedException("Ai");
    public void Reject(string id, string user) => throw new NotImplementedException("Ai");
}

/// <summary>API-Schlüssel, mit Windows-Datenschutz abgelegt.</summary>
public sealed class ApiKeyStore
{
    public bool Has => throw new NotImplementedException("Ai");
    public string? Get() => throw new NotImplementedException("Ai");
    public void Set(string key) => throw new NotImplementedException("Ai");
    public void Clear() => throw new NotImplementedException("Ai");
}

/// <summary>Aufrufe und Token des laufenden Monats.</summary>
public sealed class UsageLedger
{
    public int Calls => throw new NotImplementedException("Ai");
    public long InputTokens => throw new NotImplementedException("Ai");
    public long OutputTokens => throw new NotImplementedException("Ai");
    public decimal CostEur(AiSettings settings) => throw new NotImplementedException("Ai");
    public void Record(int inputTokens, int outputTokens) => throw new NotImplementedException("Ai");
}

public sealed record AuditEntry(int Seq, DateTime TimeUtc, string Kind, string Data, string Prev, string Hash);

/// <summary>Protokoll mit Hash-Kette (Manipulationserkennung).</summary>
public sealed class AuditLog
{
    public void Append(string kind, object data) => throw new NotImplementedException("Ai");
    public int? Verify() => throw new NotImplementedException("Ai");
    public IReadOnlyList<AuditEntry> ReadAll() => throw new NotImplementedException("Ai");
    public string Export() => throw new NotImplementedException("Ai");
}

/// <summary>Ersetzt Namen, Adressen und Schlüssel vor dem Senden.</summary>
public sealed class Pseudonymizer
{
    public string Resolve(string text) => throw new NotImplementedException("Ai");
}
