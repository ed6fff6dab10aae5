/*
 * Tests Redactor. Preview lists where a spec's words and finding kinds occur, and Redact writes a
 * blacked-out copy and then checks it again. DOCX text is replaced in place with block characters.
 * PDFs are rebuilt from pages drawn by the given renderer with boxes over the hits, and the
 * renderer's recorded calls let tests check page widths and box positions. Verified tells whether
 * the re-check found nothing left, and unread pages or OCR hits left over count against it.
 */
using DocumentFormat.OpenXml.Packaging;
using SecManager.Core.Metadata;
using SecManager.Core.Pdf;
using SecManager.Core.Privacy;

namespace SecManager.Core.Tests.Pdf;

public class RedactTests : WithTemp
{
    /// <summary>
    /// One literal word plus every e-mail address.
    /// </summary>
    private static readonly RedactionSpec Spec = new(["Mueller"], new HashSet<FindingKind> { FindingKind.Email });

    [Fact]
    public void Docx_preview_lists_hits_and_redaction_leaves_none()
    {
        // The word is split across two runs and is still found, and the third paragraph has no
        // hit, so Preview lists only paragraphs 1 and 2.
        var src = Samples.Docx(F("v.docx"), "Max", ["Vertrag mit ", "Muel", "ler GmbH"], ["Kontakt: m@mueller.de"], ["Ende"]);
        var before = File.ReadAllBytes(src);

        Assert.Equal(["Absatz 1", "Absatz 2"], Redactor.Preview(src, Spec, null).Select(h => h.Item1));
        var r = Redactor.Redact(src, null, Spec, new BlankRenderer(), removeMetadata: true, ocr: null);

        // Two replacements, and the default output name adds "_geschwärzt".
        Assert.Equal((true, 2, F("v_geschwärzt.docx")), (r.Verified, r.Replacements, r.OutputPath));
        using (var d = WordprocessingDocument.Open(r.OutputPath, false))
            Assert.Equal("Vertrag mit █████ GmbHKontakt: █████Ende", d.MainDocumentPart!.Document!.InnerText);
        Assert.Empty(MetadataService.Inspect(r.OutputPath));
        // The source file stays byte for byte the same.
        Assert.Equal(before, File.ReadAllBytes(src));
    }

    [Fact]
    public void Pdf_is_rebuilt_from_rendered_pages_with_boxes_over_the_hits()
    {
        var src = Samples.Pdf(F("p.pdf"), "Seite eins", "Vertrag mit Mueller\nMail: a@b.de bitte");
        var renderer = new BlankRenderer();

        var r = Redactor.Redact(src, null, Spec, renderer, false, null);

        Assert.Equal((true, 2, 2), (r.Verified, r.Replacements, PdfService.GetPageCount(r.OutputPath)));
        // Every page is drawn, the first with zero boxes and the second with two.
        Assert.Equal([(0, 0), (1, 2)], renderer.Calls.Select(c => (c.Page, c.Boxes.Count)));
        // "Mueller" follows "Vertrag mit " on the first line, 62 pt below the top.
        var box = renderer.Calls[1].Boxes[0];
        // 595 pt is the page width, and box Y is measured from the top, as the comment above
        // describes.
        Assert.Equal((595, true, true), ((int)renderer.Calls[1].W, box.X is > 100 and < 140, box.Y is > 45 and < 62));
        // Previewing the rebuilt file finds no hits left.
        Assert.Empty(Redactor.Preview(r.OutputPath, Spec, null));
    }

    [Fact]
    public void Turned_pages_are_read_in_reading_order_and_boxed_as_displayed()
    {
        var src = new PdfService().Rotate(Samples.Pdf(F("q.pdf"), "Vertrag mit Mueller"), F("q90.pdf"), 90, "");
        var renderer = new BlankRenderer();

        // Text on the turned page is still found.
        Assert.Single(Redactor.Preview(src, Spec, null));
        Redactor.Redact(src, null, Spec, renderer, true, null);

        // Turned clockwise, the top line runs down the right edge.
        var box = renderer.Calls[0].Boxes[0];
        // The drawn width of 842 pt is the displayed width of the turned page, and the box sits
        // near its right edge.
        Assert.Equal((842, true, true), ((int)renderer.Calls[0].W, box.X is > 760 and < 800, box.Y is > 100 and < 140));
    }

    [Fact]
    public void Unread_scanned_pages_and_ocr_residue_fail_the_check()
    {
        var src = Samples.Pdf(F("scan.pdf"), "");
        // Without OCR the page without text cannot be checked, so a single residual line says so.
        var blind = Redactor.Redact(src, null, Spec, new BlankRenderer(), true, null);
        Assert.Contains("nicht geprüft", Assert.Single(blind.Residual));

        // FixedOcr returns the same word for every image, so the word is boxed once and then seen
        // again by the check, which fails.
        var seen = Redactor.Redact(src, F("o.pdf"), Spec, new BlankRenderer(), true, new FixedOcr(new OcrWord("a@b.de", 50, 60, 40, 12, 0)));
        Assert.Equal((1, false), (seen.Replacements, seen.Verified));
        Assert.StartsWith("Seite 1 (Texterkennung)", Assert.Single(seen.Residual));
    }
}
