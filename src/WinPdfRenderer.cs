/*
 * Produces a PNG of one PDF page with black rectangles burned in over the given areas. It works in
 * two phases. First the Windows.Data.Pdf API renders the page to PNG bytes at the requested DPI.
 * Then a dedicated STA thread decodes those bytes with WPF imaging, draws the boxes and encodes a
 * new PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using WPoint = Windows.Foundation.Point;
using WSize = Windows.Foundation.Size;
using WColor = Windows.UI.Color;
using SecManager.Core.Privacy;

namespace SecManager.App;

/// <summary>Rendert und schwärzt Seiten über die vorhandene Windows-PDF-Darstellung (WinRT).</summary>
public sealed class WinPdfRenderer : IPdfPageRenderer
{
    public byte[] RenderPng(string pdfPath, int pageIndex, double dpi,
        IReadOnlyList<RedactBox> blackBoxes, double pageWidthPt, double pageHeightPt)
    {
        // Points are 1/72 inch, so 144 dpi gives scale 2.0, and box coordinates in points are
        // multiplied by it.
        double scale = dpi / 72.0;
        // The async WinRT calls run on the thread pool while the caller blocks. GetResult rethrows
        // the original exception rather than an AggregateException.
        byte[] raw = Task.Run(async () =>
        {
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath));
            var doc = await PdfDocument.LoadFromFileAsync(file);
            using var page = doc.GetPage((uint)pageIndex);
            // page.Size is in 1/96-inch units, and × 0.75 converts it to points. For example, 794
            // × 0.75 = 595.5, within 1.5 of a 595-point page. The check is skipped when
            // pageWidthPt is not positive.
            if (pageWidthPt > 0 && (Math.Abs(page.Size.Width * 0.75 - pageWidthPt) > 1.5 || Math.Abs(page.Size.Height * 0.75 - pageHeightPt) > 1.5))
                throw new InvalidOperationException("Die Seitengröße der Wiedergabe weicht von der PDF-Seite ab; Schwärzen wäre ungenau.");

            // Output pixels are points × scale, so that 595.5-point width at 144 dpi becomes 1191
            // pixels.
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Round(page.Size.Width * 0.75 * scale),
                DestinationHeight = (uint)Math.Round(page.Size.Height * 0.75 * scale),
                BackgroundColor = WColor.FromArgb(255, 255, 255, 255),
            };
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(stream, options);
            var bytes = new byte[stream.Size];
            using var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
            return bytes;
        }).GetAwaiter().GetResult();

        byte[]? result = null;
        Exception? error = null;
        // WPF imaging objects such as DrawingVisual need an STA thread. Exceptions are captured
        // rather than left to escape the thread, which would end the process.
        var thread = new Thread(() =>
        {
            try
            {
                var frame = BitmapDecoder.Create(new MemoryStream(raw), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                int w = frame.PixelWidth, h = frame.PixelHeight;
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    // Boxes are drawn after the image, so they cover it.
                    dc.DrawImage(frame, new Rect(0, 0, w, h));
                    foreach (var b in blackBoxes)
                        dc.DrawRectangle(Brushes.Black, null, new Rect(b.X * scale, b.Y * scale, b.W * scale, b.H * scale));
                }
                // At 96 DPI one drawing unit equals one pixel, matching the pixel-based
                // rectangles.
                var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                target.Render(visual);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(target));
                using var ms = new MemoryStream();
                png.Save(ms);
                result = ms.ToArray();
            }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) throw new InvalidOperationException("Seite konnte nicht gezeichnet werden: " + error.Message, error);
        // result is set whenever no error was recorded.
        return result!;
    }
}
