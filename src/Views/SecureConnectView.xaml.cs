using System.IO;
using System.Windows;
using System.Windows.Controls;
using SecManager.Core.Devices;

namespace SecManager.App.Views;

/// <summary>
/// Secure-Connect: öffnet eine Windows-RDP-Sitzung.
/// Die generierte .rdp-Datei liegt kurz im Temp-Ordner und wird zwei Minuten
/// nach dem Starten wieder gelöscht.
/// </summary>
public partial class SecureConnectView : UserControl
{
    public SecureConnectView()
    {
        InitializeComponent();
        // Zuletzt genutzten Host vorgeben, sonst den des Geräteservers.
        HostBox.Text = Services.Settings.SecureConnectHost.Length > 0
            ? Services.Settings.SecureConnectHost
            : HostFromMaster();
        UserBox.Text = Services.Settings.SecureConnectUser;
    }

    private static string HostFromMaster()
    {
        try
        {
            return System.Uri.TryCreate(Services.Device.State.Url, System.UriKind.Absolute, out var u) ? u.Host : "";
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.NullReferenceException)
        {
            return "";
        }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Build rejects bad input with content null and an error; nothing is saved or started
        // then.
        var (content, error) = RdpFile.Build(HostBox.Text, UserBox.Text, FullBox.IsChecked == true);
        if (content is null)
        {
            Msg.Text = error;
            return;
        }

        try
        {
            // Stored trimmed and saved before launch, so the values persist even if mstsc fails to
            // start.
            Services.Settings.SecureConnectHost = HostBox.Text.Trim();
            Services.Settings.SecureConnectUser = UserBox.Text.Trim();
            Services.Settings.Save();

            var temp = Path.Combine(
                Path.GetTempPath(),
                "secureconnect-" + System.Guid.NewGuid().ToString("N")[..8] + ".rdp");
            File.WriteAllText(temp, content);
            // Scheduled before the launch, so the file is deleted even when mstsc fails to start.
            // The two-minute delay gives mstsc time to read the file; an IOException leaves it in
            // place.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(2));
                try
                {
                    File.Delete(temp);
                }
                catch (IOException)
                {
                }
            });
            // Quotes keep a temp path with spaces as one argument. Only the launch is needed, so
            // the process handle is released at once.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mstsc.exe", "\"" + temp + "\"")
            {
                UseShellExecute = true
            })?.Dispose();
            Msg.Text = "Verbindung wird geöffnet. Bitte das Serverzertifikat beim ersten Mal prüfen.";
        }
        catch (System.Exception ex)
            when (ex is IOException or System.ComponentModel.Win32Exception or System.UnauthorizedAccessException)
        {
            Msg.Text = "Die RDP-Verbindung konnte nicht gestartet werden: " + ex.Message;
        }
    }
}
