/*
 * Shows the Business-only compliance check: the score card, the active policy and a grid of
 * checks. The content comes either from the last stored report or, before any check, from a
 * catalog preview. Run_Click computes a report off the UI thread and displays it. The export
 * handlers write that last report as HTML or CSV. Policy export and import save or replace
 * Services.Policy, and an import immediately triggers a new check. License changes re-run Refresh
 * on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SecManager.Core.Compliance;
using Microsoft.Win32;

namespace SecManager.App.Views;

public partial class ComplianceView : UserControl, IRefreshable
{
    public ComplianceView()
    {
        InitializeComponent();
        Services.License.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    /// <summary>Beim Öffnen der Seite anzeigen: nur die letzte Prüfung – nichts ist schweigsam aktiv.</summary>
    public void Refresh()
    {
        // Without a Business license a stored report is not shown, and the catalog preview appears
        // instead.
        if (Services.License.IsBusiness && Services.Compliance.LastReport is { } last)
            Show(last);
        else
            ShowEmpty();
    }

    private void ShowEmpty()
    {
        var premium = Services.License.IsBusiness;
        ScoreCard.Background = Brush("#6B7280", "#4B5563");
        ScoreText.Text = premium ? "–" : "Premium";
        ScoreSub.Text = premium ? "noch nicht geprüft" : "Compliance ist Premium";
        // For users without Business the grid is disabled, so its check toggles cannot change the
        // policy.
        Grid.IsEnabled = premium;
        PolicyText.Text = "Richtlinie: " + Services.Policy.Name + (Services.PolicyManaged ? " (zentral vorgegeben)" : "");
        ImportBtn.IsEnabled = !Services.PolicyManaged;
        // Die Katalog-Vorschau zeigt, welche Punkte geprüft werden – das Ergebnis kommt vom Prüfen.
        Grid.ItemsSource = ComplianceService.Catalog
            .Select(d => new CheckRow(new CheckResult(d, CheckStatus.Unknown, "Noch nicht geprüft."), () => { }))
            .ToList();
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (!Services.RequireBusiness("Compliance-Prüfung")) return;
        RunBtn.IsEnabled = false;
        ScoreSub.Text = "prüfe …";
        try
        {
            // RunCompliance runs on the thread pool so the UI stays responsive. A null report
            // returns early, and finally still re-enables the button.
            var report = await Task.Run(() => Services.RunCompliance());
            if (report is null) return;
            Show(report);
            AppState.Record("Compliance", $"{report.Score} %");
        }
        finally
        {
            RunBtn.IsEnabled = true;
        }
    }

    private void Show(ComplianceReport r)
    {
        // With these thresholds a score of 92 is green, 85 is amber and 60 is red. With no known
        // results (Known 0) the card is grey and shows a dash instead of the score.
        var good = r.Score >= 90;
        var ok = r.Score >= 70;
        ScoreCard.Background = r.Known == 0 ? Brush("#6B7280", "#4B5563")
                              : good ? Brush("#16A34A", "#15803D")
                              : ok ? Brush("#F59E0B", "#D97706")
                              : Brush("#EF4444", "#B91C1C");
        ScoreText.Text = r.Known == 0 ? "–" : r.Score + " %";
        ScoreSub.Text = $"{r.Failed} nicht erfüllt · {r.UnknownCount} unbekannt";
        PolicyText.Text = "Richtlinie: " + r.PolicyName
            + (Services.PolicyManaged ? " (zentral vorgegeben, nicht änderbar)" : "")
            + $" · geprüft {r.Time:dd.MM.yyyy HH:mm}";
        ImportBtn.IsEnabled = !Services.PolicyManaged;

        Grid.IsEnabled = true;
        // Rows get an empty callback, so toggling a check saves the policy but does not recompute
        // the shown report.
        Grid.ItemsSource = r.Results.Select(x => new CheckRow(x, () => { })).ToList();
    }

    private static System.Windows.Media.Brush Brush(string from, string to)
    {
        var b = new System.Windows.Media.LinearGradientBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(from),
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(to), 45);
        // Freezing makes the brush immutable, which lets WPF share it and skip change tracking.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Returns null after a failed license check, or with a message when no report exists yet.
    /// Callers stop on null.
    /// </summary>
    private ComplianceReport? RequireReport(string feature)
    {
        if (!Services.RequireBusiness(feature)) return null;
        if (Services.Compliance.LastReport is null)
        {
            Ui.Info("Bitte zuerst „Jetzt prüfen“ ausführen.");
            return null;
        }
        return Services.Compliance.LastReport;
    }

    private void Html_Click(object s, RoutedEventArgs e) =>
        Export("Bericht (HTML)", "HTML (*.html)|*.html", "Compliance-Bericht.html", ComplianceService.ToHtml);

    private void Csv_Click(object s, RoutedEventArgs e) =>
        Export("Bericht (CSV)", "CSV (*.csv)|*.csv", "Compliance-Bericht.csv", ComplianceService.ToCsv);

    private void Export(string feature, string filter, string name, Func<ComplianceReport, string, string> render)
    {
        var report = RequireReport(feature);
        if (report is null) return;
        var dlg = new SaveFileDialog { Filter = filter, FileName = name };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The renderer gets the report and this machine's name, and the UTF-8 encoding is
            // created with a byte-order mark. Only IO and access errors are caught and shown, and
            // any other exception escapes.
            File.WriteAllText(dlg.FileName, render(report, Environment.MachineName), new UTF8Encoding(true));
            Ui.Info("Gespeichert: " + dlg.FileName);
            Ui.Reveal(dlg.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.Error("Speichern nicht möglich: " + ex.Message);
        }
    }

    private void ExportPolicy_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequireBusiness("Richtlinie exportieren")) return;
        var dlg = new SaveFileDialog { Filter = "Richtlinie (*.json)|*.json", FileName = "sec-richtlinie.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Writes the current in-memory policy, including any checks switched off in the grid.
            Services.Policy.Save(dlg.FileName);
            Ui.Info("Richtlinie gespeichert. Auf anderen PCs importieren oder unter PolicyPath "
                    + "(settings.json) zentral bereitstellen.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.Error("Speichern nicht möglich: " + ex.Message);
        }
    }

    private void ImportPolicy_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequireBusiness("Richtlinie importieren")) return;
        var dlg = new OpenFileDialog { Filter = "Richtlinie (*.json)|*.json" };
        if (dlg.ShowDialog() != true) return;
        // The loaded policy replaces the shared one and is persisted, and a fresh check then runs
        // against it. Run_Click repeats the Business check.
        Services.Policy = CompliancePolicy.Load(dlg.FileName);
        Services.SavePolicy();
        Run_Click(null!, null!);
    }
}
