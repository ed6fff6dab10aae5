/*
 * Runs Windows' built-in OCR on PDF pages and images and returns each recognized word with its box
 * in PDF points. OcrProvider.Get tries to build one WinPdfOcr on the first call and returns the
 * same result after that. WinPdfOcr.RecognizePage renders a page to PNG at 200 dpi and passes it
 * to RecognizeImage. RecognizeImage decodes the PNG into a bitmap, runs the engine, and scales
 * pixel boxes by 72/dpi. The WinRT async calls are waited on synchronously, so the methods block
 * their caller.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using SecManager.Core.Privacy;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using OcrWord = SecManager.Core.Privacy.OcrWord;

namespace SecManager.App;

/// <summary>
/// Eingebaute OCR über WinRT (Windows.Media.Ocr). Die OCR-Komponente ist
/// als Windows-Fähigkeit installiert; ohne deutsches Sprachpaket fällt die
/// Engine auf ein anderes installiertes Paket zurück, statt OCR zu
/// verweigern.
/// </summary>
public static class OcrProvider
{
    private static WinPdfOcr? _cached;
    /// <summary>
    /// _tried is set before the attempt, so a failed creation leaves _cached null and later calls
    /// return null without trying again.
    /// </summary>
    private static bool _tried;

    public const string MissingHint =
        "Texterkennung nicht verfügbar: In den Windows-Einstellungen unter "
        + "Zeit und Sprache › Sprache bei Deutsch die Option „Texterkennung“ installieren.";

    public static WinPdfOcr? Get()
    {
        if (!_tried)
        {
            _tried = true;
            _cached = WinPdfOcr.TryCreate(new WinPdfRenderer());
        }
        return _cached;
    }
}

public sealed class WinPdfOcr : IPdfOcr
{
    private const double RenderDpi = 200.0;

    private readonly OcrEngine _engine;
    private readonly IPdfPageRenderer _renderer;

    private WinPdfOcr(OcrEngine engine, IPdfPageRenderer renderer)
    {
        _engine = engine;
        _renderer = renderer;
        // Holds the engine's actual recognizer language, which is not German when the user-profile
        // fallback supplied the engine.
        Language = engine.RecognizerLanguage.LanguageTag;
    }

    public string Language { get; }

    public static WinPdfOcr? TryCreate(IPdfPageRenderer renderer)
    {
        try
        {
            // German is tried first, then the user profile languages; if both give null, TryCreate
            // returns null.
            var engine = OcrEngine.TryCreateFromLanguage(new Language("de-DE"))
                         ?? OcrEngine.TryCreateFromUserProfileLanguages();
            return engine is null ? null : new WinPdfOcr(engine, renderer);
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
        {
            // Only these three exception types become null; any other exception propagates to the
            // caller.
            return null;
        }
    }

    public List<OcrWord> RecognizePage(string pdfPath, int pageIndex)
    {
        // The empty redaction list means the page is rendered without any masked areas.
        var png = _renderer.RenderPng(pdfPath, pageIndex, RenderDpi, Array.Empty<RedactBox>(), 0, 0);
        // Passing RenderDpi again keeps the point scaling in step with the render resolution.
        return RecognizeImage(png, RenderDpi);
    }

    public List<OcrWord> RecognizeImage(byte[] png, double dpi)
    {
        // Converts pixels at the given dpi to PDF points (1/72 inch). At 200 dpi, pointsPerPixel =
        // 0.36, so a word at x = 500 px maps to 180 pt.
        double pointsPerPixel = 72.0 / dpi;
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(png);
            writer.StoreAsync().GetAwaiter().GetResult();
            // Detaching before the writer is disposed keeps the stream open, because disposing a
            // DataWriter also closes its attached stream.
            writer.DetachStream();
        }
        // Writing left the position at the end, so rewinding lets the decoder read the PNG from
        // its start.
        stream.Seek(0);
        var decoder = BitmapDecoder.CreateAsync(stream).GetAwaiter().GetResult();
        using var bitmap = decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore)
            .GetAwaiter().GetResult();

        var result = _engine.RecognizeAsync(bitmap).GetAwaiter().GetResult();
        var words = new List<OcrWord>();
        int line = 0;
        foreach (var l in result.Lines)
        {
            foreach (var w in l.Words)
            {
                var r = w.BoundingRect;
                words.Add(new OcrWord(w.Text,
                    r.X * pointsPerPixel, r.Y * pointsPerPixel, r.Width * pointsPerPixel, r.Height * pointsPerPixel, line));
            }
            line++;
        }
        return words;
    }
}
