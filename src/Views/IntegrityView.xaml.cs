/*
 * Shows the outcome of an integrity check and edits the settings for permanent monitoring,
 * download checks, the check interval and watched folders. Checks and baseline acceptance are
 * delegated to Services.Integrity, and settings changes go to Services.Settings and then
 * Services.Monitor. _report holds the report currently on screen so Refresh can skip redrawing and
 * Baseline_Click knows which state to accept. _loading is set while LoadSettings fills the
 * controls so that Settings_Click ignores those programmatic changes.
 */
using System.Windows;
using System.Windows.Controls;
using SecManager.Core.Events;
using SecManager.Core.Integrity;

namespace SecManager.App.Views;
public partial class IntegrityView : UserControl, IRefreshable
{
    private IntegrityReport? _report;
    private bool _loading;

    /// <summary>
    /// If a report from an earlier check exists it is shown; otherwise the status line says whether
    /// a baseline exists yet.
    /// </summary>
    public IntegrityView()
    {
        InitializeComponent();
        LoadSettings();
        var last = Services.Integrity.LastReport;
        if (last != null) Show(last);
        else Status.Text = Services.Integrity.Baseline == null
            ? "Noch keine Grundlinie. Mit „Jetzt prüfen“ wird der aktuelle Zustand als Ausgangspunkt gespeichert."
            : $"Grundlinie vom {Services.Integrity.Baseline.Taken:dd.MM.yyyy HH:mm}. Noch keine Prüfung seit dem Start.";
    }

    /// <summary>
    /// The comparison is by reference, so the grids are rebuilt only when Services.Integrity holds
    /// a different report object from the one already shown.
    /// </summary>
    public void Refresh()
    {
        var r = Services.Integrity.LastReport;
        if (r != null && r != _report) Show(r);
    }

    private void LoadSettings()
    {
        _loading = true;
        var s = Services.Settings;
        MonitorBox.IsChecked = s.MonitorEnabled;
        DownloadBox.IsChecked = s.DownloadScanEnabled;
        IntervalBox.Text = s.IntegrityIntervalMinutes.ToString();
        // Setting ItemsSource to null first makes the list re-read the WatchFolders collection,
        // because assigning the same instance again would not refresh it after Add or Remove.
        Folders.ItemsSource = null;
        Folders.ItemsSource = s.WatchFolders;
        _loading = false;
    }

    private void Settings_Click(object s, RoutedEventArgs e)
    {
        // Assigning the checkboxes in LoadSettings can reach this handler, and without this guard
        // that would save the values being loaded.
        if (_loading) return;
        if ((MonitorBox.IsChecked == true || DownloadBox.IsChecked == true)
            && !Services.License.IsPro)
        {
            // Free darf prüfen, aber nicht dauerhaft überwachen.
            Services.RequirePro("Dauerhafte Überwachung und Download-Prüfung");
            // Reloading from the unchanged settings unticks the boxes the Free user just ticked.
            LoadSettings();           // Häkchen zurücksetzen
            return;
        }
        var st = Services.Settings;
        st.MonitorEnabled = MonitorBox.IsChecked == true;
        st.DownloadScanEnabled = DownloadBox.IsChecked == true;
        // Intervals below 5 minutes or non-numeric text are rejected and the box falls back to the
        // stored value. For example, "3" is rejected while "15" is stored.
        if (int.TryParse(IntervalBox.Text, out var mins) && mins >= 5)
            st.IntegrityIntervalMinutes = mins;
        else
            IntervalBox.Text = st.IntegrityIntervalMinutes.ToString();
        st.Save();
        // The monitor is restarted only after saving so that it picks up the new values.
        Services.Monitor.Restart();
    }

    private void AddFolder_Click(object s, RoutedEventArgs e)
    {
        if (!Services.RequirePro("Überwachte Ordner")) return;
        var p = Ui.PickFolder("Ordner auswählen");
        // A cancelled dialog or a folder already in the list is ignored, which keeps duplicates
        // out.
        if (p == null || Services.Settings.WatchFolders.Contains(p)) return;
        Services.Settings.WatchFolders.Add(p);
        Services.Settings.Save();
        LoadSettings();
    }

    private void RemoveFolder_Click(object s, RoutedEventArgs e)
    {
        if (Folders.SelectedItem is not string p) return;
        Services.Settings.WatchFolders.Remove(p);
        Services.Settings.Save();
        LoadSettings();
    }

    private async void Run_Click(object s, RoutedEventArgs e)
    {
        RunBtn.IsEnabled = false;
        Status.Foreground = System.Windows.Media.Brushes.Black;
        Status.Text = "Prüfe … (kann einige Sekunden dauern)";
        try
        {
            // The check runs on a thread pool thread so the window stays responsive. Show runs
            // after the await on the UI thread.
            var report = await Task.Run(() => Services.Integrity.Run());
            Show(report);
            AppState.Record("Integrität", $"{report.Changes.Count} Abweichungen, {report.Risks.Count} Risiken");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status.Text = "Prüfung fehlgeschlagen: " + ex.Message;
            Status.Foreground = System.Windows.Media.Brushes.Firebrick;
        }
        finally { RunBtn.IsEnabled = true; }
    }

    private void Show(IntegrityReport r)
    {
        _report = r;
        ChangesGrid.ItemsSource = r.Changes;
        RisksGrid.ItemsSource = r.Risks;
        ChangesTab.Header = $"Abweichungen ({r.Changes.Count})";
        RisksTab.Header = $"Risiken ({r.Risks.Count})";
        // Accepting a new baseline is offered only when an existing baseline produced at least one
        // deviation.
        BaseBtn.IsEnabled = !r.FirstRun && r.Changes.Count > 0;

        var warnings = r.Current.Warnings;
        Warnings.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The text is built even when the block is collapsed. With two warnings it has a header
        // and two lines.
        Warnings.Text = "Lücken in der Prüfung (nicht ermittelt):\n" + string.Join("\n", warnings);

        (Status.Text, Status.Foreground) = r.FirstRun
            ? ("Erste Aufnahme gespeichert. Prüfen Sie die Risiken – sie gelten unabhängig von der Grundlinie.", System.Windows.Media.Brushes.Black)
            : r.Changes.Count == 0 && r.Risks.Count == 0
                ? ($"Keine Abweichung von der Grundlinie ({r.BaselineTaken:dd.MM.yyyy HH:mm}), keine Risiken.", System.Windows.Media.Brushes.DarkGreen)
                : ($"{r.Changes.Count} Abweichung(en) von der Grundlinie, {r.Risks.Count} Risiko(en).", System.Windows.Media.Brushes.DarkOrange);
        // Gaps are appended to whichever status was chosen. Example: 2 deviations, 0 risks and 1
        // warning give the orange text plus " Prüfung hat 1 Lücke(n).".
        if (warnings.Count > 0) Status.Text += $" Prüfung hat {warnings.Count} Lücke(n).";
    }

    private void Baseline_Click(object s, RoutedEventArgs e)
    {
        if (_report == null) return;
        if (!Ui.Confirm("Der aktuelle Zustand wird als vertrauenswürdig übernommen. "
                      + "Bitte vorher alle Abweichungen geprüft haben.\nFortfahren?")) return;
        // The snapshot of the report on screen becomes the baseline, not a fresh scan.
        Services.Integrity.AcceptAsBaseline(_report.Current);
        Services.Events.Write(EventLevel.Info, "Integrität", "Grundlinie vom Nutzer neu bestätigt.");
        // The check is run again right away so the view shows the result against the new baseline.
        // Because Run_Click is async void, this method returns before that check finishes.
        Run_Click(s, e);
    }
}
