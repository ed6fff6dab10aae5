using SecManager.Core.Autopilot;
using SecManager.Core.Compliance;
using SecManager.Core.Detection;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Response;

namespace SecManager.Core.Tests.Autopilot;

public class AutopilotTests
{
    private static (AppSettings S, AutopilotService A) Make(TempDir dir, AutopilotHost host, AutopilotMode mode = AutopilotMode.Active)
    {
        var s = AppSettings.Load(dir.File("settings.json"));
        s.Autopilot.Mode = mode;
        s.Autopilot.ConsentAt = mode == AutopilotMode.Active ? DateTime.Now : null;
        var a = new AutopilotService(() => s, new EventLog(dir.File("events.jsonl")), dir.Path, host) { Licensed = () => true };
        return (s, a);
    }

    /// <summary>Eine Prüfung, die die Dateien als Schadsoftware meldet; die Quarantäne zählt nur mit.</summary>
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
        s.Autopilot.ConsentAt = null;

        await a.Tick();
        Assert.Equal(("Beobachten", 0), (a.Decisions.Single().Mode, moved.Count));
        s.Autopilot.ConsentAt = DateTime.Now;
        await a.Tick();
        await a.Tick();

        Assert.Equal([dir.File("bad.exe")], moved);
        var again = Make(dir, new AutopilotHost()).A.Decisions;
        Assert.Equal(["Aktiv", "Beobachten"], again.Select(d => d.Mode));
        Assert.Equal(("quarantine", "t1", 1), (again[0].UndoKind, again[0].UndoData, a.ActionsLastHour));
    }

    [Fact]
    public async Task The_hourly_limit_holds_back_further_actions_until_the_hour_is_over()
    {
        using var dir = new TempDir();
        var moved = new List<string>();
        var (s, a) = Make(dir, Malware(moved, dir.File("a"), dir.File("b"), dir.File("c")));
        s.Autopilot.MaxActionsPerHour = 2;
        var now = DateTime.Now;
        a.Now = () => now;

        await a.Tick();
        Assert.Equal((2, 2), (moved.Count, a.ActionsLastHour));
        Assert.Contains("Stundengrenze", a.StatusText);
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
        var (s, a) = Make(dir, host, gate == "off" ? AutopilotMode.Off : AutopilotMode.Observe);
        if (gate == "licence") a.Licensed = () => false;
        if (gate == "pause") a.Pause(TimeSpan.FromHours(1));

        await a.Tick();
        Assert.Equal(0, scans);
        if (gate != "pause") return;
        Assert.True(AppSettings.Load(dir.File("settings.json")).Autopilot.PausedUntil > DateTime.Now.AddMinutes(59));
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
        MeasureResult Add(string what)
        {
            calls.Add(what);
            active.Add(new(what + "-id", DateTime.Now, ResponseStage.Prozess, what, "p"));
            return new(true, what);
        }
        DetectionAlert Alert(string id, AlertSeverity sev, AlertStatus st) => new() { Id = id, Severity = sev, Status = st };
        var host = new AutopilotHost
        {
            OpenAlerts = () => [Alert("a", AlertSeverity.Gefahr, AlertStatus.Gesehen), Alert("b", AlertSeverity.Hoch, AlertStatus.Bearbeitet), Alert("c", AlertSeverity.Mittel, AlertStatus.Neu)],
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
        await a.Tick();
        Assert.Equal("candidates a " + expected, string.Join(" ", calls));
        var paused = a.Decisions.Single(d => d.Action == "Programm anhalten");
        Assert.True(a.Undo(paused.Id).Ok);
        Assert.Equal("undo pause-id", calls[^1]);
        Assert.True(a.Decisions.First(d => d.Id == paused.Id).Undone);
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

        await a.Tick();
        elevated = true;
        await a.Tick();
        Assert.Equal("sig backup fix fw", string.Join(" ", calls));
    }
}
