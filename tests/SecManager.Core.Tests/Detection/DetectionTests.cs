/*
 * Tests DetectionService, which reads EventLog entries, correlates them into alerts and offers
 * measures against them. New wires a service to a temp folder's events.jsonl and to the fake
 * scanner Scan, and hands over the settings as a lambda so that later changes to the same object
 * apply. RunOnce evaluates new events, and alerts are persisted and merged rather than duplicated.
 * The tests cover alert status, sensitivity and Defender, the correlation time window, the
 * autostart baseline, measures (file check, quarantine, process kill, quick scan), the periodic
 * timer, attack-path analysis and path extraction.
 */
using Process = System.Diagnostics.Process;
using System.Text.Json;
using SecManager.Core.Detection;
using SecManager.Core.Events;

namespace SecManager.Core.Tests.Detection;

public class DetectionTests
{
    /// <summary>
    /// Any file containing "EICAR-STANDARD" is reported as malicious; everything else as clean.
    /// </summary>
    internal static string? Scan(string p) =>
        File.ReadAllText(p).Contains("EICAR-STANDARD") ? "Malicious: EICAR-Testdatei" : "Keine Auffälligkeit gefunden.";

    internal static DetectionService New(TempDir dir, AppSettings s, out EventLog log)
    {
        log = new EventLog(dir.File("events.jsonl"));
        return new DetectionService(() => s, log, dir.Path, Scan);
    }

    [Fact]
    public void Check_now_correlates_malware_and_decoy_into_one_persisted_alert_even_when_switched_off()
    {
        using var dir = new TempDir();
        var s = new AppSettings();
        s.Detection.Enabled = false;
        using var svc = New(dir, s, out var log);
        log.Write(EventLevel.Warning, "Popup", "Popup konnte nicht angezeigt werden.");
        // A popup warning is not a detection hint. RunOnce still runs with detection disabled.
        Assert.Empty(svc.RunOnce());

        log.Write(EventLevel.Critical, "Dateiwächter", dir.File("x.exe"), "Trojaner");
        log.Write(EventLevel.Critical, "Deception", dir.File("Gehälter.xlsx"), "geändert");
        // The malware and decoy hints merge into one alert of severity Gefahr.
        var a = Assert.Single(svc.RunOnce());
        Assert.Equal(AlertSeverity.Gefahr, a.Severity);
        Assert.Contains(a.Reasons, r => r.Contains("Schadsoftware") && r.Contains("x.exe"));
        Assert.Contains(a.Reasons, r => r.Contains("Köder"));
        // Events already evaluated are not reported again.
        Assert.Empty(svc.RunOnce());
        Assert.NotNull(svc.LastRun);
        Assert.Contains(log.Recent(3), e => e.Source == "Angriffserkennung" && e.Level == EventLevel.Critical);

        // A second service over the same folder loads the stored alert and does not re-alert on
        // the old events.
        using var again = New(dir, s, out _);
        Assert.Equal(a.Id, Assert.Single(again.Alerts).Id);
        Assert.Empty(again.RunOnce());
    }

    [Fact]
    public void The_monitors_own_failures_raise_no_alert()
    {
        using var dir = new TempDir();
        using var svc = New(dir, new AppSettings(), out var log);
        // Failures of the monitors themselves, such as an unwatchable folder or a denied integrity
        // check, raise no alert.
        log.Write(EventLevel.Warning, "Dateiwächter", "Downloadordner kann nicht überwacht werden.", dir.File("Downloads") + ": fehlt");
        log.Write(EventLevel.Warning, "Integrität", "Integritätsprüfung fehlgeschlagen.", "Zugriff verweigert");
        Assert.Empty(svc.RunOnce());
    }

    [Fact]
    public void Seen_stays_open_dismissed_closes_and_only_a_worse_situation_reopens()
    {
        using var dir = new TempDir();
        var s = new AppSettings();
        s.Detection.Sensitivity = "high";
        using var svc = New(dir, s, out var log);
        log.Write(EventLevel.Warning, "Dateiwächter", dir.File("a.js"), "Fund");
        var a = Assert.Single(svc.RunOnce());
        int changed = 0;
        svc.Changed += () => changed++;

        // Gesehen keeps the alert open and fires Changed once; Ignoriert closes it.
        svc.SetStatus(a.Id, AlertStatus.Gesehen);
        Assert.Equal((1, AlertSeverity.Niedrig, 1), (svc.OpenCount, svc.WorstOpen!.Value, changed));
        svc.SetStatus(a.Id, AlertStatus.Ignoriert);
        Assert.Equal((0, (AlertSeverity?)null), (svc.OpenCount, svc.WorstOpen));

        log.Write(EventLevel.Warning, "Dateiwächter", dir.File("b.js"), "Fund");
        // A further warning of the same kind does not reopen a dismissed alert.
        Assert.Empty(svc.RunOnce());
        Assert.Equal(AlertStatus.Ignoriert, svc.Alerts[0].Status);

        log.Write(EventLevel.Critical, "Dateiwächter", dir.File("c.exe"), "Trojaner");
        // A critical finding is worse, so it reopens the same alert as Neu with severity Gefahr.
        Assert.Equal(a.Id, Assert.Single(svc.RunOnce()).Id);
        Assert.Equal((AlertStatus.Neu, AlertSeverity.Gefahr), (svc.Alerts[0].Status, svc.WorstOpen!.Value));
        Assert.Single(svc.Alerts);
    }

    [Theory]
    [InlineData("normal", EventLevel.Warning, false, false)]
    [InlineData("high", EventLevel.Warning, false, true)]
    [InlineData("low", EventLevel.Critical, false, true)]
    [InlineData("normal", EventLevel.Critical, true, false)]
    public void Sensitivity_and_an_active_Defender_move_what_is_reported(string sens, EventLevel level, bool defender, bool alert)
    {
        using var dir = new TempDir();
        var s = new AppSettings();
        s.Detection.Sensitivity = sens;
        using var svc = New(dir, s, out var log);
        svc.ReadDefender = () => new(true, defender, defender, true, 0);
        log.Write(level, "Dateiwächter", dir.File("a.exe"), "Fund");
        Assert.Equal(alert, svc.RunOnce().Count == 1);
        Assert.Equal(defender, svc.DefenderState.Active);

        s.Detection.DefenderFirst = false;
        log.Write(level, "Dateiwächter", dir.File("b.exe"), "Fund");
        svc.RunOnce();
        // Once DefenderFirst is off, the Defender row alerts too, while rows that already alerted
        // merge the new hint into their single alert.
        Assert.Equal(alert || defender, svc.Alerts.Count == 1);
    }

    [Theory]
    [InlineData(10, 1)]
    [InlineData(90, 2)]
    public void Only_hints_close_in_time_are_correlated(int minutesApart, int alerts)
    {
        using var dir = new TempDir();
        var now = DateTime.Now;
        // Both events are written straight into the file before the service exists. The malware
        // hint lies 10 or 90 minutes before the integrity hint, and only the closer pair merges
        // into one alert.
        File.WriteAllLines(dir.File("events.jsonl"), new[]
        {
            new SecurityEvent("e1", now.AddMinutes(-5 - minutesApart), EventLevel.Critical, "Dateiwächter", "/x/a.exe", null),
            new SecurityEvent("e2", now.AddMinutes(-5), EventLevel.Critical, "Integrität", "Integritätsprüfung: 0 neue Abweichung(en), 1 neue(s) Risiko(en).", "Risiko: Neuer Administrator"),
        }.Select(e => JsonSerializer.Serialize(e)));
        using var svc = New(dir, new AppSettings(), out _);
        Assert.Equal(alerts, svc.RunOnce().Count);
    }

    [Fact]
    public void New_autostart_entries_are_hints_after_the_first_baseline()
    {
        using var dir = new TempDir();
        var s = new AppSettings();
        s.Detection.Sensitivity = "high";
        using var svc = New(dir, s, out _);
        var entries = new Dictionary<string, string> { [@"HKCU\Run\OneDrive"] = @"C:\od.exe" };
        svc.ReadPersistence = () => new(entries);
        // The first run records the autostart baseline without alerting. A new entry is then
        // reported as "key → value", and after that nothing is new.
        Assert.Empty(svc.RunOnce());
        entries[@"HKCU\Run\Updater"] = @"C:\Users\Public\upd.exe";
        Assert.Contains(@"HKCU\Run\Updater → C:\Users\Public\upd.exe", Assert.Single(svc.RunOnce()).Reasons[0]);
        Assert.Empty(svc.RunOnce());
    }

    [Fact]
    public void Check_file_reports_the_finding_and_quarantine_moves_the_file()
    {
        using var dir = new TempDir();
        var eicar = dir.File("eicar.com");
        // The standard EICAR test string; Scan only looks for its marker.
        File.WriteAllText(eicar, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        using var svc = New(dir, new AppSettings(), out var log);
        log.Write(EventLevel.Critical, "Dateiwächter", eicar, "EICAR-Test");
        var a = Assert.Single(svc.RunOnce());
        var m = svc.MeasuresFor(a);
        var check = m.Single(x => x.Kind == MeasureKind.CheckFile);

        var r = svc.Apply(a.Id, check, "t");
        Assert.True(r.Ok);
        Assert.Contains("Malicious: EICAR", r.Message);
        var q = svc.Apply(a.Id, m.Single(x => x.Kind == MeasureKind.Quarantine), "t");
        Assert.False(File.Exists(eicar));
        var moved = Assert.Single(Directory.GetFiles(dir.File("quarantine"), "*.quarantine"));
        Assert.Contains("EICAR-STANDARD", File.ReadAllText(moved));
        Assert.True(q.Ok && q.Message.EndsWith("→ " + moved), q.Message);
        // Both measures are logged on the alert, which becomes Bearbeitet. The same check on the
        // same alert is then refused.
        Assert.Equal((AlertStatus.Bearbeitet, 2), (svc.Alerts[0].Status, svc.Alerts[0].Actions.Count));
        Assert.False(svc.Apply(a.Id, check, "t").Ok);
    }

    [Fact]
    public void Kill_ends_the_named_program_and_quick_scan_lists_findings_in_downloads()
    {
        using var dir = new TempDir();
        var s = new AppSettings { DownloadFolder = dir.File("dl") };
        Directory.CreateDirectory(s.DownloadFolder);
        File.WriteAllText(Path.Combine(s.DownloadFolder, "e.txt"), "EICAR-STANDARD");
        File.WriteAllText(Path.Combine(s.DownloadFolder, "ok.txt"), "Hallo");
        using var svc = New(dir, s, out var log);
        using var p = Process.Start("sleep", "30");
        // The event names the sleep binary's path, so MeasuresFor offers a KillProcess aimed at
        // that PID.
        log.Write(EventLevel.Critical, "Dateiwächter", p.MainModule!.FileName, "Trojaner");
        var a = Assert.Single(svc.RunOnce());
        var m = svc.MeasuresFor(a);

        Assert.True(svc.Apply(a.Id, m.Single(x => x.Kind == MeasureKind.KillProcess && x.Target == p.Id.ToString()), "t").Ok);
        Assert.True(p.WaitForExit(5000));
        // The quick scan walks DownloadFolder and lists only the files the scanner flags.
        var r = svc.Apply(a.Id, m.Single(x => x.Kind == MeasureKind.QuickScan), "t");
        Assert.Contains("e.txt: Malicious", r.Message);
        Assert.DoesNotContain("ok.txt", r.Message);
    }

    [Fact]
    public void Saving_settings_restarts_or_stops_the_periodic_check()
    {
        using var dir = new TempDir();
        var s = new AppSettings();
        using var svc = New(dir, s, out _);
        svc.Interval = TimeSpan.FromMilliseconds(20);
        using var ran = new ManualResetEventSlim();
        svc.Changed += ran.Set;
        svc.Start();
        Assert.True(ran.Wait(5000));
        Assert.True(svc.Running);
        s.Detection.Enabled = false;
        // Start reads the settings again; with detection now disabled it stops the periodic check.
        svc.Start();
        Assert.False(svc.Running);
    }

    [Fact]
    public void Attack_path_orders_hints_and_file_traces_and_names_what_is_gone()
    {
        using var dir = new TempDir();
        var file = dir.File("rechnung.pdf.exe");
        File.WriteAllText(file, "x");
        using var svc = New(dir, new AppSettings(), out var log);
        log.Write(EventLevel.Critical, "Dateiwächter", file, "Trojaner");
        // File creation maps to InitialAccess and the autostart hint to Persistence. The autostart
        // names a file that does not exist, so it becomes an open trace.
        log.Write(EventLevel.Warning, "Integrität", "Integritätsprüfung: 1 neue Abweichung(en), 0 neue(s) Risiko(en).", "Autostart hinzugefügt: " + dir.File("weg.exe"));
        var a = Assert.Single(svc.RunOnce());

        var rep = svc.AnalyzeVector(a.Id);
        Assert.Contains(rep.Steps, x => x.Phase == AttackPhase.InitialAccess && x.Text == "Datei angelegt: " + file);
        Assert.Contains(rep.Steps, x => x.Phase == AttackPhase.Persistence);
        Assert.Contains(rep.OpenTraces, x => x.StartsWith(dir.File("weg.exe")));
        Assert.Contains("offenen Spuren", rep.Recommendation);
        Assert.Throws<InvalidOperationException>(() => svc.AnalyzeVector("gibt-es-nicht"));
    }

    [Fact]
    public void Paths_are_found_with_spaces_side_by_side_but_not_in_urls()
    {
        using var dir = new TempDir();
        var spaced = Directory.CreateDirectory(dir.File("Max Muster")).FullName + "/a b.txt";
        File.WriteAllText(spaced, "");
        var text = $"Datei {spaced} geändert; dazu /tmp/q.log, https://example.org/p und C:\\Users\\Max Muster\\x.exe wurde";
        // Paths are returned in order of appearance. A path with spaces ends before the next word,
        // the trailing comma is dropped and the URL is skipped.
        Assert.Equal([spaced, "/tmp/q.log", @"C:\Users\Max Muster\x.exe"], AttackDetector.ExtractPaths(text));
    }
}
