using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Licensing;

public enum Edition { Free, Pro, Business }

/// <summary>Kennung der geltenden Lizenz.</summary>
public sealed record LicenseState(string Id);

/// <summary>Inhalt eines geprüften Lizenz-Tokens.</summary>
internal sealed record LicenseInfo(string Id, Edition Edition, string Customer, DateTime? Expires, string? Device);

/// <summary>Lizenz: offline geprüftes, signiertes Lizenz-Token (license.json).</summary>
// Token: "NEMLIC1.<payload>.<signature>", both base64url. The payload is JSON {id, edition (Pro|Business),
// customer, expires (yyyy-MM-dd, optional), device (DeviceIdentifier, required for Pro)}; the signature is
// ECDSA P-256/SHA-256 (r||s) over "NEMLIC1.<payload>".
public sealed class LicenseService
{
    /// <summary>Öffentlicher Prüfschlüssel des Herstellers (ECDSA P-256, SubjectPublicKeyInfo).
    /// Der zugehörige private Schlüssel existiert nicht in diesem Programm.</summary>
    private const string VendorKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVvCKhEDQrU2SoSCXbwdEWnxKaVenYlm1Q57ETYjN3bzZko/mish8OpVL+y8BILK/q7QX8naYH67eYQR/WX/dSg==";
    internal const string Prefix = "NEMLIC1";

    private readonly string _path;
    private volatile LicenseInfo? _info;
    private volatile string? _token;
    private volatile string _error = "";

    public LicenseService(string path)
    {
        _path = path;
        DeviceIdentifier = ReadDeviceIdentifier();
        string? stored = null;
        try
        {
            if (File.Exists(path))
                stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path))?.Token;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _error = "Die gespeicherte Lizenz konnte nicht gelesen werden.";
        }
        // The stored token is checked again on every start exactly like a new one.
        if (!string.IsNullOrWhiteSpace(stored))
        {
            var (info, error) = Verify(stored, VendorKey, DeviceIdentifier, DateTime.Today);
            if (info != null) { _info = info; _token = stored.Trim(); }
            else _error = error;
        }
    }

    public event Action? Changed;

    /// <summary>Die geltende Stufe; eine im laufenden Betrieb abgelaufene Lizenz fällt auf Free zurück.</summary>
    public Edition Edition => _info is { } i && !(i.Expires < DateTime.Today) ? i.Edition : Edition.Free;
    public bool IsPro => Edition >= Edition.Pro;
    public bool IsBusiness => Edition == Edition.Business;
    public string Customer => _info?.Customer ?? "";
    public string Expires => _info?.Expires is { } d ? d.ToString("dd.MM.yyyy") : "";
    public LicenseState State => new(_info?.Id ?? "");
    public string? Token => _token;
    public string LastError => _error;
    public string DeviceIdentifier { get; }

    /// <summary>Prüft und speichert eine Lizenz; eine abgelehnte ändert die geltende Stufe nicht.</summary>
    public (bool Ok, string Message) Activate(string text)
    {
        var (info, error) = Verify(text ?? "", VendorKey, DeviceIdentifier, DateTime.Today);
        if (info is null) { _error = error; return (false, error); }
        var token = text!.Trim();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(token)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _error = "Die Lizenz ist gültig, konnte aber nicht gespeichert werden: " + ex.Message;
            return (false, _error);
        }
        (_info, _token, _error) = (info, token, "");
        Changed?.Invoke();
        return (true, $"Lizenz aktiviert: {info.Edition}.");
    }

    /// <summary>Entfernt die gespeicherte Lizenz; danach gilt Free.</summary>
    public void Remove()
    {
        try { File.Delete(_path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        (_info, _token, _error) = (null, null, "");
        Changed?.Invoke();
    }

    /// <summary>Prüft ein Token in festen Schritten: Form, Signatur, Inhalt, Ablauf, Gerät.
    /// Die Tests rufen dies mit einem eigenen Prüfschlüssel; der Dienst nur mit dem eingebauten.</summary>
    internal static (LicenseInfo? Info, string Error) Verify(string text, string publicKey, string device, DateTime today)
    {
        text = text.Trim();
        if (text.Length == 0) return (null, "Bitte geben Sie einen Lizenzschlüssel ein.");
        var parts = text.Split('.');
        byte[] payload, signature;
        try
        {
            if (parts.Length != 3 || parts[0] != Prefix) throw new FormatException();
            payload = FromBase64Url(parts[1]);
            signature = FromBase64Url(parts[2]);
        }
        catch (FormatException)
        {
            return (null, "Das ist kein Lizenzschlüssel von NEMESIS Shield (Format nicht erkannt).");
        }

        using (var key = ECDsa.Create())
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256))
                return (null, "Die Signatur der Lizenz ist ungültig: Sie wurde nicht vom Hersteller ausgestellt oder verändert.");
        }

        LicenseInfo info;
        try
        {
            var p = JsonSerializer.Deserialize<Payload>(payload, Json) ?? throw new JsonException();
            if (string.IsNullOrWhiteSpace(p.Id) || !Enum.TryParse<Edition>(p.Edition, true, out var ed) || ed == Edition.Free
                || !Enum.IsDefined(ed))
                throw new JsonException();
            DateTime? expires = p.Expires is null ? null
                : DateTime.ParseExact(p.Expires, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            info = new LicenseInfo(p.Id, ed, p.Customer ?? "", expires, p.Device);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return (null, "Der Inhalt der Lizenz ist unvollständig oder unlesbar.");
        }

        if (info.Expires < today)
            return (null, $"Die Lizenz ist am {info.Expires:dd.MM.yyyy} abgelaufen.");
        // Pro is bound to one PC; Business is sold per seat and carries no device.
        if (info.Edition == Edition.Pro && !string.Equals(info.Device, device, StringComparison.OrdinalIgnoreCase))
            return (null, $"Diese Pro-Lizenz gilt für ein anderes Gerät (Geräte-Kennung dieses PCs: {device}).");
        return (info, "");
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Stabile Kennung dieses PCs: ein Hash der Maschinen-ID, nie die ID selbst.</summary>
    private static string ReadDeviceIdentifier()
    {
        string? raw = null;
        try
        {
            if (OperatingSystem.IsWindows())
                raw = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            else if (File.Exists("/etc/machine-id"))
                raw = File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        if (string.IsNullOrWhiteSpace(raw)) raw = Environment.MachineName;
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("NEMESIS-Geraet|" + raw)));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private sealed record Stored(string? Token);
    private sealed record Payload(string? Id, string? Edition, string? Customer, string? Expires, string? Device);
}
