/*
 * Finds spec hits in PDF and Office files and writes a redacted copy, never over the source.
 * Preview lists hits from the text and from the document properties and changes nothing. Redact
 * takes one of two routes. The PDF route rebuilds every page from a rendered image with black
 * boxes over hit spans, which it locates through PdfText line boxes. The Office route edits the
 * text units of a copied package. Afterwards both routes re-scan the copy and its properties into
 * Residual, so Verified in the report means that re-scan came back empty.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SecManager.Core.Metadata;
using SecManager.Core.Pdf;

namespace SecManager.Core.Privacy;

/// <summary>
/// Kinds and Terms go to Detector.Find together, so a spec with only one of them is still usable.
/// </summary>
public sealed record RedactionSpec(IReadOnlyList<string> Terms, IReadOnlySet<FindingKind> Kinds)
{
    /// <summary>
    /// Redact throws on an empty spec before it computes a path or writes any file.
    /// </summary>
    public bool IsEmpty => Terms.Count == 0 && Kinds.Count == 0;
}

/// <summary>
/// Replacements counts hits found before redaction. Verified is true only when Residual is empty
/// after the copy and its properties were checked again. Notes hold remarks on what was and was not
/// covered.
/// </summary>
public sealed record RedactionReport(string OutputPath, int Replacements, bool Verified, IReadOnlyList<string> Residual,
    IReadOnlyList<string> Notes);

/// <summary>Schwärzen: entfernt Inhalte dauerhaft in einer neuen Datei und prüft das Ergebnis nach.</summary>
public static class Redactor
{
    /// <summary>Resolution of the page images a redacted PDF is rebuilt from (and read back by OCR).</summary>
    private const double Dpi = 200;

    /// <summary>Treffer mit Ort, ohne etwas zu verändern; auch Treffer in den Dokumenteigenschaften.</summary>
    public static List<(string Where, string Preview)> Preview(string path, RedactionSpec spec, IPdfOcr? ocr) =>
        Hits(path, spec, ocr).Concat(MetaHits(path, spec)).ToList();

    /// <summary>
    /// Office: the hits are cut from the text of a copy. PDF: every page is rendered with black boxes over the
    /// hits and the copy is built from those images, so no text layer is left. Then the copy is checked again.
    /// </summary>
    public static RedactionReport Redact(string path, string? output, RedactionSpec spec, IPdfPageRenderer renderer,
        bool removeMetadata, IPdfOcr? ocr)
    {
        if (spec.IsEmpty) throw new ArgumentException("Bitte Arten oder Begriffe wählen.");
        // The default output sits next to the source, e.g. report.pdf becomes
        // report_geschwärzt.pdf in the same folder.
        output ??= Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            Path.GetFileNameWithoutExtension(path) + "_geschwärzt" + Path.GetExtension(path));
        // Both sides are normalised to full paths first, so a relative or differently written path
        // to the same file is still refused.
        if (Path.GetFullPath(output) == Path.GetFullPath(path))
            throw new ArgumentException("Die geschwärzte Kopie darf das Original nicht ersetzen.");
        var notes = new List<string>();
        var residual = new List<string>();
        // DocumentText.IsPdf picks the route and every other file goes the Office way. Both routes
        // fill notes and residual and return the number of hits redacted.
        int count = DocumentText.IsPdf(path)
            ? RedactPdf(path, output, spec, renderer, removeMetadata, ocr, notes, residual)
            : RedactOffice(path, output, spec, removeMetadata, notes, residual);
        // Properties are checked on the written copy for both routes. When removeMetadata is false
        // they were carried over, and any hit in them shows up here as residual.
        residual.AddRange(MetaHits(output, spec).Select(h => $"{h.Where}: {h.Preview}"));
        notes.Add(removeMetadata ? "Dokumenteigenschaften (Autor, Titel …) wurden entfernt."
            : "Dokumenteigenschaften (Autor, Titel …) wurden übernommen.");
        return new RedactionReport(output, count, residual.Count == 0, residual, notes);
    }

    private static int RedactOffice(string path, string output, RedactionSpec spec, bool removeMetadata,
        List<string> notes, List<string> residual)
    {
        int count = 0;
        // The copy is edited in place; the true flag overwrites an existing output file.
        File.Copy(path, output, true);
        // On any failure the partly written copy is deleted before rethrowing, so no half-redacted
        // file is left under the output name.
        try
        {
            using var pkg = OfficeText.Open(output, true);
            // The units are listed up front with ToList, so Apply edits the package only after
            // enumeration of the units is done.
            foreach (var u in OfficeText.Units(pkg).ToList())
            {
                // Hits are found and applied per unit, and count adds them up, e.g. two IBANs and
                // one term in one unit add 3.
                var hits = Find(u.Text(), spec);
                if (hits.Count == 0) continue;
                u.Apply(hits);
                count += hits.Count;
            }
            if (removeMetadata) MetadataService.Strip(pkg);
        }
        catch
        {
            File.Delete(output);
            throw;
        }
        // This runs after the package was disposed at the end of the try block, so the check reads
        // the saved file; Office files are checked without OCR.
        residual.AddRange(Hits(output, spec, null).Select(h => $"{h.Where}: {h.Preview}"));
        notes.Add($"Treffer wurden durch „{OfficeText.Mark}“ ersetzt; der Text ist aus der Datei entfernt.");
        notes.Add("Nicht geprüft: Bilder, eingebettete Objekte und Formeln.");
        return count;
    }

    private static int RedactPdf(string path, string output, RedactionSpec spec, IPdfPageRenderer renderer, bool removeMetadata,
        IPdfOcr? ocr, List<string> notes, List<string> residual)
    {
        int count = 0;
        // Collects pages that had neither letters nor OCR; they were rebuilt but never searched.
        var unread = new List<int>();
        using var doc = new PdfDocument();
        // ToList finishes the enumeration, which disposes the PdfPig document inside Pages before
        // any page is rendered from the same file.
        foreach (var p in PdfText.Pages(path, ocr, CancellationToken.None).ToList())
        {
            var boxes = new List<RedactBox>();
            // Each hit's character range becomes a box from PdfLine.Box, which is the union of the
            // glyph boxes padded by one point. Every hit counts once, even where boxes overlap.
            foreach (var line in p.Lines)
                foreach (var h in Find(line.Text, spec)) { boxes.Add(line.Box(h.Start, h.End)); count++; }
            if (!p.HasTextLayer && !p.Ocr) unread.Add(p.Index + 1);

            // Width and height as displayed (crop box, /Rotate): the renderer refuses a page that differs.
            var png = renderer.RenderPng(path, p.Index, Dpi, boxes, p.Width, p.Height);
            // The new page takes the displayed size in points and the image fills it. An A4 page
            // of 595×842 pt rendered at 200 dpi is about 1653×2339 px and is drawn back at 595×842
            // pt.
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(p.Width);
            page.Height = XUnit.FromPoint(p.Height);
            using (var g = XGraphics.FromPdfPage(page))
            using (var img = XImage.FromStream(new MemoryStream(png)))
                g.DrawImage(img, 0, 0, p.Width, p.Height);

            // OCR reads the rendered PNG at the same dpi, so it checks what the page shows after
            // the boxes were burnt in, not the source text.
            if (ocr is not null)
                foreach (var line in PdfText.OcrLines(ocr.RecognizeImage(png, Dpi)))
                    residual.AddRange(Find(line.Text, spec).Select(h => $"Seite {p.Index + 1} (Texterkennung): {h.Preview}"));
        }
        // Only string entries of the source Info dictionary are copied; entries of other value
        // types are left out.
        if (!removeMetadata)
        {
            using var src = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            foreach (var key in src.Info.Elements.Keys)
                if (src.Info.Elements[key] is PdfString s) doc.Info.Elements.SetString(key, s.Value);
        }
        PdfService.Save(doc, output);

        // The saved output is read back without OCR. Any page that still has letters means a text
        // layer survived, and it is reported as residual.
        foreach (var p in PdfText.Pages(output, null, CancellationToken.None))
            if (p.HasTextLayer) residual.Add($"Seite {p.Index + 1}: Das Ergebnis hat noch eine Textebene.");
        residual.AddRange(unread.Select(n => $"Seite {n}: ohne Textebene, nicht geprüft (Texterkennung einschalten)."));
        // The page count is read from the saved output, not from the source.
        notes.Add($"Alle {PdfService.GetPageCount(output)} Seite(n) wurden als Bild neu aufgebaut: Der Text ist entfernt, nicht nur überdeckt; "
                  + "das Ergebnis ist nicht mehr durchsuchbar.");
        notes.Add("Anmerkungen, Formularfelder, Lesezeichen, Links und Anhänge sind im Ergebnis nicht enthalten.");
        notes.Add(ocr is null
            ? "Ohne Texterkennung prüft die Restprüfung nur, dass keine Textebene übrig ist; die Seitenbilder wurden nicht gelesen."
            : $"Die Restprüfung hat die Seitenbilder mit Texterkennung ({ocr.Language}) gelesen; sie kann Zeichen verwechseln.");
        return count;
    }

    /// <summary>
    /// Preview, redaction and every re-scan go through this one call, so all of them match the same
    /// kinds and terms.
    /// </summary>
    private static List<Hit> Find(string text, RedactionSpec spec) => Detector.Find(text, spec.Kinds, spec.Terms);

    /// <summary>
    /// The search runs per PDF line or per Office unit, so a match has to lie inside one of them.
    /// PDF pages come lazily from PdfText.Pages.
    /// </summary>
    private static IEnumerable<(string Where, string Preview)> Hits(string path, RedactionSpec spec, IPdfOcr? ocr) =>
        DocumentText.IsPdf(path)
            ? PdfText.Pages(path, ocr, CancellationToken.None).SelectMany(p => p.Lines.SelectMany(l => Find(l.Text, spec).Select(h => (p.Where, h.Preview))))
            : OfficeText.Read(path).SelectMany(u => Find(u.Text, spec).Select(h => (u.Where, h.Preview)));

    /// <summary>
    /// Each value from MetadataService.Inspect is searched like text, and a hit is labelled with
    /// its property name.
    /// </summary>
    private static IEnumerable<(string Where, string Preview)> MetaHits(string path, RedactionSpec spec) =>
        MetadataService.Inspect(path).SelectMany(f => Find(f.Value, spec).Select(h => ($"Dokumenteigenschaft {f.Name}", h.Preview)));
}
