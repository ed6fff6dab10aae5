using SecManager.Core.Ai;
using SecManager.Core.Autopilot;
using SecManager.Core.Compliance;
using SecManager.Core.Detection;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Notifications;
using SecManager.Core.Response;

namespace SecManager.Core.Tests.Autopilot;

public class AutopilotTests
{
    /// <summary>
    /// Active mode gets a consent stamp here because Active without ConsentAt only observes.
    /// Licensed is forced true so the licence gate never stops a tick.
    /// </summary>
    private static (AppSettings S, AutopilotService A) Make(TempDir dir, AutopilotHost host, AutopilotMode mode = AutopilotMode.Active)
    {
        var s = AppSettings.Load(dir.File("settings.json"));
        s.Autopilot.Mode = mode;
        s.Autopilot.ConsentAt = mode == AutopilotMode.Active ? DateTime.Now : null;
        var a = new AutopilotService(() => s, new EventLog(dir.File("events.jsonl")), dir.Path, host) { Licensed = () => true };
        return (s, a);
    }

    /// <summary>
    /// Each file is written first so it exists on disk. The scan calls every file malicious with
    /// score 100. Quarantine records the path and returns the undo token "t" plus the count, so the
    /// first move yields "t1".
    /// </summary>
    private static AutopilotHost Malware(List<string> moved, params string[] files)
    {
        foreach (var f in files) File.WriteAllText(f, "x");
        return new AutopilotHost
        {
            SignaturesNewest = () => DateTime.Now,
            QuickScan = () => files.Select(f => new FileVerdict(f, Verdict.Malicious, 100, "Test")).ToList(),
            Quarantine = p => { moved.Add(p); return new(true, "verschoben", "t" + moved.Count); }
        };
    }

    [Fact]
    public async Task Active_without_consent_only_observes_and_a_handled_file_is_not_taken_twice()
    {
        using var dir = new TempDir();
        var moved = new List<string>();
        var (s, a) = Make(dir, Malware(moved, dir.File("bad.exe")));
        // Clearing consent after Make leaves the mode Active but makes the first tick observe
        // only.
        s.Autopilot.ConsentAt = null;

        await a.Tick();
        // The observation is recorded as "Beobachten" and nothing is moved.
        Assert.Equal(("Beobachten", 0), (a.Decisions.Single().Mode, moved.Count));
        s.Autopilot.ConsentAt = DateTime.Now;
        await a.Tick();
        // A second consented tick must not quarantine the same file again, so moved holds it once.
        await a.Tick();

        Assert.Equal([dir.File("bad.exe")], moved);
        // A fresh service over the same folder reads the decisions back from disk, newest first.
        var again = Make(dir, new AutopilotHost()).A.Decisions;
        Assert.Equal(["Aktiv", "Beobachten"], again.Select(d => d.Mode));
        // ActionsLastHour counts only the real quarantine, not the earlier observation.
        Assert.Equal(("quarantine", "t1", 1), (again[0].UndoKind, again[0].UndoData, a.ActionsLastHour));
    }

    [Fact]
    public async Task A_decision_reaches_the_user_as_one_notice()
    {
        using var dir = new TempDir();
        var s = AppSettings.Load(dir.File("settings.json"));
        (s.Autopilot.Mode, s.Autopilot.ConsentAt) = (AutopilotMode.Active, DateTime.Now);
        var log = new EventLog(dir.File("events.jsonl"));
        var notes = new NotificationService(s, dir.File("notify-state.json"), () => false);
        notes.Attach(log);
        var host = Malware([], dir.File("bad.exe"));
        // As Services.Init joins them.
        host.Notify = (t, m, l) => notes.Notify("autopilot|" + t + "|" + DateTime.Now.Ticks, NotifyKind.Info, l, t, m, "Autopilot", TimeSpan.FromSeconds(5));
        await new AutopilotService(() => s, log, dir.Path, host) { Licensed = () => true }.Tick();
        // Exactly one notice, even though the same decision also goes through the event log that
        // notes is attached to.
        Assert.Single(notes.Recent, n => n.Message.Contains(dir.File("bad.exe")) && n.Message.Contains("verschoben"));
    }

    [Fact]
    public async Task Run_now_over_the_real_engine_observes_eicar_then_quarantines_it_and_undo_puts_it_back()
    {
        using var dir = new TempDir();
        var folder = Directory.CreateDirectory(dir.File("Downloads")).FullName;
        var eicar = Path.Combine(folder, "eicar.com");
        File.WriteAllText(eicar, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        var engine = new ScanEngine();
        engine.LoadSignatures(Directory.CreateDirectory(dir.File("sig")).FullName);
        AppSettings s = null!;
        // The lambda reads s only when called, and Make assigns s before any tick, so the null!
        // never reaches it.
        var ex = new ResponseExecutor(() => s.Ai, dir.File("quarantine"), null, scanForMeasure: _ => null);
        var host = new AutopilotHost
        {
            SignaturesNewest = () => DateTime.Now,
            QuickScan = () => engine.Scan([folder]).Findings,
            Quarantine = p => ex.Execute(new ProposedAction(ActionType.QuarantineFile, p, "Autopilot"), Decision.HigherLevel, false, "Autopilot", [p]),
            RestoreQuarantine = t => ex.Rollback(t)
        };
        (s, var a) = Make(dir, host, AutopilotMode.Observe);

        // In Observe the EICAR file is flagged and left in place, and the decision carries no
        // undo.
        await a.Tick();
        Assert.Equal((eicar, "Beobachten", null), (a.Decisions.Single().Target, a.Decisions[0].Mode, a.Decisions[0].UndoKind));
        Assert.True(File.Exists(eicar));
        (s.Autopilot.Mode, s.Autopilot.ConsentAt) = (AutopilotMode.Active, DateTime.Now);
        await a.Tick();
        Assert.False(File.Exists(eicar));
        // Undo goes through RestoreQuarantine. The tick after it must leave the restored file
        // alone.
        Assert.True(a.Undo(a.Decisions[0].Id).Ok);
        Assert.True(File.Exists(eicar));
        await a.Tick();
        Assert.True(File.Exists(eicar));
    }

    [Fact]
    public async Task The_hourly_limit_holds_back_further_actions_until_the_hour_is_over()
    {
        using var dir = new TempDir();
        var moved = new List<string>();
        var (s, a) = Make(dir, Malware(moved, dir.File("a"), dir.File("b"), dir.File("c")));
        // The limit is 2 while there are 3 files, so one file must wait.
        s.Autopilot.MaxActionsPerHour = 2;
        var now = DateTime.Now;
        // A fixed clock lets the test move the one-hour window itself.
        a.Now = () => now;

        await a.Tick();
        Assert.Equal((2, 2), (moved.Count, a.ActionsLastHour));
        Assert.Contains("Stundengrenze", a.StatusText);
        // After 61 minutes both earlier actions fall outside the hour, so the third file is moved.
        now = now.AddMinutes(61);
        await a.Tick();
        Assert.Equal(3, moved.Count);
    }

    [Theory]
    [InlineData("off"), InlineData("licence"), InlineData("pause")]
    public async Task Nothing_happens_when_off_unlicensed_or_paused(string gate)
    {
        using var dir = new TempDir();
        var scans = 0;
        var host = new AutopilotHost { QuickScan = () => { scans++; return []; } };
        // The other gates use Observe, which scans without consent, so only the gate under test
        // can stop the scan.
        var (s, a) = Make(dir, host, gate == "off" ? AutopilotMode.Off : AutopilotMode.Observe);
        if (gate == "licence") a.Licensed = () => false;
        if (gate == "pause") a.Pause(TimeSpan.FromHours(1));

        await a.Tick();
        Assert.Equal(0, scans);
        if (gate != "pause") return;
        // Pause persists PausedUntil to the settings file, about one hour ahead.
        Assert.True(AppSettings.Load(dir.File("settings.json")).Autopilot.PausedUntil > DateTime.Now.AddMinutes(59));
        // A clock past the pause end lets the next tick scan again.
        a.Now = () => DateTime.Now.AddMinutes(61);
        await a.Tick();
        Assert.Equal(1, scans);
    }

    [Theory]
    [InlineData(1, "pause")]
    [InlineData(2, "pause block")]
    [InlineData(3, "pause block net")]
    public async Task Open_serious_alerts_get_the_measures_their_level_allows_and_undo_reaches_the_ladder(int level, string expected)
    {
        using var dir = new TempDir();
        var calls = new List<string>();
        var active = new List<ActiveMeasure>();
        // Each measure is registered with the id what + "-id", which the undo at the end must
        // reach.
        MeasureResult Add(string what)
        {
            calls.Add(what);
            active.Add(new(what + "-id", DateTime.Now, ResponseStage.Prozess, what, "p"));
            return new(true, what);
        }
        DetectionAlert Al(string id, AlertSeverity v, AlertStatus st) => new() { Id = id, Severity = v, Status = st };
        var host = new AutopilotHost
        {
            OpenAlerts = () => [Al("a", AlertSeverity.Gefahr, AlertStatus.Gesehen), Al("b", AlertSeverity.Hoch, AlertStatus.Bearbeitet), Al("c", AlertSeverity.Mittel, AlertStatus.Neu)],
            Candidates = al => { calls.Add("candidates " + al.Id); return [new("evil", 42, dir.File("evil.exe"), "Test")]; },
            Pause = _ => Add("pause"),
            BlockProgram = _ => Add("block"),
            CutNetwork = () => Add("net"),
            ActiveMeasures = () => active.ToList(),
            UndoMeasure = id => { calls.Add("undo " + id); return new(true, "weiter"); }
        };
        var (s, a) = Make(dir, host);
        (s.Autopilot.Level, s.Autopilot.BlockPrograms, s.Autopilot.IsolateNetwork) = (level, true, true);

        await a.Tick();
        // The second tick must repeat no measure for the same alert.
        await a.Tick();
        // Level 1 only pauses, level 2 adds the program block, level 3 also cuts the network.
        Assert.Equal("candidates a " + expected, string.Join(" ", calls));
        var paused = a.Decisions.Single(d => d.Action == "Programm anhalten");
        Assert.True(a.Undo(paused.Id).Ok);
        Assert.Equal("undo pause-id", calls[^1]);
        Assert.True(a.Decisions.First(d => d.Id == paused.Id).Undone);
        // A decision that is already undone cannot be undone again.
        Assert.False(a.Undo(paused.Id).Ok);
    }

    [Fact]
    public async Task Old_signatures_a_stale_backup_and_gaps_are_handled_once_gaps_only_when_elevated()
    {
        using var dir = new TempDir();
        var calls = new List<string>();
        var elevated = false;
        var gap = new CheckResult(new CheckDef("fw", "Firewall", "Netz", ""), CheckStatus.Fail, "");
        var host = new AutopilotHost
        {
            SignaturesNewest = () => DateTime.Now.AddHours(-30),
            UpdateSignatures = () => { calls.Add("sig"); return Task.FromResult(true); },
            BackupEnabled = () => true,
            LastBackup = () => DateTime.Now.AddDays(-3),
            RunBackup = () => { calls.Add("backup"); return true; },
            IsElevated = () => elevated,
            FixableFailures = () => [gap],
            Fix = c => { calls.Add("fix " + c.Def.Id); return (true, "behoben"); }
        };
        var (s, a) = Make(dir, host);
        (s.Autopilot.Level, s.Autopilot.Harden) = (2, true);

        // The first tick runs without elevation, so the signatures (30 hours old) and the backup
        // (3 days old) are handled but the fix waits. The second tick only adds the fix.
        await a.Tick();
        elevated = true;
        await a.Tick();
        Assert.Equal("sig backup fix fw", string.Join(" ", calls));
    }
}
