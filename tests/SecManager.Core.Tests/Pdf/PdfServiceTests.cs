/*
 * Tests PdfService merge, split, rotate and compress, and that damaged PDFs fail with the
 * library's reader exception carrying a German message. Samples.Pdf makes one page per given text,
 * so results are checked by reading page counts back with GetPageCount.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using SecManager.Core.Metadata;
using SecManager.Core.Pdf;

namespace SecManager.Core.Tests.Pdf;

public class PdfServiceTests : WithTemp
{
    private readonly PdfService _pdf = new();

    [Fact]
    public void Merge_adds_up_pages_even_onto_an_input()
    {
        var a = Samples.Pdf(F("a.pdf"), "A1", "A2");
        var b = Samples.Pdf(F("b.pdf"), "B1");
        Assert.Equal(3, PdfService.GetPageCount(_pdf.Merge([a, b], F("out.pdf"))));
        // Writing the merge over input a still gives 3 pages, so the inputs are read before the
        // output replaces one of them.
        Assert.Equal(3, PdfService.GetPageCount(_pdf.Merge([a, b], a)));
    }

    /// <summary>
    /// Ranges are 1-based and inclusive, "2-" runs to the last page, and null gives one file per
    /// page.
    /// </summary>
    [Theory]
    [InlineData(new[] { "1-2", "3" }, new[] { 2, 1 })]
    [InlineData(new[] { "2-" }, new[] { 2 })]
    [InlineData(null, new[] { 1, 1, 1 })]
    public void Split_by_ranges_or_page_by_page(string[]? ranges, int[] pages) =>
        Assert.Equal(pages, _pdf.Split(Samples.Pdf(F("s.pdf"), "1", "2", "3"), F("s"), ranges).Select(PdfService.GetPageCount));

    [Theory]
    [InlineData("x", typeof(FormatException))]
    [InlineData("2-9", typeof(ArgumentException))]
    public void Split_rejects_bad_ranges_before_writing(string range, Type error)
    {
        // A non-numeric range gives FormatException and a range past the 3 pages gives
        // ArgumentException, both before the output folder is created.
        Assert.Throws(error, () => _pdf.Split(Samples.Pdf(F("s.pdf"), "1", "2", "3"), F("out"), [range]));
        Assert.False(Directory.Exists(F("out")));
    }

    [Fact]
    public void Rotate_adds_to_the_given_pages()
    {
        var src = Samples.Pdf(F("r.pdf"), "1", "2", "3");
        // "2, 3" picks pages, and the angle is added to each page's current rotation.
        var once = _pdf.Rotate(src, F("r1.pdf"), 90, "2, 3");
        int[] Rot(string p) { using var d = PdfReader.Open(p, PdfDocumentOpenMode.Import); return [.. Enumerable.Range(0, 3).Select(i => d.Pages[i].Rotate)]; }
        Assert.Equal([0, 90, 90], Rot(once));
        // An empty page list means all pages. Pages 2 and 3 go 90 + 270 = 360, which wraps to 0,
        // and page 1 goes from 0 to 270.
        Assert.Equal([270, 0, 0], Rot(_pdf.Rotate(once, F("r2.pdf"), 270, "")));
        // Rotate writes a new file and leaves the source unrotated.
        Assert.Equal([0, 0, 0], Rot(src));
    }

    [Fact]
    public void Compress_packs_plain_streams_and_never_grows()
    {
        using (var doc = new PdfSharp.Pdf.PdfDocument())
        {
            // Uncompressed content streams with 400 drawn lines give compression plenty to save.
            doc.Options.CompressContentStreams = false;
            using (var g = XGraphics.FromPdfPage(doc.AddPage()))
                for (int i = 0; i < 400; i++) g.DrawLine(XPens.Black, 10, i, 500, i);
            doc.Save(F("p.pdf"));
        }
        var r = _pdf.Compress(F("p.pdf"), F("c.pdf"));
        // More than 40 % saved, with the page count intact.
        Assert.True(r.SavedPercent > 40 && PdfService.GetPageCount(r.OutputPath) == 1);
        var again = _pdf.Compress(r.OutputPath, F("c2.pdf"));
        // Compressing an already packed file must not report growth or a negative saving.
        Assert.True(again.NewBytes <= again.OriginalBytes && again.SavedPercent >= 0);
    }

    [Fact]
    public void Damaged_pdf_raises_a_german_error_the_pages_catch()
    {
        var bytes = File.ReadAllBytes(Samples.Pdf(F("a.pdf"), "A1", "A2"));
        // Keeps only the first half of a valid file.
        File.WriteAllBytes(F("half.pdf"), bytes[..(bytes.Length / 2)]); // an interrupted download
        // Page count, rotate and metadata inspection must each throw PdfReaderException with the
        // German message.
        foreach (var act in new Action[] { () => PdfService.GetPageCount(F("half.pdf")), () => _pdf.Rotate(F("half.pdf"), F("r.pdf"), 90, ""),
                     () => MetadataService.Inspect(F("half.pdf")) })
            Assert.Contains("keine lesbare PDF-Datei", Assert.Throws<PdfReaderException>(act).Message);
    }
}
