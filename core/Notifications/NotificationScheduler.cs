/*
 * Posts timed notices through the notification service and spaces each one out by its key's
 * last-sent time. Start creates a timer that first fires after FirstDelay and then every Period,
 * and a busy flag keeps ticks from overlapping. Each tick posts the welcome once, then checks
 * signatures, integrity, security status, the weekly report, tips and a promotion. Each check has
 * its own interval, and some also wait for an installation age measured from the welcome. All data
 * comes from constructor delegates; the only state held here is the timer and the busy flag.
 */
using SecManager.Core.Events;
using SecManager.Core.Licensing;
using SecManager.Core.Security;

namespace SecManager.Core.Notifications;

/// <summary>Zeitgesteuerte Hinweise (Willkommen, Signaturen, Integrität, Sicherheitsstatus, Wochenbericht, Tipps).</summary>
public sealed class NotificationScheduler : IDisposable
{
    /// <summary>
    /// Each pair holds the tip text and the page it points to; TickAsync picks one by date.
    /// </summary>
    private static readonly (string Text, string Target)[] Tips =
    [
        ("Strg+Alt+S öffnet das Sicherheits-Cockpit aus jedem Programm heraus.", "Sicherheits-Cockpit"),
        ("Der Datenschutz-Check findet IBANs, Passwörter und Ausweisnummern in Dokumenten, bevor Sie sie weitergeben.", "Datenschutz-Check"),
        ("„Nicht stören“ im Tray-Menü hält Popups zurück; die Mitteilungen bleiben hier gesammelt.", "Mitteilungen"),
        ("Der Dateifinder durchsucht auch den Text von PDF- und Office-Dokumenten.", "Dateifinder"),
        ("Eine Integritätsprüfung legt eine Grundlinie an; spätere Läufe zeigen jede Änderung an Autostart, Diensten und Konten.", "Integrität"),
        ("Mit Strg+Alt+P öffnen Sie den PDF-Werkzeugkasten.", "PDF-Werkzeugkasten"),
    ];

    private readonly NotificationService _notes;
    private readonly EventLog _events;
    private readonly Func<bool> _signaturesLoaded;
    private readonly Func<DateTime?> _signaturesNewest, _lastIntegrityRun;
    private readonly Func<Task<IReadOnlyList<StatusItem>>> _securityStatus;
    private readonly Func<bool> _isPro;
    private readonly Func<int?> _complianceScore;
    private Timer? _timer;
    /// <summary>
    /// 1 while a tick runs, 0 otherwise; set and cleared atomically.
    /// </summary>
    private int _busy;

    /// <summary>Erster Lauf erst nach dem Start des Programms (Signaturen laden noch, der Update-Hinweis
    /// prüft vorher „welcome“), danach stündlich. Tests verkürzen beides.</summary>
    internal TimeSpan FirstDelay { get; set; } = TimeSpan.FromMinutes(5);
    internal TimeSpan Period { get; set; } = TimeSpan.FromHours(1);

    public NotificationScheduler(NotificationService notifications, EventLog events, Func<bool> signaturesLoaded,
        Func<DateTime?> signaturesNewest, Func<DateTime?> lastIntegrityRun,
        Func<Task<IReadOnlyList<StatusItem>>> securityStatus, Func<bool> isPro, Func<int?> complianceScore)
    {
        (_notes, _events, _signaturesLoaded, _signaturesNewest, _lastIntegrityRun) =
            (notifications, events, signaturesLoaded, signaturesNewest, lastIntegrityRun);
        (_securityStatus, _isPro, _complianceScore) = (securityStatus, isPro, complianceScore);
    }

    /// <summary>
    /// ??= makes a second Start keep the existing timer.
    /// </summary>
    public void Start() => _timer ??= new Timer(_ => _ = TickAsync(), null, FirstDelay, Period);

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Ein Durchgang: jeder Hinweis höchstens einmal je Abstand (über LastSent seines Schlüssels).</summary>
    internal async Task TickAsync()
    {
        // A tick that arrives while another still runs returns without doing anything.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var now = _notes.Now();
            // A key never sent is due, because now minus null is null, the comparison is false,
            // and the negation is true. Example: sent 20 hours ago with one day gives 20h < 24h,
            // so not due.
            bool Due(string key, double days) => !(now - _notes.LastSent(key) < TimeSpan.FromDays(days));

            if (_notes.LastSent("welcome") is null)
                _notes.Notify("welcome", NotifyKind.Welcome, EventLevel.Info, "Willkommen bei NEMESIS Shield",
                    "Die Übersicht zeigt den Zustand dieses PCs auf einen Blick. Warnungen, Statushinweise, der Wochenbericht und Tipps erscheinen hier unter „Mitteilungen“.",
                    "Übersicht");
            // Age of the installation, counted from the welcome notice.
            var age = now - (_notes.LastSent("welcome") ?? now);

            // A key counts as sent only when Notify is called. If nothing is wrong, this check
            // therefore repeats on every tick.
            if (Due("signatures", 1))
            {
                var newest = _signaturesNewest();
                if (!_signaturesLoaded())
                    _notes.Notify("signatures", NotifyKind.Status, EventLevel.Warning, "Keine Signaturen geladen",
                        "Die NEMESIS Engine prüft Dateien nur mit der Heuristik. Bitte die Signaturen aktualisieren.", "Dateiwächter");
                else if (newest is { } n && now - n > TimeSpan.FromDays(14))
                    _notes.Notify("signatures", NotifyKind.Status, EventLevel.Warning, "Signaturen veraltet",
                        $"Die neuesten Signaturen sind vom {n:dd.MM.yyyy} ({(int)(now - n).TotalDays} Tage alt). Bitte aktualisieren.", "Dateiwächter");
            }

            if (Due("integrity", 7))
            {
                var last = _lastIntegrityRun();
                // With no run recorded, "last" falls back to the welcome time, so the notice first
                // appears seven days after installation. Example: welcome 3 days ago gives 3 days,
                // so nothing is posted.
                if (now - (last ?? now - age) > TimeSpan.FromDays(7))
                    _notes.Notify("integrity", NotifyKind.Status, EventLevel.Info, "Integrität länger nicht geprüft",
                        last is { } l ? $"Die letzte Integritätsprüfung war am {l:dd.MM.yyyy}. Eine neue Prüfung zeigt Änderungen an Autostart, Diensten und Konten."
                                      : "Es wurde noch keine Integritätsprüfung durchgeführt. Die erste legt die Grundlinie an.", "Integrität");
            }

            if (Due("status", 1))
            {
                IReadOnlyList<StatusItem> items;
                // If the status provider fails, that counts as no open items, and nothing is
                // posted.
                try { items = await _securityStatus(); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { items = []; }
                var bad = items.Where(i => i.Health is Health.Critical or Health.Warning).ToList();
                if (bad.Count > 0)
                {
                    var critical = bad.Any(i => i.Health == Health.Critical);
                    _notes.Notify("status", critical ? NotifyKind.Security : NotifyKind.Status,
                        critical ? EventLevel.Critical : EventLevel.Warning, $"Sicherheitsstatus: {bad.Count} Punkt(e) offen",
                        string.Join("\n", bad.Select(i => $"{i.Area}: {i.Summary}")), "Sicherheits-Cockpit");
                }
            }

            // The weekly report starts once the installation is a week old.
            if (age >= TimeSpan.FromDays(7) && Due("report", 7)) Report(now);

            if (age >= TimeSpan.FromDays(1) && Due("tip", 3))
            {
                // The tip changes every three days. Example: day 20000 divided by 3 is 6666, and
                // 6666 % 6 = 0, so the first tip is shown.
                var (text, target) = Tips[(int)(now.Ticks / TimeSpan.TicksPerDay / 3 % Tips.Length)];
                _notes.Notify("tip", NotifyKind.Tip, EventLevel.Info, "Tipp", text, target);
            }

            // Non-Pro users get the promotion at most every 30 days, starting after the first
            // week.
            if (age >= TimeSpan.FromDays(7) && !_isPro() && Due("promo", 30))
                _notes.Notify("promo", NotifyKind.Promo, EventLevel.Info, "NEMESIS Shield " + Tiers.Pro.Name,
                    $"Für {Tiers.Pro.Price}: dauerhafte Überwachung, erweiterte Signaturen, Autopilot, Tresor und mehr.", "Lizenz");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Logged at Info level, which is below the Warning level that the notification service
            // turns into notices.
            _events.Write(EventLevel.Info, "Mitteilungen", "Geplante Hinweise konnten nicht erstellt werden.", ex.Message);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>Wochenbericht aus dem Ereignisprotokoll der letzten sieben Tage.</summary>
    private void Report(DateTime now)
    {
        // Counts come from at most the 2000 most recent log entries, filtered to the last seven
        // days.
        var week = _events.Recent(2000).Where(e => e.Time >= now.AddDays(-7)).ToList();
        var lines = new List<string>
        {
            $"{week.Count(e => e.Level == EventLevel.Critical)} kritische Ereignisse, {week.Count(e => e.Level == EventLevel.Warning)} Warnungen, {week.Count} Ereignisse insgesamt.",
            // The message is composed, so the page can't translate it whole: its fixed lines are translated here.
            _signaturesNewest() is { } s ? $"Signaturen vom {s:dd.MM.yyyy}." : Loc.T("Signaturen: kein Stand bekannt."),
            _lastIntegrityRun() is { } i ? $"Letzte Integritätsprüfung: {i:dd.MM.yyyy}." : Loc.T("Noch keine Integritätsprüfung."),
        };
        // The compliance line is added only when a score exists.
        if (_complianceScore() is { } score) lines.Add($"Compliance: {score} %.");
        _notes.Notify("report", NotifyKind.Report, EventLevel.Info, "Wochenbericht", string.Join("\n", lines), "Ereignisse");
    }
}
