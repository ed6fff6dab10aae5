using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SecManager.Core.Privacy;

/// <summary>Treffer in einer Textzeile; Kind null = Suchbegriff.</summary>
internal readonly record struct Hit(int Start, int Length, FindingKind? Kind, string Preview)
{
    /// <summary>
    /// Exclusive end.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>Erkennt IBAN, Kartennummern, E-Mail, Telefonnummern, Zugangsdaten und Suchbegriffe.</summary>
internal static partial class Detector
{
    internal static readonly IReadOnlySet<FindingKind> AllKinds = Enum.GetValues<FindingKind>().ToHashSet();

    // IBAN length per country; a candidate is cut to this length before the mod-97 check.
    private const string IbanLengths = "AD24AE23AL28AT20AZ28BA20BE16BG22BH22BR29BY28CH21CR22CY28CZ24DE22DK18DO28EE20EG29ES24FI18FO18FR27" +
        "GB22GE22GI23GL18GR27GT28HR21HU28IE22IL23IQ23IS26IT27JO30KW30KZ20LB28LC32LI21LT20LU20LV21MC27MD24ME22MK19MR27" +
        "MT31MU30NL18NO15PK24PL28PS29PT25QA29RO24RS22SA24SC31SE24SI19SK24SM27ST25SV28TL23TN24TR26UA29VA22VG24XK20";

    /// <summary>
    /// Country letters and two check digits, then 11–30 characters with single optional spaces. The
    /// candidate is cut to the country's length afterwards, and lowercase is accepted.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]){11,30}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IbanRx();
    /// <summary>
    /// Cannot start after a digit or hyphen. The first digit is 2–6, followed by 13–22 digits in
    /// total with single space or hyphen separators.
    /// </summary>
    [GeneratedRegex(@"(?<![\d-])[2-6]\d{3}(?:[ -]?\d){9,18}")]
    private static partial Regex CardRx();
    [GeneratedRegex(@"\b[\w.%+-]+@[\w-]+(?:\.[\w-]+)*\.[A-Za-z]{2,}\b")]
    private static partial Regex MailRx();
    /// <summary>
    /// Cannot start inside a word or right after a digit plus separator. Digit count is limited to
    /// 6–15 below.
    /// </summary>
    [GeneratedRegex(@"(?<![\w+])(?<!\d[ /-])(?:\+\d{1,3}[ /-]?(?:\(0\) ?)?|0)\d{2,5}(?:[ /-]?\d{2,}){1,4}\b")]
    private static partial Regex PhoneRx();
    /// <summary>
    /// Only the value group becomes the hit. The label appears in the preview, so the secret itself
    /// is never shown.
    /// </summary>
    [GeneratedRegex(@"\b(?<l>passw(?:or[dt]|d)|kennwort|pwd|pin|api[-_ ]?key|secret|token|zugangs(?:daten|code))\s*[:=]\s*(?<v>\S+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CredRx();

    /// <summary>
    /// All hits in one line, without overlaps: a hit that overlaps an earlier one (IBAN before card before
    /// e-mail …, terms last) widens it instead, so a redaction covers the union.
    /// </summary>
    internal static List<Hit> Find(string text, IReadOnlySet<FindingKind> kinds, IReadOnlyList<string> terms)
    {
        // The order of adding is the precedence: a later overlapping hit is merged into the
        // earlier kept one, which keeps its kind and preview.
        var all = new List<Hit>();
        if (kinds.Contains(FindingKind.Iban)) all.AddRange(Ibans(text));
        if (kinds.Contains(FindingKind.CardNumber)) all.AddRange(Cards(text));
        if (kinds.Contains(FindingKind.Email))
            all.AddRange(MailRx().Matches(text).Select(m => Make(m.Index, m.Length, FindingKind.Email, text)));
        if (kinds.Contains(FindingKind.Credential))
            all.AddRange(CredRx().Matches(text).Select(m => new Hit(m.Groups["v"].Index, m.Groups["v"].Length,
                FindingKind.Credential, m.Groups["l"].Value + ": ••••••")));
        if (kinds.Contains(FindingKind.Telefon))
            all.AddRange(PhoneRx().Matches(text).Where(m => m.Value.Count(char.IsAsciiDigit) is >= 6 and <= 15)
                .Select(m => Make(m.Index, m.Length, FindingKind.Telefon, text)));
        // Empty terms are skipped because IndexOf with an empty term matches at the same position
        // forever. The search resumes after each match, so occurrences of one term never overlap.
        foreach (var term in terms.Where(t => t.Length > 0))
            for (int i = text.IndexOf(term, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = text.IndexOf(term, i + term.Length, StringComparison.OrdinalIgnoreCase))
                all.Add(Make(i, term.Length, null, text));

        var kept = new List<Hit>();
        foreach (var h in all)
        {
            // Half-open overlap: hits that only touch (End == Start) stay separate.
            int j = kept.FindIndex(k => h.Start < k.End && k.Start < h.End);
            if (j < 0) { kept.Add(h); continue; }
            var k = kept[j];
            int s = Math.Min(k.Start, h.Start);
            kept[j] = k with { Start = s, Length = Math.Max(k.End, h.End) - s };
        }
        kept.Sort((a, b) => a.Start.CompareTo(b.Start));
        return kept;
    }

    private static IEnumerable<Hit> Ibans(string text)
    {
        foreach (Match m in IbanRx().Matches(text))
        {
            // Unknown country codes give 0, which Cut turns into no hit. p % 4 == 0 keeps the
            // match on an entry boundary of the table.
            int want = IbanLengths.IndexOf(m.Value[..2].ToUpperInvariant(), StringComparison.Ordinal) is var p && p >= 0 && p % 4 == 0
                ? int.Parse(IbanLengths.AsSpan(p + 2, 2)) : 0;
            // Cut rejects a candidate whose letters or digits continue past the country length.
            if (Cut(text, m, want) is int end && Mod97(text[m.Index..end]))
                yield return Make(m.Index, end - m.Index, FindingKind.Iban, text);
        }
    }

    private static IEnumerable<Hit> Cards(string text)
    {
        // Tries the longest digit count first, from at most 19 down to 13; the first length that
        // passes Luhn wins.
        foreach (Match m in CardRx().Matches(text))
            for (int n = Math.Min(19, m.Value.Count(char.IsAsciiDigit)); n >= 13; n--)
                if (Cut(text, m, n) is int end && Luhn(text[m.Index..end]))
                {
                    yield return Make(m.Index, end - m.Index, FindingKind.CardNumber, text);
                    break;
                }
    }

    /// <summary>End index after <paramref name="count"/> letters or digits of the match, if the value ends there.</summary>
    private static int? Cut(string text, Match m, int count)
    {
        if (count == 0) return null;
        for (int i = m.Index, seen = 0; i < m.Index + m.Length; i++)
            if (char.IsAsciiLetterOrDigit(text[i]) && ++seen == count)
                return i + 1 < text.Length && char.IsAsciiLetterOrDigit(text[i + 1]) ? null : i + 1;
        return null;
    }

    private static bool Mod97(string iban)
    {
        var s = new string(iban.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        var digits = new StringBuilder();
        // Moves the first four characters to the end and maps letters to A=10 … Z=35, so "DE"
        // becomes "1314". The result can be dozens of digits, hence BigInteger.
        foreach (var c in s[4..] + s[..4]) digits.Append(char.IsAsciiDigit(c) ? c.ToString() : (c - 'A' + 10).ToString());
        return BigInteger.Parse(digits.ToString()) % 97 == 1;
    }

    private static bool Luhn(string number)
    {
        var d = number.Where(char.IsAsciiDigit).Select(c => c - '0').Reverse().ToArray();
        // Rejects runs of one digit, such as all zeros, which pass the sum check.
        if (d.Distinct().Count() == 1) return false;
        // Every second digit from the right is doubled, minus 9 when above 9. "4111 1111 1111
        // 1111" sums to 30 and passes.
        return d.Select((x, i) => i % 2 == 0 ? x : x * 2 > 9 ? x * 2 - 9 : x * 2).Sum() % 10 == 0;
    }

    private static Hit Make(int start, int length, FindingKind? kind, string text) =>
        new(start, length, kind, kind is null ? Context(text, start, length) : Mask(text.Substring(start, length), kind.Value));

    /// <summary>Maskierte Vorschau: "DE89 •••• •••• •••• ••30 00", "m•••@beispiel.de".</summary>
    private static string Mask(string value, FindingKind kind)
    {
        // Keeps the first character and everything from '@' onward.
        if (kind == FindingKind.Email && value.IndexOf('@') is var at and > 0)
            return value[0] + "•••" + value[at..];
        // Shows the first min(4, n/3) and the last two letters or digits. For a 22-character IBAN,
        // 4 characters lead and the final 2 show. Separators are always kept.
        int n = value.Count(char.IsLetterOrDigit), head = Math.Min(4, n / 3), seen = 0;
        var sb = new StringBuilder();
        foreach (var c in value)
            sb.Append(!char.IsLetterOrDigit(c) ? c : seen++ < head || seen > n - 2 ? c : '•');
        return sb.ToString();
    }

    /// <summary>Suchbegriff mit etwas Umgebung: "…Vertrag mit «Müller» vom…".</summary>
    private static string Context(string text, int start, int length)
    {
        // Up to 20 characters on each side, with "…" wherever the line is cut.
        int a = Math.Max(0, start - 20), b = Math.Min(text.Length, start + length + 20);
        return (a > 0 ? "…" : "") + text[a..start] + "«" + text.Substring(start, length) + "»" + text[(start + length)..b] + (b < text.Length ? "…" : "");
    }
}
