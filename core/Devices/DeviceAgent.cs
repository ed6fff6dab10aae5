namespace SecManager.Core.Devices;

/// <summary>Zustand der Anbindung an den NEMESIS Master (device.json).</summary>
public sealed class DeviceState
{
    public bool Enrolled { get; set; }
    public string Url { get; set; } = "";
    public string? MasterName { get; set; }
    /// <summary>"", "compliant" oder "noncompliant".</summary>
    public string Status { get; set; } = "";
    public DateTime? LastCheckin { get; set; }
    public List<string> Failed { get; set; } = new();
    public bool Access { get; set; }
    public string Reason { get; set; } = "";
    public string LastError { get; set; } = "";
}

/// <summary>Geräte-Agent für den NEMESIS Master.</summary>
public sealed class DeviceAgent : IDisposable
{
    public DeviceAgent(string statePath, PinnedDeviceTransport transport, Func<Dictionary<string, string>> posture, string platform) =>
        throw new NotImplementedException("Devices");

    public DeviceState State => throw new NotImplementedException("Devices");
    public Func<string, string?, (bool Ok, string Message)>? OnCommand { get; set; }

    public void Start() => throw new NotImplementedException("Devices");
    public Task<(bool Ok, string Message)> EnrollAsync(string url, string fingerprint, string code, string name) =>
        throw new NotImplementedException("Devices");
    public Task<(bool Ok, string Message)> CheckInAsync() => throw new NotImplementedException("Devices");
    public Task<(bool Ok, string Text)> FetchVpnConfigAsync() => throw new NotImplementedException("Devices");
    public void Unenroll() => throw new NotImplementedException("Devices");
    public void Dispose() => throw new NotImplementedException("Devices");
}

/// <summary>HTTPS, das nur das bei der Anmeldung bestätigte Serverzertifikat annimmt.</summary>
public sealed class PinnedDeviceTransport
{
    public static Task<string?> Probe(string url) => throw new NotImplementedException("Devices");
}

public sealed record EnrollLink(string Url, string Fingerprint, string Code)
{
    public static EnrollLink? Parse(string text) => throw new NotImplementedException("Devices");
}

public static class RdpFile
{
    public static (string? Content, string? Error) Build(string host, string user, bool fullScreen) =>
        throw new NotImplementedException("Devices");
}

public static class WindowsPosture
{
    public static Dictionary<string, string> Collect() => throw new NotImplementedException("Devices");
}
