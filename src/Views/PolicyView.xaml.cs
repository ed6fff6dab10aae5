/*
 * Manages policy profiles in a WPF view. It shows which profile is active, imports, exports and
 * restores profiles, sets up central sync, keeps the list of trusted issuer keys, creates key
 * pairs and switches the .secprofile file association on or off. Refresh reads all displayed state
 * again from Services (settings, license, sync, backups) and from FileAssociation. Each handler
 * that changes state saves Services.Settings and then calls Refresh, so the controls reflect what
 * was stored. Most actions first check the Business license through Services.RequireBusiness and
 * stop when it returns false.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using SecManager.Core;
using SecManager.Core.Policy;

namespace SecManager.App.Views;

public partial class PolicyView : IRefreshable
{
    public PolicyView()
    {
        InitializeComponent();
        // BeginInvoke queues Refresh on the UI thread, so these events can be raised from any
        // thread and still update the controls.
        Services.PolicyChanged += () => Dispatcher.BeginInvoke(Refresh);
        Services.License.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    public void Refresh()
    {
        // The card shows one of three cases. Without Business it is grey. With no applied profile
        // it is blue. Otherwise it shows the profile name, the issuer, the time applied, the
        // signature and an optional source line, in green when Signature starts with "signiert,
        // vertrauenswürdig" and amber for any other signature text.
        var s = Services.Settings;
        var p = s.AppliedProfile;
        // Ohne Business hat der Anwender ohnehin kein Profil angewendet (das Anwenden
        // ist gesperrt), also keine irreführenden Vorher/Nachher-Hinweise zeigen.
        (ActiveName.Text, ActiveDetail.Text, ActiveCard.Background) = !Services.License.IsBusiness
            ? ("Premium erforderlich", "Der Richtlinienmanager ist Teil von Premium.", Gradient("#6B7280", "#4B5563"))
            : p is null
            ? ("Lokale Einstellungen", "Es wurde noch kein Profil angewendet. Importieren Sie ein Profil oder erzeugen Sie eines aus Ihren Einstellungen.",
               Gradient("#2563EB", "#1D4ED8"))
            : (p.Name,
               $"{(string.IsNullOrWhiteSpace(p.Issuer) ? "Aussteller nicht angegeben" : "Aussteller: " + p.Issuer)} · angewendet {p.AppliedAt:dd.MM.yyyy HH:mm} · {p.Signature}" +
               (string.IsNullOrEmpty(p.Source) ? "" : "\nQuelle: " + p.Source),
               Gradient(p.Signature.StartsWith("signiert, vertrauenswürdig") ? "#16A34A" : "#D97706",
                        p.Signature.StartsWith("signiert, vertrauenswürdig") ? "#15803D" : "#B45309"));

        // Restore is enabled only when a backup exists in BackupDir.
        RestoreBtn.IsEnabled = ProfileService.LatestBackup(Services.BackupDir) is not null;

        SyncBox.Text = s.ProfileSyncPath ?? "";
        SyncMin.Text = s.ProfileSyncMinutes.ToString();
        RequireBox.IsChecked = s.RequireSignedProfiles;
        SyncStatus.Text = Services.Sync.LastMessage ?? "";
        // The list keeps the order of TrustedKeys, so a selected index in KeyList is also an index
        // into TrustedKeys, which RemoveKey_Click relies on.
        KeyList.ItemsSource = s.TrustedKeys.Select(k => k.Name + "  ·  Schlüssel-ID " + k.KeyId).ToList();

        // The registry state is queried on every refresh, so the button label and status follow
        // the current registration.
        var reg = FileAssociation.IsRegistered();
        RegBtn.Content = reg ? "Registrierung entfernen" : "Dateityp registrieren";
        RegStatus.Text = reg ? "  Registriert: Doppelklick auf .secprofile öffnet den Import." : "";
    }

    private static System.Windows.Media.Brush Gradient(string from, string to)
    {
        // The gradient runs at a 45 degree angle from the first colour to the second, both given
        // as hex strings.
        var g = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(from),
            (Color)ColorConverter.ConvertFromString(to), 45);
        // Freezing makes the brush immutable, so one instance can be assigned directly as a
        // background.
        g.Freeze();
        return g;
    }

    private void Import_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequireBusiness("Richtlinienmanager")) return;
        var dlg = new OpenFileDialog
        {
            Filter = "NEMESIS-Profil (*.secprofile)|*.secprofile|Alle Dateien|*.*",
            Title = "Profil wählen"
        };
        if (dlg.ShowDialog() == true) Services.OpenProfileImport(dlg.FileName);
    }

    private void Export_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequireBusiness("Richtlinienmanager")) return;
        new ProfileExportWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void Restore_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequireBusiness("Richtlinienmanager")) return;
        // The backup is looked up again rather than taken from Refresh, because files may have
        // changed since then.
        var backup = ProfileService.LatestBackup(Services.BackupDir);
        if (backup != null) Services.OpenProfileImport(backup, restore: true);
    }

    private void PickSync_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "NEMESIS-Profil (*.secprofile)|*.secprofile|Alle Dateien|*.*"
        };
        // This only fills the text box. Nothing is stored until SaveSync_Click runs.
        if (dlg.ShowDialog() == true) SyncBox.Text = dlg.FileName;
    }

    private async void SaveSync_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequireBusiness("Zentrale Richtlinie")) return;

        // The interval must parse as an integer of at least 5. For example, "4" or "abc" is
        // rejected before any setting changes.
        if (!int.TryParse(SyncMin.Text, out var minutes) || minutes < 5)
        {
            Ui.Error("Ungültiges Intervall (mindestens 5 Minuten).");
            return;
        }

        var set = Services.Settings;
        // A blank path is stored as null, which turns central policy off.
        set.ProfileSyncPath = string.IsNullOrWhiteSpace(SyncBox.Text) ? null : SyncBox.Text.Trim();
        set.ProfileSyncMinutes = minutes;
        set.RequireSignedProfiles = RequireBox.IsChecked == true;
        set.Save();
        // Start runs after Save, so the sync service is started once the new path, interval and
        // signature requirement are persisted.
        Services.Sync.Start();

        if (set.ProfileSyncPath is null)
        {
            SyncStatus.Text = "Zentrale Richtlinie ist aus.";
            return;
        }

        SyncStatus.Text = "Gleiche ab …";
        // SyncOnce runs on the thread pool to keep the UI responsive. The await resumes on the UI
        // thread, where the status is set from LastMessage, or "Abgeglichen." when that is null.
        await Task.Run(() => Services.Sync.SyncOnce());
        SyncStatus.Text = Services.Sync.LastMessage ?? "Abgeglichen.";
        Refresh();
    }

    /// <summary>
    /// This is the JSON shape of a .secpub file. GenKey_Click writes it, and ImportKey_Click reads
    /// it case-insensitively.
    /// </summary>
    private sealed record PublicKeyFile(string Name, string PublicKey);

    // ---------------------------------------------------------------------
    // Vertrauenswürdige Aussteller
    // ---------------------------------------------------------------------

    private void ImportKey_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Öffentlicher Schlüssel (*.secpub)|*.secpub|Alle Dateien|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // A JSON literal null deserializes to null and is turned into a JsonException, so it
            // ends in the same error message as malformed JSON.
            var file = JsonSerializer.Deserialize<PublicKeyFile>(File.ReadAllText(dlg.FileName),
                           new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new JsonException();

            using var ec = System.Security.Cryptography.ECDsa.Create();
            // Importing into ECDsa only checks that the Base64 text decodes to an EC
            // SubjectPublicKeyInfo. The key object is then discarded.
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(file.PublicKey), out _);

            var key = new TrustedKey
            {
                Name = string.IsNullOrWhiteSpace(file.Name) ? "Aussteller" : file.Name,
                PublicKey = file.PublicKey
            };

            // Duplicates are found by exact PublicKey string comparison, so the same key under
            // another name is still rejected.
            if (Services.Settings.TrustedKeys.Any(k => k.PublicKey == key.PublicKey))
            {
                Ui.Info("Dieser Aussteller ist bereits eingetragen.");
                return;
            }

            if (!Ui.Confirm($"Diesem Aussteller vertrauen?\n\nName: {key.Name}\nSchlüssel-ID: {key.KeyId}\n\n" +
                            "Profile mit dessen Signatur gelten dann als vertrauenswürdig. Prüfen Sie die " +
                            "Schlüssel-ID über einen zweiten Weg (z. B. Telefon)."))
                return;

            Services.Settings.TrustedKeys.Add(key);
            Services.Settings.Save();
            Refresh();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException
                                    or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // Failures in reading, parsing, Base64 decoding or key import all give one generic
            // message. Exception types not listed above propagate.
            Ui.Error("Das ist keine gültige Schlüsseldatei.");
        }
    }

    private void RemoveKey_Click(object s, RoutedEventArgs e)
    {
        int i = KeyList.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected.
        if (i < 0) return;
        if (!Ui.Confirm("Diesen Aussteller aus der Liste entfernen? Seine Profile gelten danach nicht mehr als vertrauenswürdig."))
            return;
        // The index is valid only while KeyList matches TrustedKeys as built by the last Refresh.
        Services.Settings.TrustedKeys.RemoveAt(i);
        Services.Settings.Save();
        Refresh();
    }

    private void GenKey_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequireBusiness("Richtlinienmanager")) return;

        var dlg = new SaveFileDialog
        {
            Filter = "Privater Schlüssel (*.pem)|*.pem",
            FileName = "mein-aussteller.pem",
            Title = "Privaten Schlüssel speichern"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var (privatePem, publicKey) = ProfileSigner.GenerateKeyPair();
            var name = Path.GetFileNameWithoutExtension(dlg.FileName);
            // The public file sits next to the private one. For example, mein-aussteller.pem gives
            // mein-aussteller.secpub and the issuer name "mein-aussteller".
            var pubPath = Path.ChangeExtension(dlg.FileName, ".secpub");

            // The private key is written first. If the public file then fails, the .pem stays on
            // disk while the settings remain unchanged.
            File.WriteAllText(dlg.FileName, privatePem);
            File.WriteAllText(pubPath, JsonSerializer.Serialize(new PublicKeyFile(name, publicKey),
                new JsonSerializerOptions { WriteIndented = true }));

            // The own key is trusted locally with a marker suffix, unless that exact key is
            // already listed.
            if (!Services.Settings.TrustedKeys.Any(k => k.PublicKey == publicKey))
                Services.Settings.TrustedKeys.Add(new TrustedKey { Name = name + " (eigener Schlüssel)", PublicKey = publicKey });

            Services.Settings.Save();
            Refresh();

            Ui.Info($"Schlüsselpaar erzeugt.\n\nPRIVAT (geheim halten, nie weitergeben):\n{dlg.FileName}\n\n" +
                    $"ÖFFENTLICH (an andere PCs verteilen):\n{pubPath}\n\n" +
                    "Der öffentliche Schlüssel wurde auf diesem PC bereits als vertrauenswürdig eingetragen. Wer den " +
                    "privaten Schlüssel besitzt, kann Profile in Ihrem Namen signieren.");
            Ui.Reveal(dlg.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Ui.Error("Schlüsselpaar konnte nicht gespeichert werden: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------------
    // Dateityp-Registrierung
    // ---------------------------------------------------------------------

    private void Register_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The call toggles the association, and Refresh then swaps the button label to match.
            if (FileAssociation.IsRegistered()) FileAssociation.Unregister();
            else FileAssociation.Register();
            Refresh();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Ui.Error("Registrierung nicht möglich: " + ex.Message);
        }
    }
}
