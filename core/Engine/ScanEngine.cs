namespace SecManager.Core.Engine;

public enum Verdict { Clean, Suspicious, Malicious }

/// <summary>Befund zu einer Datei (bei Archiven „archiv!eintrag“).</summary>
public sealed record FileVerdict(string Path, Verdict Verdict, int Score, string Summary);

public sealed record ScanReport(IReadOnlyList<FileVerdict> Findings, IReadOnlyList<string> Skipped, int FilesScanned, bool Complete)
{
    public int MaliciousCount => Findings.Count(f => f.Verdict == Verdict.Malicious);
    public int SuspiciousCount => Findings.Count(f => f.Verdict == Verdict.Suspicious);
}

/// <summary>NEMESIS Engine: prüft Dateien mit Signaturen und Heuristiken.</summary>
public sealed class ScanEngine
{
    public SignatureStore Signatures { get; } = new();

    public void LoadSignatures(string? dir = null) => throw new NotImplementedException("Engine");

    public ScanReport Scan(IEnumerable<string> paths, IProgress<string>? progress = null, CancellationToken ct = default) =>
        throw new NotImplementedException("Engine");

    public IReadOnlyList<FileVerdict> ScanFile(string path, List<string> incomplete, CancellationToken ct, out bool complete) =>
        throw new NotImplementedException("Engine");
}
