/*
 * A dialog that previews a loaded profile, or a restore point, and lets the user apply it. The
 * constructor shows the metadata, then turns the signature status into a message, a colour and a
 * "usable" flag. Restore mode overrides all three. The apply button is enabled only when the
 * profile is usable and there is at least one change. Apply_Click can first add the signer's key
 * to the trusted keys, then calls Services.ApplyProfile with the profile, source and restore flag.
 * Applied tells the caller whether that call succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using SecManager.Core;
using SecManager.Core.Compliance;
using SecManager.Core.Policy;

namespace SecManager.App
{
    /// <summary>Eine Änderungszeile für die Datenraster-Bindung.</summary>
    public sealed record ChangeRow(string Marker, string Group, string Label, string Current, string New);

    public partial class ProfileImportWindow
    {
        private readonly LoadedProfile _profile;
        private readonly string _source;
        /// <summary>
        /// Passed through to Services.ApplyProfile, and it also switches the title, message and
        /// button text to their restore variants.
        /// </summary>
        private readonly bool _restore;

        /// <summary>
        /// Becomes true only when Services.ApplyProfile returns without throwing a
        /// ProfileException.
        /// </summary>
        public bool Applied { get; private set; }

        public ProfileImportWindow(LoadedProfile profile, IReadOnlyList<ProfileChange> changes,
                                   string source, bool restore = false)
        {
            InitializeComponent();
            _profile = profile;
            _source = source;
            _restore = restore;

            if (restore) Title = "Letzten Stand wiederherstellen";

            ProfileMeta meta = profile.Payload.Meta;
            NameText.Text = meta.Name;
            MetaText.Text = $"{(string.IsNullOrWhiteSpace(meta.Issuer) ? "Aussteller nicht angegeben" : "Aussteller: " + meta.Issuer)} · erstellt {meta.Created:dd.MM.yyyy HH:mm} · Datei: {Path.GetFileName(source)}";
            DescText.Text = meta.Description;
            DescText.Visibility = string.IsNullOrWhiteSpace(meta.Description) ? Visibility.Collapsed : Visibility.Visible;

            // Signatur
            AppSettings settings = Services.Settings;
            string sigText, col; bool usable;
            // Valid is always usable and Tampered never is. Unknown and any other status are
            // usable only when RequireSignedProfiles is off.
            switch (profile.Status)
            {
                case SignatureStatus.Valid:
                    sigText = "✓ Signiert von " + (profile.SignerName ?? "vertrauenswürdigem Aussteller") + " – Inhalt unverändert.";
                    col = "#16A34A"; usable = true; break;
                case SignatureStatus.Unknown:
                    // Relies on Signature being set whenever the status is Unknown.
                    sigText = "⚠ Signiert, aber der Aussteller ist Ihnen nicht bekannt (Schlüssel-ID " + profile.Signature!.KeyId + "). Der Inhalt ist unverändert, doch Sie müssen dem Aussteller selbst vertrauen.";
                    col = "#D97706"; usable = !settings.RequireSignedProfiles; break;
                case SignatureStatus.Tampered:
                    sigText = "✗ Die Signatur ist ungültig – die Datei wurde verändert oder beschädigt. Nicht anwenden.";
                    col = "#DC2626"; usable = false; break;
                default:
                    sigText = "Nicht signiert. Wenden Sie nur Profile aus einer Quelle an, der Sie vertrauen.";
                    col = "#6B7280"; usable = !settings.RequireSignedProfiles; break;
            }
            // In restore mode the result is usable whatever the signature status, including
            // Tampered, because the data is a backup this PC wrote itself.
            if (restore)
            {
                sigText = "Sicherung Ihres vorherigen Zustands – von diesem PC automatisch vor dem letzten Profil erstellt.";
                col = "#2563EB"; usable = true;
            }
            // The note is added only when the profile is blocked by the signed-only setting. For
            // example, an unsigned profile with RequireSignedProfiles on gets it, while a Tampered
            // one does not.
            SigText.Text = sigText
                           + (!usable && profile.Status != SignatureStatus.Tampered && settings.RequireSignedProfiles
                                ? "\nDiese Installation akzeptiert nur Profile vertrauenswürdiger Aussteller."
                                : "");
            SigBox.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(col));
            // With zero changes the button stays disabled even for a valid signature.
            ApplyBtn.IsEnabled = usable && changes.Count > 0;

            if (restore) ApplyBtn.Content = "Wiederherstellen";
            else if (profile.Status == SignatureStatus.Unsigned || profile.Status == SignatureStatus.Unknown)
                ApplyBtn.Content = "Trotzdem anwenden";

            // The trust option appears only for a correct signature from an unknown key. Its label
            // falls back to the key ID when no issuer is given, just as Apply_Click does.
            if (profile.Status == SignatureStatus.Unknown)
            {
                TrustBox.Visibility = Visibility.Visible;
                TrustBox.Content = "Diesem Aussteller künftig vertrauen („"
                                   + (string.IsNullOrWhiteSpace(meta.Issuer) ? "Aussteller " + profile.Signature!.KeyId : meta.Issuer)
                                   + "“)";
            }

            WarnText.Text = string.Join("\n", profile.Warnings);
            WarnText.Visibility = profile.Warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // The two counts can overlap: a change that both weakens protection and is sensitive
            // is counted in each.
            int weakening = changes.Count(c => c.Weakening);
            int sensitive = changes.Count(c => c.Sensitive);
            CountText.Text = changes.Count == 0
                             ? "Keine Änderungen – dieses Profil entspricht bereits Ihren Einstellungen."
                             : $"{changes.Count} Änderung(en){(weakening > 0 ? $" · ⚠ {weakening} schwächen den Schutz" : "")}{(sensitive > 0 ? $" · 🔒 {sensitive} betreffen Zieladressen/Datenabfluss" : "")}";

            // Weakening changes sort first and sensitive ones next. A change that is both gets the
            // ⚠ marker, because that check comes first.
            Grid.ItemsSource = changes.OrderByDescending(c => c.Weakening).ThenByDescending(c => c.Sensitive)
                .Select(c => new ChangeRow(c.Weakening ? "⚠" : c.Sensitive ? "🔒" : "", c.Group, c.Label, c.Current, c.New))
                .ToList();
        }

        private void Apply_Click(object s, RoutedEventArgs e)
        {
            // TrustBox is visible only for Unknown status, so in practice this branch runs only
            // then, and only when a signature is present.
            if (TrustBox.IsChecked == true && _profile.Signature is { } sig)
            {
                string name = string.IsNullOrWhiteSpace(_profile.Payload.Meta.Issuer)
                              ? "Aussteller " + sig.KeyId
                              : _profile.Payload.Meta.Issuer!;
                // Duplicates are detected by public key, so an existing entry keeps its name. The
                // key is added before applying, and it stays in the list even if ApplyProfile
                // throws below.
                if (!Services.Settings.TrustedKeys.Any(k => k.PublicKey == sig.PublicKey))
                    Services.Settings.TrustedKeys.Add(new TrustedKey { Name = name, PublicKey = sig.PublicKey });
            }
            try
            {
                Services.ApplyProfile(_profile, _source, _restore);
                Applied = true;
                DialogResult = true;
            }
            catch (ProfileException ex)
            {
                // Only a ProfileException is caught: an error is shown, Applied stays false and
                // the window stays open.
                Ui.Error(ex.Message);
            }
        }

        private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
    }
}
