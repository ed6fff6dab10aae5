/*
 * Draws the tray icon from the packaged logo, optionally with a round badge in the lower right
 * whose colour shows the worst unread level: red, amber, or blue for anything else. The bitmap
 * becomes an Icon through a GDI icon handle, which is cloned and then destroyed. Tooltip builds
 * the hover text from the unread count, the worst level and do-not-disturb, cut to 63 characters.
 */
using System.Runtime.InteropServices;
using SecManager.Core.Events;

namespace SecManager.App;

/// <summary>
/// Gezeichnetes Tray-Symbol: das Logo mit einem Statusabzeichen unten
/// rechts. Das Abzeichen ist durch eine weiße Schutzzone abgesetzt und
/// kräftig gehalten, damit es im 16-px-Symbol lesbar bleibt.
/// </summary>
public static class TrayIcon
{
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>Neues Symbol; der Aufrufer übernimmt das Icon-Objekt und
    /// muss es bei Bedarf verwerfen.</summary>
    public static System.Drawing.Icon Render(EventLevel? unreadWorst, int size = 32)
    {
        // The logo is loaded again on every call and disposed at the end of it.
        using var logo = LoadLogo();
        using var bmp = new System.Drawing.Bitmap(size, size);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(logo, 0, 0, size, size);

            if (unreadWorst is { } level)
            {
                var color = level switch
                {
                    EventLevel.Critical => System.Drawing.Color.FromArgb(239, 68, 68),
                    EventLevel.Warning => System.Drawing.Color.FromArgb(245, 158, 11),
                    _ => System.Drawing.Color.FromArgb(59, 130, 246)
                };
                // The badge scales with size. At 32 px, d = 13.44, margin = 2.88 and x = y =
                // 15.68; the white ring extends 1.92 beyond that, forming a 17.28 circle at 13.76.
                float d = size * 0.42f;
                float margin = size * 0.09f;
                float x = size - d - margin;
                float y = size - d - margin;
                using var ring = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                using var dot = new System.Drawing.SolidBrush(color);
                // Schutzzone als weiß unterlegter Ring, dann der farbige Punkt.
                float ringWidth = size * 0.06f;
                g.FillEllipse(ring, x - ringWidth, y - ringWidth, d + 2 * ringWidth, d + 2 * ringWidth);
                g.FillEllipse(dot, x, y, d, d);
            }
        }
        var hicon = bmp.GetHicon();
        try
        {
            // An Icon from FromHandle does not own the handle, so the clone is what remains valid
            // once DestroyIcon frees the handle below.
            return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hicon).Clone();
        }
        finally
        {
            DestroyIcon(hicon);
        }
    }

    private static System.Drawing.Bitmap LoadLogo()
    {
        var uri = new Uri("pack://application:,,,/Assets/SEC-256.png");
        using var s = System.Windows.Application.GetResourceStream(uri)!.Stream;
        using var src = new System.Drawing.Bitmap(s);
        // Copying into a new Bitmap frees the result from the resource stream, which GDI+
        // otherwise needs open and which is disposed on return.
        return new System.Drawing.Bitmap(src);
    }

    public static string Tooltip(int unread, EventLevel? worst, bool dnd)
    {
        // With unread = 2, worst = Warning and dnd = true, the result is "NEMESIS Shield – 2 neue
        // Meldung(en), Warnung · Nicht stören". The level is shown only when there are unread
        // messages.
        string basis = unread == 0
            ? "NEMESIS Shield – alles ruhig"
            : $"NEMESIS Shield – {unread} neue Meldung(en)"
              + (worst == EventLevel.Critical ? ", kritisch" : worst == EventLevel.Warning ? ", Warnung" : "");
        string tip = dnd ? basis + " · Nicht stören" : basis;
        // NotifyIcon.Text ist auf 63 Zeichen begrenzt.
        return tip.Length <= 63 ? tip : tip[..63];
    }
}
