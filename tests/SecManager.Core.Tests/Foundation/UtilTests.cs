/*
 * Tests DiagnosticsPackage, which zips a status text, the settings with the SIEM token removed,
 * the event log and the crash log in a fixed order, and replaces an earlier package at the same
 * path. Also checks that CrashLog appends to crash.log in the given directory and swallows its own
 * write failures.
 */
using System.IO.Compression;
using SecManager.Core.Events;
using SecManager.Core.Util;

namespace SecManager.Core.Tests.Foundation;

public class UtilTests
{
    [Fact]
    public void Diagnostics_package_holds_status_settings_without_secrets_events_and_crash_log()
    {
        using var dir = new TempDir();
        var settings = AppSettings.Load(dir.File("settings.json"));
        settings.Siem.Token = "geheim-123";
        new EventLog(dir.File("events.jsonl")).Write(EventLevel.Warning, "Test", "Eintrag");
        CrashLog.Write(dir.Path, "2.0.0", "Oberfläche", new InvalidOperationException("kaputt"));

        // The target has no extension, and the returned path ends in .zip.
        var saved = DiagnosticsPackage.Create(dir.File("diag"), dir.Path, settings, "Edition: Free");

        Assert.EndsWith(".zip", saved);
        using var zip = ZipFile.OpenRead(saved);
        string Read(string n) { using var r = new StreamReader(zip.GetEntry(n)!.Open()); return r.ReadToEnd(); }
        // Entry names and order are fixed and match DiagnosticsPackage.Contents.
        Assert.Equal(["status.txt", "settings.json", "events.jsonl", "crash.log"], zip.Entries.Select(e => e.FullName));
        Assert.Equal("Edition: Free", Read("status.txt"));
        // The token is removed while the rest of the settings, such as Detection, is kept.
        Assert.DoesNotContain("geheim-123", Read("settings.json"));
        Assert.Contains("\"Detection\"", Read("settings.json"));
        Assert.Contains("Eintrag", Read("events.jsonl"));
        Assert.Contains("kaputt", Read("crash.log"));
        Assert.Equal(DiagnosticsPackage.Contents.Count, zip.Entries.Count);
    }

    [Fact]
    public void Diagnostics_package_replaces_an_existing_file()
    {
        using var dir = new TempDir();
        var settings = AppSettings.Load(dir.File("settings.json"));
        DiagnosticsPackage.Create(dir.File("diag.zip"), dir.Path, settings, "erste");
        var saved = DiagnosticsPackage.Create(dir.File("diag.zip"), dir.Path, settings, "zweite");
        using var zip = ZipFile.OpenRead(saved);
        using var r = new StreamReader(zip.GetEntry("status.txt")!.Open());
        Assert.Equal("zweite", r.ReadToEnd());
    }

    [Fact]
    public void Crash_log_appends_and_never_throws()
    {
        using var dir = new TempDir();
        CrashLog.Write(dir.Path, "2.0.0", "Absturz", new Exception("eins"));
        CrashLog.Write(dir.Path, "2.0.0", "Hintergrundaufgabe", new Exception("zwei"));
        var text = File.ReadAllText(dir.File("crash.log"));
        Assert.True(text.IndexOf("eins") < text.IndexOf("zwei"));

        File.WriteAllText(dir.File("datei"), "");
        // The directory argument is a file, so writing must fail; the test passes only if no
        // exception escapes.
        CrashLog.Write(dir.File("datei"), "2.0.0", "Absturz", new Exception("drei"));
    }
}
