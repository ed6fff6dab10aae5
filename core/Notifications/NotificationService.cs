using System.Text.Json;
using System.Text.Json.Serialization;
using SecManager.Core.Events;

namespace SecManager.Core.Notifications;

public enum NotifyKind { Welcome, Security, Status, Report, Tip, Promo, AfterMeeting, Set, Info }

/// <summary>Eine Mitteilung an den Benutzer.</summary>
public sealed record UserNotification(string Key, NotifyKind Kind, EventLevel Level, string Title, string Message,
    string? Target, DateTime Time, DateTime? Expires, bool Read);

/// <summary>Mitteilungen mit Ungelesen-Zähler (notify-state.json).</summary>
public sealed class NotificationService
{
    private const int Keep = 200;
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly AppSettings _settings;
    private readonly string _path;
    private readonly Func<bool> _doNotDisturb;
    private readonly object _lock = new();
    private readonly List<UserNotification> _items = [];   // neueste zuerst
    private readonly Dictionary<string, DateTime> _sent = [];

    /// <summary>Uhr; Tests stellen sie vor.</summary>
    internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

    public NotificationService(AppSettings settings, string statePath, Func<bool> doNotDisturb)
    {
        (_settings, _path, _doNotDisturb) = (settings, statePath, doNotDisturb);
        try
        {
            if (File.Exists(statePath) && JsonSerializer.Deserialize<State>(File.ReadAllText(statePath), Json) is { } s)
            {
                _items.AddRange(s.Items ?? []);
                foreach (var (k, t) in s.Sent ?? []) _sent[k] = t;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>Neue Mitteilung; true = jetzt aufpoppen.</summary>
    public event Action<UserNotification, bool>? Posted;
    public int Unread { get { lock (_lock) return Live().Count(n => !n.Read); } }
    public EventLevel? UnreadWorst { get { lock (_lock) return Live().Where(n => !n.Read).Max(n => (EventLevel?)n.Level); } }
    public IReadOnlyList<UserNotification> Recent { get { lock (_lock) return Live().ToList(); } }

    /// <summary>Meldet etwas; ein Schlüssel ersetzt seine frühere Mitteilung. <paramref name="expiresAfter"/>
    /// null oder null Sekunden: bleibt stehen (Nachrichten des Masters); sonst verschwindet sie danach aus der Liste.</summary>
    public void Notify(string key, NotifyKind kind, EventLevel level, string title, string message,
        string? target = null, TimeSpan? expiresAfter = null, string? detail = null)
    {
        var now = Now();
        if (!string.IsNullOrWhiteSpace(detail)) message += "\n" + detail;
        // A kind switched off in the settings is kept in the list, but silently: read, no popup.
        var muted = !KindOn(kind);
        var n = new UserNotification(key, kind, level, title, message, target, now,
            expiresAfter > TimeSpan.Zero ? now + expiresAfter : null, muted);
        bool repeat;
        lock (_lock)
        {
            var i = _items.FindIndex(x => x.Key == key);
            // The same unread text again (e.g. a warning written about a failed popup) does not pop up again.
            repeat = i >= 0 && !_items[i].Read && _items[i].Message == message && !(_items[i].Expires <= now);
            if (i >= 0) _items.RemoveAt(i);
            _items.Insert(0, n);
            if (_items.Count > Keep) _items.RemoveRange(Keep, _items.Count - Keep);
            // Keys with '|' name one-off notices (ticks, GUIDs, event texts); only fixed keys are remembered for good.
            if (!key.Contains('|')) _sent[key] = now;
            Save();
        }
        Posted?.Invoke(n, !muted && !repeat && _settings.Notify.Popups && !_doNotDisturb());
    }

    /// <summary>Warnungen und kritische Ereignisse des Protokolls werden zu Mitteilungen.</summary>
    public void Attach(EventLog events) => events.Raised += e =>
    {
        if (e.Level < EventLevel.Warning) return;
        var critical = e.Level == EventLevel.Critical;
        Notify("event|" + e.Source + "|" + e.Message, critical ? NotifyKind.Security : NotifyKind.Status, e.Level,
            (critical ? "Kritisch: " : "Warnung: ") + e.Source, e.Message, "Ereignisse", null, e.Detail);
    };

    public void MarkAllRead()
    {
        lock (_lock)
        {
            for (int i = 0; i < _items.Count; i++) _items[i] = _items[i] with { Read = true };
            Save();
        }
    }

    /// <summary>Wann der Schlüssel zuletzt gemeldet wurde; null = nie.</summary>
    public DateTime? LastSent(string key)
    {
        lock (_lock)
            return _sent.TryGetValue(key, out var t) ? t : _items.FirstOrDefault(n => n.Key == key)?.Time;
    }

    private bool KindOn(NotifyKind kind)
    {
        var s = _settings.Notify;
        // Welcome, AfterMeeting, Set (licence, update, profile, Master) and Info (Autopilot) are status notices.
        return kind switch
        {
            NotifyKind.Security => s.Security,
            NotifyKind.Report => s.Report,
            NotifyKind.Tip => s.Tips,
            NotifyKind.Promo => s.Promo,
            _ => s.Status
        };
    }

    private IEnumerable<UserNotification> Live()
    {
        var now = Now();
        return _items.Where(n => !(n.Expires <= now));
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_path))!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(new State(Live().ToList(), _sent), Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record State(List<UserNotification>? Items, Dictionary<string, DateTime>? Sent);
}
