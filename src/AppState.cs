using System.IO;
using System.Text.Json;

namespace SecManager.App;

/// <summary>Merkt sich pro Funktion, wann sie zuletzt lief und wie sie ausging – für die Übersicht.</summary>
public sealed record LastRun(DateTime When, string Summary);

public static class AppState
{
    static readonly string StatePath;
    static Dictionary<string, LastRun> _runs;

    public static event Action? Changed;

    /// <summary>Programmdatenverzeichnis; per SECMANAGER_DATA_DIR umzuleiten (Tests, alternative Aufbewahrung).</summary>
    public static string DataDir { get; }
    public static IReadOnlyDictionary<string, LastRun> Runs => _runs;

    /// <summary>Module schreiben ihr Ergebnis nach ihrem Lauf bzw. ihrer Auswertung; Abonnenten von Changed werden benachrichtigt.</summary>
    public static void Record(string module, string summary)
    {
        // Keyed by module name, so recording the same module again replaces its previous run. The
        // time is local time.
        _runs[module] = new LastRun(DateTime.Now, summary);
        // The whole dictionary is rewritten on every call. If the write fails, the in-memory entry
        // still counts and subscribers are still notified.
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_runs));
        }
        catch (IOException) { }
        Changed?.Invoke();
    }

    static Dictionary<string, LastRun> Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or JSON null, starts with an empty history.
            return JsonSerializer.Deserialize<Dictionary<string, LastRun>>(File.ReadAllText(StatePath)) ?? new();
        }
        catch { return new(); }
    }

    static AppState()
    {
        var env = Environment.GetEnvironmentVariable("SECMANAGER_DATA_DIR");
        // An empty variable is treated the same as an unset one.
        DataDir = env is { Length: > 0 } ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SecManager");
        StatePath = Path.Combine(DataDir, "state.json");
        // Must run after StatePath is set, because Load reads from it.
        _runs = Load();
    }
}
