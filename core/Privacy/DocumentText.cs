using System.Text;

namespace SecManager.Core.Privacy;

/// <summary>Ein Stück Text mit Ort ("Zeile 3", "Seite 2", "Tabelle1!B7", "Folie 4").</summary>
internal sealed record TextPart(string Where, int Line, string Text);

/// <summary>Gemeinsame Textgewinnung für Dateifinder, Datenschutz-Check und Schwärzen.</summary>
internal static class DocumentText
{
    internal static bool IsPdf(string path) => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    internal static bool Supported(string path) => IsPdf(path) || OfficeText.Extensions.Contains(Path.GetExtension(path))
        || PrivacyScanner.TextExtensions.Contains(Path.GetExtension(path));

    /// <summary>Text of a supported file, read lazily (a search can stop at its first hit).</summary>
    internal static IEnumerable<TextPart> Read(string path, IPdfOcr? ocr, CancellationToken ct)
    {
        if (IsPdf(path))
            return PdfText.Pages(path, ocr, ct).SelectMany(p => p.Lines.Select((l, i) => new TextPart(p.Where, i + 1, l.Text)));
        if (OfficeText.Extensions.Contains(Path.GetExtension(path))) return OfficeText.Read(path);
        return Lines(path, ct);
    }

    private static IEnumerable<TextPart> Lines(string path, CancellationToken ct)
    {
        using var reader = new StreamReader(path, Guess(path), detectEncodingFromByteOrderMarks: true);
        int n = 0;
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            if (++n % 1000 == 0) ct.ThrowIfCancellationRequested();
            yield return new TextPart($"Zeile {n}", n, line);
        }
    }

    /// <summary>UTF-8 unless the start of the file is not valid UTF-8; then Latin-1 (older Windows text files).</summary>
    private static Encoding Guess(string path)
    {
        var buf = new byte[65536];
        int n;
        using (var fs = File.OpenRead(path)) n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
        try
        {
            new UTF8Encoding(false, true).GetDecoder().GetCharCount(buf, 0, n, flush: false);
            return Encoding.UTF8;
        }
        catch (DecoderFallbackException) { return Encoding.Latin1; }
    }
}
