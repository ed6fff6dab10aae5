using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Integrity;

namespace SecManager.Core.Monitoring;

/// <summary>Dauerhafte Überwachung: Integritätsläufe, Download-Prüfung, Signatur-Updates.</summary>
public sealed class MonitorService : IDisposable
{
    public MonitorService(AppSettings settings, ScanEngine engine, IntegrityService integrity, EventLog events, Func<bool> isPro) =>
        throw new NotImplementedException("Monitoring");

    public Action? AfterIntegrity { get; set; }
    public bool Running => throw new NotImplementedException("Monitoring");
    public DateTime? LastIntegrityRun => throw new NotImplementedException("Monitoring");
    public void Start() => throw new NotImplementedException("Monitoring");
    public void Restart() => throw new NotImplementedException("Monitoring");
    public Task RunIntegrityAsync() => throw new NotImplementedException("Monitoring");
    public Task<bool> UpdateSignaturesAsync() => throw new NotImplementedException("Monitoring");
    public void Dispose() => throw new NotImplementedException("Monitoring");
}
