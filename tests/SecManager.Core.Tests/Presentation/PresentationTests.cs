using SecManager.Core.Presentation;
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

        profiles = new ProfileStore(dir.File("profiles.json")).Load();
        profiles[0].Name = "Kunde A";
        profiles[0].Items.AddRange(["a.txt", "b.pptx"]);
        profiles[0].Items.Remove("a.txt");
        profiles[0].MinimizeOtherWindows = false;
        profiles.RemoveAt(1);
        store.Save(profiles);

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
        Assert.All(profiles, p => Assert.Equal(("", 0), (p.Name, p.Items.Count)));
    }

    [Fact]
    public void Save_to_an_unwritable_place_does_not_throw()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("file"), "");
        new ProfileStore(Path.Combine(dir.File("file"), "profiles.json")).Save([new PresentationProfile()]);
    }

    [Fact]
    public void Missing_items_are_reported_as_failed_and_End_without_Start_is_harmless()
    {
        using var dir = new TempDir();
        var service = new PresentationService();
        service.End();
        var report = service.Start(new PresentationProfile
        {
            Items = [dir.File("fehlt.pptx")], MinimizeOtherWindows = false, CheckDocumentsForSensitiveContent = false,
        });
        Assert.Empty(report.Started);
        Assert.Equal("fehlt.pptx: Datei nicht gefunden", Assert.Single(report.Failed));
        service.End();
    }
}
