using SecManager.Core.Events;

namespace SecManager.Core.Notifications;

public enum NotifyKind { Welcome, Security, Status, Report, Tip, Promo, AfterMeeting, Set, Info }

/// <summary>Eine Mitteilung an den Benutzer.</summary>
public sealed record UserNotification(string Key, NotifyKind Kind, EventLevel Level, string Title, string Message,
    string? Target, DateTime Time, DateTime? Expires, bool Read);

/// <summary>Mitteilungen mit Ungelesen-Zähler (notify-state.json).</summary>
public sealed class NotificationService
{
    public NotificationService(AppSettings settings, string statePath, Func<bool> doNotDisturb) =>
        throw new NotImplementedException("Notifications");

    /// <summary>Neue Mitteilung; true = jetzt aufpoppen.</summary>
    public event Action<UserNotification, bool>? Posted;
    public int Unread => throw new NotImplementedException("Notifications");
    public EventLevel? UnreadWorst => throw new NotImplementedException("Notifications");
    public IReadOnlyList<UserNotification> Recent => throw new NotImplementedException("Notifications");

    public void Notify(string key, NotifyKind kind, EventLevel level, string title, string message,
        string? target = null, TimeSpan? expiresAfter = null, string? detail = null)
        => throw new NotImplementedException("Notifications");

    public void Attach(EventLog events) => throw new NotImplementedException("Notifications");
    public void MarkAllRead() => throw new NotImplementedException("Notifications");
    public DateTime? LastSent(string key) => throw new NotImplementedException("Notifications");
}
