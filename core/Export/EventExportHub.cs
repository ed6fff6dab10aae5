/*
 * Mirrors events from an EventLog into daily export files. Attach subscribes Write to the log's
 * Raised event, and Write re-reads the settings for every event to decide whether to export it and
 * in which formats: JSON lines, RFC 3164 or RFC 5424 syslog. The folder is also resolved per
 * event, so setting changes apply without attaching again.
 */
using System.Globalization;
using System.Text.Json;
using SecManager.Core.Events;
using SecManager.Core.Siem;

namespace SecManager.Core.Export;

/// <summary>Export-Schnittstelle: schreibt Ereignisse als JSON- und/oder Syslog-Zeilen in einen Ordner.</summary>
public sealed class EventExportHub : IDisposable
{
    private readonly Func<ExportSettings> _settings;
    private readonly string _dataDir, _machine, _version;
    private readonly object _lock = new();
    private EventLog? _events;

    public EventExportHub(Func<ExportSettings> settings, string dataDir, string machine, string version) =>
        (_settings, _dataDir, _machine, _version) = (settings, dataDir, machine, version);

    /// <summary>Der Exportordner: die Einstellung oder „export“ im Datenordner.</summary>
    public string Directory => _settings().Directory is { } d && !string.IsNullOrWhiteSpace(d) ? d.Trim() : Path.Combine(_dataDir, "export");

    /// <summary>Schreibt ab jetzt jedes passende Ereignis in Tagesdateien (events-JJJJ-MM-TT.jsonl, syslog-JJJJ-MM-TT.log).</summary>
    public void Attach(EventLog events)
    {
        // Unsubscribing from any earlier log first means attaching twice does not export events
        // twice.
        Dispose();
        _events = events;
        events.Raised += Write;
    }

    private void Write(SecurityEvent e)
    {
        var s = _settings();
        if (!s.Enabled || (e.Level == EventLevel.Info && !s.IncludeInfo)) return;
        var dir = Directory;
        // The file day comes from the event's own time, and invariant culture keeps the name
        // format fixed whatever the user's culture.
        var day = e.Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Raised runs on each writer's thread, so the lock keeps appends from different threads
        // from interleaving in the hub's files.
        lock (_lock)
        {
            try
            {
                if (s.Json || s.Syslog) System.IO.Directory.CreateDirectory(dir);
                if (s.Json)
                    File.AppendAllText(Path.Combine(dir, $"events-{day}.jsonl"), JsonSerializer.Serialize(Wire.Json(e, _machine, _version)) + "\n");
                if (s.Syslog)
                    File.AppendAllText(Path.Combine(dir, $"syslog-{day}.log"),
                        (s.SyslogFormat == "rfc3164" ? Wire.Rfc3164(e, _machine) : Wire.Rfc5424(e, _machine, _version)) + "\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
    }

    public void Dispose()
    {
        if (_events != null) _events.Raised -= Write;
        _events = null;
    }
}
