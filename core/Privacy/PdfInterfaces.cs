namespace SecManager.Core.Privacy;

/// <summary>Erkanntes Wort in PDF-Punkten, Ursprung oben links.</summary>
public sealed record OcrWord(string Text, double X, double Y, double W, double H, int Line);

/// <summary>Schwarzer Kasten in PDF-Punkten, Ursprung oben links.</summary>
public sealed record RedactBox(double X, double Y, double W, double H);

/// <summary>Texterkennung für PDF-Seiten (von der Windows-Oberfläche bereitgestellt).</summary>
public interface IPdfOcr
{
    string Language { get; }
    List<OcrWord> RecognizePage(string pdfPath, int pageIndex);
    List<OcrWord> RecognizeImage(byte[] png, double dpi);
}

/// <summary>Rendert eine PDF-Seite als PNG mit eingebrannten schwarzen Kästen.</summary>
public interface IPdfPageRenderer
{
    byte[] RenderPng(string pdfPath, int pageIndex, double dpi, IReadOnlyList<RedactBox> blackBoxes, double pageWidthPt, double pageHeightPt);
}
