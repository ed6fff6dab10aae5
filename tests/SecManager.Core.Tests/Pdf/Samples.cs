using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SecManager.Core.Privacy;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SecManager.Core.Tests.Pdf;

/// <summary>A fresh temp folder per test; F(name) is a path in it.</summary>
public abstract class WithTemp : IDisposable
{
    protected readonly TempDir T = new();
    protected string F(string name) => T.File(name);
    public void Dispose() => T.Dispose();
}

internal static class Samples
{
    /// <summary>One A4 page per text ("" = no text layer), lines split by '\n'.</summary>
    public static string Pdf(string path, params string[] pages)
    {
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            var p = b.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            int y = 780;
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) { p.AddText(line, 12, new PdfPoint(50, y), font); y -= 20; }
        }
        File.WriteAllBytes(path, b.Build());
        return path;
    }

    public static string Docx(string path, string? author, params string[][] paragraphs)
    {
        using var d = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        d.AddMainDocumentPart().Document = new(new Body(paragraphs.Select(runs => new Paragraph(runs.Select(r => new Run(new Text(r)
            { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))))));
        if (author is not null) d.PackageProperties.Creator = author;
        return path;
    }
}

/// <summary>Test double of the App's WinPdfRenderer: records each call, returns a 1×1 white PNG.</summary>
internal sealed class BlankRenderer : IPdfPageRenderer
{
    public readonly List<(int Page, IReadOnlyList<RedactBox> Boxes, double W)> Calls = [];

    public byte[] RenderPng(string pdf, int page, double dpi, IReadOnlyList<RedactBox> boxes, double w, double h)
    {
        Calls.Add((page, boxes, w));
        return Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");
    }
}

/// <summary>Test double of WinPdfOcr: every page and image reads the same words.</summary>
internal sealed class FixedOcr(params OcrWord[] words) : IPdfOcr
{
    public string Language => "de-DE";
    public List<OcrWord> RecognizePage(string pdfPath, int pageIndex) => [.. words];
    public List<OcrWord> RecognizeImage(byte[] png, double dpi) => [.. words];
}
