/*
 * Tests PrivacyScanner and Detector. Scan walks the given roots and reads text, DOCX and PDF
 * files. Each finding carries the file, a location (line, paragraph or page), a line number and a
 * masked preview. The scanner counts the files it read, lists unreadable ones in Skipped, and uses
 * Ocr for pages without text.
 */
using SecManager.Core.Privacy;

namespace SecManager.Core.Tests.Pdf;

public class PrivacyTests : WithTemp
{
    [Fact]
    public void Scan_finds_each_kind_with_its_place_and_skips_unreadable_files()
    {
        File.WriteAllText(F("kunde.txt"), "Hallo\nIBAN: DE89 3704 0044 0532 0130 00\nMail an max.muster@beispiel.de");
        Samples.Docx(F("brief.docx"), null, ["Betreff"], ["Rückruf unter ", "+49 30 1234567"]);
        Samples.Pdf(F("karte.pdf"), "Deckblatt", "Text\nKarte 4111 1111 1111 1111 gueltig");
        File.WriteAllText(F("kaputt.docx"), "kein zip");
        File.WriteAllText(F("bild.png"), "");

        // With Ocr off, the result does not depend on a text recognizer.
        var r = new PrivacyScanner { Ocr = null }.Scan([T.Path], default);

        // The three readable files count, the PNG is not read, and the broken DOCX goes to Skipped
        // instead.
        Assert.Equal(3, r.FilesScanned);
        Assert.Equal(["brief.docx Absatz 2 Telefon", "karte.pdf Seite 2 2 CardNumber", "kunde.txt Zeile 2 Iban", "kunde.txt Zeile 3 Email"],
            r.Findings.Select(f => $"{Path.GetFileName(f.File)} {f.Location}{(f.Location.StartsWith("Seite") ? " " + f.Line : "")} {f.Kind}").Order());
        // Previews hide the middle of IBANs and e-mail addresses.
        Assert.DoesNotContain(r.Findings, f => f.Preview.Contains("0532") || f.Preview.Contains("max.muster"));
        // A Skipped entry is the file path followed by a reason in parentheses.
        Assert.StartsWith(F("kaputt.docx") + " (", Assert.Single(r.Skipped));
        Assert.Throws<OperationCanceledException>(() => new PrivacyScanner().Scan([T.Path], new CancellationToken(true)));
    }

    [Theory]
    [InlineData("Konto AT61 1904 3002 3457 3201.", FindingKind.Iban)]
    [InlineData("DE88 3704 0044 0532 0130 00", null)]
    [InlineData("4111-1111-1111-1111 2025", FindingKind.CardNumber)]
    [InlineData("4111 1111 1111 1112", null)]
    [InlineData("Passwort: Sommer2024!", FindingKind.Credential)]
    [InlineData("Tel. 030/1234567", FindingKind.Telefon)]
    [InlineData("am 01.02.2024 um 10:15", null)]
    public void Detects_only_valid_values(string text, FindingKind? kind)
    {
        // A single changed check digit (DE88 against DE89, the final 2 against 1) is not reported,
        // so values are validated and not just matched by shape, and a date with a time is not
        // taken as a phone number.
        var hits = Detector.Find(text, Detector.AllKinds, []);
        Assert.Equal(kind, hits.SingleOrDefault().Kind);
        // Credentials keep their label and have the value replaced by six dots.
        if (kind == FindingKind.Credential) Assert.Equal("Passwort: ••••••", hits[0].Preview);
    }

    [Fact]
    public void Pages_without_text_layer_are_read_by_ocr()
    {
        // An empty page has no text layer, so the scanner without OCR finds nothing there.
        var pdf = Samples.Pdf(F("scan.pdf"), "");
        Assert.Empty(new PrivacyScanner().Scan([pdf], default).Findings);
        // FixedOcr yields one e-mail word, and the finding's location marks it as coming from text
        // recognition.
        var f = Assert.Single(new PrivacyScanner { Ocr = new FixedOcr(new OcrWord("a@b.de", 95, 60, 40, 12, 0)) }.Scan([pdf], default).Findings);
        Assert.Equal(("Seite 1 (Texterkennung)", FindingKind.Email), (f.Location, f.Kind));
    }
}
