namespace SecManager.Core.Integrity;

public enum Severity { Info, Warning, Critical }

/// <summary>Aufnahme des Systemzustands.</summary>
public sealed class IntegritySnapshot
{
    public DateTime Taken { get; set; }
    public Dictionary<string, string> Items { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>Abweichung von der Grundlinie (Zeile der Tabelle).</summary>
public sealed record IntegrityChange(string Bereich, string Eintrag, string Art, string Vorher, string Nachher, Severity Severity);
/// <summary>Risiko (Zeile der Tabelle).</summary>
public sealed record IntegrityRisk(string Bereich, string Befund, string Empfehlung, Severity Severity);

public sealed record IntegrityReport(IntegritySnapshot Current, DateTime? BaselineTaken, bool FirstRun,
    IReadOnlyList<IntegrityChange> Changes, IReadOnlyList<IntegrityRisk> Risks);

/// <summary>Integritätsprüfung gegen eine gespeicherte Grundlinie.</summary>
public sealed class IntegrityService
{
    public IntegrityService(string dataDir, Func<List<string>> watchFolders, Func<bool> isPro) =>
        throw new NotImplementedException("Integrity");

    public IntegritySnapshot? Baseline => throw new NotImplementedException("Integrity");
    public IntegrityReport? LastReport => throw new NotImplementedException("Integrity");
    public IntegrityReport Run() => throw new NotImplementedException("Integrity");
    public void AcceptAsBaseline(IntegritySnapshot snapshot) => throw new NotImplementedException("Integrity");
}
