/*
 * Drives the SIEM and monitoring stack over loopback. A BusinessMonitors built from shared
 * settings, an event log and a business flag forwards events to UDP, TCP and HTTP listeners that
 * the tests open, queues them on disk while the receiver is down, and posts heartbeats. Other
 * tests cover wire framing, token storage, the ransomware rename watch, USB logging and the file
 * export hub. Each test has its own temp folder holding the settings, events.jsonl and the queue.
 * _business is read through delegates and switches features before Restart.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Export;
using SecManager.Core.Monitoring;
using SecManager.Core.Siem;

namespace SecManager.Core.Tests.Siem;

public sealed class SiemTests : IDisposable
{
    /// <summary>
    /// Upper bound for every polling loop and awaited receive, so a silent failure ends the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly TempDir _dir = new();
    private readonly AppSettings _s;
    private readonly EventLog _log;
    /// <summary>
    /// Read through lambdas by the forwarder, the heartbeat and the monitors, so flipping it takes
    /// effect at the next Restart or send.
    /// </summary>
    private bool _business = true;

    public SiemTests() => (_s, _log) = (AppSettings.Load(_dir.File("settings.json")), new EventLog(_dir.File("events.jsonl")));
    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The forwarder and heartbeat get the same settings, log and business delegate as the
    /// monitors. The forwarder keeps its queue under _dir.Path, so a second Monitors on the same
    /// test reads the first one's queue.
    /// </summary>
    private BusinessMonitors Monitors(Func<object>? payload = null) =>
        new(_s, new ScanEngine(), _log, new SiemForwarder(_s, _log, _dir.Path, () => _business, "2.0.0"),
            new HeartbeatService(_s, _log, payload ?? (() => new { version = "2.0.0" }), () => _business), () => _business);

    private void Syslog(string mode, int port, string format = "CEF") =>
        (_s.Siem.Mode, _s.Siem.Host, _s.Siem.Port, _s.Siem.Format) = (mode, "127.0.0.1", port, format);

    private static int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;
    /// <summary>
    /// Port 0 lets the OS pick a free port; Port reads back the one chosen.
    /// </summary>
    private static TcpListener Tcp(int port = 0) { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); return l; }
    /// <summary>
    /// Polls every 20 ms and simply returns after Wait, so a timeout surfaces in the assertions
    /// that follow.
    /// </summary>
    private static async Task Until(Func<bool> done) { for (var t = DateTime.Now; !done() && DateTime.Now - t < Wait;) await Task.Delay(20); }

    private static async Task<string[]> ReadLines(TcpListener l)
    {
        using var c = await l.AcceptTcpClientAsync();
        // ReadToEndAsync finishes only when the sender closes the connection. Splitting on '\n'
        // gives one element per line-framed message.
        return (await new StreamReader(c.GetStream()).ReadToEndAsync()).Split('\n');
    }

    private static (HttpListener L, string Url, List<string> Got) Http(Func<int> status)
    {
        // A TcpListener on port 0 is started and stopped only to learn a free port for the
        // HttpListener.
        var t = Tcp(); var port = Port(t); t.Stop();
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        var got = new List<string>();
        _ = Task.Run(async () =>
        {
            while (l.IsListening)
            {
                var ctx = await l.GetContextAsync();
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // Stores the Authorization header and the body joined by '|'; a missing header
                // yields an empty prefix. The lock guards the list against the test thread reading
                // it.
                lock (got) got.Add(ctx.Request.Headers["Authorization"] + "|" + body);
                // status is called per request, so a test can change the reply between sends.
                ctx.Response.StatusCode = status();
                ctx.Response.Close();
            }
        });
        return (l, $"http://127.0.0.1:{port}/in", got);
    }

    [Theory]
    [InlineData("Syslog (UDP)", "CEF", @"^<38>\w{3} [ \d]\d [\d:]{8} \S+ SecManager: CEF:0\|SecManager\|SecManager\|2\.0\.0\|SIEM\|Testmeldung der SIEM-Anbindung\|3\|rt=\d+ ")]
    [InlineData("Syslog (TCP)", "RFC5424", @"^<38>1 \d{4}-\d\d-\d\dT[\d:.]{12}[+-]\d\d:\d\d \S+ SecManager - SIEM \[event@32473 id=""\w+"" level=""Info""")]
    public async Task Test_message_arrives_at_syslog_listener(string mode, string format, string pattern)
    {
        using var m = Monitors();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var tcp = Tcp();
        Syslog(mode, mode.Contains("UDP") ? ((IPEndPoint)udp.Client.LocalEndPoint!).Port : Port(tcp), format);
        // The receive is started before sending, so the datagram or connection is already awaited.
        var read = mode.Contains("UDP") ? udp.ReceiveAsync().ContinueWith(r => Encoding.UTF8.GetString(r.Result.Buffer))
            : ReadLines(tcp).ContinueWith(r => r.Result[0]);
        Assert.Equal((true, null), await m.Siem.SendTestAsync());
        Assert.Matches(pattern, await read.WaitAsync(Wait));
        // The TCP listener is created in both cases and stopped here.
        tcp.Stop();
    }

    /// <summary>
    /// With TLS, "&lt;38&gt;ä" is prefixed by its UTF-8 byte count: ä takes 2 bytes, so 4 + 2 = 6.
    /// Plain TCP appends '\n' instead.
    /// </summary>
    [Theory]
    [InlineData(true, "6 <38>ä")]
    [InlineData(false, "<38>ä\n")]
    public void Tls_frames_by_octet_count_tcp_by_line(bool tls, string framed) =>
        Assert.Equal(framed, Encoding.UTF8.GetString(Wire.Frame(Encoding.UTF8.GetBytes("<38>ä"), tls)));

    [Theory]
    [InlineData("Splunk HEC", "Splunk tok-1|{\"time\":")]
    [InlineData("Webhook (JSON)", "Bearer tok-1|{\"id\":")]
    public async Task Http_modes_post_json_with_their_token(string mode, string start)
    {
        var (l, url, got) = Http(() => 200);
        using var m = Monitors();
        (_s.Siem.Mode, _s.Siem.Url, _s.Siem.Token) = (mode, url, "tok-1");
        Assert.Equal((true, null), await m.Siem.SendTestAsync());
        // Stopping first makes got final; Single also proves exactly one POST was made.
        l.Stop();
        Assert.StartsWith(start, got.Single());
        Assert.Contains("\"message\":\"Testmeldung der SIEM-Anbindung\"", got[0]);
    }

    [Fact]
    public async Task Queue_fills_on_disk_while_receiver_is_down_and_drains_after()
    {
        // The port is freed and left closed, so every send fails and events stay queued.
        var t = Tcp(); var port = Port(t); t.Stop();
        Syslog("Syslog (TCP)", port);
        _s.Siem.Enabled = true;
        using (var m = Monitors())
        {
            m.Restart();
            _log.Write(EventLevel.Warning, "Test", "eins");
            // This Info event is below the configured minimum level, so only two of the three
            // events are queued.
            _log.Write(EventLevel.Info, "Test", "unter Mindeststufe");
            _log.Write(EventLevel.Critical, "Test", "zwei");
            await m.Siem.FlushAsync().WaitAsync(Wait);
            Assert.Equal((2, 0L), (m.Siem.Pending, m.Siem.Sent));
            Assert.NotNull(m.Siem.LastError);
        }

        // The listener reopens on the same port. The new Monitors loads both queued events from
        // disk even before Restart.
        var l = Tcp(port);
        var read = ReadLines(l);
        using var again = Monitors();
        Assert.Equal(2, again.Siem.Pending);
        again.Restart();
        await again.Siem.FlushAsync().WaitAsync(Wait);
        var lines = await read.WaitAsync(Wait);
        l.Stop();
        Assert.Equal((0, 2L, null), (again.Siem.Pending, again.Siem.Sent, again.Siem.LastError));
        // Events arrive in write order. The CEF severity field reads 6 for the Warning event and 9
        // for the Critical one.
        Assert.Contains("|eins|6|", lines[0]);
        Assert.Contains("|zwei|9|", lines[1]);
    }

    [Fact]
    public void Token_is_never_written_in_plain_text()
    {
        _s.Siem.Token = "geheim-42";
        Assert.True(_s.Save());
        var json = File.ReadAllText(_dir.File("settings.json"));
        Assert.DoesNotContain("geheim-42", json);
        Assert.Contains("\"TokenProtected\"", json);
        // Off Windows there is no DPAPI: the token is kept for the session only.
        Assert.Equal(OperatingSystem.IsWindows() ? "geheim-42" : "", AppSettings.Load(_dir.File("settings.json")).Siem.Token);
    }

    [Fact]
    public async Task Heartbeat_posts_payload_on_start_and_on_test_and_reports_failure()
    {
        // Captured by the Http callback, so setting it to 500 later changes the reply to the third
        // POST.
        int status = 200;
        var (l, url, got) = Http(() => status);
        (_s.HeartbeatEnabled, _s.HeartbeatUrl) = (true, url);
        using var m = Monitors(() => new { version = "2.0.0", signatures = 7 });
        m.Restart();
        // Restart sends a heartbeat on its own; the test waits for it before the two explicit
        // sends.
        await Until(() => got.Count > 0);
        Assert.Equal((true, null), await m.Heartbeat.SendAsync());
        status = 500;
        var (ok, err) = await m.Heartbeat.SendAsync();
        l.Stop();
        // Three POSTs: the one on start, the successful send and the failing send. None carries an
        // Authorization header, so each starts with '|'. The host field is appended after the
        // given payload.
        Assert.Equal(3, got.Count);
        Assert.All(got, g => Assert.StartsWith("|{\"version\":\"2.0.0\",\"signatures\":7,\"host\":", g));
        Assert.False(ok);
        Assert.StartsWith("HTTP 500", err);
        Assert.Equal(err, m.Heartbeat.LastError);
    }

    [Fact]
    public async Task Business_gate_then_ransomware_watch_raises_critical_on_a_burst_of_renames()
    {
        var docs = Directory.CreateDirectory(_dir.File("Dokumente")).FullName;
        string Doc(int i, string ext = "") => Path.Combine(docs, $"brief{i}.docx{ext}");
        for (int i = 0; i < 6; i++) File.WriteAllText(Doc(i), "x");
        (_s.RansomwareWatch, _business) = (true, false);
        using var m = Monitors();
        (m.RansomFolders, m.RansomThreshold) = (() => [docs], 5);
        m.Restart();
        Assert.Null(m.Ransom);
        Assert.False((await m.Siem.SendTestAsync()).Ok);

        _business = true;
        m.Restart();
        Assert.NotNull(m.Ransom);
        // Six renames to .locked exceed the threshold of 5 set above.
        for (int i = 0; i < 6; i++) File.Move(Doc(i), Doc(i, ".locked"));
        await Until(() => _log.Recent(20).Any(e => e.Source == "Ransomware"));
        var alarm = _log.Recent(20).Single(e => e.Source == "Ransomware");
        Assert.Equal(EventLevel.Critical, alarm.Level);
        Assert.Contains("brief", alarm.Detail);

        // With the setting off, Restart drops the watch again even though business stays on.
        _s.RansomwareWatch = false;
        m.Restart();
        Assert.Null(m.Ransom);
    }

    /// <summary>
    /// Only the first case counts: the same name gaining an extension. A rename under bin/Debug and
    /// renames from the two temp-style names return false.
    /// </summary>
    [Theory]
    [InlineData("Bericht.docx", "Bericht.docx.locked", true)]
    [InlineData("Projekt/bin/Debug/app.dll", "Projekt/bin/Debug/app.old", false)]
    [InlineData("~WRL0001.tmp", "Bericht.docx", false)]
    [InlineData("1A2B3C00", "Tabelle.xlsx", false)]
    public void Only_extension_changes_outside_build_and_temp_files_count(string from, string to, bool counts) =>
        Assert.Equal(counts, RansomwareWatch.Counts(from, to));

    [Fact]
    public void New_usb_drive_is_listed_and_logged()
    {
        using var m = Monitors();
        m.Usb.Arrived("E:\\", "STICK");
        // Zeit is copied from the entry itself because the arrival time is not known in advance.
        Assert.Equal(new UsbDrive(m.Usb.Seen[0].Zeit, "E:\\", "STICK", "nicht geprüft"), m.Usb.Seen.Single());
        Assert.Equal("USB", _log.Recent(1)[0].Source);
    }

    [Fact]
    public void Export_writes_json_and_syslog_lines_to_the_export_folder()
    {
        // Settings come through a delegate, so changes to _s.Export after Attach, including
        // Directory, apply to the next event.
        using var hub = new EventExportHub(() => _s.Export, _dir.Path, "PC1", "2.0.0");
        hub.Attach(_log);
        var ex = _s.Export;
        (ex.Enabled, ex.Json, ex.Syslog, ex.SyslogFormat) = (true, true, true, "rfc3164");
        Assert.Equal(_dir.File("export"), hub.Directory);
        // Written before IncludeInfo is set, so it is skipped. The JSON file therefore holds only
        // the Warning event and the later Info event.
        _log.Write(EventLevel.Info, "Test", "ohne IncludeInfo");
        _log.Write(EventLevel.Warning, "Test", "Warnung");
        ex.IncludeInfo = true;
        _log.Write(EventLevel.Info, "Test", "mit IncludeInfo");

        // Export files are named by the local date.
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        var json = File.ReadAllLines(Path.Combine(hub.Directory, $"events-{day}.jsonl"));
        var syslog = File.ReadAllLines(Path.Combine(hub.Directory, $"syslog-{day}.log"));
        Assert.Equal(2, json.Length);
        Assert.Contains("\"level\":\"Warning\",\"source\":\"Test\",\"message\":\"Warnung\",\"detail\":null,\"host\":\"PC1\"", json[0]);
        Assert.Matches(@"^<36>\w{3} [ \d]\d [\d:]{8} PC1 SecManager: Warnung$", syslog[0]);
        Assert.EndsWith("mit IncludeInfo", syslog[1]);

        // Moving Directory sends the next event to the new folder, which then holds one events
        // file.
        ex.Directory = _dir.File("ziel");
        _log.Write(EventLevel.Critical, "Test", "woanders");
        Assert.Single(Directory.GetFiles(_dir.File("ziel"), "events-*.jsonl"));
    }
}
