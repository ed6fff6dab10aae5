using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Devices;

/// <summary>Zustand der Anbindung an den NEMESIS Master (device.json).</summary>
public sealed record DeviceState
{
    public bool Enrolled { get; init; }
    public string Url { get; init; } = "";
    public string? MasterName { get; init; }
    /// <summary>"", "compliant" oder "noncompliant".</summary>
    public string Status { get; init; } = "";
    public DateTime? LastCheckin { get; init; }
    /// <summary>Vom Master genannte verletzte Regeln.</summary>
    public List<string> Failed { get; init; } = new();
    /// <summary>Der Master sperrt den Zugang (z. B. VPN); <see cref="Reason"/> sagt warum.</summary>
    public bool Access { get; init; }
    public string Reason { get; init; } = "";
    public string LastError { get; init; } = "";
}

/// <summary>Geräte-Agent für den NEMESIS Master.</summary>
public sealed class DeviceAgent : IDisposable
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SecManager.Devices.Credential");
    private readonly string _path, _platform;
    private readonly PinnedDeviceTransport _transport;
    private readonly Func<Dictionary<string, string>> _posture;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Timer _timer;
    private readonly object _lock = new();
    // The credential and the pinned fingerprint live beside the state in device.json, never in State.
    private Stored _stored;

    /// <summary>Abstand der Meldungen, solange das Gerät angebunden ist.</summary>
    internal TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(5);

    public DeviceAgent(string statePath, PinnedDeviceTransport transport, Func<Dictionary<string, string>> posture, string platform)
    {
        (_path, _transport, _posture, _platform) = (statePath, transport, posture, platform);
        _stored = Load(statePath);
        _timer = new Timer(_ => { if (State.Enrolled) _ = CheckInAsync(); });
    }

    public DeviceState State => _stored.State;
    public Func<string, string?, (bool Ok, string Message)>? OnCommand { get; set; }

    /// <summary>Startet die regelmäßigen Meldungen (sofort die erste); ohne Anbindung ruht der Zeitgeber.</summary>
    public void Start() =>
        _timer.Change(State.Enrolled ? TimeSpan.Zero : Timeout.InfiniteTimeSpan, State.Enrolled ? Interval : Timeout.InfiniteTimeSpan);

    /// <summary>Tauscht den einmaligen Anmeldecode gegen die Geräte-Kennung ein.</summary>
    public async Task<(bool Ok, string Message)> EnrollAsync(string url, string fingerprint, string code, string name)
    {
        (url, code, name) = (url.Trim().TrimEnd('/'), code.Trim(), name.Trim());
        var fp = PinnedDeviceTransport.Normalize(fingerprint);
        if (State.Enrolled) return (false, "Dieser Computer ist bereits an einen Master angebunden.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || u.Host == "")
            return (false, "Bitte die Adresse des Masters angeben (beginnt mit https://).");
        if (fp == null) return (false, "Der Fingerabdruck ist ungültig: erwartet werden 64 Hexadezimalzeichen (SHA-256).");
        if (code.Length is 0 or > 64 || code.Any(char.IsWhiteSpace)) return (false, "Bitte den Anmeldecode aus dem Master eingeben.");
        if (name.Length is 0 or > 100) return (false, "Bitte einen Gerätenamen angeben.");

        var r = await _transport.SendAsync(HttpMethod.Post, url + "/api/enroll", fp, null, new { code, name, platform = _platform });
        if (r.Error != null) return (false, r.Error);
        if (r.Status is 401 or 403) return (false, "Der Anmeldecode wurde nicht angenommen (falsch oder schon benutzt). Bitte im Master einen neuen erzeugen.");
        var reply = r.Status == 200 ? Parse<EnrollReply>(r.Body) : null;
        if (reply is not { Token.Length: > 0 }) return (false, Refused(r.Status));
        var master = string.IsNullOrWhiteSpace(reply.Master) ? null : reply.Master;
        Save(new Stored(new DeviceState { Enrolled = true, Url = url, MasterName = master }, fp, reply.Token));
        return (true, "Angebunden an " + (master ?? url) + ".");
    }

    /// <summary>Meldet den Zustand, übernimmt das Urteil des Masters und führt seine Befehle aus.</summary>
    public async Task<(bool Ok, string Message)> CheckInAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var s = _stored;
            if (!s.State.Enrolled) return (false, "Dieser Computer ist an keinen Master angebunden.");
            var r = await Call(s, HttpMethod.Post, "/api/checkin", new { platform = _platform, posture = _posture() });
            var v = r.Error == null && r.Status == 200 ? Parse<Verdict>(r.Body) : null;
            if (v == null) return Fail(s, r.Error ?? Refused(r.Status));

            var answers = new List<object>();
            var done = new List<string>();
            foreach (var c in v.Commands ?? [])
            {
                (bool Ok, string Message) a;
                try { a = OnCommand?.Invoke(c.Type, c.Message) ?? (false, "nicht unterstützt"); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { a = (false, ex.Message); }
                answers.Add(new { id = c.Id, ok = a.Ok, message = a.Message });
                done.Add(c.Type + ": " + a.Message);
            }
            var error = "";
            if (answers.Count > 0 && await Call(s, HttpMethod.Post, "/api/results", answers) is { } ar && (ar.Error != null || ar.Status != 200))
                error = "Die Antworten auf Befehle des Masters konnten nicht zurückgemeldet werden.";
            Update(s, st => st with
            {
                Status = v.Status ?? "", Failed = v.Failed ?? [], Access = v.Access, Reason = v.Reason ?? "",
                LastCheckin = DateTime.Now, LastError = error
            });
            var msg = done.Count == 0 ? "gemeldet" : "gemeldet; Befehle des Masters: " + string.Join(", ", done);
            return (error == "", msg); // an error stands in LastError, which the page shows
        }
        finally { _gate.Release(); }
    }

    /// <summary>Die WireGuard-Konfiguration, die der Master für dieses Gerät ausstellt.</summary>
    public async Task<(bool Ok, string Text)> FetchVpnConfigAsync()
    {
        var s = _stored;
        if (!s.State.Enrolled) return (false, "Dieser Computer ist an keinen Master angebunden.");
        var r = await Call(s, HttpMethod.Get, "/api/vpn", null);
        if (r.Error != null) return (false, r.Error);
        if (r.Status == 403) return (false, "Der Master gibt keine VPN-Konfiguration aus: " + (Parse<Refusal>(r.Body)?.Error ?? "Zugang gesperrt."));
        return r.Status == 200 && r.Body.Contains("[Interface]") && r.Body.Contains("PrivateKey")
            ? (true, r.Body)
            : (false, r.Status == 200 ? "Der Master hat keine gültige WireGuard-Konfiguration geliefert." : Refused(r.Status));
    }

    /// <summary>Trennt dieses Gerät vom Master: Kennung und Zustand werden gelöscht.</summary>
    public void Unenroll()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        Save(new Stored(new DeviceState(), "", ""));
    }

    public void Dispose() => _timer.Dispose();

    private Task<(int Status, string Body, string? Error)> Call(Stored s, HttpMethod method, string path, object? body) =>
        _transport.SendAsync(method, s.State.Url + path, s.Fingerprint, s.Credential, body);

    // The error goes into LastError, which the page shows; the answer does not repeat it.
    private (bool, string) Fail(Stored s, string error)
    {
        Update(s, st => st with { LastError = error });
        return (false, "Meldung fehlgeschlagen.");
    }

    // Applies a check-in's outcome only while the same enrolment still stands (not after Unenroll).
    private void Update(Stored from, Func<DeviceState, DeviceState> change)
    {
        lock (_lock)
            if (_stored.State.Enrolled && _stored.Credential == from.Credential)
                Save(_stored with { State = change(_stored.State) });
    }

    private static string Refused(int status) => status == 401
        ? "Der Master kennt dieses Gerät nicht mehr. Bitte trennen und mit einem neuen Anmeldecode anbinden."
        : $"Der Master hat die Anfrage abgelehnt (HTTP {status}).";

    private static T? Parse<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, Web); } catch (JsonException) { return null; }
    }

    private void Save(Stored s)
    {
        lock (_lock)
        {
            _stored = s;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                var disk = s with { Credential = Protect(s.Credential) };
                File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(disk, Web));
                File.Move(_path + ".tmp", _path, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
        }
    }

    private static Stored Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Web) is { State: not null } s)
                return s with { Credential = Unprotect(s.Credential ?? "") };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new Stored(new DeviceState(), "", "");
    }

    // DPAPI (CurrentUser) on Windows; elsewhere the file in the user's data folder is the only protection.
    private static string Protect(string secret) => OperatingSystem.IsWindows() && secret != ""
        ? "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser))
        : secret;

    private static string Unprotect(string stored)
    {
        if (!stored.StartsWith("dpapi:")) return stored;
        if (!OperatingSystem.IsWindows()) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored[6..]), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return ""; }
    }

    private sealed record Stored(DeviceState State, string Fingerprint, string Credential);
    private sealed record EnrollReply(string? Token, string? Master);
    private sealed record Command(string Id, string Type, string? Message);
    private sealed record Verdict(string? Status, List<string>? Failed, bool Access, string? Reason, List<Command>? Commands);
    private sealed record Refusal(string? Error);
}
