using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SecManager.Core.Privacy;

/// <summary>Ein Textstück eines Office-Dokuments mit Ort; Apply ersetzt Treffer darin dauerhaft.</summary>
internal sealed record OfficeUnit(string Where, int Line, Func<string> Text, Action<List<Hit>> Apply);

/// <summary>Text von DOCX/XLSX/PPTX (auch DOCM/XLSM/PPTM): lesen und Treffer ersetzen.</summary>
internal static class OfficeText
{
    /// <summary>
    /// Every hit becomes this same five-character mark whatever its length, so the result does not
    /// show how long the removed text was.
    /// </summary>
    internal const string Mark = "█████";
    internal static readonly IReadOnlySet<string> Extensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".docx", ".docm", ".xlsx", ".xlsm", ".pptx", ".pptm" };

    /// <summary>Opens the package; broken or foreign files come back as InvalidDataException.</summary>
    internal static OpenXmlPackage Open(string path, bool editable)
    {
        try
        {
            // An unknown extension throws NotSupportedException, which the filter below lets
            // through unchanged; only parse failures become InvalidDataException.
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".docx" or ".docm" => WordprocessingDocument.Open(path, editable),
                ".xlsx" or ".xlsm" => SpreadsheetDocument.Open(path, editable),
                ".pptx" or ".pptm" => PresentationDocument.Open(path, editable),
                var e => throw new NotSupportedException($"Dateityp „{e}“ wird nicht unterstützt."),
            };
        }
        catch (Exception ex) when (ex is OpenXmlPackageException or FileFormatException)
        {
            throw new InvalidDataException("Die Datei ist kein gültiges Office-Dokument oder ist beschädigt.", ex);
        }
    }

    /// <summary>
    /// The package stays open while the caller enumerates and is closed when the enumeration ends
    /// or is disposed, so each unit's text is read while its part is still loaded.
    /// </summary>
    internal static IEnumerable<TextPart> Read(string path)
    {
        using var pkg = Open(path, false);
        foreach (var u in Units(pkg)) yield return new TextPart(u.Where, u.Line, u.Text());
    }

    internal static IEnumerable<OfficeUnit> Units(OpenXmlPackage pkg)
    {
        // Any other package type contributes only its hyperlink targets.
        var units = pkg switch
        {
            WordprocessingDocument w => Word(w),
            SpreadsheetDocument s => Sheets(s),
            PresentationDocument p => Slides(p),
            _ => [],
        };
        return units.Concat(Links(pkg));
    }

    private static IEnumerable<OfficeUnit> Word(WordprocessingDocument doc)
    {
        var m = doc.MainDocumentPart;
        if (m is null) yield break;
        // Each part numbers its paragraphs from 1, and several headers or footers share the same
        // label.
        var parts = new List<(string, OpenXmlPartRootElement?)> { ("", m.Document) };
        parts.AddRange(m.HeaderParts.Select(h => ("Kopfzeile, ", (OpenXmlPartRootElement?)h.Header)));
        parts.AddRange(m.FooterParts.Select(f => ("Fußzeile, ", (OpenXmlPartRootElement?)f.Footer)));
        parts.Add(("Fußnoten, ", m.FootnotesPart?.Footnotes));
        parts.Add(("Endnoten, ", m.EndnotesPart?.Endnotes));
        parts.Add(("Kommentare, ", m.WordprocessingCommentsPart?.Comments));
        foreach (var (label, root) in parts)
        {
            if (root is null) continue;
            int n = 0;
            // The list is taken first, so the walk does not depend on later edits to the tree. n
            // counts every paragraph, empty ones too, so "Absatz n" stays the paragraph's
            // position.
            foreach (var p in root.Descendants<W.Paragraph>().ToList())
            {
                n++;
                // A text box nests paragraphs; each leaf belongs to its nearest paragraph only.
                var leaves = p.Descendants<OpenXmlLeafTextElement>()
                    .Where(l => l is W.Text or W.DeletedText or W.FieldCode or W.DeletedFieldCode
                                && l.Ancestors<W.Paragraph>().First() == p).ToList();
                if (leaves.Count > 0) yield return Leaves($"{label}Absatz {n}", n, leaves);
            }
        }
    }

    private static IEnumerable<OfficeUnit> Sheets(SpreadsheetDocument doc)
    {
        var wb = doc.WorkbookPart;
        if (wb?.Workbook?.Sheets is not { } sheets) yield break;
        // Cells of type SharedString hold an index into this list; an index that does not parse or
        // lies outside it gives no unit for that cell.
        var shared = wb.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().ToList() ?? [];
        var used = new HashSet<int>();
        foreach (var sheet in sheets.Elements<S.Sheet>())
        {
            if (sheet.Id?.Value is not { } id || wb.GetPartById(id) is not WorksheetPart ws) continue;
            string name = sheet.Name?.Value ?? "";
            foreach (var cell in ws.Worksheet?.Descendants<S.Cell>().ToList() ?? [])
            {
                int row = (int)((cell.Parent as S.Row)?.RowIndex?.Value ?? 0);
                string where = $"{name}!{cell.CellReference?.Value}";
                if (cell.DataType?.Value == S.CellValues.SharedString)
                {
                    // Several cells may point to one shared string. Each yields a unit over the
                    // same elements, so redacting one changes them all, and later units read text
                    // that already holds the mark.
                    if (int.TryParse(cell.CellValue?.Text, out int i) && i >= 0 && i < shared.Count)
                    {
                        used.Add(i);
                        yield return Leaves(where, row, SheetText(shared[i]));
                    }
                }
                else if (cell.InlineString is { } inline) yield return Leaves(where, row, SheetText(inline));
                else if (cell.CellValue is { } v) yield return Leaves(where, row, [v]);
            }
            foreach (var c in ws.WorksheetCommentsPart?.Comments?.CommentList?.Elements<S.Comment>() ?? [])
                yield return Leaves($"{name}!{c.Reference?.Value} (Kommentar)", 0, SheetText(c));
        }
        // Shared strings no cell points to still travel with the file.
        for (int i = 0; i < shared.Count; i++)
            if (!used.Contains(i)) yield return Leaves($"Zeichenfolge {i + 1}", 0, SheetText(shared[i]));
    }

    /// <summary>
    /// Text under a phonetic run is neither read nor changed.
    /// </summary>
    private static List<OpenXmlLeafTextElement> SheetText(OpenXmlElement e) =>
        e.Descendants<S.Text>().Where(t => t.Parent is not S.PhoneticRun).Cast<OpenXmlLeafTextElement>().ToList();

    private static IEnumerable<OfficeUnit> Slides(PresentationDocument doc)
    {
        var pp = doc.PresentationPart;
        if (pp?.Presentation?.SlideIdList is not { } slides) yield break;
        int n = 0;
        foreach (var sid in slides.Elements<P.SlideId>())
        {
            n++;
            // n is counted before the check, so the number stays the slide's position in the list
            // even when a slide part is skipped.
            if (sid.RelationshipId?.Value is not { } rid || pp.GetPartById(rid) is not SlidePart sp) continue;
            foreach (var (label, root) in new (string, OpenXmlElement?)[] { ("", sp.Slide), (" (Notizen)", sp.NotesSlidePart?.NotesSlide) })
            {
                if (root is null) continue;
                // Slide and notes each number their paragraphs from 1.
                int line = 0;
                foreach (var p in root.Descendants<A.Paragraph>().ToList())
                {
                    line++;
                    var leaves = p.Descendants<A.Text>().Cast<OpenXmlLeafTextElement>().ToList();
                    if (leaves.Count > 0) yield return Leaves($"Folie {n}{label}", line, leaves);
                }
            }
            foreach (var c in sp.SlideCommentsPart?.CommentList?.Elements<P.Comment>() ?? [])
                if (c.Text is { } t) yield return Leaves($"Folie {n} (Kommentar)", 0, [t]);
        }
    }

    /// <summary>Link targets (e.g. mailto:) sit in the relationships, not in the text.</summary>
    private static IEnumerable<OfficeUnit> Links(OpenXmlPackage pkg)
    {
        // Both lists are copied first because Apply deletes and re-adds relationships of the part
        // being walked.
        foreach (var part in pkg.GetAllParts().ToList())
            foreach (var rel in part.HyperlinkRelationships.ToList())
                yield return new OfficeUnit("Link", 0, () => rel.Uri.OriginalString, _ =>
                {
                    part.DeleteReferenceRelationship(rel);
                    part.AddHyperlinkRelationship(new Uri("about:blank"), true, rel.Id);
                });
    }

    /// <summary>
    /// A hit may run across several runs: the mark goes where the hit starts, the rest of the hit is cut
    /// from the following leaves, so the formatting of the first run stays.
    /// </summary>
    private static OfficeUnit Leaves(string where, int line, List<OpenXmlLeafTextElement> leaves) =>
        new(where, line, () => string.Concat(leaves.Select(l => l.Text)), hits =>
        {
            // pos runs over the concatenation of all leaves, the same string Text() returns, so
            // hit offsets reach across leaves. For example, leaves "Max Mu" and "ster" with a hit
            // from 4 to 10 end as "Max █████" and "".
            int pos = 0;
            foreach (var leaf in leaves)
            {
                var sb = new StringBuilder();
                foreach (var c in leaf.Text)
                {
                    // Inside a hit, only its first character emits the mark and the rest is
                    // dropped.
                    var h = hits.FindIndex(h => pos >= h.Start && pos < h.End);
                    if (h < 0) sb.Append(c);
                    else if (pos == hits[h].Start) sb.Append(Mark);
                    pos++;
                }
                // Unchanged leaves are not written back, so cells without a hit keep their type
                // and formula.
                if (sb.ToString() == leaf.Text) continue;
                if (leaf is S.CellValue && leaf.Parent is S.Cell cell)
                {
                    // A number cell cannot hold the mark: it becomes a text cell without its formula.
                    cell.RemoveAllChildren<S.CellFormula>();
                    cell.RemoveAllChildren<S.CellValue>();
                    cell.DataType = S.CellValues.InlineString;
                    cell.AppendChild(new S.InlineString(new S.Text(sb.ToString())));
                    continue;
                }
                leaf.Text = sb.ToString();
                // Word drops leading and trailing spaces of a text element unless xml:space is
                // preserve, and the cut can leave such spaces at an edge.
                if (leaf is W.Text t) t.Space = SpaceProcessingModeValues.Preserve;
            }
        });
}
