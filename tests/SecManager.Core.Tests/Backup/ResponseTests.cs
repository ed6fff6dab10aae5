/*
 * Exercises ResponseLadder, the staged response to an alert, against a temporary directory. A fake
 * SelfElevatingRunner records each argument array in _calls and returns _rc instead of running
 * anything, so the tests can compare the helper verbs and arguments the ladder sends. Make builds
 * the settings, event log and BackupService through BackupTests.Make. It hands the ladder a lambda
 * for the Response settings, so changes a test makes after construction still take effect. The
 * tests cover pausing a real process, blocking a program, restoring the network on a timer, a
 * declined prompt, the helper's own argument checks and rolling back to a backup generation.
 */
using System.Diagnostics;
using SecManager.Core.Backup;
using SecManager.Core.Detection;
using SecManager.Core.Response;

namespace SecManager.Core.Tests.Backup;

public class ResponseTests : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// Adds are locked because the timed network restore can invoke the runner off the test thread.
    /// </summary>
    private readonly List<string[]> _calls = [];
    /// <summary>
    /// Return code of every runner call; it stays zero unless a test sets it before calling Make.
    /// </summary>
    private int _rc;

    private ResponseLadder Make(out BackupService b, out AppSettings s)
    {
        (s, var e, b) = BackupTests.Make(_dir);
        // A lambda cannot capture an out parameter, so the settings are copied to a local. The
        // Response lambda below then reads set.Response on every call.
        var set = s;
        var runner = new SelfElevatingRunner(a => { lock (_calls) _calls.Add(a); return _rc; });
        // The adapter lambda supplies the single "Ethernet" name that the network tests expect in
        // the runner calls.
        return new ResponseLadder(e, _dir.Path, runner, b, null, () => ["Ethernet"], () => set.Response);
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// A /proc/&lt;pid&gt;/stat line reads like "123 (sleep) S ...". Splitting on ") " and taking
    /// the first character of the second part gives the state letter, such as 'S' for sleeping or
    /// 'T' for stopped.
    /// </summary>
    private static char State(int pid) => File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][0];

    [Fact]
    public async Task Process_stage_pauses_resumes_and_ends()
    {
        // Only runs on Linux, since State reads /proc.
        if (!OperatingSystem.IsLinux()) return;
        var l = Make(out _, out _);
        l.SampleTime = TimeSpan.Zero;
        using var p = Process.Start("sleep", "60");
        // The evidence names both the sleep process and the test's own PID, yet Candidates must
        // return a single entry: the sleep process.
        var alert = new DetectionAlert { EvidenceTexts = [$"PID {p.Id}, PID {Environment.ProcessId}"] };

        var c = Assert.Single(l.Candidates(alert));
        Assert.Equal(p.Id, c.Pid);
        Assert.True(l.Pause(c, "t").Ok);
        // The stop shows up in /proc only after a moment, so the state is polled rather than read
        // once.
        await BackupTests.Until(() => State(p.Id) == 'T');
        var m = Assert.Single(l.Active);
        Assert.Equal(ResponseStage.Prozess, m.Stage);
        Assert.True(l.Undo(m.Id, "t").Ok);
        await BackupTests.Until(() => State(p.Id) != 'T');
        Assert.Empty(l.Active);
        Assert.True(l.Terminate(c, "t").Ok);
        Assert.True(p.WaitForExit(5000));
    }

    [Fact]
    public void Program_block_goes_through_the_helper_and_is_undone()
    {
        var l = Make(out _, out _);
        var exe = _dir.File("tool.exe");
        File.WriteAllText(exe, "MZ");

        Assert.True(l.BlockProgram(exe, "t").Ok);
        // The second argument is a rule name chosen by the ladder, so the test copies it from the
        // recorded call. The later firewall-remove must use that same name.
        Assert.Equal(["firewall-add", _calls[0][1], exe], _calls[0]);
        // Blocking the same file again fails, and so does blocking the running test host; neither
        // reaches the runner, which the final count of two confirms.
        Assert.False(l.BlockProgram(exe, "t").Ok);
        Assert.False(l.BlockProgram(Environment.ProcessPath!, "t").Ok);
        Assert.True(l.Undo(Assert.Single(l.Active).Id, "t").Ok);
        Assert.Equal(["firewall-remove", _calls[0][1]], _calls[1]);
        Assert.Equal(2, _calls.Count);
    }

    [Fact]
    public async Task Network_comes_back_on_after_the_restore_minutes()
    {
        var l = Make(out _, out var s);
        // With 20 ms per minute, five restore minutes become 100 ms. The ladder reads the value
        // through the settings lambda from Make.
        s.Response.NetworkRestoreMinutes = 5;
        l.RestoreDelay = m => TimeSpan.FromMilliseconds(m * 20);

        Assert.True(l.DisableNetwork(l.NetworkAdapters(), "t").Ok);
        Assert.Equal(["adapter-off", "Ethernet"], _calls[0]);
        // Nothing calls Undo here; the measure leaves Active once the delayed adapter-on call has
        // run.
        await BackupTests.Until(() => l.Active.Count == 0);
        Assert.Equal(["adapter-on", "Ethernet"], _calls[1]);
    }

    [Fact]
    public void A_declined_windows_prompt_changes_nothing()
    {
        // With the runner returning 1223, DisableNetwork must fail with a message containing
        // "abgelehnt" and record no active measure.
        _rc = 1223;
        var l = Make(out _, out _);
        var r = l.DisableNetwork(["Ethernet"], "t");

        Assert.False(r.Ok);
        Assert.Contains("abgelehnt", r.Message);
        Assert.Empty(l.Active);
    }

    [Fact]
    public void Helper_refuses_foreign_rules_and_system_programs()
    {
        // HelperMain is called directly with the "--elevated" marker. A rule name the ladder would
        // not produce and a path to svchost.exe are both answered with 87.
        Assert.Equal(87, ElevatedActions.HelperMain(["--elevated", "firewall-remove", "Fremde Regel"]));
        Assert.Equal(87, ElevatedActions.HelperMain(["--elevated", "firewall-add", "SecManager-Sperre-1", "/x/svchost.exe"]));
        // The KI-Assistent's USB lock and network isolation take no argument; off Windows a valid request is only "not available".
        Assert.Equal(87, ElevatedActions.HelperMain(["--elevated", "usb-block", "x"]));
        if (!OperatingSystem.IsWindows()) Assert.Equal(-2, ElevatedActions.HelperMain(["--elevated", "network-isolate"]));
    }

    [Fact]
    public async Task Rollback_restores_the_last_clean_generation()
    {
        var l = Make(out var b, out _);
        // Two generations are made, first with reason "manual" and then "alert". The target chosen
        // below is the manual one.
        var gen = await b.RunAsync("manual", "t");
        await b.RunAsync("alert", "t");
        var alert = new DetectionAlert { FirstTime = DateTime.Now.AddMinutes(1) };
        // An alert an hour old predates both backups, so there is no target. An alert one minute
        // ahead follows both.
        Assert.Null(l.RollbackTarget(new DetectionAlert { FirstTime = DateTime.Now.AddHours(-1) }));
        Assert.Equal(gen!.Id, l.RollbackTarget(alert)?.Id);
        // These files come from BackupTests.Make; per the assertion below, their backed-up
        // contents are "eins" and "zwei".
        var a = _dir.File("daten/a.txt");
        var sub = _dir.File("daten/sub/b.txt");
        File.WriteAllText(a, "verschlüsselt");
        File.Delete(sub);

        Assert.True(l.Rollback(alert, "t").Ok);
        Assert.Equal(("eins", "zwei"), (File.ReadAllText(a), File.ReadAllText(sub)));
        var m = Assert.Single(l.Active);
        Assert.Equal(ResponseStage.Rollback, m.Stage);
        // Undo puts back the state from before the rollback: the altered content returns and the
        // file deleted earlier is gone again.
        Assert.True(l.Undo(m.Id, "t").Ok);
        Assert.Equal("verschlüsselt", File.ReadAllText(a));
        Assert.False(File.Exists(sub));
    }
}
