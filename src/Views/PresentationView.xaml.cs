/*
 * Lets the user edit presentation profiles (a name, a list of document and program paths, and two
 * option flags), keeps them in profiles.json under AppState.DataDir via ProfileStore, and starts
 * or ends a presentation through PresentationService. Selecting a profile copies its values into
 * the editor controls. Editing copies them back and saves the whole profile list. Starting a
 * presentation turns on the app-wide presentation do-not-disturb flag and records the unread
 * notification count. Ending it uses that count to report how many notifications arrived in
 * between.
 */
using Microsoft.Win32;
using SecManager.Core.Notifications;
using SecManager.Core.Presentation;

namespace SecManager.App.Views;

public partial class PresentationView : System.Windows.Controls.UserControl
{
    private readonly ProfileStore _store = new(System.IO.Path.Combine(AppState.DataDir, "profiles.json"));
    private readonly PresentationService _service = new();
    private readonly List<PresentationProfile> _profiles;
    /// <summary>
    /// True while this code fills controls or rebinds the list itself, so that Save_Event ignores
    /// the change events this raises instead of writing half-loaded values back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Unread notification count taken at start. End_Click subtracts it from the current count.
    /// </summary>
    private int _unreadAtStart;

    public PresentationView()
    {
        InitializeComponent();
        _profiles = _store.Load();
        // An empty store gets one default profile, so index 0 always has something to select. That
        // profile is only written to disk on the first save.
        if (_profiles.Count == 0)
            _profiles.Add(new PresentationProfile { Name = "Standard-Meeting" });
        List.ItemsSource = _profiles;
        List.SelectedIndex = 0;
    }

    private PresentationProfile? Current => List.SelectedItem as PresentationProfile;

    private void BindItems()
    {
        // Clearing the source first makes the control rebuild its rows even though the same
        // collection instance is assigned again.
        Items.ItemsSource = null;
        Items.ItemsSource = Current?.Items;
    }

    private void List_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Editor.IsEnabled = Current is not null;
        if (Current is null) return;
        _loading = true;
        NameBox.Text = Current.Name;
        BindItems();
        MinBox.IsChecked = Current.MinimizeOtherWindows;
        CheckDocumentsBox.IsChecked = Current.CheckDocumentsForSensitiveContent;
        _loading = false;
    }

    private void Save_Event(object s, System.Windows.RoutedEventArgs e)
    {
        // Skips events raised while the editor is being filled, and skips them when no profile is
        // selected.
        if (_loading || Current is null) return;
        Current.Name = NameBox.Text;
        Current.MinimizeOtherWindows = MinBox.IsChecked == true;
        Current.CheckDocumentsForSensitiveContent = CheckDocumentsBox.IsChecked == true;
        Persist();
    }

    private void Persist()
    {
        // Rebinding the profile list makes a changed name visible. The old index is restored, with
        // _loading set around it.
        var index = List.SelectedIndex;
        _loading = true;
        List.ItemsSource = null;
        List.ItemsSource = _profiles;
        List.SelectedIndex = index;
        _loading = false;
        _store.Save(_profiles);
    }

    private void New_Click(object s, System.Windows.RoutedEventArgs e)
    {
        _profiles.Add(new PresentationProfile());
        Persist();
        // Selects the new profile only after Persist's rebind, so it becomes Current and is loaded
        // into the editor.
        List.SelectedIndex = _profiles.Count - 1;
    }

    private void Delete_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (Current is null) return;
        if (!Ui.Confirm($"Profil „{Current.Name}“ löschen?")) return;
        _profiles.Remove(Current);
        Persist();
        List.SelectedIndex = 0;
    }

    private void AddDoc(object s, System.Windows.RoutedEventArgs e)
    {
        foreach (var f in Ui.PickFiles("Dokumente wählen"))
            AddItem(f);
    }

    private void AddApp(object s, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Programme (*.exe)|*.exe" };
        if (dialog.ShowDialog() == true) AddItem(dialog.FileName);
    }

    private void AddItem(string path)
    {
        if (Current is null) return;
        Current.Items.Add(path);
        BindItems();
        // Saves directly without Persist because only the item list changed, not anything the
        // profile list displays.
        _store.Save(_profiles);
    }

    private void RemoveItem(object s, System.Windows.RoutedEventArgs e)
    {
        // Requires both a selected profile and a selected string item, otherwise it does nothing.
        if (Current is not { } profile || Items.SelectedItem is not string item) return;
        profile.Items.Remove(item);
        BindItems();
        _store.Save(_profiles);
    }

    private void Start_Click(object s, System.Windows.RoutedEventArgs e)
    {
        // Checks the paid-feature gate before the profile and confirmation dialog are even looked
        // at.
        if (!Services.RequirePro("Präsentationsmodus")) return;
        if (Current is not { } profile) return;
        var itemList = string.Join("\n", profile.Items.Select(System.IO.Path.GetFileName));
        if (!Ui.Confirm($"Profil „{profile.Name}“ starten?\n\n{itemList}" +
            (profile.MinimizeOtherWindows ? "\n\nAndere Fenster werden minimiert." : ""))) return;

        var report = _service.Start(profile);
        // The snapshot is taken after the service has started the items and before do-not-disturb
        // is enabled.
        _unreadAtStart = Services.Notifications.Unread;
        Services.PresentationDnd = true;

        StartBtn.IsEnabled = false;
        EndBtn.IsEnabled = true;
        Report.Text = $"{report.Started.Count} Element(e) gestartet.";
        if (report.Failed.Count > 0)
            Report.Text += "\n⚠ Fehlgeschlagen:\n" + string.Join("\n", report.Failed);
        if (report.SensitiveFindings.Count > 0)
        {
            // Only the first 8 findings are listed, while the message states the total count.
            Report.Text += $"\n⚠ {report.SensitiveFindings.Count} mögliche sensible Inhalte in Dokumenten – vor dem Teilen prüfen:\n" +
                string.Join("\n", report.SensitiveFindings.Take(8).Select(f => $"  {System.IO.Path.GetFileName(f.File)}, Zeile {f.Line}: {f.Kind} {f.Preview}"));
        }
        else if (profile.CheckDocumentsForSensitiveContent)
        {
            Report.Text += "\nKeine sensiblen Inhalte in Textdokumenten gefunden (Office/PDF werden noch nicht geprüft).";
        }
        AppState.Record("Präsentationsmodus", $"Profil „{profile.Name}“ gestartet");
    }

    private void End_Click(object s, System.Windows.RoutedEventArgs e)
    {
        _service.End();
        Services.PresentationDnd = false;
        // For example, 3 unread at start and 7 at end gives 4, which triggers one after-meeting
        // notification. A difference of zero or less produces none.
        var during = Services.Notifications.Unread - _unreadAtStart;
        if (during > 0)
        {
            Services.Notifications.Notify("after-meeting", NotifyKind.AfterMeeting,
                SecManager.Core.Events.EventLevel.Info, "Meeting beendet",
                $"{during} Mitteilung(en) sind während der Präsentation eingegangen.", "Mitteilungen",
                TimeSpan.FromSeconds(5), null);
        }
        StartBtn.IsEnabled = true;
        EndBtn.IsEnabled = false;
        Report.Text = "Beendet. Fenster wiederhergestellt.";
    }
}
