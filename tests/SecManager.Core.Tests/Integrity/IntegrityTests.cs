/*
 * Tests IntegrityService, which snapshots the hosts file, listening ports, watched folders (only
 * when pro) and Windows parts, and compares each snapshot with a baseline kept in the data
 * directory. Run stores the baseline on first use and afterwards returns changes plus risks from
 * fixed rules. Service() builds a new instance over the same directory each time, which shows that
 * the baseline, accepted snapshots and the last report persist. The folder list, pro flag and
 * listeners are read through lambdas on every Run, so a test can change them between runs.
 */
using System.Net;
using System.Net.NetworkInformation;
using SecManager.Core.Integrity;

namespace SecManager.Core.Tests.Integrity;

public sealed class IntegrityTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly AppSettings _s;
    private readonly string _hosts, _watched, _a;
    private bool _pro = true;
    /// <summary>
    /// Replaced per test to feed listening endpoints, or to throw, on the next Run.
    /// </summary>
    private Func<IPEndPoint[]> _ports = () => [];

    public IntegrityTests()
    {
        _s = AppSettings.Load(_dir.File("settings.json"));
        _hosts = _dir.File("hosts");
        File.WriteAllText(_hosts, "127.0.0.1 localhost\n# Kommentar\n");
        _watched = Directory.CreateDirectory(_dir.File("daten")).FullName;
        File.WriteAllText(_a = Path.Combine(_watched, "a.txt"), "eins");
        _s.WatchFolders.Add(_watched);
    }

    public void Dispose() => _dir.Dispose();

    // As Services.Init builds it; hosts and listeners are test data.
    private IntegrityService Service() =>
        new(_dir.Path, () => _pro ? _s.WatchFolders.ToList() : [], () => _pro) { HostsPath = _hosts, Listeners = () => _ports() };

    [Fact]
    public void JetztPruefen_StoresBaselineThenListsFileAndHostsChanges()
    {
        var first = Service().Run();
        Assert.True(first.FirstRun);
        Assert.Empty(first.Changes);

        File.WriteAllText(_a, "zwei");
        File.AppendAllText(_hosts, "10.1.2.3 intranet.example\n");
        // A fresh instance picks the stored baseline up from the data directory.
        var svc = Service();                       // baseline comes from the data dir
        Assert.NotNull(svc.Baseline);
        var r = svc.Run();

        Assert.False(r.FirstRun);
        Assert.Equal(first.Current.Taken, r.BaselineTaken);
        Assert.Contains(r.Changes, c => c is { Bereich: "Ordner", Art: "geändert" } && c.Eintrag == _a);
        // A new hosts entry is reported under its host name, with the address as the new value.
        Assert.Contains(r.Changes, c => c is { Bereich: "hosts", Eintrag: "intranet.example", Art: "neu", Nachher: "10.1.2.3" });
        // The last report is persisted too: another new instance still sees both changes.
        Assert.Equal(2, Service().LastReport!.Changes.Count);
    }

    [Fact]
    public void AcceptAsBaseline_NextRunIsClean()
    {
        var svc = Service();
        svc.Run();
        File.Delete(_a);
        var r = svc.Run();
        // A deleted file shows up as a single "entfernt" change.
        Assert.Single(r.Changes, c => c.Art == "entfernt");

        svc.AcceptAsBaseline(r.Current);
        // The accepted snapshot is stored as the new baseline, so even a fresh instance finds
        // nothing.
        Assert.Empty(Service().Run().Changes);
    }

    [Fact]
    public void WatchedFolders_AddedLaterGetOwnBaseline_RemovedAreSilent_FreeHasNone()
    {
        _s.WatchFolders.Clear();
        var svc = Service();
        svc.Run();

        _s.WatchFolders.Add(_watched);
        Assert.Empty(svc.Run().Changes);           // the new folder's first reading is its baseline
        File.WriteAllText(Path.Combine(_watched, "b.exe"), "neu");
        var r = svc.Run();
        Assert.Contains(r.Changes, c => c is { Bereich: "Ordner", Art: "neu" });
        // A new executable in a watched folder is both a change and a Warning risk.
        Assert.Contains(r.Risks, x => x.Befund.Contains("ausführbare Datei") && x.Severity == Severity.Warning);

        _pro = false;                              // Free: no folder is read, nothing is reported as removed
        File.WriteAllText(_a, "anders");
        var free = svc.Run();
        Assert.DoesNotContain(free.Changes, c => c.Bereich == "Ordner");
        Assert.DoesNotContain(free.Current.Items.Keys, k => k.StartsWith("Ordner|"));
    }

    [Fact]
    public void UnreadablePart_IsAWarningNotARemoval()
    {
        _ports = () => [new IPEndPoint(IPAddress.Any, 8080)];
        var svc = Service();
        svc.Run();
        // Reading ports now fails; that gives a warning prefixed "Ports:", and port 8080 is not
        // reported as removed.
        _ports = () => throw new NetworkInformationException();
        var r = svc.Run();
        Assert.Contains(r.Current.Warnings, w => w.StartsWith("Ports:"));
        Assert.Empty(r.Changes);
    }

    [Theory]
    [InlineData("203.0.113.5 www.paypal.com", 0, "hosts leitet www.paypal.com", Severity.Critical)]
    [InlineData("10.0.0.7 nas.local", 0, null, null)]
    [InlineData("", 23, "Telnet ist aus dem Netzwerk erreichbar", Severity.Warning)]
    [InlineData("", 8080, null, null)]
    public void Risks_FromFixedRules(string hostsLine, int port, string? finding, Severity? severity)
    {
        File.AppendAllText(_hosts, hostsLine + "\n");
        // Every non-zero row also lists 3389 on loopback, which never yields a risk; only the
        // row's own port, open on any address, is judged.
        _ports = () => port == 0 ? [] : [new IPEndPoint(IPAddress.Any, port), new IPEndPoint(IPAddress.Loopback, 3389)];
        var risks = Service().Run().Risks;
        if (finding == null) Assert.Empty(risks);
        else Assert.Single(risks, r => r.Befund.StartsWith(finding) && r.Severity == severity);
    }

    [Fact]
    public void NewAdministrator_IsCriticalChangeAndRisk_RemovedSoftwareIsInfo()
    {
        // Windows parts can't be read here: the two snapshots are made by hand.
        var b = new IntegritySnapshot { Scopes = ["Administratoren|", "Software|"], Items = { ["Software|Alt"] = "1.0" } };
        var cur = new IntegritySnapshot { Scopes = ["Administratoren|", "Software|"], Items = { ["Administratoren|PC\\eve"] = "Mitglied" } };
        var changes = IntegrityService.Compare(b, cur);
        Assert.Equal(Severity.Critical, changes.Single(c => c.Bereich == "Administratoren").Severity);
        Assert.Equal(Severity.Info, changes.Single(c => c is { Bereich: "Software", Art: "entfernt" }).Severity);
        // Judge turns the new administrator into exactly one Critical risk that ends with the
        // account name.
        Assert.Single(IntegrityService.Judge(cur, changes), r => r.Severity == Severity.Critical && r.Befund.EndsWith("PC\\eve"));
    }
}
