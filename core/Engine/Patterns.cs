/*
 * Matches ClamAV-style body and logical signatures against a file's bytes. PatternSet parses .ndb
 * and .ldb lines into BodySig objects indexed by four fixed anchor bytes. Find slides over the
 * file, gathers the signatures whose anchor occurs and lets each count regex matches inside the
 * start window its Offset allows, at recorded anchor positions or by search. A plain pattern ends
 * the search on its first hit, while subsignature counts are collected per LogicSig and checked
 * against its expression; Tick lets cancellation and the deadline stop a long scan.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace SecManager.Core.Engine;

/// <summary>Offset einer Signatur: *, n, EOF-n, EP±n, Sx+n, SL+n oder SEx, jeweils mit ",Verschiebung".</summary>
internal readonly record struct Offset(char Kind, int N, int Section, int Shift)
{
    internal static readonly Offset Any = new('*', 0, 0, 0);

    internal static Offset? Parse(string s)
    {
        var m = Regex.Match(s, @"^(?:(\*)|(\d{1,9})|EOF-(\d{1,9})|EP([+-]\d{1,9})|SL\+(\d{1,9})|S(\d{1,3})\+(\d{1,9})|SE(\d{1,3}))(?:,(\d{1,9}))?$");
        if (!m.Success || m.Groups[1].Success && m.Groups[9].Success) return null;
        int G(int g) => m.Groups[g].Success ? int.Parse(m.Groups[g].Value) : 0;
        // The kind is the letter of the first matched group; S has its section in group 6, so
        // group 7 never decides.
        char kind = "*AEPLSSW"[Enumerable.Range(1, 8).First(g => m.Groups[g].Success) - 1];
        // Just one of groups 2 to 5 and 7 matches, so the sum is its value, with an EP sign kept;
        // Section is the S or SE index.
        return new(kind, G(2) + G(3) + G(4) + G(5) + G(7), G(6) + G(8), G(9));
    }

    /// <summary>
    /// Gives the inclusive window [lo, hi] where a match may start; false when the base point is
    /// missing (no PE data, entry point or section) or lies outside the file.
    /// </summary>
    internal bool Range(int size, PeFile? pe, out long lo, out long hi)
    {
        var secs = pe?.Sections;
        lo = Kind switch
        {
            '*' => 0,
            'A' => N,
            'E' => size - N,
            'P' => pe is { EntryOffset: >= 0 } ? pe.EntryOffset + N : -1,
            'L' => secs is { Count: > 0 } ? secs[^1].Raw + N : -1,
            _ => secs != null && Section < secs.Count ? secs[Section].Raw + N : -1,
        };
        // Example: EOF-100,20 on 1000 bytes gives lo 900 and hi 920; SE1 allows any start within
        // the raw size of section 1.
        hi = Kind == '*' ? size : Kind == 'W' && lo >= 0 ? lo + secs![Section].RawSize - 1 : lo + Shift;
        return lo >= 0 && lo <= size && hi >= lo;
    }
}

/// <summary>Körpersignatur (.ndb oder Teilsignatur einer .ldb). Das Hexmuster wird erst zum regulären Ausdruck
/// über die Datei als Latin-1-Text, sobald seine Ankerbytes vorkommen, und prüft möglichst nur dort.</summary>
internal sealed class BodySig
{
    internal required string Name, Hex;
    /// <summary>
    /// The chosen four fixed bytes read little-endian, the same way Find reads the file.
    /// </summary>
    internal required uint Anchor;
    internal byte Target;
    internal Offset Off = Offset.Any;
    internal LogicSig? Owner;
    internal int Sub;
    /// <summary>Bytes from the start of a match to the anchor, -1 if a variable gap lies between.</summary>
    int _before;
    Regex? _at, _scan;

    /// <summary>null, wenn Teile nicht auswertbar sind ((B), (L) …) oder vier feste Bytes am Stück fehlen.</summary>
    internal static BodySig? Parse(string name, string hex)
    {
        var runs = new List<(int Start, List<byte> Bytes)> { (0, []) };
        if (Translate(hex, runs) == null) return null;
        // Anchor: four fixed bytes in a row, preferably at a fixed distance from the start, varied and not filler.
        var (at, b) = runs.SelectMany(r => Enumerable.Range(0, Math.Max(0, r.Bytes.Count - 3)).Select(i => (At: r.Start < 0 ? -1 : r.Start + i, B: r.Bytes.GetRange(i, 4))))
            .MaxBy(w => (w.At < 0 ? 0 : 100) + w.B.Distinct().Count() * 2 - w.B.Count(x => x is 0 or 0xFF or 0xCC or 0x90 or 0x20));
        return b == null ? null : new BodySig { Name = name, Hex = hex, _before = at, Anchor = (uint)(b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24) };
    }

    /// <summary>
    /// Turns ClamAV hex syntax into a regex over Latin-1 text, one character per byte, or null if
    /// anything is unsupported; given runs, it also records fixed byte runs, with at as the current
    /// offset and -1 after a variable gap.
    /// </summary>
    static string? Translate(string hex, List<(int Start, List<byte> Bytes)>? runs)
    {
        var re = new StringBuilder();
        for (int i = 0, at = 0; i < hex.Length;)
        {
            char c = hex[i];
            if (c is '*' or '{' or '[')
            {
                int j = c == '*' ? i : hex.IndexOf(c == '{' ? '}' : ']', i);
                string[] r = c == '*' ? ["0", ""] : j < 0 ? [] : hex[(i + 1)..j].Split('-');
                int lo = 0, hi = int.MaxValue;
                // Accepts {n}, {n-m}, {-m}, {n-}, the same forms in brackets, and '*' as 0 to
                // unbounded; empty braces, non-digits, extra dashes, a missing close or n above m
                // give null.
                if (r.Length is 0 or > 2 || r[0].Length + r.Length == 1 || !r.All(x => x.All(char.IsAsciiDigit)) || r[0].Length > 0 && !int.TryParse(r[0], out lo) || r[^1].Length > 0 && !int.TryParse(r[^1], out hi) || lo > hi) return null;
                re.Append(r.Length == 1 ? $".{{{r[0]}}}" : $".{{{(r[0].Length == 0 ? "0" : r[0])},{r[1]}}}?");
                // Only an exact count keeps the offset known: {4} at offset 4 gives 8, while {2-5}
                // gives -1.
                at = r.Length == 1 && at >= 0 ? at + lo : -1;
                i = j + 1;
            }
            else if (c == '(' || c == '!' && i + 1 < hex.Length && hex[i + 1] == '(')
            {
                int s = i + (c == '!' ? 2 : 1), j = hex.IndexOf(')', s);
                var alts = j < 0 ? [] : hex[s..j].Split('|');
                // Equal-length plain hex alternatives keep the group at a fixed number of bytes.
                if (alts.Length == 0 || alts.Any(a => a.Length == 0 || a.Length != alts[0].Length || a.Any(x => x is '*' or '{' or '[' or '(' or '!'))) return null;
                var options = alts.Select(a => Translate(a, null)).ToList();
                if (options.Contains(null)) return null;
                string group = "(?:" + string.Join('|', options) + ")";
                // A negated group consumes one alternative's length of any bytes, provided no
                // alternative starts there.
                re.Append(c == '!' ? $"(?!{group}).{{{alts[0].Length / 2}}}" : group);
                at = at < 0 ? -1 : at + alts[0].Length / 2;
                i = j + 1;
            }
            else if (i + 1 < hex.Length && Nibble(hex[i]) is var h and >= -1 && Nibble(hex[i + 1]) is var l and >= -1)
            {
                // A full byte becomes a literal, a known high nibble a 16-value range, a known low
                // nibble a class of the 16 values ending in it, and ?? any byte, newlines included
                // under Singleline.
                re.Append(h >= 0 && l >= 0 ? $"\\x{h << 4 | l:X2}" : h >= 0 ? $"[\\x{h:X}0-\\x{h:X}F]"
                    : l >= 0 ? "[" + string.Concat(Enumerable.Range(0, 16).Select(x => $"\\x{x:X}{l:X}")) + "]" : ".");
                if (h >= 0 && l >= 0) runs?[^1].Bytes.Add((byte)(h << 4 | l));
                at = at < 0 ? -1 : at + 1;
                i += 2;
                // Only full bytes extend the current run; every other token falls through and
                // opens a new one.
                if (h >= 0 && l >= 0) continue;
            }
            else return null;
            runs?.Add((at, []));
        }
        return re.ToString();
    }

    static int Nibble(char c) => char.IsAsciiHexDigit(c) ? Convert.ToInt32(c.ToString(), 16) : c == '?' ? -1 : -2;

    /// <summary>Treffer im erlaubten Bereich (höchstens max): an den Ankerstellen, sonst per Suche.</summary>
    internal int Count(string text, PeFile? pe, List<int>? anchors, int max, Action tick)
    {
        if (!Off.Range(text.Length, pe, out var lo, out var hi)) return 0;
        const RegexOptions options = RegexOptions.Singleline | RegexOptions.CultureInvariant;
        int n = 0;
        if (_before >= 0 && anchors != null)
        {
            _at ??= new Regex(@"\G(?:" + Translate(Hex, null) + ")", options, TimeSpan.FromSeconds(5));
            // The window test comes first, so a start before the file never reaches IsMatch.
            foreach (var p in anchors)
                if (p - _before >= lo && p - _before <= hi && n < max && _at.IsMatch(text, p - _before)) n++;
                else tick();
            return n;
        }
        _scan ??= new Regex(Translate(Hex, null)!, options, TimeSpan.FromSeconds(5));
        // Otherwise the search starts at lo and stops at the first match past hi or after max
        // matches.
        for (var m = _scan.Match(text, (int)lo); m.Success && m.Index <= hi && n < max; m = m.NextMatch(), tick()) n++;
        return n;
    }
}

/// <summary>Logische Signatur (.ldb): Teilsignaturen, verknüpft durch einen Ausdruck mit &amp;, |, =, &gt;, &lt;.</summary>
internal sealed class LogicSig
{
    internal required string Name;
    internal byte Target;
    internal int SubCount;
    internal (long Min, long Max)? Size;
    internal Node Expr = null!;

    internal sealed class Node
    {
        /// <summary>
        /// Leaf is a subsignature index or -1; Op joins L and R; Cmp with X and Y is an optional
        /// count comparison with a minimum of distinct subsignatures.
        /// </summary>
        internal int Leaf = -1, X, Y;
        internal Node? L, R;
        internal char Op, Cmp;
    }

    internal bool Holds(int[] counts, byte kind, int size) =>
        (Target == 0 || Target == kind) && (Size is not { } s || size >= s.Min && size <= s.Max) && Eval(Expr, counts).Ok;

    static (bool Ok, int Count, int Unique) Eval(Node n, int[] c)
    {
        var (ok, count, uniq) = n.Leaf >= 0 ? (c[n.Leaf] > 0, c[n.Leaf], c[n.Leaf] > 0 ? 1 : 0) : default;
        if (n.L != null)
        {
            var (a, b) = (Eval(n.L, c), Eval(n.R!, c));
            (ok, count, uniq) = (n.Op == '&' ? a.Ok && b.Ok : a.Ok || b.Ok, a.Count + b.Count, a.Unique + b.Unique);
        }
        // A comparison replaces the boolean: (0|1)>3,2 with counts 2 and 2 has 4>3 and 2 distinct,
        // so true; counts 5 and 0 fail on distinctness.
        if (n.Cmp != 0) ok = (n.Cmp == '=' ? count == n.X : n.Cmp == '>' ? count > n.X : count < n.X) && uniq >= n.Y;
        return (ok, count, uniq);
    }

    /// <summary>Ausdruck wie "(0|1)&amp;2&gt;3,2"; null, wenn nicht lesbar.</summary>
    internal static Node? ParseExpr(string s, int subCount)
    {
        int i = 0;
        int Num()
        {
            int st = i;
            while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
            return i > st && int.TryParse(s[st..i], out var v) ? v : -1;
        }
        Node? Chain(char op, Func<Node?> next)
        {
            var l = next();
            while (l != null && i < s.Length && s[i] == op)
            {
                i++;
                l = next() is { } r ? new Node { L = l, R = r, Op = op } : null;
            }
            return l;
        }
        // & is parsed inside |, so 0|1&2 means 0|(1&2); both chain left to right.
        Node? Or() => Chain('|', () => Chain('&', Prim));
        Node? Prim()
        {
            Node? n = null;
            if (i < s.Length && s[i] == '(')
            {
                i++;
                n = Or();
                if (i >= s.Length || s[i++] != ')') return null;
            }
            else if (Num() is var v and >= 0 && v < subCount) n = new Node { Leaf = v };
            if (n == null || i >= s.Length || s[i] is not ('=' or '>' or '<')) return n;
            n.Cmp = s[i++];
            n.X = Num();
            // The ,Y part is optional; without it Y stays 0, which any count meets.
            if (i < s.Length && s[i] == ',' && ++i > 0) n.Y = Num();
            return n.X < 0 || n.Y < 0 ? null : n;
        }
        var e = Or();
        return i == s.Length ? e : null;
    }
}

/// <summary>Alle Muster- und Logiksignaturen, über je vier Ankerbytes indiziert.</summary>
internal sealed class PatternSet
{
    // ClamAV target types judged on the raw file: any, PE, ELF, PDF
    static readonly byte[] Targets = [0, 1, 6, 10];
    readonly Dictionary<uint, List<BodySig>> _anchors = [];
    /// <summary>
    /// A bitset of 2^24 bits over an anchor's first three bytes, tested before the dictionary so
    /// most file positions cost one bit lookup.
    /// </summary>
    ulong[]? _filter;
    internal int NdbCount, LdbCount;

    /// <summary>.ndb: Name:Zieltyp:Offset:Hexmuster[:min:max].</summary>
    internal bool AddBody(string line)
    {
        var p = line.Split(':');
        if (p.Length < 4 || !byte.TryParse(p[1], out var target) || !Targets.Contains(target) || Offset.Parse(p[2]) is not { } off
            || BodySig.Parse(p[0], p[3]) is not { } sig)
            return false;
        (sig.Target, sig.Off) = (target, off);
        Index(sig);
        NdbCount++;
        return true;
    }

    /// <summary>.ldb: Name;Zielbeschreibung;Ausdruck;Teilsignatur0;… (Teilsignatur ggf. "Offset:Hex").</summary>
    internal bool AddLogic(string line)
    {
        var p = line.Split(';');
        var ls = new LogicSig { Name = p[0], SubCount = p.Length - 3 };
        if (p.Length < 4 || LogicSig.ParseExpr(p[2], ls.SubCount) is not { } expr) return false;
        ls.Expr = expr;
        foreach (var t in p[1].Split(',').Select(kv => kv.Split(':')))
        {
            var r = t[^1].Split('-');
            // FileSize with one number sets both bounds; a Target outside Targets, or a key other
            // than Target, FileSize and Engine, rejects the whole line.
            if (t.Length == 2 && t[0] == "Target" && byte.TryParse(t[1], out var target) && Targets.Contains(target)) ls.Target = target;
            else if (t.Length == 2 && t[0] == "FileSize" && r.Length <= 2 && long.TryParse(r[0], out var a) && long.TryParse(r[^1], out var b)) ls.Size = (a, b);
            else if (t[0] != "Engine") return false; // containers, icons, sections …: not evaluated
        }
        var subs = new List<BodySig>();
        for (int i = 3; i < p.Length; i++)
        {
            // "::" modifiers (i, w, a, f), PCRE and byte-compare subsignatures are not evaluated.
            int c = p[i].IndexOf(':');
            Offset? off = c < 0 ? Offset.Any : Offset.Parse(p[i][..c]);
            if (p[i].Contains("::") || off == null || BodySig.Parse(p[0], p[i][(c + 1)..]) is not { } sig) return false;
            (sig.Off, sig.Owner, sig.Sub) = (off.Value, ls, i - 3);
            subs.Add(sig);
        }
        // Indexing waits until every subsignature has parsed, so a rejected line leaves no partial
        // entries.
        subs.ForEach(Index);
        LdbCount++;
        return true;
    }

    void Index(BodySig sig)
    {
        _filter ??= new ulong[1 << 18];
        uint k = sig.Anchor & 0xFFFFFF;
        _filter[k >> 6] |= 1UL << (int)(k & 63);
        if (!_anchors.TryGetValue(sig.Anchor, out var list)) _anchors[sig.Anchor] = list = [];
        list.Add(sig);
    }

    internal (string Name, string Kind)? Find(byte[] d, byte kind, PeFile? pe, ISet<string> ignored, long deadline, CancellationToken ct)
    {
        void Tick()
        {
            ct.ThrowIfCancellationRequested();
            if (Stopwatch.GetTimestamp() >= deadline) throw new TimeoutException();
        }
        var candidates = new HashSet<BodySig>();
        var seen = new Dictionary<uint, List<int>?>();
        for (int i = 0; _filter != null && i + 4 <= d.Length; i++)
        {
            if ((i & 0xFFFF) == 0) Tick();
            uint k = (uint)(d[i] | d[i + 1] << 8 | d[i + 2] << 16);
            if ((_filter[k >> 6] & 1UL << (int)(k & 63)) == 0 || !_anchors.TryGetValue(k |= (uint)d[i + 3] << 24, out var list)) continue;
            if (!seen.TryGetValue(k, out var at))
            {
                seen[k] = at = [];
                // Subsignatures are kept regardless, since their target and ignore checks run
                // through the LogicSig at the end; plain patterns are filtered by kind and name
                // now.
                candidates.UnionWith(list.Where(s => s.Owner != null || (s.Target == 0 || s.Target == kind) && !ignored.Contains(s.Name)));
            }
            // An anchor found in more than 4096 places is left to a search through the whole file.
            if (at?.Count < 4096) at.Add(i);
            else seen[k] = null;
        }
        if (candidates.Count == 0) return null;
        // Latin-1 maps each byte to one character, so regex positions are byte offsets.
        string text = Encoding.Latin1.GetString(d);
        var counts = new Dictionary<LogicSig, int[]>();
        // False sorts first, so plain patterns run before subsignatures and a pattern hit returns
        // at once; a pattern needs one match, while a subsignature is counted up to 1000.
        foreach (var s in candidates.OrderBy(s => s.Owner != null))
        {
            if (s.Count(text, pe, seen[s.Anchor], s.Owner == null ? 1 : 1000, Tick) is var n && n == 0) continue;
            if (s.Owner == null) return (s.Name, "Muster");
            // Count arrays exist only for logical signatures with a matching subsignature; other
            // entries stay zero.
            if (!counts.TryGetValue(s.Owner, out var c)) counts[s.Owner] = c = new int[s.Owner.SubCount];
            c[s.Sub] = n;
        }
        // Reports the first non-ignored logical signature whose target, size and expression hold.
        var hit = counts.FirstOrDefault(x => !ignored.Contains(x.Key.Name) && x.Key.Holds(x.Value, kind, d.Length)).Key;
        return hit == null ? null : (hit.Name, "Logik-Signatur");
    }
}
