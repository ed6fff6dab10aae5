using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SecManager.Core.Engine;
using SecManager.Core.Events;
using SecManager.Core.Monitoring;
using SecManager.Core.Siem;

namespace SecManager.Core.Tests.Siem;

public sealed class SiemTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly TempDir _dir = new();
    private readonly AppSettings _settings;
    private readonly EventLog _events;
    private bool _business = true;

    public SiemTests()
    {
        _settings = AppSettings.Load(_dir.File("settings.json"));
        _events = new EventLog(_dir.File("events.jsonl"));
    }

    public void Dispose() => _dir.Dispose();

    private SiemForwarder Forwarder() => new(_settings, _events, _dir.Path, () => _business, "2.0.0");

    private BusinessMonitors Monitors(SiemForwarder? siem = null, Func<object>? payload = null) =>
        new(_settings, new ScanEngine(), _events, siem ?? Forwarder(),
            new HeartbeatService(_settings, _events, payload ?? (() => new { version = "2.0.0" }), () => _business), () => _business);

    private void Syslog(string mode, int port, string format = "CEF") =>
        (_settings.Siem.Mode, _settings.Siem.Host, _settings.Siem.Port, _settings.Siem.Format) = (mode, "127.0.0.1", port, format);

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static async Task<string[]> ReadLines(TcpListener l, int count)
    {
        using var c = await l.AcceptTcpClientAsync();
        using var r = new StreamReader(c.GetStream());
        var lines = new string[count];
        for (int i = 0; i < count; i++) lines[i] = (await r.ReadLineAsync())!;
        return lines;
    }

    /// <summary>HTTP listener on loopback that records "Authorization|body" of each request.</summary>
    private static (HttpListener L, string Url, List<string> Got) Http(Func<int> status)
    {
        var port = FreePort();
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
                lock (got) got.Add(ctx.Request.Headers["Authorization"] + "|" + body);
                ctx.Response.StatusCode = status();
                ctx.Response.Close();
            }
        });
        return (l, $"http://127.0.0.1:{port}/in", got);
    }

    [Theory]
    [InlineData("Syslog (UDP)", "CEF", @"^<38>\w{3} [ \d]\d \d\d:\d\d:\d\d \S+ SecManager: CEF:0\|SecManager\|SecManager\|2\.0\.0\|SIEM\|Testmeldung der SIEM-Anbindung\|3\|rt=\d+ ")]
    [InlineData("Syslog (TCP)", "RFC5424", @"^<38>1 \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}[+-]\d\d:\d\d \S+ SecManager - SIEM \[event@32473 id=""\w+"" level=""Info"".*\] Testmeldung")]
    public async Task Test_message_arrives_at_syslog_listener(string mode, string format, string pattern)
    {
        using var siem = Forwarder();
        string line;
        if (mode == "Syslog (UDP)")
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Syslog(mode, ((IPEndPoint)udp.Client.LocalEndPoint!).Port, format);
            Assert.Equal((true, null), await siem.SendTestAsync());
            line = Encoding.UTF8.GetString((await udp.ReceiveAsync().WaitAsync(Wait)).Buffer);
        }
        else
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Syslog(mode, ((IPEndPoint)l.LocalEndpoint).Port, format);
            var read = ReadLines(l, 1);
            Assert.Equal((true, null), await siem.SendTestAsync());
            line = (await read.WaitAsync(Wait))[0];
            l.Stop();
        }
        Assert.Matches(pattern, line);
        Assert.NotNull(siem.LastSuccess);
    }

    [Fact]
    public async Task Tls_refuses_an_untrusted_certificate_and_frames_by_octet_count()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = X509CertificateLoader.LoadPkcs12(req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var server = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await l.AcceptTcpClientAsync();
                using var ssl = new SslStream(c.GetStream());
                // With TLS 1.3 the refused client may only hang up after the server's side is done.
                try { await ssl.AuthenticateAsServerAsync(cert); if (await new StreamReader(ssl).ReadToEndAsync() is { Length: > 0 } s) return s; }
                catch (Exception) { }
            }
        });
        using var siem = Forwarder();
        Syslog("Syslog (TLS)", ((IPEndPoint)l.LocalEndpoint).Port, "RFC5424");

        var (ok, err) = await siem.SendTestAsync();
        Assert.False(ok);
        Assert.Contains("TLS", err);
        Assert.Equal(err, siem.LastError);

        siem.CertCheck = (_, _, _, _) => true;
        Assert.Equal((true, null), await siem.SendTestAsync());
        var framed = await server.WaitAsync(Wait);
        var msg = framed[(framed.IndexOf(' ') + 1)..];
        Assert.Equal(Encoding.UTF8.GetByteCount(msg), int.Parse(framed[..framed.IndexOf(' ')]));
        Assert.StartsWith("<38>1 ", msg);
        l.Stop();
    }

    [Theory]
    [InlineData("Splunk HEC", "Splunk tok-1", "\"sourcetype\":\"_json\",\"event\":{\"id\"")]
    [InlineData("Webhook (JSON)", "Bearer tok-1", "{\"id\"")]
    public async Task Http_modes_post_json_with_their_token(string mode, string auth, string bodyStart)
    {
        var (l, url, got) = Http(() => 200);
        using var siem = Forwarder();
        (_settings.Siem.Mode, _settings.Siem.Url, _settings.Siem.Token) = (mode, url, "tok-1");
        Assert.Equal((true, null), await siem.SendTestAsync());
        l.Stop();
        var (head, body) = (got.Single().Split('|')[0], got.Single()[(got.Single().IndexOf('|') + 1)..]);
        Assert.Equal(auth, head);
        Assert.Contains(bodyStart, body);
        Assert.Contains("Testmeldung der SIEM-Anbindung", body);
    }

    [Fact]
    public async Task Queue_fills_on_disk_while_receiver_is_down_and_drains_after()
    {
        var port = FreePort();
        Syslog("Syslog (TCP)", port);
        _settings.Siem.Enabled = true;
        using (var monitors = Monitors())
        {
            monitors.Restart();
            _events.Write(EventLevel.Warning, "Test", "eins");
            _events.Write(EventLevel.Info, "Test", "unter Mindeststufe");
            _events.Write(EventLevel.Critical, "Test", "zwei");
            await monitors.Siem.FlushAsync().WaitAsync(Wait);
            Assert.Equal(2, monitors.Siem.Pending);
            Assert.Equal(0, monitors.Siem.Sent);
            Assert.NotNull(monitors.Siem.LastError);
            Assert.Contains(_events.Recent(10), e => e.Source == "SIEM" && e.Level == EventLevel.Warning);
        }

        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        var read = ReadLines(l, 2);
        using var again = Monitors();
        Assert.Equal(2, again.Siem.Pending);
        again.Restart();
        await again.Siem.FlushAsync().WaitAsync(Wait);
        var lines = await read.WaitAsync(Wait);
        l.Stop();
        Assert.Equal((0, 2L, null), (again.Siem.Pending, again.Siem.Sent, again.Siem.LastError));
        Assert.Contains("|eins|6|", lines[0]);
        Assert.Contains("|zwei|9|", lines[1]);
        Assert.False(File.Exists(_dir.File("siem-queue.jsonl")));
    }

    [Fact]
    public async Task Without_business_nothing_is_queued_or_sent()
    {
        _business = false;
        _settings.Siem.Enabled = true;
        Syslog("Syslog (UDP)", FreePort());
        using var monitors = Monitors();
        monitors.Restart();
        _events.Write(EventLevel.Critical, "Test", "kritisch");
        Assert.Equal(0, monitors.Siem.Pending);
        Assert.False((await monitors.Siem.SendTestAsync()).Ok);
        Assert.False((await monitors.Heartbeat.SendAsync()).Ok);
    }

    [Fact]
    public void Token_is_never_written_in_plain_text()
    {
        _settings.Siem.Token = "geheim-42";
        Assert.True(_settings.Save());
        var json = File.ReadAllText(_dir.File("settings.json"));
        Assert.DoesNotContain("geheim-42", json);
        Assert.Contains("\"TokenProtected\"", json);
        // Off Windows there is no DPAPI: the token is kept for the session only.
        Assert.Equal(OperatingSystem.IsWindows() ? "geheim-42" : "", AppSettings.Load(_dir.File("settings.json")).Siem.Token);
    }

    [Fact]
    public void Cef_escapes_header_and_extension_separators()
    {
        var e = new SecurityEvent("id1", DateTime.Now, EventLevel.Warning, "Quelle", "a|b", "x=1\ny\\z");
        Assert.Contains("|Quelle|a\\|b|6|", Wire.Cef(e, "PC", "2.0"));
        Assert.EndsWith(" msg=x\\=1\\ny\\\\z", Wire.Cef(e, "PC", "2.0"));
    }

    [Fact]
    public async Task Heartbeat_posts_payload_on_start_and_on_test_and_reports_failure()
    {
        int status = 200;
        var (l, url, got) = Http(() => status);
        (_settings.HeartbeatEnabled, _settings.HeartbeatUrl, _settings.HeartbeatMinutes) = (true, url, 15);
        using var monitors = Monitors(payload: () => new { version = "2.0.0", complianceScore = (int?)null, signatures = 7 });
        monitors.Restart();
        for (var t = DateTime.Now; got.Count == 0 && DateTime.Now - t < Wait;) await Task.Delay(20);
        Assert.Equal((true, null), await monitors.Heartbeat.SendAsync());
        status = 500;
        var (ok, err) = await monitors.Heartbeat.SendAsync();
        l.Stop();
        Assert.Equal(3, got.Count);
        Assert.All(got, g => Assert.Matches("^\\|\\{\"version\":\"2.0.0\",\"complianceScore\":null,\"signatures\":7,\"host\":", g));
        Assert.False(ok);
        Assert.StartsWith("HTTP 500", err);
        Assert.Equal(err, monitors.Heartbeat.LastError);
        Assert.Contains(_events.Recent(5), e => e.Source == "Heartbeat" && e.Level == EventLevel.Warning);
    }

    [Fact]
    public async Task Ransomware_watch_raises_critical_on_a_burst_of_renames_only_with_business()
    {
        var docs = Directory.CreateDirectory(_dir.File("Dokumente")).FullName;
        for (int i = 0; i < 6; i++) File.WriteAllText(Path.Combine(docs, $"brief{i}.docx"), "x");
        _settings.RansomwareWatch = true;
        _business = false;
        using var monitors = Monitors();
        (monitors.RansomFolders, monitors.RansomThreshold) = (() => [docs], 5);
        monitors.Restart();
        Assert.Null(monitors.Ransom);

        _business = true;
        monitors.Restart();
        Assert.Equal(1, monitors.Ransom!.Watching);
        for (int i = 0; i < 6; i++) File.Move(Path.Combine(docs, $"brief{i}.docx"), Path.Combine(docs, $"brief{i}.docx.locked"));
        for (var t = DateTime.Now; !_events.Recent(20).Any(e => e.Source == "Ransomware") && DateTime.Now - t < Wait;) await Task.Delay(20);
        var alarm = _events.Recent(20).Single(e => e.Source == "Ransomware");
        Assert.Equal(EventLevel.Critical, alarm.Level);
        Assert.Contains("brief", alarm.Detail);

        _settings.RansomwareWatch = false;
        monitors.Restart();
        Assert.Null(monitors.Ransom);
    }

    [Theory]
    [InlineData("Bericht.docx", "Bericht.docx.locked", true)]
    [InlineData("Fotos/Urlaub.jpg", "Fotos/Urlaub.crypt", true)]
    [InlineData("Projekt/bin/Debug/app.dll", "Projekt/bin/Debug/app.old", false)]
    [InlineData("Projekt/.git/index", "Projekt/.git/index.x", false)]
    [InlineData("~WRL0001.tmp", "Bericht.docx", false)]
    [InlineData("Bericht.docx", "Bericht.docx.tmp", false)]
    [InlineData("1A2B3C00", "Tabelle.xlsx", false)]
    [InlineData("Bericht.docx", "Bericht.DOCX", false)]
    public void Only_extension_changes_outside_build_and_temp_files_count(string from, string to, bool counts) =>
        Assert.Equal(counts, RansomwareWatch.Counts(from, to));

    [Fact]
    public void New_usb_drive_is_listed_and_logged()
    {
        using var monitors = Monitors();
        monitors.Usb.Arrived("E:\\", "STICK");
        Assert.Equal(("E:\\", "STICK", "nicht geprüft"), (monitors.Usb.Seen[0].Laufwerk, monitors.Usb.Seen[0].Bezeichnung, monitors.Usb.Seen[0].Ergebnis));
        Assert.Equal("USB", _events.Recent(1)[0].Source);
    }

    [Fact]
    public void Export_writes_json_and_syslog_lines_to_the_export_folder()
    {
        using var hub = new SecManager.Core.Export.EventExportHub(() => _settings.Export, _dir.Path, "PC1", "2.0.0");
        hub.Attach(_events);
        _events.Write(EventLevel.Warning, "Test", "aus");
        var ex = _settings.Export;
        (ex.Enabled, ex.Json, ex.Syslog, ex.SyslogFormat) = (true, true, true, "rfc3164");
        Assert.Equal(_dir.File("export"), hub.Directory);
        _events.Write(EventLevel.Info, "Test", "ohne IncludeInfo");
        _events.Write(EventLevel.Warning, "Test", "Warnung");
        ex.IncludeInfo = true;
        _events.Write(EventLevel.Info, "Test", "mit IncludeInfo");

        var day = DateTime.Now.ToString("yyyy-MM-dd");
        var json = File.ReadAllLines(Path.Combine(hub.Directory, $"events-{day}.jsonl"));
        var syslog = File.ReadAllLines(Path.Combine(hub.Directory, $"syslog-{day}.log"));
        Assert.Equal(2, json.Length);
        Assert.Contains("\"level\":\"Warning\",\"source\":\"Test\",\"message\":\"Warnung\"", json[0]);
        Assert.Contains("\"host\":\"PC1\"", json[0]);
        Assert.Matches(@"^<36>\w{3} [ \d]\d \d\d:\d\d:\d\d PC1 SecManager: Warnung$", syslog[0]);
        Assert.EndsWith("mit IncludeInfo", syslog[1]);

        ex.Directory = _dir.File("ziel");
        _events.Write(EventLevel.Critical, "Test", "woanders");
        Assert.Single(Directory.GetFiles(_dir.File("ziel"), "events-*.jsonl"));
    }
}
