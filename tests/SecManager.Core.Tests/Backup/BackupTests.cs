using SecManager.Core.Backup;
using SecManager.Core.Events;

namespace SecManager.Core.Tests.Backup;

public class BackupTests
{
    /// <summary>
    /// The source folder holds two files on two levels and the target is "ziel". ResponseTests
    /// builds on this too.
    /// </summary>
    internal static (AppSettings S, EventLog E, BackupService B) Make(TempDir dir)
    {
        var s = AppSettings.Load(dir.File("settings.json"));
        Directory.CreateDirectory(dir.File("daten/sub"));
        File.WriteAllText(dir.File("daten/a.txt"), "eins");
        File.WriteAllText(dir.File("daten/sub/b.txt"), "zwei");
        s.Backup.Sources = [dir.File("daten")];
        s.Backup.TargetDir = dir.File("ziel");
        var e = new EventLog(dir.File("events.jsonl"));
        return (s, e, new BackupService(() => s, e, dir.Path, new WmiVssEngine()));
    }

    /// <summary>
    /// Polls every 50 ms, at most 200 times (about 10 s), then asserts, so a timeout fails the test
    /// instead of hanging it.
    /// </summary>
    internal static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task Second_run_stores_changes_only_and_restore_never_overwrites()
    {
        using var dir = new TempDir();
        var (s, e, b) = Make(dir);
        // When no shadow copy can be made the run still goes on and logs a Sicherung event,
        // checked below.
        s.Backup.UseVss = true;
        var first = await b.RunAsync("manual", "t");
        File.WriteAllText(dir.File("daten/a.txt"), "geändert");
        var second = await b.RunAsync("manual", "t");

        // The first run stores both files. The second sees both files but stores only the changed
        // one.
        Assert.Equal((2, 2, true), (first!.Files, first.Stored, first.Verified));
        Assert.Equal((2, 1), (second!.Files, second.Stored));
        // Generations are listed newest first.
        Assert.Equal([second.Id, first.Id], b.Generations.Select(g => g.Id));
        Assert.Contains(e.Recent(20), x => x.Source == "Sicherung" && x.Message.StartsWith("Schattenkopie nicht möglich"));
        var folder = Directory.CreateDirectory(dir.File($"zurück/Wiederherstellung {first.Id}/daten")).FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "vorhanden");
        // The restore lands in "Wiederherstellung {id}" below the target. The existing a.txt is
        // kept and only b.txt is written, so the count is 1.
        Assert.Equal(1, b.RestoreToFolder(first.Id, dir.File("zurück")).Count);
        Assert.Equal("vorhanden", File.ReadAllText(Path.Combine(folder, "a.txt")));
        Assert.Equal("zwei", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
    }

    [Fact]
    public async Task Verify_finds_a_tampered_file_and_the_generation_is_not_clean()
    {
        using var dir = new TempDir();
        var (_, e, b) = Make(dir);
        var gen = await b.RunAsync("manual", "t");
        Assert.Equal(gen!.Id, b.LastClean()?.Id);
        // Appending one byte to a stored object breaks its checksum.
        File.AppendAllText(Directory.GetFiles(dir.File("ziel/objects"), "*", SearchOption.AllDirectories)[0], "x");

        Assert.False(Assert.Single(b.VerifyAll()).Ok);
        Assert.Null(b.LastClean());
        Assert.Contains(e.Recent(10), x => x.Level == EventLevel.Critical && x.Source == "Sicherung");
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public async Task Run_gives_null_without_source_or_target(int fault)
    {
        using var dir = new TempDir();
        var (s, _, b) = Make(dir);
        if (fault == 0) s.Backup.Sources = [];
        // One missing source fails the whole run even though the other source exists.
        if (fault == 1) s.Backup.Sources.Add(dir.File("fehlt"));
        // The target path is a file, so it cannot serve as a folder.
        if (fault == 2) File.WriteAllText(dir.File("ziel"), "");

        Assert.Null(await b.RunAsync("manual", "t"));
        Assert.Empty(b.Generations);
    }

    [Fact]
    public async Task Pruning_keeps_the_rescue_and_its_copy_has_checksums()
    {
        using var dir = new TempDir();
        var (s, _, b) = Make(dir);
        s.Backup.KeepGenerations = 2;
        var rescue = await b.RunAsync("manual", "t");
        Assert.True(b.PinRescue(rescue!.Id));
        for (int i = 0; i < 3; i++)
        {
            File.WriteAllText(dir.File("daten/a.txt"), "v" + i);
            await b.RunAsync("scheduled", "t");
        }

        Assert.Equal(2, b.Generations.Count);
        Assert.Contains(b.Generations, g => g.Id == rescue.Id && g.Rescue);
        // The rescue stores "eins" and "zwei". Of the runs v0 to v2 only v2 stays, so 3 objects
        // remain and those of v0 and v1 are gone.
        Assert.Equal(3, Directory.GetFiles(dir.File("ziel/objects"), "*", SearchOption.AllDirectories).Length);
        var folder = b.ExportRescueCopy(rescue.Id, dir.File("usb"));
        Assert.Equal("eins", File.ReadAllText(Path.Combine(folder, "daten", "a.txt")));
        // One checksum line for each of the two files.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, "Prüfsummen.sha256")).Length);
    }

    [Fact]
    public async Task Schedule_and_alert_each_take_a_generation()
    {
        using var dir = new TempDir();
        var (s, e, b) = Make(dir);
        s.Backup.Enabled = true;
        // A zero MinDelay lets the scheduled run start at once.
        b.MinDelay = TimeSpan.Zero;
        b.Attach(e);
        b.Start();
        await Until(() => b.Generations.Count == 1);
        // A critical event from Angriffserkennung triggers an extra generation of kind "alert".
        e.Write(EventLevel.Critical, "Angriffserkennung", "Verschlüsselung erkannt");
        await Until(() => b.Generations.Count == 2);

        Assert.Equal(["alert", "scheduled"], b.Generations.Select(g => g.Kind));
        b.Dispose();
    }

    [Theory]
    [InlineData("/home/u/sicherung", false, "Windows-Laufwerk")]
    [InlineData("/media/usb/sicherung", true, "Wechseldatenträger")]
    public void Isolation_tells_whether_target_shares_the_system_drive(string target, bool separate, string text)
    {
        // "/media/usb/sicherung" lies under both "/" and "/media/usb". The removable drive has to
        // win for it to count as separate.
        var r = BackupService.Isolation(target, "/", [("/", DriveType.Fixed), ("/media/usb", DriveType.Removable)]);
        Assert.Equal(separate, r.Separate);
        Assert.Contains(text, r.Description);
    }
}
