/*
 * Shows the active licence edition, builds one card per plan, and activates, loads or removes a
 * licence through Services.License. The constructor subscribes Refresh to the licence's Changed
 * event and then draws the plans and the current state once. Activating from a file reuses the
 * same path as typing a code: the file text goes into CodeBox, and then Activate_Click runs.
 */
using System.Windows;
using System.Windows.Controls;
using SecManager.Core.Licensing;

namespace SecManager.App.Views;
public partial class LicenseView : UserControl, IRefreshable
{
    public LicenseView()
    {
        InitializeComponent();
        // BeginInvoke queues Refresh on this control's dispatcher, so the UI is updated on its own
        // thread whichever thread raises Changed.
        Services.License.Changed += () => Dispatcher.BeginInvoke(Refresh);
        DeviceText.Text = "Geräte-Kennung dieses PCs (für Pro-Lizenzen): " + Services.License.DeviceIdentifier;
        BuildPlans();
        Refresh();
    }

    /// <summary>
    /// Each edition gets a title, a detail text and a gradient. The expiry part appears only when
    /// Expires is non-empty. Only Business shows the licence state Id, and the Free text shows
    /// LastError instead of the default hint when activation failed.
    /// </summary>
    public void Refresh()
    {
        var lic = Services.License;
        var (title, detail, brush) = lic.Edition switch
        {
            Edition.Business => ("Business/Server",
                "Alle Funktionen sind freigeschaltet. " +
                $"Lizenznehmer: {lic.Customer}" +
                (lic.Expires.Length > 0 ? $" · gültig bis {lic.Expires}" : "") +
                $" · Kennung {lic.State.Id}",
                Brush("#16A34A", "#15803D")),
            Edition.Pro => ("Pro/Mobile",
                "Erweiterte Schutzmechanismen sind freigeschaltet. " +
                $"Lizenznehmer: {lic.Customer}" +
                (lic.Expires.Length > 0 ? $" · gültig bis {lic.Expires}" : "") +
                ". Serverfunktionen sind nicht enthalten.",
                Brush("#2563EB", "#1D4ED8")),
            _ => ("Free",
                lic.LastError.Length > 0
                    ? "Die Lizenz wurde nicht angenommen: " + lic.LastError
                    : "Die Free-Lizenz ist automatisch seit der Installation aktiv, es ist nichts einzugeben. " +
                      "Für Pro oder Business tragen Sie unten eine Lizenz ein.",
                Brush("#6B7280", "#4B5563")),
        };
        EditionText.Text = title;
        EditionDetail.Text = detail;
        StatusCard.Background = brush;
        // Removal is offered only for a paid edition that also has a token.
        RemoveBtn.IsEnabled = lic.Edition != Edition.Free && lic.Token != null;
    }

    private void BuildPlans()
    {
        // The cards are added in the fixed order Free, Pro, Business. "Card" and "Accent" must
        // resolve as resources, since FindResource throws when a key is missing.
        foreach (var tier in new[] { Tiers.Free, Tiers.Pro, Tiers.Business })
        {
            var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12) };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = tier.Name + " – " + tier.Price,
                FontWeight = FontWeights.SemiBold,
                FontSize = 16,
                Foreground = tier.Id == "free" ? System.Windows.Media.Brushes.Gray : (System.Windows.Media.Brush)FindResource("Accent"),
                Margin = new Thickness(0, 0, 0, 4),
            });
            panel.Children.Add(new TextBlock
            {
                Text = tier.Audience, TextWrapping = TextWrapping.Wrap, Opacity = .85,
                Margin = new Thickness(0, 0, 0, 8),
            });
            // Each feature goes on its own line with a check mark in front, so three features give
            // three lines.
            panel.Children.Add(new TextBlock
            {
                Text = string.Join("\n", System.Linq.Enumerable.Select(tier.Features, f => "✓ " + f)),
                TextWrapping = TextWrapping.Wrap, LineHeight = 22,
            });
            // The "not included" line is left out when the tier lists nothing there.
            if (tier.NotIncluded.Length > 0)
                panel.Children.Add(new TextBlock
                {
                    Text = "Nicht enthalten: " + string.Join("; ", tier.NotIncluded),
                    TextWrapping = TextWrapping.Wrap, Opacity = .65, Margin = new Thickness(0, 8, 0, 0),
                });
            // Only the Business card gets the seat-based price list, one "seats: price" line per
            // entry.
            if (tier.Id == "business")
            {
                panel.Children.Add(new TextBlock
                {
                    Text = string.Join("\n", System.Linq.Enumerable.Select(Tiers.BusinessPrices, p => p.Seats + ": " + p.Price)),
                    TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 10, 0, 0),
                });
            }
            card.Child = panel;
            PlansPanel.Children.Add(card);
        }
    }

    private static System.Windows.Media.Brush Brush(string from, string to)
    {
        // Both strings must be colour strings that ColorConverter can parse. The gradient runs
        // from the first colour to the second at a 45 degree angle.
        var b = new System.Windows.Media.LinearGradientBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(from),
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(to), 45);
        // Freezing makes the brush read-only, which lets WPF skip change tracking for it.
        b.Freeze();
        return b;
    }

    private void Activate_Click(object s, RoutedEventArgs e)
    {
        // The raw box text is passed on, and on failure Services.License provides the message that
        // is shown.
        var (ok, message) = Services.License.Activate(CodeBox.Text);
        if (ok)
        {
            Message.Text = $"Lizenz aktiviert: {Services.License.Edition}.";
            Message.Foreground = System.Windows.Media.Brushes.DarkGreen;
            // The code is cleared only on success, so a rejected code stays in the box where it
            // can be corrected.
            CodeBox.Clear();
        }
        else
        {
            Message.Text = message;
            Message.Foreground = System.Windows.Media.Brushes.Firebrick;
        }
        // Refresh runs in both cases so the status card shows the outcome of the attempt.
        Refresh();
    }

    private void Load_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "NEMESIS-Lizenz (*.nemlic;*.txt)|*.nemlic;*.txt|Alle Dateien (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Trim removes surrounding whitespace and line breaks from the file before the text
            // goes through the same activation path as typed input.
            CodeBox.Text = System.IO.File.ReadAllText(dlg.FileName).Trim();
            Activate_Click(s, e);
        }
        catch (IOException) { Message.Text = "Die Datei konnte nicht gelesen werden."; Message.Foreground = System.Windows.Media.Brushes.Firebrick; }
    }

    private void Remove_Click(object s, RoutedEventArgs e)
    {
        if (!Ui.Confirm("Die Lizenz von diesem Rechner entfernen? Es gilt dann wieder die kostenlose Free-Version.")) return;
        Services.License.Remove();
        Message.Text = "Lizenz entfernt.";
        Message.Foreground = System.Windows.Media.Brushes.Black;
    }
}
