// Stand-in for the NEMESIS Master device server, a separate server product that manages and
// commands devices. It speaks the agent's protocol (JSON over HTTPS on loopback with a self-signed
// certificate, the device credential as bearer token) so that DeviceAgent runs end to end:
//   POST /api/enroll  {code,name,platform}  -> {token,master}         (one-time code, else 403)
//   POST /api/checkin {platform,posture}    -> {status,failed,access,reason,commands:[{id,type,message}]}
//   POST /api/results [{id,ok,message}]     -> {}
//   GET  /api/vpn                           -> WireGuard config (text), 403 while access is blocked
// The verdict follows the small rule list below. No VPN server stands behind the config. State is
// kept in memory while the stand-in runs.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SecManager.Stubs.Master;

public sealed class MasterStub : IDisposable
{
    public const string Name = "NEMESIS Master (Stand-in)";

    // key, failing when, rule text, blocks network access
    private static readonly (string Key, Func<string, bool> Bad, string Text, bool Blocks)[] Rules =
    [
        ("firewall", v => v == "off", "Firewall ist ausgeschaltet", false),
        ("antivirus", v => v == "off", "Virenschutz ist ausgeschaltet", true),
        ("encryption", v => v == "off", "Systemlaufwerk ist nicht verschlüsselt", false),
        ("openAlerts", v => int.TryParse(v, out var n) && n > 0, "Offene Warnmeldungen in NEMESIS Shield", false),
        ("criticalAlerts", v => int.TryParse(v, out var n) && n > 0, "Kritische Warnmeldungen offen", true),
    ];

    public sealed class Device
    {
        public required string Name, Platform, Address;
        public Dictionary<string, string> Posture = new();
        public string Status = "";
        public bool Blocked;
        public DateTime? LastSeen;
        public readonly ConcurrentQueue<(string Id, string Type, string? Message)> Queue = new();
        public readonly ConcurrentQueue<string> Results = new();
    }

    private readonly TcpListener _listener;
    private readonly X509Certificate2 _cert;
    private readonly Action<string> _log;
    private readonly ConcurrentDictionary<string, Device> _devices = new();
    private readonly ConcurrentDictionary<string, bool> _codes = new();
    private readonly string _serverKey = Key();
    private int _next;

    public string Url { get; }
    public string Fingerprint { get; }
    public IReadOnlyCollection<Device> Devices => _devices.Values.ToList();

    public MasterStub(int port = 0, Action<string>? log = null)
    {
        _log = log ?? (_ => { });
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=NEMESIS Master Stand-in", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Re-imported so that SChannel on Windows gets a usable private key.
        _cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        Fingerprint = Convert.ToHexString(SHA256.HashData(_cert.RawData));
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Url = $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(Accept);
    }

    /// <summary>A fresh one-time code, as an enrolment link in the agent's format.</summary>
    public string NewLink()
    {
        var c = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        var code = c[..4] + "-" + c[4..];
        _codes[code] = true;
        return $"nemesis://enroll?url={Uri.EscapeDataString(Url)}&fp={Fingerprint}&code={code}";
    }

    /// <summary>Queues a command for every enrolled device; returns how many got it.</summary>
    public int Queue(string type, string? message)
    {
        foreach (var d in _devices.Values) d.Queue.Enqueue((Guid.NewGuid().ToString("N")[..8], type, message));
        return _devices.Count;
    }

    public void Dispose() { _listener.Stop(); _cert.Dispose(); }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient c;
            try { c = await _listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Serve(c));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            await using var ssl = new SslStream(client.GetStream());
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _cert }, cts.Token);
            var head = new List<byte>();
            var one = new byte[1];
            while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
            {
                if (await ssl.ReadAsync(one, cts.Token) == 0 || head.Count > 16384) return;
                head.Add(one[0]);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            var start = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
            var body = new byte[Math.Min(int.Parse(headers.GetValueOrDefault("content-length", "0")), 1 << 20)];
            await ssl.ReadExactlyAsync(body, cts.Token);
            var token = headers.GetValueOrDefault("authorization", "") is var a && a.StartsWith("Bearer ") ? a[7..] : "";
            var (status, type, text) = Handle(start[0], start.ElementAtOrDefault(1) ?? "", token, Encoding.UTF8.GetString(body));
            var bytes = Encoding.UTF8.GetBytes(text);
            await ssl.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: {type}; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"), cts.Token);
            await ssl.WriteAsync(bytes, cts.Token);
        }
        catch (Exception) { } // a broken request only closes its connection
    }

    private (int, string, string) Handle(string method, string path, string token, string body)
    {
        const string Json = "application/json";
        static (int, string, string) Error(int status, string text) => (status, Json, new JsonObject { ["error"] = text }.ToJsonString());
        if (method == "POST" && path == "/api/enroll")
        {
            var r = JsonNode.Parse(body)!;
            var code = ((string?)r["code"] ?? "").Trim().ToUpperInvariant();
            if (!_codes.TryRemove(code, out _)) return Error(403, "Anmeldecode ungültig oder schon benutzt.");
            var t = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var n = Interlocked.Increment(ref _next);
            var d = _devices[t] = new Device { Name = (string?)r["name"] ?? "?", Platform = (string?)r["platform"] ?? "?", Address = $"10.66.0.{n + 1}" };
            _log($"Gerät „{d.Name}“ angebunden.");
            return (200, Json, new JsonObject { ["token"] = t, ["master"] = Name }.ToJsonString());
        }
        if (path == "/") return (200, Json, new JsonObject { ["name"] = Name }.ToJsonString());
        if (!_devices.TryGetValue(token, out var dev)) return Error(401, "Gerät unbekannt.");
        switch (method, path)
        {
            case ("POST", "/api/checkin"):
                var posture = JsonNode.Parse(body)?["posture"]?.AsObject().ToDictionary(p => p.Key, p => p.Value?.ToString() ?? "") ?? new();
                var failed = Rules.Where(x => posture.TryGetValue(x.Key, out var v) && x.Bad(v)).ToList();
                (dev.Posture, dev.LastSeen, dev.Status, dev.Blocked) =
                    (posture, DateTime.Now, failed.Count == 0 ? "compliant" : "noncompliant", failed.Any(x => x.Blocks));
                var commands = new JsonArray();
                while (dev.Queue.TryDequeue(out var c)) commands.Add(new JsonObject { ["id"] = c.Id, ["type"] = c.Type, ["message"] = c.Message });
                _log($"Meldung von „{dev.Name}“: {dev.Status}, {commands.Count} Befehl(e) übergeben.");
                return (200, Json, new JsonObject
                {
                    ["status"] = dev.Status,
                    ["failed"] = new JsonArray(failed.Select(x => (JsonNode?)x.Text).ToArray()),
                    ["access"] = dev.Blocked,
                    ["reason"] = dev.Blocked ? "Der Zugang zum Firmennetz (VPN) ist gesperrt, bis die genannten Punkte behoben sind." : "",
                    ["commands"] = commands
                }.ToJsonString());
            case ("POST", "/api/results"):
                foreach (var x in JsonNode.Parse(body)!.AsArray())
                {
                    var line = $"{x?["id"]}: {((bool?)x?["ok"] == true ? "ok" : "fehlgeschlagen")}: {x?["message"]}";
                    dev.Results.Enqueue(line);
                    _log($"Antwort von „{dev.Name}“: {line}");
                }
                return (200, Json, "{}");
            case ("GET", "/api/vpn"):
                if (dev.Blocked) return Error(403, "Gerät erfüllt die Richtlinien nicht.");
                var host = new Uri(Url).Host;
                return (200, "text/plain", $"[Interface]\nPrivateKey = {Key()}\nAddress = {dev.Address}/32\nDNS = 10.66.0.1\n\n" +
                    $"[Peer]\nPublicKey = {_serverKey}\nEndpoint = {host}:51820\nAllowedIPs = 10.66.0.0/24\nPersistentKeepalive = 25\n");
            default:
                return Error(404, "Unbekannter Pfad.");
        }
    }

    // A WireGuard key: 32 random bytes clamped for Curve25519, Base64.
    private static string Key()
    {
        var k = RandomNumberGenerator.GetBytes(32);
        (k[0], k[31]) = ((byte)(k[0] & 248), (byte)((k[31] & 127) | 64));
        return Convert.ToBase64String(k);
    }
}
