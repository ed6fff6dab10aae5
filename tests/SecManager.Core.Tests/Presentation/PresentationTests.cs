/*
 * Checks the presentation feature. ProfileStore round-trips profiles through a JSON file and
 * tolerates broken or unwritable files. PresentationService opens items, reports missing ones and
 * scans text items for sensitive content.
 */
using SecManager.Core.Presentation;
using SecManager.Core.Privacy;
using Xunit;

namespace SecManager.Core.Tests.Presentation;

public class PresentationTests
{
    [Fact]
    public void Profiles_survive_a_restart()
    {
        using var dir = new TempDir();
        var store = new ProfileStore(dir.File("profiles.json"));
        var profiles = store.Load();
        Assert.Empty(profiles);
        profiles.Add(new PresentationProfile { Name = "Kunde" });
        profiles.Add(new PresentationProfile());
        store.Save(profiles);

        // A new ProfileStore on the same path shows the edits were read back from disk, not kept
        // in the first instance's memory.
        profiles = new ProfileStore(dir.File("profiles.json")).Load();
        profiles[0].Name = "Kunde A";
        profiles[0].Items.AddRange(["a.txt", "b.pptx"]);
        profiles[0].Items.Remove("a.txt");
        profiles[0].MinimizeOtherWindows = false;
        profiles.RemoveAt(1);
        store.Save(profiles);

        // CheckDocumentsForSensitiveContent is never set here, so the expected true is its default
        // value, kept through two saves.
        var back = Assert.Single(new ProfileStore(dir.File("profiles.json")).Load());
        Assert.Equal(("Kunde A", "b.pptx", false, true),
            (back.Name, Assert.Single(back.Items), back.MinimizeOtherWindows, back.CheckDocumentsForSensitiveContent));
    }

    [Theory]
    [InlineData("{ kaputt")]
    [InlineData("[null, {\"Name\": null, \"Items\": null}]")]
    public void A_damaged_profile_file_loads_without_breaking_the_page(string json)
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("profiles.json"), json);
        var profiles = new ProfileStore(dir.File("profiles.json")).Load();
        // Assert.All also passes on an empty list, so unparsable text may load as no profiles at
        // all. Null entries and null fields must come back as an empty name and empty Items.
        Assert.All(profiles, p => Assert.Equal(("", 0), (p.Name, p.Items.Count)));
    }

    [Fact]
    public void Save_to_an_unwritable_place_does_not_throw()
    {
        using var dir = new TempDir();
        // A plain file named f sits where the target's directory should be, so Save cannot write
        // there and must swallow the error.
        File.WriteAllText(dir.File("f"), "");
        new ProfileStore(Path.Combine(dir.File("f"), "profiles.json")).Save([new PresentationProfile()]);
    }

    [Fact]
    public void End_without_Start_does_not_throw() => new PresentationService().End();

    [Fact]
    public void Start_with_a_text_item_holding_an_IBAN_reports_it()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("notizen.txt"), "Agenda\nKonto: DE89 3704 0044 0532 0130 00\n");
        var opened = new List<string>();
        // Open is replaced by a recorder, so nothing is launched; only the file that exists
        // reaches it.
        var report = new PresentationService { Open = opened.Add }.Start(new PresentationProfile
        {
            Items = [dir.File("notizen.txt"), dir.File("fehlt.pptx")], MinimizeOtherWindows = false,
        });
        Assert.Equal("fehlt.pptx: Datei nicht gefunden", Assert.Single(report.Failed));
        Assert.Equal([dir.File("notizen.txt")], opened);
        var f = Assert.Single(report.SensitiveFindings);
        Assert.Equal((dir.File("notizen.txt"), 2, FindingKind.Iban), (f.File, f.Line, f.Kind));
    }
}
