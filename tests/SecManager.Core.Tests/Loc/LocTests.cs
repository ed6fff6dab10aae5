/*
 * Tests the static text table Loc. Resolve picks a language from the setting or else the current
 * UI culture, Lang holds the active one, and T returns the English text for a known German string
 * while English is active, otherwise its input unchanged. Lang and CurrentUICulture are
 * process-wide, so each test saves them and restores them in finally. Pages lists the navigation
 * titles and Plans rebuilds the licence plan card texts, and every one of them needs a table
 * entry.
 */
using System.Globalization;
using SecManager.Core.Events;
using SecManager.Core.Licensing;
using SecManager.Core.Notifications;
using SecManager.Core.Security;
using CoreLoc = SecManager.Core.Loc;

namespace SecManager.Core.Tests.Loc;

// One class for everything that sets the static Loc.Lang, so these tests never run side by side.
public class LocTests
{
    /// <summary>
    /// Titles separated by '|', each of which must change under English and stay as is under
    /// German.
    /// </summary>
    const string Pages = "Übersicht|Dateiwächter|Integrität|Angriffserkennung|Absicherung|Sicherheits-Cockpit|Datenschutz-Check|"
        + "Mitteilungen|Ereignisse|Richtlinien|SIEM-Anbindung|KI-Assistent|Geräteschutz|PDF-Werkzeugkasten|Dateifinder|"
        + "Präsentationsmodus|Tresor|Metadaten|Schwärzen|Lizenz|SICHERHEIT|WERKZEUGE";

    // The plan cards as LicenseView builds them from Tiers.
    static IEnumerable<string> Plans() => new[] { Tiers.Free, Tiers.Pro, Tiers.Business }.SelectMany(t => new[]
    {
        t.Name + " – " + t.Price, t.Audience, string.Join("\n", t.Features.Select(f => "✓ " + f)),
        "Nicht enthalten: " + string.Join("; ", t.NotIncluded),
    }).Where(x => x != "Nicht enthalten: ").Append(string.Join("\n", Tiers.BusinessPrices.Select(p => p.Seats + ": " + p.Price)));

    [Theory]
    [InlineData("en")]
    [InlineData("de")]
    public void Language_setting_switches_the_fixed_texts(string language)
    {
        using var dir = new TempDir();
        var s = AppSettings.Load(dir.File("settings.json"));
        s.Language = language;
        var before = CoreLoc.Lang;
        try
        {
            // Uses the same path as the app: the stored setting goes through Resolve into Lang.
            CoreLoc.Lang = CoreLoc.Resolve(s.Language);
            var en = language == "en";
            Assert.Equal(en ? "Start with Windows" : "Mit Windows starten", CoreLoc.T("Mit Windows starten"));
            const string box = "Die Lizenz von diesem Rechner entfernen? Es gilt dann wieder die kostenlose Free-Version.";
            Assert.Equal(en ? "Remove the license from this computer? The free version applies again." : box, CoreLoc.T(box));
            // With English every text must differ from its German source, and with German every
            // text must come back unchanged.
            Assert.All(Pages.Split('|').Concat(Plans()), t => Assert.Equal(en, CoreLoc.T(t) != t));
            // A string that is not in the table comes back unchanged in either language.
            Assert.Equal("Kein Text der Tabelle", CoreLoc.T("Kein Text der Tabelle"));
        }
        finally { CoreLoc.Lang = before; }
    }

    [Fact]
    public async Task Scheduled_notices_and_the_pages_notices_have_english_fixed_texts()
    {
        using var dir = new TempDir();
        var now = new DateTime(2026, 12, 1, 9, 0, 0);
        var notes = new NotificationService(AppSettings.Load(dir.File("settings.json")), dir.File("notify-state.json"), () => false) { Now = () => now };
        // No signatures, no newest time, an empty status list, Pro on and no compliance value, so
        // neither a status notice nor a promo appears.
        var s = new NotificationScheduler(notes, new EventLog(dir.File("events.jsonl")), () => false, () => null, () => null,
            () => Task.FromResult<IReadOnlyList<StatusItem>>([]), () => true, () => null);
        var before = CoreLoc.Lang;
        try
        {
            CoreLoc.Lang = "en";
            await s.TickAsync();
            now = now.AddDays(8);
            await s.TickAsync();
            // Newest first, one entry per key.
            Assert.Equal(["tip", "report", "integrity", "signatures", "welcome"], notes.Recent.Select(n => n.Key));
            // Notices keep their German titles, so each must translate when shown.
            Assert.All(notes.Recent, n => Assert.NotEqual(n.Title, CoreLoc.T(n.Title)));
            // The report is skipped here because its message is put together from parts that are
            // already English, as the next assertion shows.
            Assert.All(notes.Recent.Where(n => n.Key != "report"), n => Assert.NotEqual(n.Message, CoreLoc.T(n.Message)));
            Assert.EndsWith("\nSignatures: no version known.\nNo integrity check yet.", notes.Recent[1].Message);
            // MessagesView's kind label and test notice, Services' licence and update notices
            Assert.All(new[] { "Sicherheit", "Testmeldung", "Premium aktiviert", "Die Neuerungen finden Sie unter „Info“." },
                t => Assert.NotEqual(t, CoreLoc.T(t)));
        }
        finally { CoreLoc.Lang = before; }
    }

    [Theory]
    [InlineData("de", "en-US", "de")]
    [InlineData("en", "de-DE", "en")]
    [InlineData(null, "de-AT", "de")]
    [InlineData(null, "fr-FR", "en")]
    public void Resolve_takes_the_setting_else_the_system_language(string? setting, string ui, string want)
    {
        var before = CultureInfo.CurrentUICulture;
        try
        {
            // Only the UI culture changes. With a null setting, German cultures give "de" and any
            // other gives "en", e.g. fr-FR gives "en".
            CultureInfo.CurrentUICulture = new CultureInfo(ui);
            Assert.Equal(want, CoreLoc.Resolve(setting));
        }
        finally { CultureInfo.CurrentUICulture = before; }
    }
}
