/*
 * Binds the SIEM forwarding and heartbeat settings in Services.Settings to the form controls. Load
 * copies the stored values into the controls while _loading is set, so Mode_Changed does not
 * overwrite the stored port. Apply and ApplyHb validate the input, write it back, save, and
 * restart Services.Business. The test buttons call them first, so each test runs with the values
 * on screen. Status reads the counters and last results from Business.Siem and Business.Heartbeat,
 * and Refresh calls it each time the page is shown.
 */
using Microsoft.Win32;
using SecManager.Core;
using SecManager.Core.Events;
using SecManager.Core.Monitoring;
using SecManager.Core.Siem;
using System.Windows;

namespace SecManager.App.Views;

public partial class SiemView : System.Windows.Controls.UserControl, IRefreshable
{
    /// <summary>
    /// True only while Load fills the controls; Mode_Changed checks it so the loaded port is not
    /// replaced by the mode's default port.
    /// </summary>
    bool _loading;
    public SiemView()
    {
        InitializeComponent();
        // The mode list is filled before Load, so setting SelectedItem to the stored mode can
        // match an entry.
        foreach (var m in SiemSettings.Modes) ModeBox.Items.Add(m);
        Load();
    }
    /// <summary>
    /// Only the status text is updated here; settings are not reloaded, so unsaved edits in the
    /// form stay.
    /// </summary>
    public void Refresh() => Status();

    void Load()
    {
        _loading = true;
        var s = Services.Settings.Siem;
        EnabledBox.IsChecked = s.Enabled;
        ModeBox.SelectedItem = s.Mode;
        HostBox.Text = s.Host;
        PortBox.Text = s.Port.ToString();
        // A stored "RFC5424" selects index 1, and any other format shows at index 0; Apply reads
        // the chosen format back from the item's Tag.
        FormatBox.SelectedIndex = s.Format == "RFC5424" ? 1 : 0;
        UrlBox.Text = s.Url;
        // For example, "Info" maps to 0 and "Critical" to 2, while "Warning" or any unknown value
        // maps to 1.
        LevelBox.SelectedIndex = s.MinLevel switch { "Info" => 0, "Critical" => 2, _ => 1 };
        TokenBox.Password = s.Token;

        // Sicherer externer Heartbeat
        var set = Services.Settings;
        HbBox.IsChecked = set.HeartbeatEnabled;
        HbUrl.Text = set.HeartbeatUrl;
        HbMin.Text = set.HeartbeatMinutes.ToString();

        // Called directly to set visibility and hint text for the loaded mode; because _loading is
        // still true, the port box keeps the stored port.
        Mode_Changed(null, null);
        // Cleared here, so any later mode change by the user does reset the port to the mode
        // default.
        _loading = false;
        Status();
    }

    void Mode_Changed(object? s, System.Windows.Controls.SelectionChangedEventArgs? e)
    {
        // Falls back to UDP when nothing is selected, for example when the stored mode is not in
        // the list.
        string mode = ModeBox.SelectedItem as string ?? "Syslog (UDP)";
        bool syslog = mode is "Syslog (UDP)" or "Syslog (TCP)" or "Syslog (TLS)";
        // Host/Port & Format nur bei Syslog, URL/Token nur bei Webhook/Splunk
        var show = syslog ? Visibility.Visible : Visibility.Collapsed;
        var hide = syslog ? Visibility.Collapsed : Visibility.Visible;
        HostLbl.Visibility = FormatLbl.Visibility = FormatBox.Visibility = HostPanel.Visibility = show;
        UrlLbl.Visibility = UrlBox.Visibility = TokenLbl.Visibility = TokenBox.Visibility = hide;
        // Switching to "Syslog (TLS)" fills in 6514 and the other syslog modes fill in 514;
        // switching to an HTTP mode leaves the port unchanged.
        if (!_loading && syslog) PortBox.Text = mode == "Syslog (TLS)" ? "6514" : "514";
        SecurityHint.Text = mode switch
        {
            "Syslog (UDP)" => "UDP ist unverschlüsselt und bestätigt keinen Empfang – nur in vertrauenswürdigen Netzen verwenden.",
            "Syslog (TCP)" => "TCP ist unverschlüsselt. Für Übertragung über Netzgrenzen „Syslog (TLS)“ verwenden.",
            "Syslog (TLS)" => "Das Server-Zertifikat wird gegen den Windows-Vertrauensspeicher geprüft.",
            _ => "Bitte https:// verwenden. Das Token wird mit Windows-DPAPI geschützt gespeichert und nie im Klartext in die Einstellungsdatei geschrieben.",
        };
    }

    /// <summary>
    /// Returns false without saving at the first failed check. The license is only required when
    /// forwarding is enabled, so switching it off works without Business.
    /// </summary>
    bool Apply()
    {
        var s = Services.Settings.Siem;
        string mode = ModeBox.SelectedItem as string ?? "Syslog (UDP)";
        if (EnabledBox.IsChecked == true && !Services.RequireBusiness("SIEM-Anbindung"))
            return false;
        // The port is parsed and range-checked in every mode, including the HTTP modes where the
        // port box is hidden.
        if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535)
        {
            Ui.Error("Ungültiger Port (1–65535).");
            return false;
        }
        if (mode is "Splunk HEC" or "Webhook (JSON)")
            if (!Uri.TryCreate(UrlBox.Text.Trim(), UriKind.Absolute, out var u)
                || (u.Scheme != "http" && u.Scheme != "https"))
            {
                Ui.Error("Ungültige URL (http:// oder https://).");
                return false;
            }
        if ((mode is "Syslog (UDP)" or "Syslog (TCP)" or "Syslog (TLS)")
            && string.IsNullOrWhiteSpace(HostBox.Text))
        {
            Ui.Error("Bitte einen Host eintragen.");
            return false;
        }
        // Every field is written, including the ones hidden for the current mode, so the values of
        // the other modes are kept.
        s.Enabled = EnabledBox.IsChecked == true;
        s.Mode = mode;
        s.Host = HostBox.Text.Trim();
        s.Port = port;
        s.Format = (FormatBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "CEF";
        s.Url = UrlBox.Text.Trim();
        s.Token = TokenBox.Password;
        s.MinLevel = (LevelBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Warning";
        Services.Settings.Save();
        // Restart follows Save so the running services pick up the new settings.
        Services.Business.Restart();
        return true;
    }

    void Save_Click(object s, RoutedEventArgs e) { if (Apply()) { SiemStatus.Text = "Gespeichert."; SiemStatus.Foreground = System.Windows.Media.Brushes.DarkGreen; } }

    async void Test_Click(object s, RoutedEventArgs e)
    {
        // Business is required even when forwarding is off. Apply saves before the test, and a
        // failed check stops it.
        if (!Services.RequireBusiness("SIEM-Anbindung") || !Apply()) return;
        SiemStatus.Foreground = System.Windows.Media.Brushes.Black;
        SiemStatus.Text = "Sende Testmeldung …";
        var (ok, err) = await Services.Business.Siem.SendTestAsync();
        SiemStatus.Text = ok ? "Testmeldung gesendet. Bitte im SIEM prüfen, ob sie angekommen ist (UDP bestätigt den Empfang nicht)."
                             : "Fehlgeschlagen: " + err;
        SiemStatus.Foreground = ok ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.Firebrick;
    }

    void Status()
    {
        // When Business is null, nothing is updated, and that includes the heartbeat line.
        var f = Services.Business?.Siem;
        if (f == null) return;
        SiemStatus.Foreground = System.Windows.Media.Brushes.Black;
        // Checked in order: license, then enabled, then counters. A last error replaces the
        // last-success time, for example "Gesendet: 12 · Warteschlange: 0 · Letzte Sendung
        // 14:03:22".
        if (!Services.License.IsBusiness) SiemStatus.Text = "Premium erforderlich.";
        else if (!Services.Settings.Siem.Enabled) SiemStatus.Text = "SIEM-Weiterleitung ist aus.";
        else SiemStatus.Text = $"Gesendet: {f.Sent} · Warteschlange: {f.Pending}"
            + (f.LastError is null ? (f.LastSuccess.HasValue ? $" · Letzte Sendung {f.LastSuccess.Value:HH:mm:ss}" : "")
                                   : " · Letzter Fehler: " + f.LastError);

        // Heartbeat-Status
        var hb = Services.Business.Heartbeat;
        // Shows an empty text when there is neither an error nor a success yet.
        HbStatus.Text = hb.LastError is null
            ? (hb.LastSuccess.HasValue ? $"Letzter Heartbeat {hb.LastSuccess.Value:dd.MM. HH:mm:ss}" : "")
            : "Letzter Fehler: " + hb.LastError;
    }

    // ---- Sicherer externer Heartbeat ----
    bool ApplyHb()
    {
        // The interval is validated even when the heartbeat is off, while the URL is only checked
        // when it is on.
        if (HbBox.IsChecked == true && !Services.RequireBusiness("Heartbeat"))
            return false;
        if (!int.TryParse(HbMin.Text, out var min) || min < 1)
        {
            Ui.Error("Ungültiges Intervall (Minuten, mindestens 1).");
            return false;
        }
        if (HbBox.IsChecked == true)
            if (!Uri.TryCreate(HbUrl.Text.Trim(), UriKind.Absolute, out var u)
                || (u.Scheme != "http" && u.Scheme != "https"))
            {
                Ui.Error("Ungültige URL (http:// oder https://).");
                return false;
            }
        var s = Services.Settings;
        s.HeartbeatEnabled = HbBox.IsChecked == true;
        s.HeartbeatUrl = HbUrl.Text.Trim();
        s.HeartbeatMinutes = min;
        s.Save();
        Services.Business.Restart();
        return true;
    }

    void SaveHb_Click(object s, RoutedEventArgs e)
    { if (ApplyHb()) { HbStatus.Text = "Gespeichert."; HbStatus.Foreground = System.Windows.Media.Brushes.DarkGreen; } }

    async void TestHb_Click(object s, RoutedEventArgs e)
    {
        // Business is required and ApplyHb must succeed, so the heartbeat is sent with the saved
        // values.
        if (!Services.RequireBusiness("Heartbeat") || !ApplyHb()) return;
        var (ok, err) = await Services.Business.Heartbeat.SendAsync();
        HbStatus.Text = ok ? "Heartbeat gesendet." : "Fehlgeschlagen: " + err;
        HbStatus.Foreground = ok ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.Firebrick;
    }
}
