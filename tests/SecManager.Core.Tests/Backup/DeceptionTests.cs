using DocumentFormat.OpenXml.Packaging;
using SecManager.Core.Deception;
using SecManager.Core.Events;

namespace SecManager.Core.Tests.Backup;

public class DeceptionTests
{
    private static (AppSettings, EventLog, CanaryService) Make(TempDir dir, params string[] folders)
    {
        var s = AppSettings.Load(dir.File("settings.json"));
        s.Deception.Folders.AddRange(folders);
        var e = new EventLog(dir.File("events.jsonl"));
        return (s, e, new CanaryService(() => s, e, dir.Path));
    }

    [Fact]
    public void Deploy_check_and_remove_keep_the_changed_decoy()
    {
        using var dir = new TempDir();
        var one = Directory.CreateDirectory(dir.File("eins")).FullName;
        var two = Directory.CreateDirectory(dir.File("zwei")).FullName;
        File.WriteAllText(Path.Combine(one, "Kontodaten.docx"), "echt");
        var (_, e, c) = Make(dir, one, two, dir.File("fehlt"));

        // The missing folder is skipped, and so is the existing Kontodaten.docx, which is never
        // overwritten. That gives 2 skipped and 3 decoys written.
        var (files, _, skipped) = c.Deploy();
        Assert.Equal(3, files);
        Assert.Equal(2, skipped.Count);
        Assert.Equal("echt", File.ReadAllText(Path.Combine(one, "Kontodaten.docx")));
        var changed = Path.Combine(one, "Passwörter.xlsx");
        // The decoy is a real workbook, not just a file with the right name.
        using (var doc = SpreadsheetDocument.Open(changed, false)) Assert.NotNull(doc.WorkbookPart);
        Assert.Empty(c.Check());

        File.AppendAllText(changed, "x");
        File.Delete(Path.Combine(two, "Kontodaten.docx"));
        Assert.Equal(2, c.Check().Count);
        // A repeated check reports the same two hits but logs no new critical event, so only 2
        // exist.
        Assert.Equal(2, c.Check().Count);
        Assert.Equal(2, e.Recent(20).Count(x => x.Level == EventLevel.Critical && x.Source == "Deception"));

        // Only untouched decoys are removed. The changed one is kept and stays listed as an item.
        var (removed, kept) = c.Remove();
        Assert.Equal(1, removed);
        Assert.Equal([changed], kept);
        Assert.False(File.Exists(Path.Combine(two, "Passwörter.xlsx")));
        Assert.Equal(changed, Assert.Single(c.Items).Location);
    }

    [Fact]
    public async Task Watching_reports_a_touched_decoy()
    {
        using var dir = new TempDir();
        var (s, e, c) = Make(dir, dir.Path);
        s.Deception.Enabled = true;
        var hit = new TaskCompletionSource<SecurityEvent>();
        e.Raised += x => { if (x.Level == EventLevel.Critical) hit.TrySetResult(x); };
        c.Deploy();
        // Deleting a decoy in a watched folder must raise a critical event within 10 s.
        File.Delete(dir.File("Kontodaten.docx"));

        Assert.Contains("Kontodaten.docx", (await hit.Task.WaitAsync(TimeSpan.FromSeconds(10))).Message);
        c.Dispose();
    }
}
