/*
 * Checks that AppSettings round-trips through the JSON file it was loaded from, falls back to
 * defaults when the file is missing or unparsable, and reports a failed save as false rather than
 * throwing. Load records the path, and Save writes back to that same path.
 */
using SecManager.Core.Autopilot;

namespace SecManager.Core.Tests.Foundation;

public class AppSettingsTests
{
    [Fact]
    public void Settings_are_saved_and_read_back_from_the_same_path()
    {
        using var dir = new TempDir();
        var s = AppSettings.Load(dir.File("settings.json"));
        s.Language = "en";
        s.WatchFolders.Add(@"C:\Daten");
        s.Detection.Sensitivity = "high";
        s.Autopilot.Mode = AutopilotMode.Observe;
        Assert.True(s.Save());

        var back = AppSettings.Load(dir.File("settings.json"));
        Assert.Equal("en", back.Language);
        Assert.Equal([@"C:\Daten"], back.WatchFolders);
        Assert.Equal("high", back.Detection.Sensitivity);
        Assert.Equal(AutopilotMode.Observe, back.Autopilot.Mode);
        // Enums are stored by name, not by number.
        Assert.Contains("\"Observe\"", File.ReadAllText(dir.File("settings.json")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ nicht json")]
    public void Missing_or_unreadable_file_gives_the_defaults(string? content)
    {
        using var dir = new TempDir();
        // The null row leaves no file at all.
        if (content != null) File.WriteAllText(dir.File("settings.json"), content);
        var s = AppSettings.Load(dir.File("settings.json"));

        Assert.True(s.Detection.Enabled);
        Assert.False(s.Deception.Enabled);
        Assert.False(s.Backup.Enabled);
        Assert.False(s.Ai.Enabled);
        Assert.Equal(AutopilotMode.Off, s.Autopilot.Mode);
        // Defaults obtained from a broken file can still be saved, overwriting it.
        Assert.True(s.Save());
    }

    [Fact]
    public void Save_into_an_unwritable_place_reports_false()
    {
        using var dir = new TempDir();
        // A plain file sits where the settings directory would have to be, so the path below it
        // cannot be created.
        File.WriteAllText(dir.File("blocker"), "");
        var s = AppSettings.Load(Path.Combine(dir.File("blocker"), "settings.json"));
        Assert.False(s.Save());
    }
}
