using SecManager.Core.Events;

namespace SecManager.Core.Siem;

/// <summary>SIEM-Anbindung.</summary>
public sealed class SiemSettings
{
    public static IReadOnlyList<string> Modes { get; } =
        ["Syslog (UDP)", "Syslog (TCP)", "Syslog (TLS)", "Splunk HEC", "Webhook (JSON)"];

    public bool Enabled { get; set; }
    public string Mode { get; set; } = "Syslog (UDP)";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 514;
    /// <summary>"CEF" oder "RFC5424".</summary>
    public string Format { get; set; } = "CEF";
    public string Url { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>"Info", "Warning" oder "Critical".</summary>
    public string MinLevel { get; set; } = "Warning";
}

/// <summary>Leitet Ereignisse an ein SIEM weiter.</summary>
public sealed class SiemForwarder : IDisposable
{
    public SiemForwarder(AppSettings settings, EventLog events, string dataDir, Func<bool> isBusiness, string version) =>
        throw new NotImplementedException("Siem");

    public long Sent => throw new NotImplementedException("Siem");
    public int Pending => throw new NotImplementedException("Siem");
    public string? LastError { get; private set; }
    public DateTime? LastSuccess { get; private set; }
    public Task<(bool Ok, string? Error)> SendTestAsync() => throw new NotImplementedException("Siem");
    public void Dispose() => throw new NotImplementedException("Siem");
}
