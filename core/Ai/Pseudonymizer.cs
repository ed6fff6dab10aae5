/*
 * Swaps e-mail addresses, IPv4 and IPv6 addresses, user names after \Users\ or /home/, long tokens
 * mixing letters and digits, and the given user, machine and domain names for numbered
 * placeholders such as MAIL-1. Resolve turns them back into the real values. Both methods use one
 * pair of maps under one lock, so a value gets the same placeholder on every call. Resolve only
 * knows placeholders that Apply created on this same instance.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace SecManager.Core.Ai;

/// <summary>Ersetzt Benutzer-, Rechner- und Domänennamen, Adressen und Schlüssel vor dem Senden; Resolve macht das für die Anzeige rückgängig.</summary>
public sealed class Pseudonymizer
{
    /// <summary>
    /// The first group that matched sets the kind. IP6 needs at least two colons. SCHLUESSEL needs
    /// 32 or more characters that include at least one digit and one letter.
    /// </summary>
    private static readonly Regex Patterns = new(
        @"(?<MAIL>[\w.+-]+@[\w-]+(?:\.[\w-]+)+)|(?<IP>(?<![\w.])\d{1,3}(?:\.\d{1,3}){3}(?![\w.]))" +
        @"|(?<IP6>(?<![\w:.])(?=[0-9A-Fa-f:.]*:[0-9A-Fa-f.]*:)[0-9A-Fa-f:.]{2,45}(?![\w:]))" +
        @"|(?<=\\Users\\|/home/)(?<BENUTZER>[^\\/\s""']+)" +
        @"|(?<SCHLUESSEL>(?<![\w-])(?=[\w+=-]*\d)(?=[\w+=-]*[A-Za-z])[\w+=-]{32,})", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches the placeholders this class creates. Apply uses it to leave existing placeholders
    /// alone, and Resolve uses it to find them.
    /// </summary>
    private static readonly Regex Alias = new(@"\b(?:BENUTZER|RECHNER|DOMAENE|IP|MAIL|SCHLUESSEL)-\d+\b");

    private readonly object _lock = new();
    /// <summary>
    /// Names shorter than two characters after trimming are dropped. The rest are sorted longest
    /// first, so a longer name is replaced before a shorter name it contains.
    /// </summary>
    private readonly (string Name, string Kind)[] _known;
    /// <summary>
    /// Case-insensitive, so "Max" and "max" share one placeholder. _toReal maps each placeholder
    /// back to the first spelling that was seen.
    /// </summary>
    private readonly Dictionary<string, string> _toAlias = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _toReal = new();

    internal Pseudonymizer() : this(Environment.UserName, Environment.MachineName, Environment.UserDomainName) { }

    internal Pseudonymizer(string user, string machine, string domain) =>
        _known = new[] { (user, "BENUTZER"), (machine, "RECHNER"), (domain, "DOMAENE") }
            .Where(k => k.Item1.Trim().Length >= 2).OrderByDescending(k => k.Item1.Length).ToArray();

    /// <summary>Text mit Platzhaltern statt Namen, Adressen und Schlüsseln.</summary>
    internal string Apply(string? text)
    {
        // Null and empty input both give "", never null.
        if (string.IsNullOrEmpty(text)) return "";
        lock (_lock)
        {
            text = Patterns.Replace(text, m =>
            {
                var kind = new[] { "MAIL", "IP", "IP6", "BENUTZER", "SCHLUESSEL" }.First(g => m.Groups[g].Success);
                // Some matches are returned unchanged: a match that is already a whole
                // placeholder, which keeps repeated Apply calls stable, and an address-like match
                // that IPAddress does not accept as the matching address family.
                if (Alias.Match(m.Value).Length == m.Length || kind == "IP6" && !(IPAddress.TryParse(m.Value, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    || kind == "IP" && !IPAddress.TryParse(m.Value, out _)) return m.Value;
                // IPv6 addresses share the IP counter with IPv4 addresses.
                return AliasFor(m.Value, kind == "IP6" ? "IP" : kind);
            });
            // Known names are replaced only as whole words, meaning no letter, digit, underscore
            // or hyphen directly before or after.
            foreach (var (name, kind) in _known)
                text = Regex.Replace(text, $@"(?<![\w-]){Regex.Escape(name)}(?![\w-])", _ => AliasFor(name, kind), RegexOptions.IgnoreCase);
            return text;
        }
    }

    /// <summary>Ersetzt die Platzhalter wieder durch die echten Werte.</summary>
    public string Resolve(string text)
    {
        // Null gives "". Placeholders this instance never created stay as they are.
        lock (_lock) return Alias.Replace(text ?? "", m => _toReal.GetValueOrDefault(m.Value, m.Value));
    }

    private string AliasFor(string real, string kind)
    {
        if (_toAlias.TryGetValue(real, out var a)) return a;
        // The number is the count of aliases of this kind so far plus one: if IP-1 and IP-2 exist,
        // the next is IP-3. Both callers hold _lock.
        a = $"{kind}-{_toReal.Keys.Count(k => k.StartsWith(kind + "-")) + 1}";
        _toAlias[real] = a; _toReal[a] = real;
        return a;
    }
}
