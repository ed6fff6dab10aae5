/*
 * Shows the security status from SecurityStatusService as a list of areas with health label,
 * colour and advice. It also shows a one-line summary of problems and hints, which is recorded in
 * AppState. Refresh loads only until the first successful load, and later updates come from the
 * refresh button.
 */
using System.Windows;
using System.Windows.Controls;
using SecManager.Core.Security;

namespace SecManager.App.Views;

public partial class CockpitView : UserControl, IRefreshable
{
    public CockpitView() => InitializeComponent();

    private bool _loaded;

    public void Refresh()
    {
        if (!_loaded) Refresh_Click(null!, null!);
    }

    private async void Refresh_Click(object s, RoutedEventArgs e)
    {
        // The button stays disabled until finally, so a slow check cannot be started twice.
        RefreshBtn.IsEnabled = false;
        Summary.Text = "Prüfe …";
        try
        {
            var items = await new SecurityStatusService().GetStatusAsync();
            // AdviceVisibility hides the advice line when NextStep is null.
            Items.ItemsSource = items.Select(i => new
            {
                Area = i.Area,
                Summary = i.Summary,
                Advice = i.NextStep,
                HealthLabel = HealthStyle.Label(i.Health),
                HealthColor = HealthStyle.Color(i.Health),
                AdviceVisibility = i.NextStep is null ? Visibility.Collapsed : Visibility.Visible,
            }).ToList();
            var bad = items.Count(i => i.Health == Health.Critical);
            // Warning and Unknown both count as hints. For example, 1 Critical and 2 Warning
            // give "1 Problem(e), 2 Hinweis(e)/unbekannt."
            var hints = items.Count(i => i.Health is Health.Warning or Health.Unknown);
            Summary.Text = bad + hints == 0
                ? "Alles in Ordnung."
                : $"{bad} Problem(e), {hints} Hinweis(e)/unbekannt.";
            AppState.Record("Cockpit", Summary.Text);
            // _loaded is set only after the summary is recorded, so a load that stops earlier is
            // tried again on the next Refresh.
            _loaded = true;
        }
        finally { RefreshBtn.IsEnabled = true; }
    }
}
