/*
 * Tests the notification service: posting, popup decisions, unread counts, expiry, persistence in
 * a state file and the bridge from the event log. Make builds a service on the temp folder's
 * settings and state file. It reads do-not-disturb from _dnd at call time and records every Posted
 * call with its popup flag. Tests move time through the service's Now delegate, so expiry is
 * checked without waiting.
 */
using SecManager.Core.Events;
using SecManager.Core.Notifications;

namespace SecManager.Core.Tests.Licensing;

public class NotificationTests
{
    /// <summary>
    /// Each entry is the posted notice plus whether it was shown as a popup.
    /// </summary>
    private readonly List<(UserNotification N, bool Popup)> _posted = [];
    private bool _dnd;

    private NotificationService Make(TempDir dir, AppSettings? s = null)
    {
        var n = new NotificationService(s ?? AppSettings.Load(dir.File("settings.json")), dir.File("notify-state.json"), () => _dnd);
        n.Posted += (x, p) => _posted.Add((x, p));
        return n;
    }

    [Fact]
    public void Notices_pop_up_replace_by_key_expire_as_asked_and_survive_a_restart()
    {
        using var dir = new TempDir();
        var now = new DateTime(2026, 12, 1, 9, 0, 0);
        var n = Make(dir);
        // Now closes over the local now, so moving now later moves the service's clock.
        n.Now = () => now;
        n.Notify("test|1", NotifyKind.Status, EventLevel.Info, "Test", "…", "Mitteilungen");
        n.Notify("master|1", NotifyKind.Set, EventLevel.Warning, "Master", "alt", expiresAfter: TimeSpan.Zero);
        // The same key again replaces the earlier notice, so one "Master" notice remains. With a
        // zero expiry it is still listed 11 seconds later.
        n.Notify("master|1", NotifyKind.Set, EventLevel.Warning, "Master", "neu", expiresAfter: TimeSpan.Zero);
        // Expires after 10 seconds, so advancing the clock by 11 drops it from Recent and from the
        // unread count.
        n.Notify("license", NotifyKind.Set, EventLevel.Critical, "Lizenz", "Free", "Lizenz", TimeSpan.FromSeconds(10));

        Assert.All(_posted, p => Assert.True(p.Popup));
        // Three unread rather than four because of the replacement, and the licence notice makes
        // the worst level Critical.
        Assert.Equal((3, EventLevel.Critical), (n.Unread, n.UnreadWorst));
        now = now.AddSeconds(11);
        // Recent lists newest first, so Master, posted after Test, comes first.
        Assert.Equal(["Master", "Test"], n.Recent.Select(x => x.Title));
        Assert.Equal((2, EventLevel.Warning), (n.Unread, n.UnreadWorst));
        n.MarkAllRead();
        Assert.Equal((0, null), (n.Unread, n.UnreadWorst));

        // A second service on the same state file reloads the notices with their read marks. A
        // year later both notices without expiry are still there, and LastSent still knows the
        // expired licence key.
        var again = Make(dir);
        again.Now = () => now.AddDays(365);
        Assert.Equal((2, 0), (again.Recent.Count, again.Unread));
        // Recent[1] is the older notice, the one for "test|1".
        Assert.Equal(again.Recent[1].Time, again.LastSent("test|1"));
        Assert.NotNull(again.LastSent("license"));
        // A key that was never posted gives null.
        Assert.Null(again.LastSent("welcome"));
    }

    [Theory]
    [InlineData("dnd", NotifyKind.Security, false)]
    [InlineData("popups", NotifyKind.Security, false)]
    [InlineData("security", NotifyKind.Security, true)]
    [InlineData("tips", NotifyKind.Tip, true)]
    [InlineData("promo", NotifyKind.Promo, true)]
    [InlineData("status", NotifyKind.Set, true)]
    public void Do_not_disturb_popups_off_and_muted_kinds_keep_the_popup_back(string off, NotifyKind kind, bool read)
    {
        using var dir = new TempDir();
        var s = AppSettings.Load(dir.File("settings.json"));
        // Each row switches off exactly one thing, either do-not-disturb or one settings switch.
        _dnd = off == "dnd";
        (s.Notify.Popups, s.Notify.Security, s.Notify.Tips, s.Notify.Promo, s.Notify.Status) =
            (off != "popups", off != "security", off != "tips", off != "promo", off != "status");
        var n = Make(dir, s);

        // Critical level, so only the row's switch can hold the popup back.
        n.Notify("k", kind, EventLevel.Critical, "T", "M");

        // Posted still fires exactly once, only without a popup.
        Assert.False(Assert.Single(_posted).Popup);
        // DND or popups off: the notice waits unread; a muted kind is filed as read.
        Assert.Equal(read ? 0 : 1, n.Unread);
        Assert.Single(n.Recent);
    }

    [Fact]
    public void Warnings_and_critical_events_become_notices_and_a_repeat_does_not_pop_up_again()
    {
        using var dir = new TempDir();
        var n = Make(dir);
        var log = new EventLog(dir.File("events.jsonl"));
        // Attach subscribes the service to events written to this log.
        n.Attach(log);

        // Info events make no notice, while the critical event and both warnings each reach
        // Posted.
        log.Write(EventLevel.Info, "Engine", "bereit");
        log.Write(EventLevel.Critical, "Dateiwächter", @"C:\x\eicar.com", "EICAR-Test");
        log.Write(EventLevel.Warning, "Popup", "fehlgeschlagen");
        log.Write(EventLevel.Warning, "Popup", "fehlgeschlagen");

        // The identical repeat warning is posted again without a popup and does not push the
        // unread count above two.
        Assert.Equal([true, true, false], _posted.Select(p => p.Popup));
        var c = _posted[0].N;
        // A critical event becomes a Security notice aimed at the events page whose message
        // includes the event detail; a warning becomes a Status notice.
        Assert.Equal((NotifyKind.Security, EventLevel.Critical, "Ereignisse"), (c.Kind, c.Level, c.Target));
        Assert.Contains("EICAR-Test", c.Message);
        Assert.Equal(NotifyKind.Status, _posted[1].N.Kind);
        Assert.Equal((2, EventLevel.Critical), (n.Unread, n.UnreadWorst));
    }
}
