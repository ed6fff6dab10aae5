using SecManager.Core.Events;

namespace SecManager.Core.Backup;

/// <summary>Eine Sicherungsgeneration.</summary>
public sealed class BackupGeneration
{
    public string Id { get; set; } = "";
    public DateTime TimeUtc { get; set; }
    /// <summary>"manual", "scheduled", "alert" oder "autopilot".</summary>
    public string Kind { get; set; } = "manual";
    public int Files { get; set; }
    public int Stored { get; set; }
    public long Bytes { get; set; }
    public bool Complete { get; set; }
    public bool Verified { get; set; }
    public bool Rescue { get; set; }
}

public sealed record VerifyResult(string Id, bool Ok, string Message);
public sealed record IsolationInfo(bool Separate, string Description);

/// <summary>Versionierte lokale Sicherung mit Prüfsummen.</summary>
public sealed class BackupService : IDisposable
{
    public BackupService(Func<AppSettings> settings, EventLog events, string dataDir, WmiVssEngine vss) =>
        throw new NotImplementedException("Backup");

    public event Action? Changed;
    public Action<string>? MetadataExport { get; set; }
    public IReadOnlyList<BackupGeneration> Generations => throw new NotImplementedException("Backup");

    public void Start() => throw new NotImplementedException("Backup");
    public void Attach(EventLog events) => throw new NotImplementedException("Backup");
    public Task<BackupGeneration?> RunAsync(string trigger, string reason) => throw new NotImplementedException("Backup");
    public IReadOnlyList<VerifyResult> VerifyAll() => throw new NotImplementedException("Backup");
    public (int Count, string Folder) RestoreToFolder(string id, string dest) => throw new NotImplementedException("Backup");
    public bool PinRescue(string id) => throw new NotImplementedException("Backup");
    public string ExportRescueCopy(string id, string dest) => throw new NotImplementedException("Backup");
    public BackupGeneration? LastClean() => throw new NotImplementedException("Backup");
    public IsolationInfo Isolation() => throw new NotImplementedException("Backup");
    public void Dispose() => throw new NotImplementedException("Backup");
}
