/*
 * Tests MetadataService: Inspect lists the metadata fields of a DOCX or PDF, and Clean writes a
 * copy without them and returns the output path plus the fields it had to keep. With a null
 * target, Clean writes next to the source with "_bereinigt" before the extension, and the source
 * keeps its fields.
 */
using SecManager.Core.Metadata;

namespace SecManager.Core.Tests.Pdf;

public class MetadataTests : WithTemp
{
    [Fact]
    public void Docx_author_is_shown_and_gone_from_the_clean_copy()
    {
        var src = Samples.Docx(F("a.docx"), "Max Muster", ["Text"]);
        // The DOCX author shows up under the field name "Autor".
        Assert.Contains(new MetaField("Autor", "Max Muster"), MetadataService.Inspect(src));

        var (outPath, kept) = MetadataService.Clean(src, null);
        Assert.Equal((F("a_bereinigt.docx"), 0), (outPath, kept.Count));
        Assert.Empty(MetadataService.Inspect(outPath));
        Assert.Contains(new MetaField("Autor", "Max Muster"), MetadataService.Inspect(src));
    }

    [Fact]
    public void Pdf_info_and_xmp_are_removed_and_the_pdfsharp_stamp_is_not_kept()
    {
        // Setting the title makes the library write it into both the Info dictionary and XMP, so
        // Inspect reports both.
        using (var doc = new PdfSharp.Pdf.PdfDocument())
        {
            doc.AddPage();
            doc.Info.Title = "Geheimprojekt";
            doc.Save(F("t.pdf"));
        }
        var before = MetadataService.Inspect(F("t.pdf"));
        Assert.Contains(new MetaField("Titel", "Geheimprojekt"), before);
        Assert.Contains(new MetaField("XMP dc:title", "Geheimprojekt"), before);

        var (outPath, kept) = MetadataService.Clean(F("t.pdf"), F("c.pdf"));
        Assert.Empty(kept);
        // No field of the copy may still hold the title, including anything the library adds when
        // it saves.
        Assert.DoesNotContain(MetadataService.Inspect(outPath), f => f.Value.Contains("Geheimprojekt"));
    }

    [Theory]
    [InlineData("x.docx", typeof(InvalidDataException))]
    [InlineData("x.txt", typeof(NotSupportedException))]
    public void Unreadable_files_raise_what_the_page_catches(string name, Type error)
    {
        // A DOCX that is not a zip raises InvalidDataException and an unknown extension raises
        // NotSupportedException. Clean must fail before it creates an output file.
        File.WriteAllText(F(name), "kein Dokument");
        Assert.Throws(error, () => MetadataService.Inspect(F(name)));
        Assert.Throws(error, () => MetadataService.Clean(F(name), null));
        Assert.False(File.Exists(F("x_bereinigt" + Path.GetExtension(name))));
    }
}
