using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SecManager.Core.Pdf;

public sealed record CompressResult(long OriginalBytes, long NewBytes, double SavedPercent, string OutputPath);

/// <summary>PDF-Werkzeuge: zusammenführen, teilen, drehen, komprimieren.</summary>
public sealed class PdfService
{
    /// <summary>
    /// Öffnet eine PDF-Datei. Beschädigte oder fremde Dateien (PDFsharp wirft dann auch schlichte Exceptions)
    /// werden zur PdfReaderException mit deutschem Text, die PdfView und MetadataView abfangen.
    /// </summary>
    internal static PdfDocument Open(string path, PdfDocumentOpenMode mode)
    {
        try { return PdfReader.Open(path, mode); }
        catch (Exception ex) when (ex is not (IOException or UnauthorizedAccessException))
        {
            throw new PdfReaderException($"„{Path.GetFileName(path)}“ ist keine lesbare PDF-Datei (beschädigt oder unvollständig).", ex);
        }
    }

    public static int GetPageCount(string path)
    {
        using var doc = Open(path, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    /// <summary>Fügt die Dateien in Listenreihenfolge zusammen; die Ausgabe darf eine der Eingaben sein.</summary>
    public string Merge(IReadOnlyList<string> inputs, string output)
    {
        using var result = new PdfDocument();
        var sources = inputs.Select(p => Open(p, PdfDocumentOpenMode.Import)).ToList();
        try
        {
            foreach (var src in sources)
                foreach (var page in src.Pages) result.AddPage(page);
            return Save(result, output);
        }
        finally { sources.ForEach(s => s.Dispose()); }
    }

    /// <summary>Teilt nach Bereichen ("1-3", "4", "5-") oder, ohne Bereiche, Seite für Seite.</summary>
    public IReadOnlyList<string> Split(string path, string outputDir, string[]? ranges)
    {
        using var src = Open(path, PdfDocumentOpenMode.Import);
        int count = src.PageCount;
        var name = Path.GetFileNameWithoutExtension(path);
        var parts = ranges is null
            ? Enumerable.Range(1, count).Select(p => (p, p, $"{name}_Seite-{p.ToString(new string('0', count.ToString().Length))}.pdf")).ToList()
            : ranges.Select(r => Range(r, count)).Select(r => (r.From, r.To,
                r.From == r.To ? $"{name}_Seite-{r.From}.pdf" : $"{name}_Seiten-{r.From}-{r.To}.pdf")).ToList();
        Directory.CreateDirectory(outputDir);
        var files = new List<string>();
        foreach (var (from, to, file) in parts)
        {
            using var part = new PdfDocument();
            for (int p = from; p <= to; p++) part.AddPage(src.Pages[p - 1]);
            files.Add(Save(part, Path.Combine(outputDir, file)));
        }
        return files;
    }

    /// <summary>Dreht die angegebenen Seiten ("1,3-5"; leer = alle) zusätzlich zur vorhandenen Drehung.</summary>
    public string Rotate(string path, string output, int degrees, string pages)
    {
        if (degrees % 90 != 0) throw new ArgumentException("Drehung nur in Schritten von 90 Grad.", nameof(degrees));
        using var doc = Open(path, PdfDocumentOpenMode.Modify);
        var chosen = string.IsNullOrWhiteSpace(pages)
            ? Enumerable.Range(1, doc.PageCount)
            : pages.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(r => Range(r, doc.PageCount)).SelectMany(r => Enumerable.Range(r.From, r.To - r.From + 1)).Distinct();
        foreach (var p in chosen.ToList())
            doc.Pages[p - 1].Rotate = ((doc.Pages[p - 1].Rotate + degrees) % 360 + 360) % 360;
        return Save(doc, output);
    }

    /// <summary>
    /// Packt alle Datenströme mit bester Flate-Stufe neu. Bilder werden nicht verkleinert; wird die Datei
    /// dadurch nicht kleiner, ist die Ausgabe eine Kopie des Originals (0 % gespart).
    /// </summary>
    public CompressResult Compress(string path, string output)
    {
        long before = new FileInfo(path).Length;
        byte[] bytes;
        using (var doc = Open(path, PdfDocumentOpenMode.Modify))
        {
            doc.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
            doc.Options.CompressContentStreams = true;
            doc.Options.NoCompression = false;
            foreach (var d in doc.Internals.GetAllObjects().OfType<PdfDictionary>())
            {
                if (d.Stream is null || d.Elements.GetName("/Type") is "/Metadata" or "/XRef" or "/ObjStm") continue;
                var filter = d.Elements["/Filter"];
                // Only plain Flate (no predictor) is unpacked and packed again; other filters (JPEG …) stay.
                if (filter is null) d.Stream.Zip();
                else if (filter.ToString()!.Replace(" ", "") is "/FlateDecode" or "[/FlateDecode]" && d.Elements["/DecodeParms"] is null && d.Stream.TryUncompress())
                    d.Stream.Zip();
            }
            bytes = ToBytes(doc);
        }
        if (bytes.Length >= before) bytes = File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        File.WriteAllBytes(output, bytes);
        return new CompressResult(before, bytes.Length, before == 0 ? 0 : 100.0 * (before - bytes.Length) / before, output);
    }

    /// <summary>"3" → 3–3, "2-5" → 2–5, "4-" → 4 bis Ende, "-2" → 1–2.</summary>
    private static (int From, int To) Range(string text, int count)
    {
        var bits = text.Split('-', '–');
        if (bits.Length > 2 || !Page(bits[0], 1, out int from) || !Page(bits[^1], count, out int to))
            throw new FormatException($"Ungültiger Seitenbereich „{text}“ (Beispiel: 1-3).");
        if (from < 1 || to > count || from > to)
            throw new ArgumentException($"Seitenbereich „{text}“ passt nicht zu 1–{count}.");
        return (from, to);

        static bool Page(string s, int empty, out int page)
        {
            page = empty;
            return s.Trim().Length == 0 || int.TryParse(s.Trim(), out page);
        }
    }

    /// <summary>Writes through memory, so the output may replace one of the inputs.</summary>
    internal static string Save(PdfDocument doc, string output)
    {
        var bytes = ToBytes(doc);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        File.WriteAllBytes(output, bytes);
        return output;
    }

    private static byte[] ToBytes(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }
}
