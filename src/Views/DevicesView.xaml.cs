/*
 * Mirrors three USB and ransomware settings in checkboxes and lists the devices seen. The list is
 * refreshed whenever a USB event arrives. Setting changes require the Business edition; without it
 * the checkboxes are reset from the saved settings. When it is present, the settings are saved and
 * the business services restart.
 */
using System.Runtime.Versioning;
using System.Windows;
using SecManager.Core;

namespace SecManager.App.Views;

/// <summary>
/// USB-Geräte: angeschlossene Wechselmedien, Kurzprüfung und dauerhafte Ransomware-Überwachung.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class DevicesView : System.Windows.Controls.UserControl, IRefreshable
{
    /// <summary>
    /// Set while Refresh writes the checkboxes, so Setting_Click ignores clicks that come from code
    /// rather than the user.
    /// </summary>
    private bool _loading;

    public DevicesView()
    {
        InitializeComponent();
        Services.Events.Raised += e => { if (e.Source == "USB") Dispatcher.BeginInvoke(Refresh); };
        Refresh();
    }

    public void Refresh()
    {
        _loading = true;
        var s = Services.Settings;
        UsbBox.IsChecked = s.UsbWatchEnabled;
        ScanBox.IsChecked = s.UsbAutoScan;
        RwBox.IsChecked = s.RansomwareWatch;
        // Auto-scan can only be changed while USB watching is enabled.
        ScanBox.IsEnabled = s.UsbWatchEnabled;
        _loading = false;

        Grid.ItemsSource = Services.Business.Usb.Seen;
    }

    private void Setting_Click(object s, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // If Business is refused, Refresh puts the checkboxes back to the saved values.
        if (!Services.RequireBusiness("Geräte- und Ransomware-Überwachung"))
        {
            Refresh();
            return;
        }

        var settings = Services.Settings;
        settings.UsbWatchEnabled = UsbBox.IsChecked == true;
        settings.UsbAutoScan = ScanBox.IsChecked == true;
        settings.RansomwareWatch = RwBox.IsChecked == true;
        settings.Save();
        ScanBox.IsEnabled = settings.UsbWatchEnabled;
        // Restarts the business services after saving.
        Services.Business.Restart();
    }
}
