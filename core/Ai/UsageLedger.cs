using System.Text.Json;

namespace SecManager.Core.Ai;

/// <summary>Cloud-Aufrufe und ihre Token des laufenden Monats (ai-usage.json); dazu die Cloud-Aufrufe der letzten Stunde.</summary>
public sealed class UsageLedger
{
    private sealed class State
    {
        public string Month { get; set; } = "";
        public int Calls { get; set; }
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public List<DateTime> Recent { get; set; } = new();
    }

    private readonly object _lock = new();
    private readonly string _path;
    private readonly Func<DateTime> _clock;
    private readonly Func<bool> _cloud;
    private State _s = new();

    /// <param name="cloud">Geht ein Aufruf jetzt an die Cloud (der eingestellte Anbieter)?</param>
    internal UsageLedger(string path, Func<DateTime> clock, Func<bool> cloud)
    {
        _path = path; _clock = clock; _cloud = cloud;
        try { if (File.Exists(path)) _s = JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        _s.Recent ??= new();
    }

    /// <summary>Der Stand dieses Monats; ein neuer Monat beginnt bei null.</summary>
    private State Now
    {
        get
        {
            var m = _clock().ToString("yyyy-MM");
            if (_s.Month != m) _s = new State { Month = m, Recent = _s.Recent };
            return _s;
        }
    }

    public int Calls { get { lock (_lock) return Now.Calls; } }
    public long InputTokens { get { lock (_lock) return Now.InputTokens; } }
    public long OutputTokens { get { lock (_lock) return Now.OutputTokens; } }

    /// <summary>Geschätzte Kosten aus den Preisen je Million Token.</summary>
    public decimal CostEur(AiSettings s)
    {
        lock (_lock) return (Now.InputTokens * s.InputPricePerMTokEur + Now.OutputTokens * s.OutputPricePerMTokEur) / 1_000_000m;
    }

    /// <summary>Zählt einen Aufruf; lokale Aufrufe (Ollama) kosten nichts und zählen für kein Cloud-Limit.</summary>
    public void Record(int inputTokens, int outputTokens)
    {
        if (!_cloud()) return;
        lock (_lock)
        {
            var s = Now; var t = _clock();
            s.Calls++; s.InputTokens += Math.Max(0, inputTokens); s.OutputTokens += Math.Max(0, outputTokens);
            s.Recent.RemoveAll(x => x <= t.AddHours(-1));
            s.Recent.Add(t);
            try { File.WriteAllText(_path, JsonSerializer.Serialize(s)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    internal int CallsSince(DateTime t) { lock (_lock) return _s.Recent.Count(x => x > t); }
}
