/*
 * Lists up to 300 recent log events in a grid, optionally without Info entries, and reloads
 * whenever a new event is raised.
 */
namespace SecManager.App.Views;

public partial class EventsView : System.Windows.Controls.UserControl, IRefreshable
{
    public EventsView()
    {
        InitializeComponent();
        // BeginInvoke queues Refresh on this control's UI thread, so the grid is only touched
        // there, whatever thread raises the event.
        Services.Events.Raised += _ => Dispatcher.BeginInvoke(Refresh);
    }

    public void Refresh()
    {
        var all = Services.Events.Recent(300);
        Grid.ItemsSource = HideInfo.IsChecked == true
            ? all.Where(e => e.Level != SecManager.Core.Events.EventLevel.Info).ToList()
            : all;
    }

    private void Filter_Click(object s, System.Windows.RoutedEventArgs e) => Refresh();

    private void Open_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (System.IO.File.Exists(Services.Events.Path))
            Ui.Reveal(Services.Events.Path);
        else
            Ui.Info("Es wurde noch nichts protokolliert.");
    }
}
