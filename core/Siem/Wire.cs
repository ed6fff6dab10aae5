/*
 * Turns a SecurityEvent into one line of RFC 5424 syslog, BSD syslog or CEF, or into an object for
 * JSON, frames syslog bytes for TLS or plain TCP, and posts JSON over HTTP. The text formats share
 * Pri, Text and the invariant culture, so their output is single-line and does not depend on the
 * user's locale. PostJsonAsync never throws: it returns null on success, and otherwise an HTTP
 * status line or Describe's German message.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using SecManager.Core.Events;

namespace SecManager.Core.Siem;

/// <summary>Zeilenformate (Syslog, CEF, JSON) und HTTP-Versand für SIEM, Heartbeat und Export.</summary>
internal static class Wire
{
    /// <summary>
    /// Used as APP-NAME in RFC 5424, as the tag in RFC 3164, as vendor and product in CEF, and as
    /// the app field in JSON.
    /// </summary>
    internal const string App = "SecManager";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shared by all posts; its 15-second timeout surfaces as a cancellation, which Describe
    /// reports as the receiver not answering.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // Facility 4 (security/authorization); severity crit(2), warning(4), informational(6).
    private static int Pri(EventLevel l) => 4 * 8 + l switch { EventLevel.Critical => 2, EventLevel.Warning => 4, _ => 6 };

    /// <summary>
    /// A detail is joined after an en dash, so "Login failed" and "user x" give "Login failed –
    /// user x", which is then flattened to one line.
    /// </summary>
    private static string Text(SecurityEvent e) => OneLine(e.Detail is null ? e.Message : e.Message + " – " + e.Detail);
    private static string OneLine(string s) => s.Replace("\r", "").Replace('\n', ' ');

    /// <summary>Header fields of RFC 5424 are printable US-ASCII without spaces, "-" when empty.</summary>
    private static string Field(string s, int max)
    {
        // Anything outside 0x21–0x7E, including spaces and non-ASCII letters, becomes '_' before
        // the cut to max, so host "my pc" gives "my_pc".
        var t = new string(s.Select(c => c is > ' ' and <= '~' ? c : '_').Take(max).ToArray());
        return t == "" ? "-" : t;
    }

    /// <summary>
    /// Backslash is escaped first; otherwise the backslashes added for '"' and ']' would be doubled
    /// again.
    /// </summary>
    private static string Sd(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("]", "\\]");

    /// <summary>
    /// PRI is facility 4 times 8 plus severity, so a Warning gives &lt;36&gt;; the timestamp
    /// carries the local offset unless the event time is UTC.
    /// </summary>
    internal static string Rfc5424(SecurityEvent e, string host, string version) => string.Create(Inv,
        $"<{Pri(e.Level)}>1 {new DateTimeOffset(e.Time):yyyy-MM-dd'T'HH:mm:ss.fffzzz} {Field(host, 255)} {App} - {Field(e.Source, 32)} " +
        $"[event@32473 id=\"{Sd(e.Id)}\" level=\"{e.Level}\" source=\"{Sd(e.Source)}\" version=\"{Sd(version)}\"] {Text(e)}");

    /// <summary>
    /// The day is right-aligned in two characters ("Jan  5"), and no year or zone is written; a
    /// given msg is used as is, without OneLine.
    /// </summary>
    internal static string Rfc3164(SecurityEvent e, string host, string? msg = null) => string.Create(Inv,
        $"<{Pri(e.Level)}>{e.Time.ToString("MMM", Inv)} {e.Time.Day,2} {e.Time:HH:mm:ss} {Field(host, 255)} {App}: {msg ?? Text(e)}");

    internal static string Cef(SecurityEvent e, string host, string version)
    {
        static string H(string s) => OneLine(s).Replace("\\", "\\\\").Replace("|", "\\|");
        // Extension values escape '\' and '=', drop CR and write LF as the two characters \n;
        // header fields instead escape the pipe.
        static string X(string s) => s.Replace("\\", "\\\\").Replace("=", "\\=").Replace("\r", "").Replace("\n", "\\n");
        int sev = e.Level switch { EventLevel.Critical => 9, EventLevel.Warning => 6, _ => 3 };
        return string.Create(Inv, $"CEF:0|{App}|{App}|{H(version)}|{H(e.Source)}|{H(e.Message)}|{sev}|" +
            $"rt={new DateTimeOffset(e.Time).ToUnixTimeMilliseconds()} dvchost={X(host)} externalId={X(e.Id)} cat={X(e.Source)}{(e.Detail is null ? "" : " msg=" + X(e.Detail))}");
    }

    /// <summary>TLS uses octet counting (RFC 5425), plain TCP one message per line (RFC 6587).</summary>
    internal static byte[] Frame(byte[] msg, bool tls) => tls ? [.. Encoding.ASCII.GetBytes(msg.Length + " "), .. msg] : [.. msg, (byte)'\n'];

    internal static object Json(SecurityEvent e, string host, string version) => new
    {
        id = e.Id, time = new DateTimeOffset(e.Time), level = e.Level.ToString(), source = e.Source,
        message = e.Message, detail = e.Detail, host, app = App, version
    };

    internal static bool TryHttpUri(string text, out Uri uri) =>
        Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri!) && uri.Scheme is "http" or "https";

    /// <summary>Sendet JSON per POST; null bei Erfolg, sonst der Fehler als Text.</summary>
    internal static async Task<string?> PostJsonAsync(Uri uri, string body, AuthenticationHeaderValue? auth)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            req.Headers.Authorization = auth;
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            // A non-2xx answer becomes text such as "HTTP 401 Unauthorized".
            return resp.IsSuccessStatusCode ? null : $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
        }
        catch (Exception ex) { return Describe(ex); }
    }

    /// <summary>
    /// An HttpRequestException is judged by its inner exception, so a wrapped TLS or socket failure
    /// reaches the specific messages below.
    /// </summary>
    internal static string Describe(Exception ex) => (ex is HttpRequestException { InnerException: { } inner } ? inner : ex) switch
    {
        AuthenticationException => "TLS-Verbindung abgelehnt (Server-Zertifikat nicht vertrauenswürdig).",
        OperationCanceledException => "Zeitüberschreitung – der Empfänger antwortet nicht.",
        SocketException s => $"Empfänger nicht erreichbar ({s.SocketErrorCode}).",
        var other => "Übertragung fehlgeschlagen: " + other.Message
    };
}
