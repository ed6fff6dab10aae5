namespace SecManager.Core.Pdf;

public sealed record CompressResult(long OriginalBytes, long NewBytes, double SavedPercent, string OutputPath);

/// <summary>PDF-Werkzeuge: zusammenführen, teilen, drehen, komprimieren.</summary>
public sealed class PdfService
{
    public static int GetPageCount(string path) => throw new NotImplementedException("Pdf");
    public string Merge(IReadOnlyList<string> inputs, string output) => throw new NotImplementedException("Pdf");
    public IReadOnlyList<string> Split(string path, string outputDir, string[]? ranges) => throw new NotImplementedException("Pdf");
    public string Rotate(string path, string output, int degrees, string pages) => throw new NotImplementedException("Pdf");
    public CompressResult Compress(string path, string output) => throw new NotImplementedException("Pdf");
}
