/*
 * Tests the notification scheduler, which on each tick works out which scheduled notices are due
 * from state read through delegates. Make gives it the _now field as its clock and writes one
 * critical log event for reports to count. It also passes delegates for loaded signatures, the
 * newest signature time, a null value, the status reader, the Pro flag and a fixed compliance
 * value of 87. Every posted notice lands in _posted in order, so tests compare the keys a tick
 * produced.
 */
using SecManager.Core.Events;
using SecManager.Core.Notifications;
using SecManager.Core.Security;

namespace SecManager.Core.Tests.Licensing;

public class SchedulerTests
{
    private DateTime _now = new(2026, 12, 1, 9, 0, 0);
    private readonly List<UserNotification> _posted = [];

    private (NotificationService, NotificationScheduler) Make(TempDir dir, bool loaded, DateTime? newest,
        Func<Task<IReadOnlyList<StatusItem>>> status, bool isPro = false)
    {
        var notes = new NotificationService(AppSettings.Load(dir.File("settings.json")), dir.File("notify-state.json"), () => false)
            { Now = () => _now };
        notes.Posted += (n, _) => _posted.Add(n);
        var log = new EventLog(dir.File("events.jsonl"));
        log.Write(EventLevel.Critical, "Dateiwächter", "Fund");
        return (notes, new NotificationScheduler(notes, log, () => loaded, () => newest, () => null, status, () => isPro, () => 87));
    }

    /// <summary>
    /// Builds one status item per health value, with area names taken from
    /// SecurityStatusService.Areas by position. For example, Status(Good, Critical) gives area 0
    /// Good with "Zustand 0" and area 1 Critical with "Zustand 1".
    /// </summary>
    private static Func<Task<IReadOnlyList<StatusItem>>> Status(params Health[] h) => () => Task.FromResult<IReadOnlyList<StatusItem>>(
        h.Select((x, i) => new StatusItem(SecurityStatusService.Areas[i], x, "Zustand " + i, null)).ToList());

    [Fact]
    public async Task First_run_welcomes_and_reports_missing_signatures_and_status_problems_once()
    {
        using var dir = new TempDir();
        // No signatures loaded and no newest time, so the first tick welcomes, reports missing
        // signatures and reports the bad areas.
        var (notes, s) = Make(dir, false, null, Status(Health.Good, Health.Critical, Health.Warning, Health.Unknown));
        await s.TickAsync();
        // The second tick posts nothing new, so each notice comes only once.
        await s.TickAsync();

        Assert.Equal(["welcome", "signatures", "status"], _posted.Select(n => n.Key));
        Assert.Equal((NotifyKind.Security, EventLevel.Critical), (_posted[2].Kind, _posted[2].Level));
        // Only Critical and Warning areas are listed, as "area: summary" lines; Good and Unknown
        // are left out, and the notice takes the worst level.
        Assert.Equal("Firewall: Zustand 1\nLaufwerksverschlüsselung: Zustand 2", _posted[2].Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task After_a_week_come_report_tip_integrity_and_for_Free_the_Pro_hint(bool isPro)
    {
        using var dir = new TempDir();
        // Signatures are loaded but 20 days old, and after the 8-day jump they are 28 days old.
        var (_, s) = Make(dir, true, _now.AddDays(-20), Status(Health.Good), isPro);
        await s.TickAsync();
        // Drops the first tick's notices so only those due a week later are checked.
        _posted.Clear();
        _now = _now.AddDays(8);
        await s.TickAsync();

        string[] keys = ["signatures", "integrity", "report", "tip", "promo"];
        // Pro installations get the first four keys, and Free ones also get "promo".
        Assert.Equal(isPro ? keys[..4] : keys, _posted.Select(n => n.Key));
        Assert.Contains("28 Tage alt", _posted[0].Message);
        // The one critical event is the one Make wrote.
        Assert.Contains("1 kritische Ereignisse", _posted[2].Message);
        Assert.Contains("Compliance: 87 %", _posted[2].Message);
    }

    [Fact]
    public async Task Start_runs_on_its_timer_and_a_failing_status_read_costs_no_notice()
    {
        using var dir = new TempDir();
        // The status read throws on every call.
        var (notes, s) = Make(dir, true, _now, () => throw new InvalidOperationException("WMI"));
        var first = new TaskCompletionSource();
        notes.Posted += (_, _) => first.TrySetResult();
        // A zero first delay makes the timer tick right after Start.
        s.FirstDelay = TimeSpan.Zero;
        s.Start();
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        s.Dispose();
        // After Dispose, a manual tick still completes without throwing. The failing status read
        // adds nothing and welcome is not repeated, so exactly one notice remains.
        await s.TickAsync();
        Assert.Equal("welcome", Assert.Single(notes.Recent).Key);
    }

    [Fact]
    public async Task Every_windows_area_comes_back_and_off_Windows_says_why_it_is_unknown()
    {
        // Reads the real system. The area order is checked everywhere, and off Windows every area
        // must be Unknown with a summary mentioning Windows.
        var items = await new SecurityStatusService().GetStatusAsync();
        Assert.Equal(["Virenschutz", "Firewall", "Laufwerksverschlüsselung", "Updates", "Netzwerk"], items.Select(i => i.Area));
        if (OperatingSystem.IsWindows()) return;
        Assert.All(items, i => Assert.True(i.Health == Health.Unknown && i.Summary.Contains("Windows")));
    }
}
