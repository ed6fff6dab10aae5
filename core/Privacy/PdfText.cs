using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace SecManager.Core.Privacy;

/// <summary>Eine Textzeile einer PDF-Seite; Spans ordnen Zeichenbereiche ihren Kästen zu (Punkte, oben links).</summary>
internal sealed record PdfLine(string Text, List<(int Start, int End, RedactBox Box)> Spans)
{
    /// <summary>Union of the boxes under [start, end), padded by one point.</summary>
    public RedactBox Box(int start, int end)
    {
        var s = Spans.Where(p => p.Start < end && start < p.End).Select(p => p.Box).ToList();
        double x = s.Min(b => b.X), y = s.Min(b => b.Y);
        return new RedactBox(x - 1, y - 1, s.Max(b => b.X + b.W) - x + 2, s.Max(b => b.Y + b.H) - y + 2);
    }
}

/// <summary>Text einer PDF-Seite in Anzeigelage (mit /Rotate), aus der Textebene oder per Texterkennung.</summary>
internal sealed record PdfPageText(int Index, double Width, double Height, bool HasTextLayer, bool Ocr, List<PdfLine> Lines)
{
    public string Where => $"Seite {Index + 1}" + (Ocr ? " (Texterkennung)" : "");
}

internal static class PdfText
{
    /// <summary>
    /// Pages in order. Letters come from PdfPig; a page without any letter is read by OCR when one is
    /// given (called page by page, never in parallel: the App shares one engine).
    /// </summary>
    internal static IEnumerable<PdfPageText> Pages(string path, IPdfOcr? ocr, CancellationToken ct)
    {
        using var doc = PigDocument.Open(path);
        for (int i = 0; i < doc.NumberOfPages; i++)
        {
            ct.ThrowIfCancellationRequested();
            var page = doc.GetPage(i + 1);
            var letters = page.Letters.ToList();
            bool text = letters.Any(l => !string.IsNullOrWhiteSpace(l.Value));
            var lines = text ? LetterLines(page, letters)
                : ocr is null ? [] : OcrLines(ocr.RecognizePage(path, i));
            yield return new PdfPageText(i, page.Width, page.Height, text, !text && ocr is not null, lines);
        }
    }

    /// <summary>OCR words grouped by their line index, one space between words.</summary>
    internal static List<PdfLine> OcrLines(IEnumerable<OcrWord> words) =>
        words.GroupBy(w => w.Line).OrderBy(g => g.Key).Select(g =>
        {
            var sb = new StringBuilder();
            var spans = new List<(int, int, RedactBox)>();
            foreach (var w in g.OrderBy(w => w.X))
            {
                if (sb.Length > 0) sb.Append(' ');
                spans.Add((sb.Length, sb.Length + w.Text.Length, new RedactBox(w.X, w.Y, w.W, w.H)));
                sb.Append(w.Text);
            }
            return new PdfLine(sb.ToString(), spans);
        }).ToList();

    private sealed record Glyph(string Text, double U0, double U1, double V, double Size, RedactBox Box);

    /// <summary>
    /// Letters are grouped into lines in reading frame: PdfPig gives positions in display space, so on a page
    /// turned by /Rotate the text runs vertically there and is turned back before grouping. The boxes stay in
    /// display space with the origin top left, which is what the renderer draws.
    /// </summary>
    private static List<PdfLine> LetterLines(Page page, List<Letter> letters)
    {
        double pw = page.Width, ph = page.Height;
        int rot = ((page.Rotation.Value % 360) + 360) % 360;
        // Only an unrotated page is shifted by its crop box; for turned pages PdfPig's frame is taken as is.
        double ox = rot == 0 ? page.CropBox.Bounds.Left : 0, top = rot == 0 ? page.CropBox.Bounds.Top : ph;
        (double U, double V) Frame(PdfPoint p)
        {
            double x = p.X - ox, y = top - p.Y;
            return rot switch { 90 => (y, pw - x), 180 => (pw - x, ph - y), 270 => (ph - y, x), _ => (x, y) };
        }
        var glyphs = letters.Select(l =>
        {
            var r = l.GlyphRectangleLoose;
            PdfPoint[] c = [r.BottomLeft, r.BottomRight, r.TopLeft, r.TopRight];
            double x0 = c.Min(p => p.X) - ox, x1 = c.Max(p => p.X) - ox, y0 = top - c.Max(p => p.Y), y1 = top - c.Min(p => p.Y);
            var (s, e) = (Frame(l.StartBaseLine), Frame(l.EndBaseLine));
            return new Glyph(l.Value, s.U, e.U, s.V, Math.Max(1, l.PointSize), new RedactBox(x0, y0, x1 - x0, y1 - y0));
        }).OrderBy(g => g.V).ToList();

        var rows = new List<List<Glyph>>();
        foreach (var g in glyphs)
            if (rows.Count > 0 && g.V - rows[^1][0].V < 0.5 * g.Size) rows[^1].Add(g);
            else rows.Add([g]);

        var lines = new List<PdfLine>();
        foreach (var row in rows)
        {
            var sb = new StringBuilder();
            var spans = new List<(int, int, RedactBox)>();
            Glyph? prev = null;
            foreach (var g in row.OrderBy(g => g.U0))
            {
                // A gap wider than a fifth of the font size is a word space the PDF did not draw.
                if (prev is not null && g.U0 - prev.U1 > 0.2 * g.Size && sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                if (string.IsNullOrWhiteSpace(g.Text)) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); }
                else { spans.Add((sb.Length, sb.Length + g.Text.Length, g.Box)); sb.Append(g.Text); }
                prev = g;
            }
            if (spans.Count > 0) lines.Add(new PdfLine(sb.ToString().TrimEnd(), spans));
        }
        return lines;
    }
}
