using SecManager.Core.Events;

namespace SecManager.Core.Monitoring;

/// <summary>Meldet regelmäßig den Zustand an eine Heartbeat-Adresse.</summary>
public sealed class HeartbeatService : IDisposable
{
    public HeartbeatService(AppSettings settings, EventLog events, Func<object> payload, Func<bool> isBusiness) =>
        throw new NotImplementedException("Monitoring");

    public string? LastError { get; private set; }
    public DateTime? LastSuccess { get; private set; }
    public Task<(bool Ok, string? Error)> SendAsync() => throw new NotImplementedException("Monitoring");
    public void Dispose() => throw new NotImplementedException("Monitoring");
}
