/*
 * Shows one notification as a card whose colour, glyph and display time depend on its level. The
 * card does not take focus, and it slides and fades in once loaded. A timer closes it after 15, 10
 * or 7 seconds. Hovering stops the timer, and leaving restarts it with 3 seconds. Dismiss fades
 * the card out, raises Dismissed and then closes the window, so a listener can remove the card
 * from its own list before it is gone.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SecManager.Core.Events;
using SecManager.Core.Notifications;

namespace SecManager.App;

public partial class ToastWindow : Window
{
    private readonly UserNotification _notification;
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Makes Dismiss run once, even when the timer, the close button and a card click all trigger
    /// it.
    /// </summary>
    private bool _closing;

    public event Action<ToastWindow>? Dismissed;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint h, int i, int v);
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    public ToastWindow(UserNotification n)
    {
        InitializeComponent();
        _notification = n;
        TitleText.Text = n.Title;
        MessageText.Text = n.Message;
        // The hint appears only for a target, but Card_Click still navigates without one, to
        // "Mitteilungen".
        HintText.Text = n.Target is null ? "" : "Klicken zum Öffnen";

        (string color, string glyph) = n.Level switch
        {
            EventLevel.Critical => ("#EF4444", "\uEA39"),
            EventLevel.Warning => ("#F59E0B", "\uE7BA"),
            _ => ("#3B82F6", "\uE946")
        };
        // ConvertFromString returns an object, hence the cast; the one brush colours both the
        // strip and the glyph.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        Strip.Background = brush;
        GlyphText.Foreground = brush;
        GlyphText.Text = glyph;

        // Kritisches bleibt länger; Info huscht vorbei.
        _timer.Interval = n.Level switch
        {
            EventLevel.Critical => TimeSpan.FromSeconds(15),
            EventLevel.Warning => TimeSpan.FromSeconds(10),
            _ => TimeSpan.FromSeconds(7)
        };
        // Dismiss stops the timer, so this tick closes the card at most once.
        _timer.Tick += (_, _) => Dismiss();

        // Darstellen ohne den aktiven Fokus zu stehlen.
        SourceInitialized += (_, _) =>
        {
            // The window handle exists only from SourceInitialized on. The added extended styles
            // keep the window from activating when shown and mark it as a tool window.
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE,
                GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };

        Loaded += (_, _) =>
        {
            // Slides the card in from a 60-pixel offset over 260 ms while the opacity fades from 0
            // to 1 over 220 ms.
            var slide = new DoubleAnimation(60, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slide);
            BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            // The timer starts only after loading, so the display time counts from when the card
            // appears.
            _timer.Start();
        };
    }

    public void Dismiss()
    {
        if (_closing)
        {
            return;
        }
        _closing = true;
        _timer.Stop();
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
        fade.Completed += (_, _) =>
        {
            // Raised after the fade and before Close, so listeners can rearrange the remaining
            // cards.
            Dismissed?.Invoke(this);
            Close();
        };
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Stops the timer without restarting it; only Card_Leave starts it again.
    /// </summary>
    private void Card_Enter(object s, MouseEventArgs e) => _timer.Stop();

    private void Card_Leave(object s, MouseEventArgs e)
    {
        if (_closing)
        {
            return;
        }
        // Replaces the level-based interval, so any card disappears 3 s after the pointer leaves
        // it.
        _timer.Interval = TimeSpan.FromSeconds(3); // nach Verlassen kurz zu Ende anzeigen
        _timer.Start();
    }

    private void Close_Click(object s, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from bubbling to handlers on ancestor elements.
        e.Handled = true;
        Dismiss();
    }

    private void Card_Click(object s, MouseButtonEventArgs e)
    {
        Services.RequestNavigate(_notification.Target ?? "Mitteilungen");
        Dismiss();
    }
}
