using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Devices;

/// <summary>HTTPS, das nur das bei der Anmeldung bestätigte Serverzertifikat annimmt.</summary>
public sealed class PinnedDeviceTransport
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    internal TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Der SHA-256-Fingerabdruck des Serverzertifikats (Hex), oder null, wenn der Server nicht erreichbar ist.</summary>
    public static async Task<string?> Probe(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return null;
        string? fp = null;
        // The handshake is broken off once the certificate is seen: nothing is sent to an unconfirmed server.
        using var http = Client(c => { fp = c == null ? null : Fingerprint(c); return false; }, TimeSpan.FromSeconds(10));
        try { (await http.GetAsync(u)).Dispose(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        return fp;
    }

    /// <summary>Eine Anfrage an den Master; Error ist eine deutsche Meldung, wenn keine Antwort kam.</summary>
    internal async Task<(int Status, string Body, string? Error)> SendAsync(HttpMethod method, string url, string fingerprint, string? token, object? json)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || Normalize(fingerprint) is not { } pin)
            return (0, "", "Keine gesicherte Verbindung zum Master eingerichtet.");
        bool wrong = false;
        // Chain and name errors of the self-signed certificate are ignored only when the pin matches.
        using var http = Client(c => !(wrong = c == null || Fingerprint(c) != pin), Timeout);
        using var req = new HttpRequestMessage(method, url);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null) req.Content = new StringContent(JsonSerializer.Serialize(json, Web), Encoding.UTF8, "application/json");
        try
        {
            using var res = await http.SendAsync(req);
            return ((int)res.StatusCode, await res.Content.ReadAsStringAsync(), null);
        }
        catch (HttpRequestException ex)
        {
            return (0, "", wrong
                ? "Der Server zeigt ein anderes Zertifikat als den bestätigten Fingerabdruck. Verbindung abgelehnt."
                : "Der Master ist nicht erreichbar: " + ex.Message);
        }
        catch (TaskCanceledException) { return (0, "", "Der Master hat nicht rechtzeitig geantwortet."); }
    }

    /// <summary>Fingerabdruck in Großbuchstaben ohne Trenner, oder null, wenn es keiner ist.</summary>
    internal static string? Normalize(string? fp)
    {
        var h = string.Concat((fp ?? "").Where(c => c is not (':' or ' ' or '-'))).Trim().ToUpperInvariant();
        return h.Length == 64 && h.All(Uri.IsHexDigit) ? h : null;
    }

    private static string Fingerprint(X509Certificate2 c) => Convert.ToHexString(SHA256.HashData(c.RawData));

    private static HttpClient Client(Func<X509Certificate2?, bool> check, TimeSpan timeout) =>
        new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => check(c), UseProxy = false })
        { Timeout = timeout };
}
