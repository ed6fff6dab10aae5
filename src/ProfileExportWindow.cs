/*
 * A dialog that exports the current settings and policy as a .secprofile file, with optional
 * signing. The user enters a name, a description and an issuer, and ticks the sections to include.
 * PickKey_Click reads a private key and checks that a public key can be derived from it, then
 * keeps the PEM in _privatePem. Save_Click validates the input and builds ExportOptions. It passes
 * the PEM to Services.Profiles.Export only when signing is ticked, and writes the returned text to
 * the chosen path.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using SecManager.Core.Policy;

namespace SecManager.App;

public partial class ProfileExportWindow
{
    /// <summary>
    /// Null until a key file passes validation, and reset to null when one fails. It survives
    /// unticking SignBox, but Save_Click ignores it unless SignBox is ticked.
    /// </summary>
    private string? _privatePem; // PEM des gewählten privaten Schlüssels

    public ProfileExportWindow()
    {
        InitializeComponent();
        NameBox.Text = System.Environment.MachineName + "-Profil";
        // Defaults to the issuer of the currently applied profile, or to an empty string when no
        // profile is applied.
        IssuerBox.Text = Services.Settings.AppliedProfile?.Issuer ?? "";
    }

    private void Sign_Click(object s, System.Windows.RoutedEventArgs e)
    {
        bool on = SignBox.IsChecked == true;
        KeyRow.Visibility = KeyHint.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void PickKey_Click(object s, System.Windows.RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Privater Schlüssel (*.pem;*.key)|*.pem;*.key|Alle Dateien|*.*",
            Title = "Privaten Schlüssel wählen"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var pem = File.ReadAllText(dlg.FileName);
            // The returned public key is discarded; the call only validates the key, because it
            // throws on input that is not a private key.
            ProfileSigner.PublicKeyFromPrivate(pem); // wirft, wenn das kein privater Schlüssel ist
            _privatePem = pem;
            KeyBox.Text = dlg.FileName;
        }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or System.ArgumentException)
        {
            _privatePem = null;
            KeyBox.Text = "";
            Ui.Error("Das ist kein gültiger privater Schlüssel.");
        }
    }

    private void Save_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { Ui.Info("Bitte einen Namen eingeben."); return; }
        if (SignBox.IsChecked == true && _privatePem is null)
        {
            Ui.Info("Bitte den privaten Schlüssel zum Signieren wählen.");
            return;
        }
        // At least one of the five section checkboxes must be ticked, or there would be nothing to
        // export.
        if (MonBox.IsChecked != true && NotifyBox.IsChecked != true && SiemBox.IsChecked != true
            && HbBox.IsChecked != true && CompBox.IsChecked != true)
        {
            Ui.Info("Bitte mindestens einen Bereich auswählen."); return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "NEMESIS-Profil (*.secprofile)|*.secprofile",
            FileName = SafeName(NameBox.Text) + ".secprofile"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var opt = new ExportOptions(
                NameBox.Text.Trim(), DescBox.Text.Trim(), IssuerBox.Text.Trim(),
                MonBox.IsChecked == true, NotifyBox.IsChecked == true, SiemBox.IsChecked == true,
                HbBox.IsChecked == true, CompBox.IsChecked == true, false);

            // The file is written only after Export returns, so an exception from Export leaves no
            // file behind.
            File.WriteAllText(dlg.FileName,
                Services.Profiles.Export(Services.Settings, Services.Policy, opt,
                    SignBox.IsChecked == true ? _privatePem : null));
            Ui.Info("Profil gespeichert:\n" + dlg.FileName
                  + (SignBox.IsChecked == true ? "\n\nEs ist signiert." : "\n\nEs ist nicht signiert."));
            Ui.Reveal(dlg.FileName);
            // Setting DialogResult closes the dialog; this happens only after a successful write.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Ui.Error("Speichern nicht möglich: " + ex.Message);
        }
    }

    private static string SafeName(string n)
        => string.Concat(n.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();

    private void Cancel_Click(object s, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
