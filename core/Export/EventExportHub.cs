using SecManager.Core.Events;

namespace SecManager.Core.Export;

/// <summary>Export-Schnittstelle: schreibt Ereignisse als JSON- und/oder Syslog-Zeilen in einen Ordner.</summary>
public sealed class EventExportHub : IDisposable
{
    public EventExportHub(Func<ExportSettings> settings, string dataDir, string machine, string version) =>
        throw new NotImplementedException("Export");

    public string Directory => throw new NotImplementedException("Export");
    public void Attach(EventLog events) => throw new NotImplementedException("Export");
    public void Dispose() => throw new NotImplementedException("Export");
}
