using SecManager.Core.Backup;
using SecManager.Core.Detection;
using SecManager.Core.Events;

namespace SecManager.Core.Forensics;

public sealed class EvidenceOptions
{
    public bool IncludeOriginals { get; set; }
}

public sealed record EvidenceResult(int Samples, int EncryptedFound, int Notes, string ZipPath, string ZipSha256,
    IReadOnlyList<string> Warnings);

/// <summary>Beweispaket zu einer Warnung.</summary>
public sealed class EvidenceCollector
{
    public EvidenceCollector(Func<AppSettings> settings, EventLog events, string dataDir, BackupService backup,
        Func<string, string>? scrub, string version) => throw new NotImplementedException("Forensics");

    public EvidenceResult Collect(DetectionAlert alert, string dir, EvidenceOptions options) =>
        throw new NotImplementedException("Forensics");
}
