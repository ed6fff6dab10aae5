/*
 * Loads ClamAV-format signature files from a folder into one SignatureDb: whole-file and
 * PE-section hash tables keyed by a truncated digest, size and digest kind, an allow list, an
 * ignore list and pattern sets, with names packed into a shared byte pool. Load picks the files,
 * LoadContainer unpacks .cvd and .cld archives, Lines feeds each line to Add, and lines Add
 * rejects are counted as unsupported. FileKinds and SectionKinds record which digest algorithms
 * occur, so the scanner computes only those.
 */
using System.Buffers.Binary;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SecManager.Core.Engine;

/// <summary>Hash einer Datei oder eines PE-Abschnitts (Größe -1 = beliebig).</summary>
internal readonly record struct HashKey(UInt128 Hash, long Size, byte Kind)
{
    /// <summary>
    /// 32, 40 or 64 hex digits give kind 0, 1 or 2 (MD5, SHA-1, SHA-256); size "*" leaves -1, the
    /// wildcard, and NumberStyles.None rejects signs and spaces.
    /// </summary>
    internal static bool TryParse(string hex, string size, out HashKey key)
    {
        key = default;
        long n = -1;
        byte kind = hex.Length switch { 32 => 0, 40 => 1, 64 => 2, _ => 3 };
        if (kind == 3 || !hex.All(char.IsAsciiHexDigit)
            || size != "*" && !long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out n))
            return false;
        // The first 128 bits of a SHA digest identify it as well as the whole digest does here.
        key = new(UInt128.Parse(hex.AsSpan(0, 32), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture), n, kind);
        return true;
    }

    /// <summary>
    /// Reads the first 16 digest bytes big-endian, so the value equals the first 32 hex digits that
    /// TryParse reads.
    /// </summary>
    internal static HashKey Of(byte[] digest, long size) =>
        new(BinaryPrimitives.ReadUInt128BigEndian(digest), size, (byte)(digest.Length == 16 ? 0 : digest.Length == 20 ? 1 : 2));

    /// <summary>
    /// Bits 0, 1 and 2 of kinds select MD5, SHA-1 and SHA-256, e.g. kinds 5 gives an MD5 and a
    /// SHA-256 key; all run over the same 64 KB blocks in one pass, and each key's size is the byte
    /// count read.
    /// </summary>
    internal static List<HashKey> Of(Stream s, int kinds)
    {
        HashAlgorithmName[] names = [HashAlgorithmName.MD5, HashAlgorithmName.SHA1, HashAlgorithmName.SHA256];
        var hashes = Enumerable.Range(0, 3).Where(k => (kinds >> k & 1) != 0).Select(k => IncrementalHash.CreateHash(names[k])).ToList();
        var buf = new byte[1 << 16];
        long n = 0;
        for (int r; hashes.Count > 0 && (r = s.Read(buf)) > 0; n += r)
            foreach (var h in hashes) h.AppendData(buf, 0, r);
        return hashes.Select(h => { using (h) return Of(h.GetHashAndReset(), n); }).ToList();
    }
}

/// <summary>Schadsoftware-Namen als UTF-8 in einem Puffer (Millionen Hash-Signaturen).</summary>
internal sealed class NamePool
{
    byte[] _buf = new byte[1 << 16];
    int _used;

    /// <summary>
    /// Stores a length byte and up to 255 UTF-8 bytes, returning the offset of the length byte as
    /// the handle the indexer reads back.
    /// </summary>
    internal int Add(string name)
    {
        var b = Encoding.UTF8.GetBytes(name);
        int len = Math.Min(b.Length, 255), at = _used;
        // The buffer at least doubles, e.g. 65,536 bytes become 131,072.
        if (at + len + 1 > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, at + 256));
        _buf[at] = (byte)len;
        b.AsSpan(0, len).CopyTo(_buf.AsSpan(at + 1));
        _used += len + 1;
        return at;
    }

    internal string this[int at] => Encoding.UTF8.GetString(_buf, at + 1, _buf[at]);
}

/// <summary>Ein geladener Signaturstand; danach unverändert, Prüfungen lesen ihn parallel.</summary>
internal sealed class SignatureDb
{
    /// <summary>
    /// Basic files are always read; Extended ones only when extended is set.
    /// </summary>
    static readonly string[] Basic = [".hdb", ".hsb", ".fp", ".sfp", ".ign2"];
    static readonly string[] Extended = [".mdb", ".msb", ".ndb", ".ldb"];

    /// <summary>
    /// Values are offsets into Names, so millions of entries share one buffer instead of holding
    /// strings.
    /// </summary>
    internal readonly Dictionary<HashKey, int> Hashes = [], Sections = [];
    internal readonly HashSet<HashKey> Allowed = [];
    internal readonly HashSet<string> Ignored = [];
    internal readonly NamePool Names = new();
    internal readonly PatternSet Patterns = new();
    internal readonly List<string> Sources = [];
    internal DateTime? Newest;
    /// <summary>Lines this engine cannot evaluate: counted and skipped, never guessed.</summary>
    internal int Unsupported;
    /// <summary>
    /// Bit masks of digest kinds present, one bit per Kind.
    /// </summary>
    internal int FileKinds, SectionKinds;

    /// <summary>Lädt alle Datenbanken des Ordners; beschädigte landen in <paramref name="problems"/>.</summary>
    internal static SignatureDb Load(string dir, bool extended, List<string> problems)
    {
        var db = new SignatureDb();
        List<string> files = [];
        try
        {
            // Case-insensitive name order makes the loading order and Sources repeatable.
            if (Directory.Exists(dir)) files = [.. Directory.GetFiles(dir).Order(StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problems.Add($"{dir} ({ex.Message})");
        }
        // A .cld is the updated form of the .cvd of the same name.
        foreach (var f in files.Where(f => Ext(f) == ".cld" || Ext(f) == ".cvd" && !files.Contains(Path.ChangeExtension(f, ".cld"), StringComparer.OrdinalIgnoreCase) || db.Wanted(Ext(f), extended)))
        {
            try
            {
                using var fs = File.OpenRead(f);
                // One try covers the whole file, so lines added before a failure stay in db while
                // the file is reported and left out of Sources.
                if (Ext(f) is ".cvd" or ".cld") db.LoadContainer(fs, Ext(f) == ".cvd", extended);
                else db.Lines(Ext(f), new StreamReader(fs), File.GetLastWriteTime(f));
                db.Sources.Add(Path.GetFileName(f));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
            {
                problems.Add($"{Path.GetFileName(f)} ({ex.Message})");
            }
        }
        return db;
    }

    static string Ext(string path) => Path.GetExtension(path).ToLowerInvariant();

    bool Wanted(string ext, bool extended) => Basic.Contains(ext) || extended && Extended.Contains(ext);

    /// <summary>Kopf (512 Byte, "ClamAV-VDB:…:MD5:…:Sekunden"), dann tar.gz (.cvd) oder tar (.cld).</summary>
    void LoadContainer(FileStream fs, bool cvd, bool extended)
    {
        var head = new byte[512];
        fs.ReadExactly(head);
        var h = Encoding.ASCII.GetString(head).TrimEnd(' ', '\0').Split(':');
        if (h.Length < 6 || h[0] != "ClamAV-VDB") throw new InvalidDataException("kein ClamAV-Datenbankkopf");
        // The MD5 in a .cvd header covers the archive; a .cld keeps the header of the .cvd it came from.
        if (cvd && h[5].Length == 32 && !Convert.ToHexString(MD5.HashData(fs)).Equals(h[5], StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Prüfsumme falsch");
        // MD5.HashData consumed the stream, so the position is reset; the first byte then chooses
        // gzip or plain tar, and reading it moves the position, hence the second reset.
        fs.Position = 512;
        bool gzip = fs.ReadByte() == 0x1F;
        fs.Position = 512;
        using var tar = new TarReader(gzip ? new GZipStream(fs, CompressionMode.Decompress) : fs);
        // The upper bound on the build time keeps FromUnixTimeSeconds from throwing; outside 1 to
        // that bound the file's write time is used.
        while (tar.GetNextEntry() is { } e)
            if (e.DataStream != null && Wanted(Ext(e.Name), extended))
                Lines(Ext(e.Name), new StreamReader(e.DataStream), h.Length > 8 && long.TryParse(h[8], out var t) && t is > 0 and < 253402300799
                    ? DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime : File.GetLastWriteTime(fs.Name));
    }

    void Lines(string ext, TextReader r, DateTime stamp)
    {
        // Comparing with a null Newest is false, so the first stamp is taken, and later ones only
        // when newer.
        Newest = Newest > stamp ? Newest : stamp;
        for (string? line; (line = r.ReadLine()) != null;)
            if (line.Length > 0 && line[0] != '#' && !Add(ext, line.TrimEnd('\r')))
                Unsupported++;
    }

    bool Add(string ext, string line)
    {
        switch (ext)
        {
            // Ignore lines always count as supported, duplicates too; only the first field is
            // kept.
            case ".ign2": return Ignored.Add(line.Split(':')[0]) || true;
            case ".ndb": return Patterns.AddBody(line);
            case ".ldb": return Patterns.AddLogic(line);
        }
        // hdb/hsb/fp/sfp: hash:size:name; mdb/msb: size:hash:name (further fields: engine levels)
        var p = line.Split(':');
        bool section = ext is ".mdb" or ".msb";
        // For .mdb and .msb the size comes first: "1024:<hash>:Name" gives size 1024, and "*" in
        // that place means any size.
        if (p.Length < 3 || !HashKey.TryParse(p[section ? 1 : 0], p[section ? 0 : 1], out var key)) return false;
        if (ext is ".fp" or ".sfp") Allowed.Add(key);
        else (section ? Sections : Hashes)[key] = Names.Add(p[2]);
        // Allow-list lines also set kind bits, so their digests are computed even when no hash
        // signature uses that kind.
        if (section) SectionKinds |= 1 << key.Kind; else FileKinds |= 1 << key.Kind;
        return true;
    }

    /// <summary>
    /// E.g. a 1024-byte file matches an entry listed with size 1024 or with "*".
    /// </summary>
    internal static string? Find(Dictionary<HashKey, int> map, HashKey key, NamePool names) =>
        map.TryGetValue(key, out var at) || map.TryGetValue(key with { Size = -1 }, out at) ? names[at] : null;

    internal bool IsAllowed(HashKey key) => Allowed.Contains(key) || Allowed.Contains(key with { Size = -1 });
}
