using System.Diagnostics;
using SecManager.Core.Ai;
using SecManager.Core.Events;

namespace SecManager.Core.Tests.Ai;

public sealed class OllamaStandIn : IDisposable
{
    private readonly Process _p;
    public readonly string Url;

    public OllamaStandIn()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs/ai/ollama_stub.py"))) dir = Path.GetDirectoryName(dir)!;
        _p = Process.Start(new ProcessStartInfo("python3", ["stubs/ai/ollama_stub.py", "--port", "0"])
        { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        Url = _p.StandardOutput.ReadLine()!.Split(' ')[^1];
    }

    public void Dispose() => _p.Kill();
}

public class AiStandInTests(OllamaStandIn stub) : IClassFixture<OllamaStandIn>
{
    [Fact]
    public async Task Connection_test_answers_in_the_schema()
    {
        var r = await new OllamaProvider(stub.Url, "stub").CompleteAsync("Test", """[{"id":"T-TEST","level":"Info"}]""", default);
        Assert.Equal(FindingSeverity.Info, FindingSchema.Parse(r.Text!, new HashSet<string> { "T-TEST" }).Finding!.Severity);
    }

    [Fact]
    public async Task Analysis_cites_events_and_approved_quarantine_moves_file()
    {
        using var d = new TempDir();
        var (ai, log, set) = AiServiceTests.Make(d);
        set.Ai.OllamaUrl = stub.Url;
        var file = d.File("evil.bin");
        File.WriteAllText(file, "x");
        log.Write(EventLevel.Info, "Engine", "bereit");
        var w = log.Write(EventLevel.Warning, "W", "Start durch " + Environment.UserName);
        var c = log.Write(EventLevel.Critical, "W", "Schadsoftware", file);

        var p = (await ai.AnalyzeAsync(default)).Proposal!;

        Assert.Equal([c.Id, w.Id], p.Finding.EvidenceIds);
        var q = p.Decisions.FindIndex(x => x.Action.Type == ActionType.QuarantineFile);
        Assert.Equal(file, ai.Pseudonymizer.Resolve(p.Decisions[q].Action.Target));
        Assert.True(ai.Approve(p.Id, q, "u", true).Ok);
        Assert.True(File.Exists(file));
        Assert.True(ai.Approve(p.Id, q, "u", false).Ok);
        Assert.False(File.Exists(file));
        Assert.Single(Directory.GetFiles(d.File("quarantine")), f => f.EndsWith(".quarantine"));
    }
}
