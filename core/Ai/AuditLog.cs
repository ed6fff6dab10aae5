/*
 * Keeps a JSON-lines log in which each entry stores its sequence number, UTC time, kind,
 * serialized data, the previous entry's hash and its own SHA-256 hash over those fields. Append
 * trims expired entries from the front, links the new entry to the last kept one, then either
 * appends a line or rewrites the file. Verify recomputes every hash and link, and Export and
 * ReadAll read the same file. One lock serializes writers and readers within the process.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SecManager.Core.Ai;

public sealed record AuditEntry(int Seq, DateTime TimeUtc, string Kind, string Data, string Prev, string Hash);

/// <summary>Protokoll als JSON-Zeilen mit Hash-Kette (Manipulationserkennung), aufbewahrt für RetentionDays.</summary>
public sealed class AuditLog
{
    /// <summary>
    /// Relaxed escaping keeps umlauts and typographic quotes readable. AiService also uses it to
    /// serialize the events sent to the model.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _lock = new();
    private readonly string _path;
    private readonly Func<int> _retentionDays;
    private readonly Func<DateTime> _utc;

    internal AuditLog(string path, Func<int> retentionDays, Func<DateTime> utcClock)
    {
        _path = path; _retentionDays = retentionDays; _utc = utcClock;
    }

    /// <summary>Hängt einen Eintrag an; Einträge älter als die Aufbewahrungsfrist fallen dabei weg.</summary>
    public void Append(string kind, object data)
    {
        lock (_lock)
        {
            // I/O or access errors silently drop the entry.
            try
            {
                var lines = Lines();
                var now = _utc();
                // SkipWhile stops at the first entry inside the retention period or the first
                // unreadable line, so only a leading run of old entries is removed.
                var keep = lines.SkipWhile(l => Parse(l) is { } e && e.TimeUtc < now.AddDays(-Math.Max(1, _retentionDays()))).ToList();
                var last = keep.Count > 0 ? Parse(keep[^1]) : null;
                // Numbering continues from the last kept entry: a last Seq of 7 gives 8, with its
                // hash as prev. An empty file or an unreadable last line restarts at 1 with an
                // empty prev.
                var (seq, prev) = (last?.Seq + 1 ?? 1, last?.Hash ?? "");
                var d = JsonSerializer.Serialize(data, Json);
                keep.Add(JsonSerializer.Serialize(new AuditEntry(seq, now, kind, d, prev, HashOf(seq, now, kind, d, prev)), Json));
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // When nothing was trimmed, one line is appended. Otherwise the whole file is
                // rewritten without the removed prefix.
                if (keep.Count == lines.Count + 1) File.AppendAllText(_path, keep[^1] + "\n");
                else File.WriteAllText(_path, string.Join("\n", keep) + "\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>null, wenn die Kette lückenlos ist; sonst die Nummer (ab 1) des ersten fehlerhaften Eintrags.</summary>
    /// <remarks>Der erste Eintrag darf auf einen wegen der Aufbewahrungsfrist gelöschten verweisen.</remarks>
    public int? Verify()
    {
        var lines = Lines();
        string? prev = null;
        for (int i = 0; i < lines.Count; i++)
        {
            var e = Parse(lines[i]);
            // Returns the 1-based position in the file, not Seq, so a tampered third line gives 3.
            if (e == null || e.Hash != HashOf(e.Seq, e.TimeUtc, e.Kind, e.Data, e.Prev) || (prev != null && e.Prev != prev)) return i + 1;
            prev = e.Hash;
        }
        return null;
    }

    public IReadOnlyList<AuditEntry> ReadAll() => Lines().Select(Parse).OfType<AuditEntry>().ToList();

    /// <summary>Lesbarer Text mit dem Prüfergebnis der Kette.</summary>
    public string Export()
    {
        var bad = Verify();
        // The header uses the system's local time, not the injected clock.
        var sb = new StringBuilder($"KI-Prüfprotokoll, exportiert {DateTime.Now:dd.MM.yyyy HH:mm}\n")
            .Append(bad == null ? "Hash-Kette: in Ordnung\n\n" : $"Hash-Kette: verändert oder beschädigt ab Eintrag {bad}\n\n");
        // ReadAll skips unreadable lines, so the listing can be shorter than the file while the
        // header reports the break.
        foreach (var e in ReadAll())
            sb.Append($"#{e.Seq}  {e.TimeUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}  {e.Kind}  {e.Data}  [{e.Hash[..12]}]\n");
        return sb.ToString();
    }

    private List<string> Lines()
    {
        // Monitor locks are reentrant, so Append can call this while already holding the lock.
        lock (_lock)
            try { return File.Exists(_path) ? File.ReadAllLines(_path).Where(l => l.Length > 0).ToList() : []; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static AuditEntry? Parse(string line)
    {
        // Requires non-null strings and a 64-character hash, the length of hex SHA-256. Anything
        // else yields null, which Verify reports as a broken entry.
        try { return JsonSerializer.Deserialize<AuditEntry>(line) is { Kind: not null, Data: not null, Prev: not null, Hash.Length: 64 } e ? e : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Fields are joined with newlines and the time is taken as ticks, so any change to a field or
    /// to the order changes the hash.
    /// </summary>
    private static string HashOf(int seq, DateTime t, string kind, string data, string prev) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{seq}\n{t.Ticks}\n{kind}\n{data}\n{prev}")));
}
