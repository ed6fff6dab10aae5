using SecManager.Core.Events;
using SecManager.Core.Security;

namespace SecManager.Core.Notifications;

/// <summary>Zeitgesteuerte Hinweise (Willkommen, Signaturen, Integrität, Sicherheitsstatus, Wochenbericht, Tipps).</summary>
public sealed class NotificationScheduler : IDisposable
{
    public NotificationScheduler(NotificationService notifications, EventLog events, Func<bool> signaturesLoaded,
        Func<DateTime?> signaturesNewest, Func<DateTime?> lastIntegrityRun,
        Func<Task<IReadOnlyList<StatusItem>>> securityStatus, Func<bool> isPro, Func<int?> complianceScore) =>
        throw new NotImplementedException("Notifications");

    public void Start() => throw new NotImplementedException("Notifications");
    public void Dispose() => throw new NotImplementedException("Notifications");
}
