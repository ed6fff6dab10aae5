/*
 * Checks ComplianceService scoring, event logging and HTML/CSV export, and also CompliancePolicy
 * persistence and Hardening. Service() replaces the real probes with a fixed table: firewall, uac
 * and smb1 pass, guest and bitlocker fail, updates throws, and every other catalog id is unknown.
 * The bitlocker detail carries a formula and markup so the report tests can check escaping. Run
 * asks Probe for every catalog entry that the policy does not disable.
 */
using SecManager.Core.Compliance;
using SecManager.Core.Events;

namespace SecManager.Core.Tests.Compliance;

public class ComplianceTests
{
    private static ComplianceService Service() => new()
    {
        Probe = d => d.Id switch
        {
            "firewall" or "uac" or "smb1" => (CheckStatus.Pass, "ok"),
            "guest" => (CheckStatus.Fail, "Gastkonto „Gast“ ist aktiv."),
            "bitlocker" => (CheckStatus.Fail, "=HYPERLINK(\"x\") <b>"),
            "updates" => throw new UnauthorizedAccessException("Zugriff verweigert"),
            _ => (CheckStatus.Unknown, "?"),
        },
    };

    [Fact]
    public void Run_scores_the_known_results_and_skips_disabled_checks()
    {
        var policy = new CompliancePolicy { Name = "Büro", DisabledChecks = ["smb1"] };
        var r = Service().Run(policy);

        Assert.Equal(ComplianceService.Catalog.Count, r.Results.Count);
        Assert.Equal(CheckStatus.Skipped, r.Results.Single(x => x.Def.Id == "smb1").Status);
        Assert.Contains("Zugriff verweigert", r.Results.Single(x => x.Def.Id == "updates").Detail);
        // With smb1 skipped, the known results are firewall, uac, guest and bitlocker (4); guest
        // and bitlocker fail (2), so two passes out of four give a score of 50.
        Assert.Equal((4, 2, 50, "Büro"), (r.Known, r.Failed, r.Score, r.PolicyName));
        // Unknown means all catalog checks except those four known ones and the skipped smb1,
        // which is five in all; the throwing updates check counts as unknown.
        Assert.Equal(ComplianceService.Catalog.Count - 5, r.UnknownCount);
    }

    [Fact]
    public void Off_windows_every_check_is_unknown()
    {
        var svc = new ComplianceService();
        var r = svc.Run(new CompliancePolicy());
        Assert.Same(r, svc.LastReport);
        // Without a probe override, off Windows no check can be read, so every result is unknown.
        if (!OperatingSystem.IsWindows()) Assert.Equal(r.Results.Count, r.UnknownCount);
    }

    [Fact]
    public void Log_writes_failed_checks_as_a_warning()
    {
        using var dir = new TempDir();
        var events = new EventLog(dir.File("events.jsonl"));
        var svc = Service();
        // With no disabled checks, five results are known and three pass, giving 60 %. The Detail
        // names the failed guest check by its requirement text, not by the probe's detail.
        svc.Log(svc.Run(new CompliancePolicy()), events);
        var e = Assert.Single(events.Recent(5));
        Assert.Equal((EventLevel.Warning, "Compliance"), (e.Level, e.Source));
        Assert.Contains("60 %", e.Message);
        Assert.Contains("Gastkonto ist deaktiviert", e.Detail);
    }

    [Fact]
    public void Reports_escape_html_and_defuse_csv_formulas()
    {
        var r = Service().Run(new CompliancePolicy { Name = "A&B" });
        var html = ComplianceService.ToHtml(r, "PC-1");
        Assert.Contains("A&amp;B", html);
        Assert.Contains("&lt;b&gt;", html);

        var csv = ComplianceService.ToCsv(r, "PC-1");
        // One CRLF-separated line per catalog check plus a header line.
        Assert.Equal(ComplianceService.Catalog.Count + 1, csv.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length);
        // Fields are quoted and separated by semicolons, embedded quotes are doubled, and a value
        // starting with '=' gets a leading apostrophe so spreadsheets do not run it as a formula.
        Assert.Contains("\"Nicht erfüllt\";\"'=HYPERLINK(\"\"x\"\") <b>\"", csv);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ kaputt")]
    [InlineData("{\"Name\":\" \",\"DisabledChecks\":null}")]
    public void Policy_that_cannot_be_read_falls_back_to_the_standard(string? content)
    {
        using var dir = new TempDir();
        // A null content means no file exists at all. Unparsable JSON and a blank name with a null
        // list likewise fall back to "Standard" with no disabled checks.
        if (content != null) File.WriteAllText(dir.File("p.json"), content);
        var p = CompliancePolicy.Load(dir.File("p.json"));
        Assert.Equal(("Standard", 0), (p.Name, p.DisabledChecks.Count));
    }

    [Fact]
    public void Policy_is_saved_and_read_back()
    {
        using var dir = new TempDir();
        // Saving creates the missing "sub" folder. After reading back, the duplicate "smb1"
        // appears once and the order is kept.
        new CompliancePolicy { Name = "Praxis", DisabledChecks = ["smb1", "smb1", "rdp-nla"] }.Save(dir.File("sub/p.json"));
        var p = CompliancePolicy.Load(dir.File("sub/p.json"));
        Assert.Equal("Praxis", p.Name);
        Assert.Equal(["smb1", "rdp-nla"], p.DisabledChecks);
        Assert.Throws<IOException>(() => p.Save(dir.Path)); // a folder cannot be written as a file
    }

    [Fact]
    public void Hardening_offers_only_failed_checks_with_a_fix_and_fixes_nothing_unelevated()
    {
        var fixable = Hardening.Fixable(Service().Run(new CompliancePolicy()));
        Assert.Equal(["guest"], fixable.Select(x => x.Def.Id)); // bitlocker failed too, but has no automatic fix
        // The fix is only tried when the test process is not elevated, where it must fail.
        if (!Hardening.IsElevated()) Assert.False(Hardening.Fix(fixable[0]).Ok);
    }
}
