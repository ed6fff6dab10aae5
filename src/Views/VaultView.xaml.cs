/*
 * Encrypts the chosen files with a password into vault files, or decrypts one .secvault file into
 * a folder next to it, through FileVault. The paths picked in the dialogs are kept in fields until
 * the encrypt or decrypt button is clicked. The work runs on Task.Run, and Show writes the colored
 * result text.
 */
using Microsoft.Win32;
using SecManager.Core.Vault;
using System.Linq;
using System.Windows;

namespace SecManager.App.Views;

public partial class VaultView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Starts as an empty array rather than null, so the Length check in Encrypt_Click works before
    /// any pick.
    /// </summary>
    string[] _encFiles = System.Array.Empty<string>();
    string? _decFile;

    public VaultView() => InitializeComponent();

    void PickEnc_Click(object s, RoutedEventArgs e)
    {
        // Replaces the earlier selection completely.
        _encFiles = Ui.PickFiles("Dateien zum Verschlüsseln wählen");
        EncFiles.Text = _encFiles.Length == 0 ? "" : $"  {_encFiles.Length} Datei(en) gewählt";
    }

    void PickDec_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "NEMESIS-Tresor (*.secvault)|*.secvault" };
        // A cancelled dialog keeps the file chosen before.
        if (d.ShowDialog() != true) return;
        _decFile = d.FileName;
        DecFile.Text = "  " + System.IO.Path.GetFileName(_decFile);
    }

    async void Encrypt_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequirePro("Tresor")) return;
        if (_encFiles.Length == 0)
        {
            Ui.Info("Bitte zuerst Dateien wählen.");
            return;
        }
        if (EncPw.Password != EncPw2.Password)
        {
            Show(EncResult, "Die Passwörter stimmen nicht überein.", false);
            return;
        }
        // Read on the UI thread before Task.Run, because WPF controls cannot be accessed from a
        // worker thread.
        var pw = EncPw.Password;
        Show(EncResult, "Verschlüssele …", null);
        try
        {
            // ToList inside the lambda forces the lazy Select to run on the worker thread, giving
            // one output path per input file, in order.
            var outs = await Task.Run(() => _encFiles.Select(f => FileVault.Encrypt(f, pw)).ToList());
            // outs[0] exists because an empty selection already returned.
            Show(EncResult, $"{outs.Count} Datei(en) verschlüsselt. Originale wurden nicht gelöscht.\n{outs[0]}", true);
            AppState.Record("Tresor", $"{outs.Count} Datei(en) verschlüsselt");
            Services.Events.Write(SecManager.Core.Events.EventLevel.Info, "Tresor", $"{outs.Count} Datei(en) verschlüsselt.");
            // Passwords are cleared only on success; after a failure they stay for another try.
            EncPw.Clear();
            EncPw2.Clear();
            Ui.Reveal(outs[0]);
        }
        catch (Exception ex) when (ex is VaultException or System.IO.IOException or UnauthorizedAccessException)
        {
            Show(EncResult, ex.Message, false);
        }
    }

    async void Decrypt_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequirePro("Tresor")) return;
        if (_decFile == null)
        {
            Ui.Info("Bitte zuerst eine Tresordatei wählen.");
            return;
        }
        var file = _decFile;
        var pw = DecPw.Password;
        // For example, C:\a\b.secvault is decrypted into C:\a\b_entschlüsselt.
        var dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file)!,
            System.IO.Path.GetFileNameWithoutExtension(file) + "_entschlüsselt");
        Show(DecResult, "Entschlüssele …", null);
        try
        {
            var outFile = await Task.Run(() => FileVault.Decrypt(file, pw, dir));
            Show(DecResult, "Entschlüsselt: " + outFile, true);
            DecPw.Clear();
            Ui.Reveal(outFile);
        }
        catch (Exception ex) when (ex is VaultException or System.IO.IOException or UnauthorizedAccessException)
        {
            Show(DecResult, ex.Message, false);
        }
    }

    /// <summary>
    /// A null ok shows black for a step in progress, true shows green and false shows red.
    /// </summary>
    static void Show(System.Windows.Controls.TextBlock t, string text, bool? ok)
    {
        t.Text = text;
        t.Foreground = ok == null ? System.Windows.Media.Brushes.Black
                     : ok == true ? System.Windows.Media.Brushes.DarkGreen
                                  : System.Windows.Media.Brushes.Firebrick;
    }
}
