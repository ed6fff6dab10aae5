/*
 * Shows whether this computer is bound to a master and lets the user join it, check in, download a
 * VPN configuration or leave. Refresh reads Services.Device.State and shows either the status card
 * (enrolled) or the join card (not enrolled), then fills in the status text. Each button handler
 * awaits a call on Services.Device and then calls Refresh, so the view always reflects the state
 * the call left behind. To join, the user either pastes a link, which fills the address,
 * fingerprint and code boxes, or probes the address for its fingerprint; Join then enrolls, starts
 * the device service and refreshes.
 */
using System.Windows;
using System.Windows.Controls;
using SecManager.Core.Devices;

namespace SecManager.App.Views;

public partial class MasterView : UserControl, IRefreshable
{
    public MasterView()
    {
        InitializeComponent();
        // The device name defaults to the Windows machine name, and the user can edit it before
        // joining.
        NameBox.Text = System.Environment.MachineName;
        Refresh();
    }

    public void Refresh()
    {
        var st = Services.Device.State;
        bool enrolled = st.Enrolled;
        StatusCard.Visibility = enrolled ? Visibility.Visible : Visibility.Collapsed;
        JoinCard.Visibility = enrolled ? Visibility.Collapsed : Visibility.Visible;
        if (!enrolled) return;
        // Falls back to the master URL when the master has no name.
        StateTitle.Text = "Angebunden an " + (string.IsNullOrEmpty(st.MasterName) ? st.Url : st.MasterName);
        bool ok = st.Status == "compliant";
        // Builds the text from three parts: the last check-in time, a compliance sentence and the
        // last error. An empty Status, or any value other than "compliant" or "noncompliant", adds
        // no sentence, and Reason is only added when Access is true. For example, Status
        // "noncompliant" with Failed ["Firewall", "Updates"] and Access false gives the violation
        // line followed by "• Firewall" and "• Updates".
        StateText.Text =
            (st.LastCheckin == null ? "Noch keine Meldung." : $"Zuletzt gemeldet: {st.LastCheckin:g}. ") +
            (st.Status == "" ? "" :
                ok ? "\nDieser Computer erfüllt die Richtlinien." :
                st.Status == "noncompliant" ? "\nDieser Computer verletzt die Richtlinien:\n• " + string.Join("\n• ", st.Failed) +
                    (st.Access ? "\n\n" + st.Reason : "") : "") +
            (st.LastError.Length > 0 ? "\n⚠ " + st.LastError : "");
    }

    private void Link_Changed(object s, TextChangedEventArgs e)
    {
        var l = EnrollLink.Parse(LinkBox.Text);
        // Parse gives null for text that is not a complete link; the fields are then left alone,
        // so partial typing does not clear them.
        if (l == null) return;
        UrlBox.Text = l.Url; FpBox.Text = l.Fingerprint; CodeBox.Text = l.Code;
    }

    private async void Probe_Click(object s, RoutedEventArgs e)
    {
        JoinMsg.Text = "Rufe Fingerabdruck ab …";
        var fp = await PinnedDeviceTransport.Probe(UrlBox.Text.Trim());
        if (fp == null) { JoinMsg.Text = "Der Master ist unter dieser Adresse nicht erreichbar."; return; }
        // The fetched fingerprint is only put in the box; the user still has to compare it with
        // the master before joining.
        FpBox.Text = fp;
        JoinMsg.Text = "Fingerabdruck abgerufen. Bitte mit dem im Master angezeigten Wert vergleichen, bevor Sie verbinden.";
    }

    private async void Join_Click(object s, RoutedEventArgs e)
    {
        JoinMsg.Text = "Verbinde …";
        var (ok, msg) = await Services.Device.EnrollAsync(UrlBox.Text, FpBox.Text, CodeBox.Text, NameBox.Text);
        JoinMsg.Text = msg;
        // On failure the fields stay filled so the user can correct them; Start runs only after a
        // successful enrollment.
        if (ok)
        {
            CodeBox.Text = "";
            Services.Device.Start();
            Refresh();
        }
    }

    private async void Now_Click(object s, RoutedEventArgs e)
    {
        // The button is disabled while the check-in is awaited, so the user cannot start a second
        // check-in on top of it.
        NowBtn.IsEnabled = false;
        var (ok, msg) = await Services.Device.CheckInAsync();
        NowBtn.IsEnabled = true;
        Refresh();
        // This must follow Refresh, which rewrites StateText; the success message "gemeldet" is
        // not appended.
        if (msg != "gemeldet") StateText.Text += "\n" + msg;
    }

    private async void Vpn_Click(object s, RoutedEventArgs e)
    {
        VpnBtn.IsEnabled = false;
        var (ok, text) = await Services.Device.FetchVpnConfigAsync();
        VpnBtn.IsEnabled = true;
        // On failure, text holds the error message; on success it is the configuration text,
        // written to disk unchanged.
        if (!ok) { LocMessageBox.Show(text, "VPN-Konfiguration", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "WireGuard-Konfiguration (*.conf)|*.conf", FileName = "sec-vpn.conf" };
        // ShowDialog returns bool?, so only an explicit true counts as confirmed.
        if (dlg.ShowDialog() == true)
        {
            System.IO.File.WriteAllText(dlg.FileName, text);
            LocMessageBox.Show("Gespeichert. Importieren Sie die Datei in der WireGuard-App („Tunnel aus Datei hinzufügen“). Die Datei enthält Ihren privaten Schlüssel: bitte nicht weitergeben.", "VPN-Konfiguration");
        }
    }

    private void Leave_Click(object s, RoutedEventArgs e)
    {
        if (LocMessageBox.Show("Diesen Computer vom Master trennen? Er wird dort nicht mehr geführt, bis Sie ihn neu anbinden (Anmeldecode nötig).\n\nTipp: Entfernen Sie ihn zusätzlich im Master unter „Geräte“.",
            "Vom Master trennen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Services.Device.Unenroll();
        Refresh();
    }
}
