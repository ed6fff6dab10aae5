/*
 * Posts a JSON status to a configured HTTP address at a fixed interval, but only while the
 * business check passes, the heartbeat is enabled and the URL is valid. Restart turns these
 * settings into a key and replaces the timer only when that key changes. A new timer sends at once
 * and then every interval. SendAsync builds the body from the payload delegate, adds host and
 * time, and posts it. It then updates LastSuccess or LastError, so a run of failures writes only
 * one warning. Dispose clears both the timer and the key, so a later Restart starts over.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SecManager.Core.Events;
using SecManager.Core.Siem;

namespace SecManager.Core.Monitoring;

/// <summary>Meldet regelmäßig den Zustand an eine Heartbeat-Adresse.</summary>
public sealed class HeartbeatService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly EventLog _events;
    private readonly Func<object> _payload;
    private readonly Func<bool> _isBusiness;
    private readonly object _lock = new();
    private Timer? _timer;
    /// <summary>
    /// Key of the active timer, made of the trimmed URL and the interval; null when no timer runs.
    /// </summary>
    private string? _running;

    public HeartbeatService(AppSettings settings, EventLog events, Func<object> payload, Func<bool> isBusiness) =>
        (_settings, _events, _payload, _isBusiness) = (settings, events, payload, isBusiness);

    public string? LastError { get; private set; }
    public DateTime? LastSuccess { get; private set; }

    /// <summary>Startet, ändert oder stoppt den Takt; ein neuer Takt meldet sich sofort.</summary>
    internal void Restart()
    {
        var s = _settings;
        // The interval is clamped to at least one minute, so HeartbeatMinutes 0 gives a key ending
        // in "|1" and a one-minute timer.
        var key = _isBusiness() && s.HeartbeatEnabled && Wire.TryHttpUri(s.HeartbeatUrl, out _)
            ? $"{s.HeartbeatUrl.Trim()}|{Math.Max(1, s.HeartbeatMinutes)}" : null;
        lock (_lock)
        {
            // An unchanged key keeps the running timer, so calling Restart again does not cause an
            // extra immediate send.
            if (key == _running) return;
            _running = key;
            _timer?.Dispose();
            _timer = key is null ? null
                : new Timer(_ => _ = SendAsync(), null, TimeSpan.Zero, TimeSpan.FromMinutes(Math.Max(1, s.HeartbeatMinutes)));
        }
    }

    /// <summary>Sendet den Zustand als JSON an die Heartbeat-Adresse.</summary>
    public async Task<(bool Ok, string? Error)> SendAsync()
    {
        string? err;
        if (!_isBusiness()) err = "Der Heartbeat ist eine Business-Funktion.";
        else if (!Wire.TryHttpUri(_settings.HeartbeatUrl, out var uri)) err = "Keine gültige Heartbeat-URL (http:// oder https://).";
        else
        {
            try
            {
                // A payload that does not serialize to a JSON object, such as null or an array, is
                // replaced by an empty object so host and time can still be added.
                var body = JsonSerializer.SerializeToNode(_payload()) as JsonObject ?? new JsonObject();
                body["host"] = Environment.MachineName;
                body["time"] = DateTimeOffset.Now;
                err = await Wire.PostJsonAsync(uri, body.ToJsonString(), null).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException) { err = Wire.Describe(ex); }
        }
        if (err is null) { LastSuccess = DateTime.Now; LastError = null; }
        else
        {
            // Only the first failure in a row is logged, so a dead endpoint does not flood the log.
            if (LastError is null) _events.Write(EventLevel.Warning, "Heartbeat", "Heartbeat konnte nicht gesendet werden.", err);
            LastError = err;
        }
        return (err is null, err);
    }

    public void Dispose()
    {
        lock (_lock) { _timer?.Dispose(); _timer = null; _running = null; }
    }
}
