/*
 * Shows the app's name, build and runtime details and a card per release-notes entry, and keeps
 * the autostart checkbox and the license line current. The constructor fills the fixed text and
 * builds the notes once. It then subscribes to license changes and calls Refresh. Refresh is the
 * one place that reads the autostart and license state, so the constructor, license changes and a
 * failed autostart toggle all go through it. Click handlers toggle autostart, navigate to the
 * license page, open the data folder in Explorer and export a diagnostics ZIP.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;
using SecManager.Core.Util;
using SecManager.App;
using System.Windows;
using System.Windows.Controls;

namespace SecManager.App.Views;

public partial class AboutView : UserControl, IRefreshable
{
    public AboutView()
    {
        InitializeComponent();
        DisplayText.Text = AppInfo.Display;
        ProductText.Text = AppInfo.Product;
        BuildText.Text = $"Version {AppInfo.Full} · Build {AppInfo.BuildDate:dd.MM.yyyy HH:mm}\n{AppInfo.Runtime}";
        BuildNotes();
        // BeginInvoke queues Refresh onto this control's dispatcher, so the UI is updated on its
        // own thread whichever thread raises Changed.
        Services.License.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    public void Refresh()
    {
        // If reading the startup registration throws SecurityException, the checkbox is disabled;
        // nothing in Refresh enables it again.
        try { AutostartBox.IsChecked = StartupRegistration.IsEnabled(); }
        catch (SecurityException) { AutostartBox.IsEnabled = false; }
        // The customer is appended with its separator only when non-empty, so an empty customer
        // yields just "Lizenz: " plus the edition.
        LicenseText.Text = $"Lizenz: {Services.License.Edition}" + (Services.License.Customer.Length > 0 ? $" · {Services.License.Customer}" : "");
    }

    private void BuildNotes()
    {
        // Clearing first means a repeated call replaces the cards instead of appending a second
        // set.
        Notes.Children.Clear();
        foreach (var version in ReleaseNotes.All)
        {
            // FindResource throws if the "Card" or "Hint" style cannot be found.
            var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = $"NEMESIS {version.Version} {version.Codename}", FontSize = 17, FontWeight = FontWeights.SemiBold });
            sp.Children.Add(new TextBlock { Text = version.Date, Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 0, 0, 8) });
            Bullets(sp, "Neu", version.New);
            Bullets(sp, "Verbessert", version.Improved);
            Bullets(sp, "Behoben", version.Fixed);
            card.Child = sp;
            Notes.Children.Add(card);
        }
    }

    private static void Bullets(StackPanel panel, string title, string[] items)
    {
        // An empty section adds neither its heading nor any bullets.
        if (items.Length == 0) return;
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 3) });
        foreach (string item in items) panel.Children.Add(new TextBlock { Text = "•  " + item, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) });
    }

    private void Autostart_Click(object s, RoutedEventArgs e)
    {
        // An indeterminate checkbox (null) counts as off. On a caught failure, Refresh resets the
        // box to the real registration state.
        try { StartupRegistration.Set(AutostartBox.IsChecked == true); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        { Ui.Error("Autostart konnte nicht geändert werden: " + ex.Message); Refresh(); }
    }

    private void License_Click(object s, RoutedEventArgs e) => Services.RequestNavigate("Lizenz");

    private void Folder_Click(object s, RoutedEventArgs e) => Process.Start("explorer.exe", AppState.DataDir);

    private void Diag_Click(object s, RoutedEventArgs e)
    {
        // The default file name carries the current date and time to the minute.
        var dlg = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = $"NEMESIS-Diagnose-{DateTime.Now:yyyyMMdd-HHmm}.zip" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            string status =
                $"{AppInfo.Display} ({AppInfo.Full}) · Build {AppInfo.BuildDate:yyyy-MM-dd HH:mm}\n{AppInfo.Runtime}\n" +
                $"Edition: {Services.License.Edition}\n" +
                $"Signaturen: {Services.Engine.Signatures.Count:N0} (Stand {Services.Engine.Signatures.Newest:yyyy-MM-dd})\n" +
                $"Überwachung aktiv: {Services.Monitor.Running}\n" +
                $"Ungelesene Mitteilungen: {Services.Notifications.Unread}\n";
            // The status text built above goes into the package, and Create returns the path that
            // is reported and revealed.
            string saved = DiagnosticsPackage.Create(dlg.FileName, AppState.DataDir, Services.Settings, status);
            Ui.Info("Diagnosepaket gespeichert:\n" + saved + "\n\nInhalt:\n• " + string.Join("\n• ", DiagnosticsPackage.Contents));
            Ui.Reveal(saved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Ui.Error("Speichern nicht möglich: " + ex.Message); }
    }
}
