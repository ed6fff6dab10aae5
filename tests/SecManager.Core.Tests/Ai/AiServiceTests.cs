using System.Text.Json;
using SecManager.Core.Ai;
using SecManager.Core.Events;
using static SecManager.Core.Ai.ActionType;
using static SecManager.Core.Ai.Decision;

namespace SecManager.Core.Tests.Ai;

public sealed class FakeModel(params object[] actions) : IAiProvider
{
    public int Calls;
    public Task<AiResult> CompleteAsync(string system, string input, CancellationToken ct)
    {
        Calls++;
        var ids = JsonDocument.Parse(input).RootElement.EnumerateArray().Select(e => e.GetProperty("id").GetString());
        var json = JsonSerializer.Serialize(new { title = "T", severity = "high", confidence = 0.9, summary = "S", evidenceIds = ids, actions });
        return Task.FromResult(new AiResult(AiOutcome.Ok, json, null, 100, 50));
    }
}

public class AiServiceTests
{
    internal static (AiService, EventLog, AppSettings) Make(TempDir d, IAiProvider? model = null, Func<DateTime>? clock = null)
    {
        var set = AppSettings.Load(d.File("settings.json"));
        var a = set.Ai;
        (a.Enabled, a.Provider, a.Model, a.AutonomyAdminPc) = (true, "Ollama", "m", 2);
        var log = new EventLog(d.File("events.jsonl"));
        return (new AiService(() => set, log, d.Path, model, null, null, clock, null, () => true), log, set);
    }

    private static readonly object Hint = new { type = "notify", target = "Bitte prüfen" };

    [Fact]
    public async Task Notify_runs_and_rejected_proposal_runs_nothing()
    {
        using var d = new TempDir();
        var (ai, log, _) = Make(d, new FakeModel(Hint, Hint));
        log.Write(EventLevel.Warning, "W", "x");
        var p = (await ai.AnalyzeAsync(default)).Proposal!;

        Assert.True(ai.Approve(p.Id, 0, "u", true).Ok);
        Assert.True(ai.Approve(p.Id, 0, "u", false).Ok);
        Assert.Equal("Bitte prüfen", log.Recent(1)[0].Detail);
        Assert.Equal(ProposalStatus.Executed, ai.Proposals[0].Status);
        ai.Reject(p.Id, "u");
        Assert.False(ai.Approve(p.Id, 1, "u", false).Ok);
        Assert.Equal(["analysis", "dry-run", "execute", "reject", "execute"], ai.Audit.ReadAll().Select(e => e.Kind));
    }

    [Fact]
    public async Task Kill_switch_limits_budget_expiry_stop_work()
    {
        using var d = new TempDir();
        var now = DateTime.Now;
        var model = new FakeModel(Hint, Hint);
        var (ai, log, set) = Make(d, model, () => now);
        (set.Ai.Provider, set.Ai.MaxCloudCallsPerHour, set.Ai.MaxActionsPer15Min) = ("Cloud", 1, 1);
        log.Write(EventLevel.Critical, "W", "x");
        var p = (await ai.AnalyzeAsync(default)).Proposal!;
        Assert.Equal(AiOutcome.LimitReached, (await ai.AnalyzeAsync(default)).Outcome);
        Assert.True(ai.Approve(p.Id, 0, "u", false).Ok);
        Assert.Contains("15 Minuten", ai.Approve(p.Id, 1, "u", false).Message);

        (set.Ai.KillSwitch, now) = (true, now.AddMinutes(61));
        Assert.Equal(AiOutcome.Disabled, (await ai.AnalyzeAsync(default)).Outcome);
        Assert.Contains("Notaus", ai.Approve(p.Id, 1, "u", false).Message);
        set.Ai.KillSwitch = false;
        Assert.Contains("abgelaufen", ai.Approve(p.Id, 1, "u", false).Message);
        await ai.AnalyzeAsync(default);
        (set.Ai.InputPricePerMTokEur, set.Ai.MaxCloudCallsPerHour) = (100_000, 5);
        Assert.Contains("Monatsbudget", (await ai.AnalyzeAsync(default)).Message);
        Assert.Equal(2, model.Calls);
    }

    [Fact]
    public async Task Local_calls_count_against_no_cloud_limit_or_budget()
    {
        using var d = new TempDir();
        var (ai, log, set) = Make(d, new FakeModel(Hint));
        (set.Ai.MaxCloudCallsPerHour, set.Ai.InputPricePerMTokEur) = (1, 1);
        log.Write(EventLevel.Critical, "W", "x");
        await ai.AnalyzeAsync(default);
        ai.Ledger.Record(100, 50); // the page's connection test against Ollama
        Assert.Equal(0m, ai.Ledger.CostEur(set.Ai));
        set.Ai.Provider = "Cloud";
        Assert.Equal(AiOutcome.Ok, (await ai.AnalyzeAsync(default)).Outcome);
        Assert.Equal(AiOutcome.LimitReached, (await ai.AnalyzeAsync(default)).Outcome);
    }

    [Theory]
    [InlineData(QuarantineFile, "/a", 2, 0.9, ApprovalNeeded)]
    [InlineData(QuarantineFile, "/a", 3, 0.9, HigherLevel)]
    [InlineData(QuarantineFile, "/a", 1, 0.9, NotifyOnly)]
    [InlineData(QuarantineFile, "/a", 2, 0.5, NotifyOnly)]
    [InlineData(QuarantineFile, "/a", 0, 0.9, Blocked)]
    [InlineData(QuarantineFile, "/b", 2, 0.9, Blocked)]
    [InlineData(TerminateProcess, "/a", 2, 0.9, Blocked)]
    public void Decision_follows_policy(ActionType t, string target, int level, double conf, Decision expected) =>
        Assert.Equal(expected, AiService.Decide(new(t, target, ""), new() { ProcessTermination = "never" }, level, conf, "Fund /a").Item1);

    [Fact]
    public async Task Auto_analysis_only_for_new_events_while_on()
    {
        using var d = new TempDir();
        var (ai, log, set) = Make(d, new FakeModel(Hint));
        Assert.False(await ai.AutoTickAsync());
        log.Write(EventLevel.Warning, "W", "x");
        set.Ai.Enabled = false;
        Assert.False(await ai.AutoTickAsync());
        set.Ai.Enabled = true;
        Assert.True(await ai.AutoTickAsync());
        Assert.False(await ai.AutoTickAsync());
    }
}
