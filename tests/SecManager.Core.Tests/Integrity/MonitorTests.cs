/*
 * Tests the monitoring service that ties settings, event log, scan engine and integrity checks
 * together. Each test gets a fresh temp folder with its own settings, log and hosts file. The
 * integrity service and the monitor both read the shared _pro field through lambdas, so a test can
 * flip the edition gate after construction, and watch folders are handed out only while it is
 * true. The 30 ms intervals let periodic runs fire quickly. Next subscribes to the log before an
 * action, so a test can await the first matching event. Dispose stops the monitor before the
 * folder is deleted.
 */
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Integrity;
using SecManager.Core.Monitoring;

namespace SecManager.Core.Tests.Integrity;

public sealed class MonitorTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly AppSettings _s;
    private readonly EventLog _log;
    private readonly ScanEngine _engine = new();
    private readonly IntegrityService _integrity;
    private readonly MonitorService _m;
    /// <summary>
    /// Read at call time by every gate lambda, so changing it later changes what both services see.
    /// </summary>
    private bool _pro = true;

    public MonitorTests()
    {
        _s = AppSettings.Load(_dir.File("settings.json"));
        _log = new EventLog(_dir.File("events.jsonl"));
        // Listeners returns an empty list so no live network state enters the check, and HostsPath
        // points at a file inside the temp folder.
        _integrity = new IntegrityService(_dir.Path, () => _pro ? _s.WatchFolders.ToList() : [], () => _pro)
            { HostsPath = _dir.File("hosts"), Listeners = () => [] };
        _m = new MonitorService(_s, _engine, _integrity, _log, () => _pro)
        {
            IntegrityInterval = TimeSpan.FromMilliseconds(30), SettlePoll = TimeSpan.FromMilliseconds(30),
            SignatureDir = Directory.CreateDirectory(_dir.File("sig")).FullName, SeccavPath = Stub(), SeccavSource = _dir.File("mirror")
        };
        // Turns off automatic signature updates in the same settings object the monitor was given.
        _s.AutoUpdateSignatures = false;
    }

    public void Dispose() { _m.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Walks up from the test binary folder until one holds stubs/seccav/seccav. If no parent has
    /// it, the walk reaches the root and fails with an exception instead of returning.
    /// </summary>
    private static string Stub()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs/seccav/seccav"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs/seccav/seccav");
    }

    private Task<SecurityEvent> Next(Func<SecurityEvent, bool> match)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raised
        // the log event.
        var tcs = new TaskCompletionSource<SecurityEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays attached, but TrySetResult ignores later calls, so only the first
        // matching event completes the task.
        _log.Raised += e => { if (match(e)) tcs.TrySetResult(e); };
        // A missing event becomes a TimeoutException after 15 seconds rather than a hung test.
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task PeriodicRun_IsFollowedByAfterIntegrity()
    {
        var after = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The test expects this hook to be called once a periodic integrity run has finished.
        _m.AfterIntegrity = () => after.TrySetResult();
        _s.MonitorEnabled = true;
        _m.Start();
        Assert.True(_m.Running);
        await after.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.NotNull(_m.LastIntegrityRun);
        // Disposing must also leave Running false.
        _m.Dispose();
        Assert.False(_m.Running);
    }

    [Theory]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, true, true)]
    [InlineData(false, true, true, false)]
    [InlineData(true, false, false, false)]
    public void Switches_AndProGate_DecideRunning(bool pro, bool monitor, bool downloads, bool running)
    {
        (_pro, _s.DownloadFolder) = (pro, _dir.Path);
        // Start runs with the default switches, and the row's switches take effect only through
        // Restart. Running needs Pro plus at least one switch. For example, Pro with both switches
        // off stays stopped, and without Pro neither switch starts it.
        _m.Start();
        (_s.MonitorEnabled, _s.DownloadScanEnabled) = (monitor, downloads);
        _m.Restart();                              // the view saves the switches, then restarts
        Assert.Equal(running, _m.Running);
    }

    [Fact]
    public async Task IntegrityRisk_IsLoggedOnce()
    {
        // Maps a sign-in host name to a documentation-range address, which the integrity check
        // must rate as critical.
        File.AppendAllText(_dir.File("hosts"), "198.51.100.9 login.microsoftonline.com\n");
        // Subscribes before the run so the event cannot be raised before anyone listens.
        var logged = Next(e => e.Source == "Integrität");
        await _m.RunIntegrityAsync();
        Assert.Equal(EventLevel.Critical, (await logged).Level);
        // A second run over the unchanged hosts file must not log again, so Recent still holds
        // exactly one integrity event.
        await _m.RunIntegrityAsync();
        Assert.Single(_log.Recent(50), e => e.Source == "Integrität");
    }

    [Fact]
    public async Task UpdateSignatures_WithStandIn_CountRises_MissingMirrorOrProgramFalseWithReason()
    {
        // No mirror folder exists yet, so the update fails and logs a reason naming the missing
        // mirror.
        Assert.False(await _m.UpdateSignaturesAsync());
        Assert.Contains(_log.Recent(5), e => e.Source == "Signaturen" && e.Detail!.Contains("Spiegelordner nicht gefunden"));

        Directory.CreateDirectory(_m.SeccavSource);
        // One line in hash:size:name form is enough for the engine to hold exactly one signature
        // afterwards.
        File.WriteAllText(Path.Combine(_m.SeccavSource, "local.hdb"), "44d88612fea8a8f36de82e1278abb02f:68:Test.Sig-1\n");
        Assert.True(await _m.UpdateSignaturesAsync());
        Assert.Equal(1, _engine.Signatures.Count);

        // Points at a downloader file that does not exist, so the newest log entry names the
        // missing downloader.
        _m.SeccavPath = _dir.File("fehlt");
        Assert.False(await _m.UpdateSignaturesAsync());
        Assert.Equal("SECCAV Downloader nicht gefunden.", _log.Recent(1)[0].Message);
    }

    [Fact]
    public async Task DownloadWatch_EicarDropped_EventNamesIt()
    {
        (_s.DownloadScanEnabled, _s.DownloadFolder) = (true, Directory.CreateDirectory(_dir.File("dl")).FullName);
        // Pro is on by default and download scanning is switched on, so Start must begin watching
        // the dl folder.
        _m.Start();
        var found = Next(e => e.Source == "Dateiwächter");
        var file = Path.Combine(_s.DownloadFolder, "eicar.com");
        // ScanEngine.Eicar is the content the engine flags, and the watcher's event carries the
        // full file path as its Message.
        File.WriteAllText(file, ScanEngine.Eicar);
        var e = await found;
        Assert.Equal((EventLevel.Critical, file), (e.Level, e.Message));
    }
}
