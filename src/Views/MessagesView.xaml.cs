/*
 * Shows the notification settings as checkboxes and the list of recent notifications. Refresh
 * copies the settings into the boxes while _loading is set, so Setting_Click does not write them
 * back half-filled. It then maps each recent notification to a MessageRow with a relative time, a
 * kind label and a level colour. Every posted notification triggers Refresh again. Setting_Click
 * writes every box back and saves the settings, and Open_Click navigates to the page stored in a
 * row's Target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SecManager.Core.Notifications;
using Events = SecManager.Core.Events;

namespace SecManager.App.Views;

/// <summary>Eine Zeile der Mitteilungsliste.</summary>
public sealed record MessageRow(string Title, string Message, string TimeText, string KindText, Brush Color, string? Target)
{
    /// <summary>
    /// Only rows with a target get an open button; the placeholder row has none.
    /// </summary>
    public Visibility OpenVisible => Target != null ? Visibility.Visible : Visibility.Collapsed;
}

public partial class MessagesView : UserControl, IRefreshable
{
    private bool _loading;   // unterdrückt Click-Events während Refresh()

    public MessagesView()
    {
        InitializeComponent();
        // BeginInvoke queues Refresh on this view's dispatcher, so the list is rebuilt on the UI
        // thread whichever thread raises Posted.
        Services.Notifications.Posted += (_, _) => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    public void Refresh()
    {
        _loading = true;
        var n = Services.Settings.Notify;
        PopupsBox.IsChecked = n.Popups;
        WinToastBox.IsChecked = n.UseWindowsToast;
        // Zusatz macht nur mit dem Hauptschalter Sinn.
        WinToastBox.IsEnabled = n.Popups;
        SecBox.IsChecked = n.Security;
        StatusBox.IsChecked = n.Status;
        ReportBox.IsChecked = n.Report;
        TipsBox.IsChecked = n.Tips;
        PromoBox.IsChecked = n.Promo;
        _loading = false;

        List.ItemsSource = Services.Notifications.Recent.Select(x => new MessageRow(
            x.Title, x.Message, Relative(x.Time), Kind(x.Kind), LevelBrush(x.Level), x.Target)).ToList();
        // An empty history is replaced by a single gray placeholder row with a null Target.
        if (Services.Notifications.Recent.Count == 0)
            List.ItemsSource = new[] {
                new MessageRow("Keine Mitteilungen", "Hier erscheinen Warnungen, Statushinweise, der Wochenbericht und Tipps.",
                               "", "", Brushes.LightGray, null) };
    }

    /// <summary>
    /// Any kind not listed here, including unknown values, is shown as "Willkommen".
    /// </summary>
    private static string Kind(NotifyKind k) => k switch {
        NotifyKind.Security => "Sicherheit",
        NotifyKind.Status => "Status",
        NotifyKind.Report => "Bericht",
        NotifyKind.Tip => "Tipp",
        NotifyKind.Promo => "Premium",
        _ => "Willkommen"
    };

    /// <summary>
    /// Warning is amber and Critical is red; Info and every other level fall back to blue. A new
    /// brush is created for each row.
    /// </summary>
    private static Brush LevelBrush(Events.EventLevel l) => l switch {
        Events.EventLevel.Warning => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)),
        Events.EventLevel.Critical => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)),
        _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3B, 0x82, 0xF6))
    };

    /// <summary>
    /// Examples: 45 seconds ago gives "gerade eben", 90 minutes gives "vor 1 Std.", and anything a
    /// day or older gives the absolute date. A time in the future gives a negative difference,
    /// which also yields "gerade eben".
    /// </summary>
    private static string Relative(DateTime t)
    {
        var d = DateTime.Now - t;
        if (d.TotalMinutes < 1) return "gerade eben";
        if (d.TotalHours < 1) return $"vor {(int)d.TotalMinutes} Min.";
        if (d.TotalDays < 1) return $"vor {(int)d.TotalHours} Std.";
        return t.ToString("dd.MM.yyyy HH:mm");
    }

    private void Setting_Click(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        var n = Services.Settings.Notify;
        n.Popups = PopupsBox.IsChecked == true;
        n.UseWindowsToast = WinToastBox.IsChecked == true;
        // The toast box is re-enabled or disabled because Popups may have just changed; its saved
        // value is kept while it is disabled.
        WinToastBox.IsEnabled = n.Popups;
        n.Security = SecBox.IsChecked == true;
        n.Status = StatusBox.IsChecked == true;
        n.Report = ReportBox.IsChecked == true;
        n.Tips = TipsBox.IsChecked == true;
        n.Promo = PromoBox.IsChecked == true;
        Services.Settings.Save();
        // The hint appears on every settings click while Security is off, not only when it was
        // just turned off.
        if (!n.Security)
            Ui.Info("Hinweis: Ohne Sicherheitswarnungen erfahren Sie von Funden und Problemen nur noch in der Ereignisliste.");
    }

    private void MarkRead_Click(object s, RoutedEventArgs e)
    {
        Services.Notifications.MarkAllRead();
        // MarkAllRead is followed by RaiseUnreadChanged so that listeners waiting for the unread
        // change are told.
        Services.RaiseUnreadChanged();
    }

    private void Test_Click(object s, RoutedEventArgs e)
    {
        // The random GUID gives each test notification its own key, and the target "Mitteilungen"
        // makes its popup open this page.
        Services.Notifications.Notify("test|" + Guid.NewGuid(), NotifyKind.Status, Events.EventLevel.Info,
            "Testmeldung", "So sieht eine Meldung des NEMESIS Shield aus. Ein Klick auf das Popup öffnet die zugehörige Seite.",
            "Mitteilungen");
        Services.RaiseUnreadChanged();
    }

    /// <summary>Zur Seite des Hinweises springen.</summary>
    private void Open_Click(object s, RoutedEventArgs e)
    {
        // Only string tags are used; a click with any other tag does nothing.
        if ((s as FrameworkElement)?.Tag is string target) Services.RequestNavigate(target);
    }
}
