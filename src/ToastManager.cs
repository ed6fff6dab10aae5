using SecManager.Core.Notifications;

namespace SecManager.App;

/// <summary>
/// Hält maximal drei Toasts gleichzeitig und staffelt die verbliebenen
/// bildschirmseitig ohne Überlappung. Ein Eintreffstrom wird durch eine
/// wartende Reihe gedämpft, statt den Arbeitsbereich zu stapeln.
/// </summary>
public static class ToastManager
{
    /// <summary>
    /// Shows at most this many toasts at once; further notices wait in arrival order and appear
    /// only when a visible toast is dismissed.
    /// </summary>
    private const int MaxVisible = 3;

    private static readonly List<ToastWindow> Open = [];
    private static readonly Queue<UserNotification> Waiting = new();
    public static IReadOnlyList<ToastWindow> Visible => Open;

    public static void Show(UserNotification n)
    {
        if (Open.Count >= MaxVisible)
        {
            Waiting.Enqueue(n);
            return;
        }

        var w = new ToastWindow(n);
        w.Dismissed += OnDismissed;
        Open.Add(w);
        w.Show();
        // Höhe steht erst nach dem Layout fest.
        w.Dispatcher.BeginInvoke(Layout, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void OnDismissed(ToastWindow w)
    {
        // The dismissed window is removed first so that Show sees a free slot and displays the
        // waiting notice instead of queuing it again.
        Open.Remove(w);
        if (Waiting.Count > 0 && Open.Count < MaxVisible)
        {
            Show(Waiting.Dequeue());
        }
        Layout();
    }

    private static void Layout()
    {
        var area = System.Windows.SystemParameters.WorkArea;
        double top = area.Bottom;
        foreach (var w in Open.AsEnumerable().Reverse()) // neuester unten
        {
            w.Left = area.Right - w.ActualWidth;
            w.Top = top - w.ActualHeight;
            // Each window overlaps the one below by 4 px, but the card's 8 px transparent margin
            // leaves a visible gap of 12 px between cards.
            top = w.Top + 4;
        }
    }
}
