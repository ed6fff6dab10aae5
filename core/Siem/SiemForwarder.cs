/*
 * Holds the SIEM settings and forwards events from EventLog to a receiver over syslog (UDP, TCP or
 * TLS) or as JSON over HTTP. OnEvent filters by MinLevel, adds the event to an in-memory list
 * mirrored to siem-queue.jsonl, and calls Kick. Kick starts at most one DrainAsync at a time under
 * the _queue lock, and DrainAsync removes batches only after they were sent. A failed send ends
 * the drain, and the timer armed by Restart calls Kick again every RetryInterval. No new event is
 * queued or sent until Restart has set _on.
 */
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SecManager.Core.Events;

namespace SecManager.Core.Siem;

/// <summary>SIEM-Anbindung.</summary>
public sealed class SiemSettings
{
    /// <summary>
    /// SendAsync and DrainAsync compare these exact strings. Any Mode value not matched there is
    /// sent over UDP.
    /// </summary>
    public static IReadOnlyList<string> Modes { get; } =
        ["Syslog (UDP)", "Syslog (TCP)", "Syslog (TLS)", "Splunk HEC", "Webhook (JSON)"];

    /// <summary>
    /// Extra DPAPI input for Protect and Unprotect. A different value makes stored tokens fail to
    /// decrypt, and the setter then silently drops them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SecManager.Siem.Token");

    public bool Enabled { get; set; }
    public string Mode { get; set; } = "Syslog (UDP)";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 514;
    /// <summary>"CEF" oder "RFC5424".</summary>
    public string Format { get; set; } = "CEF";
    public string Url { get; set; } = "";
    /// <summary>Nur im Speicher im Klartext; gespeichert wird <see cref="TokenProtected"/>.</summary>
    [JsonIgnore]
    public string Token { get; set; } = "";
    /// <summary>"Info", "Warning" oder "Critical".</summary>
    public string MinLevel { get; set; } = "Warning";

    /// <summary>
    /// The token at rest: DPAPI (CurrentUser) on Windows. Elsewhere there is no user-bound store,
    /// so the token is not written at all and must be entered again after a restart.
    /// </summary>
    [JsonInclude]
    internal string? TokenProtected
    {
        // The token is encrypted anew on every read of the property, that is on every
        // serialization. An empty token, or any system other than Windows, gives null, so nothing
        // is stored.
        get => OperatingSystem.IsWindows() && Token != ""
            ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Token), Entropy, DataProtectionScope.CurrentUser))
            : null;
        set
        {
            // Null or empty input changes nothing. An undecodable value is swallowed and Token
            // keeps its current value.
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(value)) return;
            try { Token = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser)); }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
    }
}

/// <summary>Leitet Ereignisse an ein SIEM weiter; was nicht ankommt, wartet in einer Warteschlange auf der Platte.</summary>
public sealed class SiemForwarder : IDisposable
{
    private const string Source = "SIEM";
    /// <summary>
    /// Above this count OnEvent drops the oldest entry and rewrites the whole file.
    /// </summary>
    private const int MaxQueue = 10_000;
    private readonly AppSettings _settings;
    private readonly EventLog _events;
    private readonly Func<bool> _isBusiness;
    private readonly string _version, _queuePath;
    /// <summary>
    /// Also the lock object guarding _busy, _drain and every queue file write.
    /// </summary>
    private readonly List<SecurityEvent> _queue = new();
    private readonly Timer _retry;
    /// <summary>
    /// The latest drain task, returned by FlushAsync.
    /// </summary>
    private Task _drain = Task.CompletedTask;
    private bool _busy, _on;
    private long _sent;

    internal TimeSpan RetryInterval { get; set; } = TimeSpan.FromMinutes(1);

    public SiemForwarder(AppSettings settings, EventLog events, string dataDir, Func<bool> isBusiness, string version)
    {
        (_settings, _events, _isBusiness, _version) = (settings, events, isBusiness, version);
        _queuePath = Path.Combine(dataDir, "siem-queue.jsonl");
        try
        {
            // Lines that fail to parse are skipped. An I/O failure keeps whatever was read up to
            // that point.
            if (File.Exists(_queuePath))
                foreach (var line in File.ReadLines(_queuePath))
                    try { if (JsonSerializer.Deserialize<SecurityEvent>(line) is { } e) _queue.Add(e); } catch (JsonException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Created with no due time, so it never fires until Restart calls Change.
        _retry = new Timer(_ => Kick());
        events.Raised += OnEvent;
    }

    public long Sent => Interlocked.Read(ref _sent);
    public int Pending { get { lock (_queue) return _queue.Count; } }
    public string? LastError { get; private set; }
    public DateTime? LastSuccess { get; private set; }

    /// <summary>Liest Einstellungen und Lizenz neu; bei „an“ wird die Warteschlange gleich abgearbeitet.</summary>
    internal void Restart()
    {
        // Restart must run before anything is forwarded: it needs both the business check and
        // Enabled.
        _on = _isBusiness() && _settings.Siem.Enabled;
        // When off, an infinite due time stops the timer. When on, the first retry comes after
        // RetryInterval (one minute by default) and then every interval.
        _retry.Change(_on ? RetryInterval : Timeout.InfiniteTimeSpan, RetryInterval);
        Kick();
    }

    /// <summary>Sendet eine Testmeldung direkt (ohne Warteschlange) mit den gespeicherten Einstellungen.</summary>
    public async Task<(bool Ok, string? Error)> SendTestAsync()
    {
        // The test needs the business check but ignores Enabled, the queue and _on.
        if (!_isBusiness()) return (false, "Die SIEM-Anbindung ist eine Business-Funktion.");
        // The id is the first 12 hex characters of a new GUID.
        var e = new SecurityEvent(Guid.NewGuid().ToString("N")[..12], DateTime.Now, EventLevel.Info, Source,
            "Testmeldung der SIEM-Anbindung", null);
        // TrySendAsync updates LastError and LastSuccess for the test as well.
        var err = await TrySendAsync([e]).ConfigureAwait(false);
        return (err is null, err);
    }

    private void OnEvent(SecurityEvent e)
    {
        // The forwarder's own warnings are not forwarded: they would feed a dead receiver forever.
        if (!_on || e.Source == Source) return;
        // MinLevel is parsed for each event, and an unparseable value falls back to Warning.
        // Levels are compared by EventLevel's numeric order.
        if (e.Level < (Enum.TryParse<EventLevel>(_settings.Siem.MinLevel, out var min) ? min : EventLevel.Warning)) return;
        lock (_queue)
        {
            // The event is added first and then persisted. Normally this appends one line; when
            // the list exceeds MaxQueue, the oldest entry is removed and the file rewritten. A
            // write failure keeps the event in memory only.
            _queue.Add(e);
            try
            {
                if (_queue.Count > MaxQueue) { _queue.RemoveAt(0); SaveQueue(); }
                else File.AppendAllText(_queuePath, JsonSerializer.Serialize(e) + "\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Kick takes the lock itself.
        Kick();
    }

    private void SaveQueue()
    {
        // An empty queue deletes the file instead of leaving an empty one. Callers hold the lock
        // and catch I/O errors.
        if (_queue.Count == 0) File.Delete(_queuePath);
        else File.WriteAllLines(_queuePath, _queue.Select(q => JsonSerializer.Serialize(q)));
    }

    private void Kick()
    {
        lock (_queue)
        {
            // _busy ensures a single drain. Only DrainAsync clears it, inside this same lock.
            if (_busy || !_on || _queue.Count == 0) return;
            _busy = true;
            // Task.Run keeps the network work off the event raiser's and the timer's thread.
            _drain = Task.Run(DrainAsync);
        }
    }

    /// <summary>Stößt das Senden an und liefert den laufenden Durchgang (für Tests).</summary>
    internal Task FlushAsync()
    {
        Kick();
        // Either the drain just started or the previous task, which may already be complete.
        lock (_queue) return _drain;
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            SecurityEvent[] batch;
            lock (_queue)
            {
                // _busy is cleared in the same lock as the emptiness check. An event added right
                // after therefore sees _busy false, and its Kick starts a new drain.
                if (!_on || _queue.Count == 0) { _busy = false; return; }
                // A webhook takes one event per request; the other modes send up to 100 at once.
                batch = _queue.Take(_settings.Siem.Mode == "Webhook (JSON)" ? 1 : 100).ToArray();
            }
            // Read before sending, so the warning is written only on the change from success to
            // failure, once per outage. Its Source "SIEM" keeps OnEvent from queuing it.
            bool wasOk = LastError is null;
            var err = await TrySendAsync(batch).ConfigureAwait(false);
            if (err != null && wasOk)
                _events.Write(EventLevel.Warning, Source, "SIEM-Empfänger nicht erreichbar – Ereignisse werden zwischengespeichert.", err);
            lock (_queue)
            {
                // On failure the batch stays queued and the timer retries later.
                if (err != null) { _busy = false; return; }
                var sent = batch.ToHashSet();
                // Sent events are removed by equality rather than as the first N positions, since
                // OnEvent may have dropped the oldest entries during the send.
                _queue.RemoveAll(sent.Contains);
                try { SaveQueue(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            Interlocked.Add(ref _sent, batch.Length);
        }
    }

    private async Task<string?> TrySendAsync(IReadOnlyList<SecurityEvent> batch)
    {
        string? err;
        // Any exception becomes a text through Wire.Describe, so callers only ever get a string or
        // null.
        try { err = await SendAsync(_settings.Siem, batch).ConfigureAwait(false); }
        catch (Exception ex) { err = Wire.Describe(ex); }
        if (err is null) { LastSuccess = DateTime.Now; LastError = null; }
        else LastError = err;
        return err;
    }

    private async Task<string?> SendAsync(SiemSettings s, IReadOnlyList<SecurityEvent> batch)
    {
        var host = Environment.MachineName;
        if (s.Mode is "Splunk HEC" or "Webhook (JSON)")
        {
            // An invalid URL counts as a failed send, so queued events stay.
            if (!Wire.TryHttpUri(s.Url, out var uri)) return "Keine gültige URL eingetragen.";
            bool hec = s.Mode == "Splunk HEC";
            // A bare HEC address gets the collector's standard endpoint.
            if (hec && uri.AbsolutePath == "/") uri = new Uri(uri, "services/collector/event");
            // HEC joins one JSON object per event with no separator, and the time is given in
            // seconds with a millisecond fraction (1700000000123 ms gives 1700000000.123). The
            // webhook sends only batch[0], matching DrainAsync's one-event batches.
            var body = hec
                ? string.Concat(batch.Select(e => JsonSerializer.Serialize(new
                {
                    time = new DateTimeOffset(e.Time).ToUnixTimeMilliseconds() / 1000.0,
                    host, source = Wire.App, sourcetype = "_json", @event = Wire.Json(e, host, _version)
                })))
                : JsonSerializer.Serialize(Wire.Json(batch[0], host, _version));
            // The scheme is "Splunk" for HEC and "Bearer" for the webhook. No header is sent when
            // the token is empty.
            var auth = s.Token == "" ? null : new AuthenticationHeaderValue(hec ? "Splunk" : "Bearer", s.Token);
            return await Wire.PostJsonAsync(uri, body, auth).ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(s.Host)) return "Kein Host eingetragen.";
        // Only "RFC5424" selects that format. Any other Format value sends CEF inside an RFC3164
        // line.
        var lines = batch.Select(e => Encoding.UTF8.GetBytes(
            s.Format == "RFC5424" ? Wire.Rfc5424(e, host, _version) : Wire.Rfc3164(e, host, Wire.Cef(e, host, _version)))).ToList();
        // The 15 seconds cover connecting, the TLS handshake and all writes together.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        if (s.Mode is "Syslog (TCP)" or "Syslog (TLS)")
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(s.Host.Trim(), s.Port, cts.Token).ConfigureAwait(false);
            bool tls = s.Mode == "Syslog (TLS)";
            await using Stream stream = tls ? new SslStream(tcp.GetStream()) : tcp.GetStream();
            // The server certificate is checked against the trimmed host name by default
            // validation.
            if (stream is SslStream ssl)
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    { TargetHost = s.Host.Trim() }, cts.Token).ConfigureAwait(false);
            // Wire.Frame is told whether TLS is in use.
            foreach (var l in lines) await stream.WriteAsync(Wire.Frame(l, tls), cts.Token).ConfigureAwait(false);
            await stream.FlushAsync(cts.Token).ConfigureAwait(false);
            return null;
        }
        // Without a listed mode the view's fallback applies: UDP, one datagram per message.
        using var udp = new UdpClient();
        // One datagram per message.
        foreach (var l in lines) await udp.SendAsync(l, s.Host.Trim(), s.Port, cts.Token).ConfigureAwait(false);
        return null;
    }

    public void Dispose()
    {
        // Unsubscribes and sets _on false, so a running drain stops at its next loop check.
        // Nothing waits for it, and the queue file stays for the next start.
        _events.Raised -= OnEvent;
        _on = false;
        _retry.Dispose();
    }
}
