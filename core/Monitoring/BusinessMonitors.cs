using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Siem;

namespace SecManager.Core.Monitoring;

/// <summary>Ein gesehenes Wechsellaufwerk (Zeile der Tabelle).</summary>
public sealed record UsbDrive(DateTime Zeit, string Laufwerk, string Bezeichnung, string Ergebnis);

/// <summary>USB-Überwachung.</summary>
public sealed class UsbWatcher
{
    public IReadOnlyList<UsbDrive> Seen => throw new NotImplementedException("Monitoring");
}

/// <summary>Business-Überwachung: SIEM, Heartbeat, USB- und Ransomware-Wache.</summary>
public sealed class BusinessMonitors : IDisposable
{
    public BusinessMonitors(AppSettings settings, ScanEngine engine, EventLog events, SiemForwarder siem,
        HeartbeatService heartbeat, Func<bool> isBusiness) => throw new NotImplementedException("Monitoring");

    public SiemForwarder Siem => throw new NotImplementedException("Monitoring");
    public HeartbeatService Heartbeat => throw new NotImplementedException("Monitoring");
    public UsbWatcher Usb => throw new NotImplementedException("Monitoring");
    public void Restart() => throw new NotImplementedException("Monitoring");
    public void Dispose() => throw new NotImplementedException("Monitoring");
}
