using System.Text.Json;

namespace SecManager.Core.Ai;

/// <summary>Aufrufe und Token des laufenden Monats (ai-usage.json); dazu die Aufrufe der letzten Stunde.</summary>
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
    private State _s = new();

    internal UsageLedger(string path, Func<DateTime> clock)
    {
        _path = path; _clock = clock;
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

    public void Record(int inputTokens, int outputTokens)
    {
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
