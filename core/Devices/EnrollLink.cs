/*
 * Finds an enrollment link in pasted text, up to the next whitespace, and returns it only if url
 * is an absolute https URI, fp normalizes to 64 hex digits and code is non-empty.
 */
using System.Text.RegularExpressions;

namespace SecManager.Core.Devices;

/// <summary>
/// Anmeldelink des Masters: <c>nemesis://enroll?url=…&amp;fp=…&amp;code=…</c> (Werte URL-kodiert).
/// </summary>
public sealed record EnrollLink(string Url, string Fingerprint, string Code)
{
    /// <summary>Liest einen Link aus eingefügtem Text; null, wenn keiner darin steht.</summary>
    public static EnrollLink? Parse(string text)
    {
        var m = Regex.Match(text ?? "", @"nemesis://enroll/?\?(\S+)", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        // Pairs without '=' are dropped; keys ignore case and the first duplicate wins, e.g.
        // fp=A&FP=B keeps A.
        var q = m.Groups[1].Value.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0].ToLowerInvariant()).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[1]).Trim());
        return q.GetValueOrDefault("url") is { } url && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            && PinnedDeviceTransport.Normalize(q.GetValueOrDefault("fp")) is { } fp
            && q.GetValueOrDefault("code") is { Length: > 0 } code
            ? new EnrollLink(url, fp, code)
            : null;
    }
}
