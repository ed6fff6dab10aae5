/*
 * Keeps a bounded in-memory list of recent security events backed by an append-only JSON-lines
 * file. The constructor reloads the newest entries from that file, Write appends to list and file
 * under one lock and then raises Raised outside it, and Recent copies the newest entries under the
 * same lock. Read and write failures of the file are ignored.
 */
using System.Text.Json;

namespace SecManager.Core.Events;

/// <summary>Schweregrad eines Ereignisses; geordnet, damit „schlimmer“ größer ist.</summary>
public enum EventLevel { Info, Warning, Critical }

/// <summary>Ein Eintrag im Ereignisprotokoll.</summary>
public sealed record SecurityEvent(string Id, DateTime Time, EventLevel Level, string Source, string Message, string? Detail);

/// <summary>Ereignisprotokoll als JSON-Zeilen (events.jsonl); sicher für mehrere Threads.</summary>
public sealed class EventLog
{
    private const int Keep = 2000;
    private readonly object _lock = new();
    private readonly List<SecurityEvent> _recent = new();

    public string Path { get; }
    /// <summary>Nach jedem geschriebenen Eintrag, aus dem schreibenden Thread.</summary>
    public event Action<SecurityEvent>? Raised;

    public EventLog(string path)
    {
        Path = path;
        try
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadLines(path))
            {
                // Malformed lines are skipped one by one.
                try { if (JsonSerializer.Deserialize<SecurityEvent>(line) is { } e) _recent.Add(e); }
                catch (JsonException) { }
                // Trims 2000 whenever the list passes 4000, bounding memory on large files; the
                // trim after the loop keeps the last 2000.
                if (_recent.Count > Keep * 2) _recent.RemoveRange(0, Keep);
            }
            if (_recent.Count > Keep) _recent.RemoveRange(0, _recent.Count - Keep);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Schreibt ein Ereignis; <paramref name="id"/> ersetzt die sonst neu vergebene Kennung.</summary>
    public SecurityEvent Write(EventLevel level, string source, string message, string? detail = null, string? id = null)
    {
        // The default id is the first 12 hex digits of a new GUID.
        var e = new SecurityEvent(id ?? Guid.NewGuid().ToString("N")[..12], DateTime.Now, level, source, message, detail);
        lock (_lock)
        {
            _recent.Add(e);
            if (_recent.Count > Keep) _recent.RemoveAt(0);
            try
            {
                var dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The append happens while the lock is held, so concurrent Write calls on this
                // instance add whole lines one at a time.
                File.AppendAllText(Path, JsonSerializer.Serialize(e) + "\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Raised runs after the lock is released, so handlers may call back into the log; a
        // handler's exception reaches the writer after the event is already saved.
        Raised?.Invoke(e);
        return e;
    }

    /// <summary>Die jüngsten Einträge, neueste zuerst.</summary>
    public IReadOnlyList<SecurityEvent> Recent(int max)
    {
        lock (_lock)
        {
            var n = Math.Min(max, _recent.Count);
            var list = new List<SecurityEvent>(n);
            // Walks backward from the end, e.g. 5 entries and max 3 give indices 4, 3, 2.
            for (int i = _recent.Count - 1; i >= _recent.Count - n; i--) list.Add(_recent[i]);
            return list;
        }
    }
}
