/*
 * Tests the device agent against an in-process master stub, along with the Windows posture helpers
 * and the RDP file builder. The agent paths covered are enrolment from a pasted link (pinned
 * certificate fingerprint plus one-time code), check-ins that report posture and answer queued
 * commands, VPN config issuance, periodic check-ins, unenrolment and an unreachable master. Each
 * test gets a fresh temp directory and master. The agent reads posture from the mutable _posture
 * field through a lambda, so a test changes compliance by editing that dictionary before the next
 * check-in. Enrolled builds on Agent and Running builds on Enrolled, so later tests start from a
 * working enrolment or a first completed check-in.
 */
using SecManager.Core.Devices;
using SecManager.Stubs.Master;

namespace SecManager.Core.Tests.Devices;

public sealed class DeviceTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly MasterStub _master = new();
    /// <summary>
    /// The posture callback reads this field at every check-in, so either reassigning it or
    /// mutating the dictionary in place changes what the next check-in reports.
    /// </summary>
    private Dictionary<string, string> _posture = Good();

    public void Dispose() { _master.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Fully compliant baseline; tests copy it and override single keys to make the device fail
    /// checks.
    /// </summary>
    private static Dictionary<string, string> Good() =>
        new() { ["firewall"] = "on", ["antivirus"] = "on", ["openAlerts"] = "0", ["criticalAlerts"] = "0" };

    /// <summary>
    /// Every agent uses the same device.json in the test directory, so a second Agent() reads what
    /// an earlier one persisted; this is how restart and unenrol persistence are checked.
    /// </summary>
    private DeviceAgent Agent() => new(_dir.File("device.json"), new PinnedDeviceTransport(), () => _posture, "windows");

    private async Task<DeviceAgent> Enrolled()
    {
        var a = Agent();
        // Each NewLink call mints a link with a fresh one-time code; the null-forgiving operator
        // relies on a stub link always parsing.
        var l = EnrollLink.Parse(_master.NewLink())!;
        Assert.True((await a.EnrollAsync(l.Url, l.Fingerprint, l.Code, "PC-1")).Ok);
        return a;
    }

    private async Task<DeviceAgent> Running()
    {
        var a = await Enrolled();
        // A 50 ms interval keeps the periodic tests quick; waiting for the first LastCheckin means
        // callers start with a completed check-in.
        a.Interval = TimeSpan.FromMilliseconds(50);
        a.Start();
        await Until(() => a.State.LastCheckin != null);
        return a;
    }

    [Fact]
    public void Link_fills_url_fingerprint_and_code_or_is_null()
    {
        // Parse must pick the link out of surrounding text and whitespace, as in a pasted message.
        var l = EnrollLink.Parse("Bitte einfügen:\n " + _master.NewLink() + " \n");
        Assert.Equal((_master.Url, _master.Fingerprint), (l!.Url, l.Fingerprint));
        Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}$", l.Code);
        // Each of these must give null: a bare https address with no link scheme, a fingerprint
        // that is too short, a plain-http master address, and a link without a code.
        foreach (var bad in new[] { "https://127.0.0.1:8443", "nemesis://enroll?url=https%3A%2F%2Fx&fp=ABC&code=1",
                     "nemesis://enroll?url=http%3A%2F%2Fx&fp=" + _master.Fingerprint + "&code=1", "nemesis://enroll?url=https%3A%2F%2Fx&fp=" + _master.Fingerprint })
            Assert.Null(EnrollLink.Parse(bad));
    }

    [Fact]
    public async Task Probe_returns_the_servers_fingerprint_or_null()
    {
        // Probe reads the server's fingerprint without needing a pin; a closed port and an
        // unparsable address both yield null instead of throwing.
        Assert.Equal(_master.Fingerprint, await PinnedDeviceTransport.Probe(_master.Url));
        // Disposing a fresh stub leaves a URL whose port no longer has a listener.
        var closed = new MasterStub(); var url = closed.Url; closed.Dispose();
        Assert.Null(await PinnedDeviceTransport.Probe(url));
        Assert.Null(await PinnedDeviceTransport.Probe("kein link"));
    }

    [Fact]
    public async Task Enrol_needs_the_pinned_certificate_and_the_one_time_code()
    {
        var a = Agent();
        var l = EnrollLink.Parse(_master.NewLink())!;
        // Well-formed but wrong: it passes the format check, so the rejection comes from the pin
        // comparison.
        var other = new string('A', 64);
        var (ok, msg) = await a.EnrollAsync(l.Url, other, l.Code, "PC-1");
        Assert.False(ok); Assert.Contains("Fingerabdruck", msg);
        (ok, msg) = await a.EnrollAsync(l.Url, l.Fingerprint, "ZZZZ-ZZZZ", "PC-1");
        Assert.False(ok); Assert.Contains("Anmeldecode", msg);
        // The two failed attempts did not use up the code. A trailing slash on the URL and a
        // lowercase fingerprint are both accepted, and the stored Url equals the link's URL
        // without the slash.
        Assert.True((await a.EnrollAsync(l.Url + "/", l.Fingerprint.ToLowerInvariant(), l.Code, "PC-1")).Ok);
        Assert.Equal((true, MasterStub.Name, l.Url), (a.State.Enrolled, a.State.MasterName, a.State.Url));
        // The credential survives a restart of the program.
        Assert.Equal((true, "gemeldet"), await Agent().CheckInAsync());
    }

    [Theory]
    [InlineData("", "Adresse")]
    [InlineData("http://127.0.0.1:1", "Adresse")]
    [InlineData("https://127.0.0.1:1", "Fingerabdruck", "12:AB")]
    [InlineData("https://127.0.0.1:1", "Anmeldecode", null, " ")]
    [InlineData("https://127.0.0.1:1", "Gerätenamen", null, "X", "")]
    public async Task Enrol_refuses_bad_input(string url, string word, string? fp = null, string code = "X", string name = "PC")
    {
        // Each row breaks exactly one input while the others stay valid, so the message names the
        // field that was refused: an empty or http URL, a malformed fingerprint, a blank code or
        // an empty device name.
        var (ok, msg) = await Agent().EnrollAsync(url, fp ?? new string('A', 64), code, name);
        Assert.False(ok); Assert.Contains(word, msg);
    }

    [Fact]
    public async Task Checkin_stores_the_verdict_and_answers_queued_commands()
    {
        using var a = await Enrolled();
        var got = new List<string?>();
        // Whatever the handler returns ends up both in the check-in message and in the result the
        // master records for the device.
        a.OnCommand = (type, msg) => { got.Add(type + ":" + msg); return (true, "Hinweis angezeigt"); };
        // Two keys are changed from the good posture, which gives two failed checks, status
        // noncompliant and access closed.
        _posture = new(Good()) { ["firewall"] = "off", ["openAlerts"] = "2" };
        _master.Queue("notify", "Bitte neu starten");
        var (ok, msg) = await a.CheckInAsync();
        Assert.True(ok); Assert.Contains("Hinweis angezeigt", msg);
        Assert.Equal(["notify:Bitte neu starten"], got);
        Assert.Contains("Hinweis angezeigt", Assert.Single(_master.Devices.Single().Results));
        Assert.Equal(("noncompliant", 2, false), (a.State.Status, a.State.Failed.Count, a.State.Access));
        Assert.NotNull(a.State.LastCheckin);

        _posture = Good();
        // After the queued command has been answered, the next check-in returns the plain
        // "gemeldet" message, so the command is not delivered a second time.
        Assert.Equal((true, "gemeldet"), await a.CheckInAsync());
        Assert.Equal(("compliant", 0), (a.State.Status, a.State.Failed.Count));
    }

    [Fact]
    public async Task Vpn_config_is_issued_only_while_access_is_open()
    {
        using var a = await Enrolled();
        // Check in first so the agent holds a current verdict before asking for the config.
        await a.CheckInAsync();
        var (ok, text) = await a.FetchVpnConfigAsync();
        Assert.True(ok); Assert.Contains("[Interface]", text); Assert.Contains("[Peer]", text);

        // Edits the shared dictionary in place. Afterwards the state keeps Access true with a
        // non-empty Reason, and the config request is still refused.
        _posture["antivirus"] = "off";
        await a.CheckInAsync();
        Assert.True(a.State.Access); Assert.NotEmpty(a.State.Reason);
        Assert.False((await a.FetchVpnConfigAsync()).Ok);
    }

    [Fact]
    public async Task Start_checks_in_periodically_while_enrolled()
    {
        using var a = await Running();
        var first = a.State.LastCheckin;
        // Waits for a second check-in; if Until times out after 10 s, the NotEqual below fails.
        await Until(() => a.State.LastCheckin != first);
        Assert.NotEqual(first, a.State.LastCheckin);
    }

    [Fact]
    public async Task Unenroll_forgets_the_master_and_stops_checkins()
    {
        using var a = await Running();
        a.Unenroll();
        // Four 50 ms intervals pass, enough for a still-running loop to set LastCheckin again.
        await Task.Delay(200);
        Assert.Equal((false, null, ""), (a.State.Enrolled, a.State.LastCheckin, a.State.Url));
        // A new agent on the same file sees the persisted unenrolled state and cannot check in.
        using var b = Agent();
        Assert.False(b.State.Enrolled);
        Assert.False((await b.CheckInAsync()).Ok);
    }

    [Fact]
    public async Task Unreachable_master_is_reported_in_LastError()
    {
        using var a = await Enrolled();
        // Disposing the stub closes its listener, so the next check-in cannot connect.
        _master.Dispose();
        var (ok, msg) = await a.CheckInAsync();
        Assert.False(ok);
        Assert.Contains("nicht erreichbar", a.State.LastError);
        // The connection error is stored only in LastError and is not repeated in the returned
        // message.
        Assert.DoesNotContain(a.State.LastError, msg); // the page shows LastError already
    }

    [Fact]
    public void Posture_falls_back_to_defender_and_accepts_a_firewall_product()
    {
        // Windows Server: no Security Center products, so Defender itself is asked.
        Assert.Equal(("off", "Microsoft Defender"), WindowsPosture.Antivirus([], () => false));
        // With a firewall product reported on, three profile values of 0 still give "on". With no
        // product, a single 0 among the profiles ([1, 0, 1]) gives "off".
        Assert.Equal("on", WindowsPosture.Firewall([0, 0, 0], productOn: true));
        Assert.Equal("off", WindowsPosture.Firewall([1, 0, 1], productOn: false));
    }

    [Theory]
    [InlineData("", "Zielrechner")]
    [InlineData("host\nfull address:s:evil", "Zeilenumbrüche")]
    [InlineData("host name", "kein gültiger")]
    [InlineData("host:70000", "kein gültiger")]
    [InlineData("host", "Benutzername", "a;b")]
    public void Rdp_refuses_bad_input(string host, string word, string user = "")
    {
        // Rows: an empty host, a newline that would add a second setting line to the file, a space
        // in the host, a port above 65535, and a semicolon in the user name.
        var (content, error) = RdpFile.Build(host, user, false);
        Assert.Null(content); Assert.Contains(word, error);
    }

    [Fact]
    public void Rdp_file_names_host_port_and_user()
    {
        // Surrounding spaces are trimmed, lines end in CRLF, and passing true gives screen mode id
        // 2. A bracketed IPv6 literal with a port is accepted with an empty user.
        var (content, _) = RdpFile.Build(" srv.firma.local:3390 ", @"FIRMA\max", true);
        Assert.Contains("full address:s:srv.firma.local:3390\r\n", content);
        Assert.Contains(@"username:s:FIRMA\max", content);
        Assert.Contains("screen mode id:i:2", content);
        Assert.NotNull(RdpFile.Build("[::1]:3389", "", false).Content);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 20 ms for up to 10 s. It returns quietly on timeout, so the caller's next
        // assertion is what reports the failure.
        for (var t = DateTime.Now; !done() && DateTime.Now - t < TimeSpan.FromSeconds(10);) await Task.Delay(20);
    }
}
