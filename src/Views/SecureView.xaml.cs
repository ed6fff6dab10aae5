/*
 * Code-behind for a WPF control with four sections: decoy files and registry keys, backup
 * generations and their settings, active response measures that can be undone, and SIEM export
 * settings. Load copies the stored settings into the edit controls once, and Refresh rebuilds
 * every status text and list from the current service state. Save handlers write the controls back
 * into Services.Settings and then call Settings.Save. Slow service calls run through Task.Run or
 * an awaited async method, and a Refresh follows so the lists match the result.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SecManager.Core;
using SecManager.Core.Backup;
using SecManager.Core.Deception;
using SecManager.Core.Export;
using SecManager.Core.Response;

namespace SecManager.App.Views;

// Ködersystem, Datensicherung, Alarmreaktion und SIEM-Export.
public partial class SecureView : UserControl
{
    /// <summary>
    /// True only while Load fills the controls; BkSave_Click is the one handler that checks it and
    /// returns early while it is set.
    /// </summary>
    private bool _loading;

    public SecureView()
    {
        InitializeComponent();
        // Load runs only here, so the edit fields keep whatever the user typed across later Loaded
        // events; those events refresh only the status texts and lists.
        Load();
        // The services outlive this view, so the handlers are removed on unload; otherwise they
        // would keep the control alive and keep refreshing it. MainWindow reuses the page, so they
        // are added on every Loaded, with a refresh for what changed meanwhile.
        Loaded += (_, _) =>
        {
            Services.Backup.Changed += OnChanged;
            Services.Response.Changed += OnChanged;
            Services.Events.Raised += OnEvent;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            Services.Backup.Changed -= OnChanged;
            Services.Response.Changed -= OnChanged;
            Services.Events.Raised -= OnEvent;
        };
    }

    /// <summary>
    /// BeginInvoke queues Refresh on the control's dispatcher thread without blocking the caller,
    /// so the service events may be raised from any thread.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Refresh);

    private void OnEvent(Core.Events.SecurityEvent e)
    {
        // Only events from these three sources trigger a refresh; every other security event is
        // ignored by this view.
        if (e.Source is "Deception" or "Sicherung" or "Reaktion") Dispatcher.BeginInvoke(Refresh);
    }

    /// <summary>
    /// The colour carries the outcome: null shows gray for neutral or in-progress text, true dark
    /// green, false firebrick.
    /// </summary>
    private static void Say(TextBlock t, string text, bool? ok)
    {
        t.Text = text;
        t.Foreground = ok switch
        {
            null => System.Windows.Media.Brushes.Gray,
            true => System.Windows.Media.Brushes.DarkGreen,
            _    => System.Windows.Media.Brushes.Firebrick,
        };
    }

    private void Load()
    {
        _loading = true;
        var b = Services.Settings.Backup;
        var export = Services.Settings.Export;
        BkEnabled.IsChecked = b.Enabled;
        BkAlert.IsChecked = b.SnapshotOnAlert;
        BkVss.IsChecked = b.UseVss;
        BkTarget.Text = b.TargetDir;
        BkSources.Items.Clear();
        foreach (var s in b.Sources) BkSources.Items.Add(s);
        BkKeep.Text = b.KeepGenerations.ToString();
        BkInterval.Text = b.IntervalHours.ToString();
        BkSize.Text = b.MaxSizeGb.ToString();

        ExpEnabled.IsChecked = export.Enabled;
        ExpJson.IsChecked = export.Json;
        ExpSyslog.IsChecked = export.Syslog;
        ExpInfo.IsChecked = export.IncludeInfo;
        ExpDir.Text = export.Directory;
        // Each combo item's Tag is compared with the stored format; when several match, the last
        // one wins.
        foreach (var item in ExpFormat.Items.OfType<ComboBoxItem>())
            if ((string)item.Tag == export.SyslogFormat) ExpFormat.SelectedItem = item;
        // An unknown or empty stored format leaves nothing selected, so the first item becomes the
        // default.
        if (ExpFormat.SelectedItem is null) ExpFormat.SelectedIndex = 0;

        NetRestore.Text = Services.Settings.Response.NetworkRestoreMinutes.ToString();
        _loading = false;
        Refresh();
    }

    /// <summary>
    /// Only status texts, lists and button states are rewritten here; the edit fields filled by
    /// Load stay untouched.
    /// </summary>
    private void Refresh()
    {
        // Ködersystem
        var canaries = Services.Canary.Items;
        // Any kind other than File is labelled as a registry entry.
        CanaryList.ItemsSource = canaries.Select(i =>
            (i.Kind == CanaryKind.File ? "Datei: " : "Registrierung: ") + i.Location).ToList();
        // Example: three decoys with monitoring switched off gives "3 Köder aktiv (Überwachung
        // aus)."
        CanaryStatus.Text = canaries.Count == 0
            ? "Keine Köder angelegt."
            : $"{canaries.Count} Köder aktiv" + (Services.Settings.Deception.Enabled ? "" : " (Überwachung aus)") + ".";
        CanaryStatus.Foreground = canaries.Count == 0 ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.DarkGreen;
        DeployBtn.Content = canaries.Count == 0 ? "Köder anlegen …" : "Fehlende Köder ergänzen …";

        // Datensicherung
        var iso = Services.Backup.Isolation();
        // The isolation description is always shown; only the prefix and colour change with
        // Separate.
        IsolationText.Text = (iso.Separate ? "Ziel getrennt vom Windows-Laufwerk: " : "Achtung: ") + iso.Description;
        IsolationText.Foreground = iso.Separate ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkOrange;

        var gens = Services.Backup.Generations;
        // Bytes are shown in MiB with one optional decimal, e.g. 1572864 bytes gives "1,5" under a
        // German culture. Kinds other than alert or scheduled show as manual, and the check column
        // shows "ja" when verified, "nein" when complete but unverified, otherwise incomplete.
        GenGrid.ItemsSource = gens.Select(g => new GenRow(
            g.Id, g.TimeUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            g.Kind == "alert" ? "Alarm" : g.Kind == "scheduled" ? "geplant" : "manuell",
            g.Files, g.Stored, (g.Bytes / 1048576.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture),
            g.Verified ? "ja" : g.Complete ? "nein" : "unvollständig",
            g.Rescue ? "★" : "")).ToList();
        // With backup on, the status is green only when LastClean returns a generation; existing
        // but unverified generations still show red.
        if (Services.Settings.Backup.Enabled)
        {
            var clean = Services.Backup.LastClean();
            Say(BkStatus, gens.Count == 0
                ? "Noch keine Sicherung."
                : $"{gens.Count} Generation(en). Letzte saubere, geprüfte Sicherung: "
                  + (clean?.TimeUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "keine")
                  + (gens.Any(g => g.Rescue) ? "" : " · Noch keine Rettungsgeneration."),
                clean is not null);
        }
        else Say(BkStatus, "Die Sicherung ist aus.", null);

        // Aktive Reaktionsmaßnahmen
        var active = Services.Response.Active;
        // Each ListBoxItem carries its measure in Tag, which Undo_Click pattern-matches to find
        // what to undo.
        ActiveList.Items.Clear();
        foreach (var m in active)
            ActiveList.Items.Add(new ListBoxItem { Content = $"{m.Time:dd.MM. HH:mm} · {m.Description}", Tag = m });
        ActiveEmpty.Visibility = active.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UndoBtn.IsEnabled = active.Count > 0;

        // SIEM
        var export = Services.Settings.Export;
        // A disabled export shows gray rather than red, since it is a chosen state and not an
        // error.
        Say(ExpStatus, export.Enabled ? "Export aktiv: " + Services.Export.Directory : "Export ist aus.", export.Enabled ? true : null);
    }

    // === Köder ===

    private async void Deploy_Click(object s, RoutedEventArgs e)
    {
        // With no configured folders, decoys go to the user's Documents and Desktop.
        var targets = Services.Settings.Deception.Folders.Count > 0
            ? Services.Settings.Deception.Folders
            : new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                 Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
        if (!Ui.Confirm("Es werden Köder-Dateien („Passwörter.xlsx“, „Kontodaten.docx“) in diesen Ordnern angelegt:\n\n" +
                        string.Join("\n", targets) + "\n\nsowie ein Köder-Schlüssel in der Registrierung (HKCU\\Software\\Zugangsdaten). " +
                        "Sie enthalten nur falsche Beispieldaten. Vorhandene Dateien werden nie überschrieben. Sie können die Köder " +
                        "jederzeit entfernen.\n\nFortfahren?"))
            return;
        // Monitoring is switched on and saved before the deployment runs, and it stays on whatever
        // Deploy returns.
        Services.Settings.Deception.Enabled = true;
        Services.Settings.Save();
        // Deploy returns counts of created files and keys plus a list of skipped targets; the
        // summary dialog appears only when something was skipped.
        var result = await Task.Run(() => Services.Canary.Deploy());
        Refresh();
        if (result.skipped.Count > 0)
            Ui.Info($"{result.files} Datei(en) und {result.keys} Schlüssel angelegt.\n\nÜbersprungen:\n" + string.Join("\n", result.skipped));
    }

    private async void CanaryCheck_Click(object s, RoutedEventArgs e)
    {
        // Check returns the touched decoys; an empty list means all are unchanged.
        var hits = await Task.Run(() => Services.Canary.Check());
        Ui.Info(hits.Count == 0 ? "Alle Köder sind unverändert." : $"{hits.Count} Köder wurden berührt. Details stehen im Ereignisprotokoll und in der Angriffserkennung.");
        Refresh();
    }

    private async void CanaryRemove_Click(object s, RoutedEventArgs e)
    {
        if (Services.Canary.Items.Count == 0) return;
        if (!Ui.Confirm("Alle noch unveränderten Köder entfernen? Bereits berührte Köder bleiben als Beweis liegen.")) return;
        var result = await Task.Run(() => Services.Canary.Remove());
        // Monitoring stays enabled only if decoys remain after Remove, for example touched ones
        // kept as evidence.
        Services.Settings.Deception.Enabled = Services.Canary.Items.Count > 0;
        Services.Settings.Save();
        Refresh();
        if (result.keptBecauseChanged.Count > 0)
            Ui.Info("Behalten, weil verändert:\n" + string.Join("\n", result.keptBecauseChanged));
    }

    // === Sicherung ===

    private void BkTarget_Click(object s, RoutedEventArgs e)
    {
        var f = Ui.PickFolder("Sicherungsziel wählen");
        if (f is not null) BkTarget.Text = f;
    }

    private void BkAdd_Click(object s, RoutedEventArgs e)
    {
        var f = Ui.PickFolder("Ordner zur Sicherung hinzufügen");
        // Duplicates are detected by exact string comparison, so two spellings of the same path
        // differing in letter case are both added.
        if (f is not null && !BkSources.Items.Contains(f)) BkSources.Items.Add(f);
    }

    private void BkRemove_Click(object s, RoutedEventArgs e)
    {
        if (BkSources.SelectedIndex >= 0) BkSources.Items.RemoveAt(BkSources.SelectedIndex);
    }

    /// <summary>
    /// All three numbers are validated before anything is written, so bad input leaves the settings
    /// object unchanged. Otherwise the form values are copied into the in-memory settings, and the
    /// caller saves them. If the user declines the empty-target warning, only Enabled is reset and
    /// the other copied values stay in memory.
    /// </summary>
    private bool ReadBackup()
    {
        // Allowed ranges: generations 2 to 50, interval 1 to 720 hours, size limit 1 to 2000 GB;
        // e.g. a keep value of "1" or "abc" fails.
        if (!int.TryParse(BkKeep.Text, out var keep) || keep < 2 || keep > 50
            || !int.TryParse(BkInterval.Text, out var hours) || hours < 1 || hours > 720
            || !int.TryParse(BkSize.Text, out var size) || size < 1 || size > 2000)
        {
            Ui.Error("Bitte gültige Zahlen eintragen: Generationen 2 bis 50, Stunden 1 bis 720, Größenlimit 1 bis 2000 GB.");
            return false;
        }
        var b = Services.Settings.Backup;
        var wasEnabled = b.Enabled;
        b.Enabled = BkEnabled.IsChecked == true;
        b.SnapshotOnAlert = BkAlert.IsChecked == true;
        b.UseVss = BkVss.IsChecked == true;
        b.TargetDir = BkTarget.Text.Trim();
        b.Sources = BkSources.Items.Cast<string>().ToList();
        b.KeepGenerations = keep;
        b.IntervalHours = hours;
        b.MaxSizeGb = size;

        // The warning appears only when backup switches from off to on; an already enabled backup
        // with an empty target is not asked about again.
        if (b.Enabled && !wasEnabled && b.TargetDir.Length == 0 &&
            !Ui.Confirm("Es ist kein Zielordner gewählt. Die Sicherung läge dann im Datenordner auf dem Windows-Laufwerk und wäre " +
                        "bei einer Kompromittierung nicht geschützt. Trotzdem aktivieren?"))
        {
            b.Enabled = false;
            return false;
        }
        return true;
    }

    private void BkSave_Click(object s, RoutedEventArgs e)
    {
        // The _loading guard stops a save from running while Load is still filling the controls.
        if (_loading || !ReadBackup()) return;
        Services.Settings.Save();
        Services.Backup.Start();
        Refresh();
        // This comes after Refresh because Refresh overwrites BkStatus.
        Say(BkStatus, "Gespeichert.", true);
    }

    private async void BkNow_Click(object s, RoutedEventArgs e)
    {
        // The form is validated and saved before the manual run; invalid input or a declined
        // warning aborts it.
        if (!ReadBackup()) return;
        Services.Settings.Save();
        // The button stays disabled while the run is awaited, which blocks a second start; the
        // finally block re-enables it and refreshes even after an exception.
        BkNowBtn.IsEnabled = false;
        Say(BkStatus, "Sicherung läuft …", null);
        try
        {
            // A null result means the run could not start or complete, as the status text
            // explains; it is not an exception.
            var gen = await Services.Backup.RunAsync("manual", "vom Benutzer ausgelöst");
            Say(BkStatus, gen is null ? "Sicherung nicht möglich (läuft bereits, Quelle oder Ziel nicht erreichbar). Details im Ereignisprotokoll."
                : $"Fertig: {gen.Files} Dateien, {gen.Stored} neu oder geändert.", gen is not null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Say(BkStatus, "Sicherung fehlgeschlagen: " + ex.GetType().Name, false);
        }
        finally { BkNowBtn.IsEnabled = true; Refresh(); }
    }

    private async void BkVerify_Click(object s, RoutedEventArgs e)
    {
        Say(BkStatus, "Prüfung läuft …", null);
        // The status is green only with at least one result and every result Ok; an empty list is
        // shown in firebrick.
        var results = await Task.Run(() => Services.Backup.VerifyAll());
        Say(BkStatus, results.Count == 0 ? "Keine Sicherung zum Prüfen."
            : results.All(r => r.Ok) ? $"{results.Count} Generation(en) geprüft: alles in Ordnung."
            : $"Achtung: {results.Count(r => !r.Ok)} Generation(en) beschädigt oder verändert. Details im Ereignisprotokoll.",
            results.Count > 0 && results.All(r => r.Ok));
        Refresh();
    }

    /// <summary>
    /// Returns null when nothing or no GenRow is selected, which the restore, pin and rescue
    /// handlers turn into a prompt.
    /// </summary>
    private string? SelectedGen() => (GenGrid.SelectedItem as GenRow)?.Id;

    private async void BkRestore_Click(object s, RoutedEventArgs e)
    {
        var id = SelectedGen();
        if (id is null) { Ui.Info("Bitte eine Generation in der Liste auswählen."); return; }
        var dest = Ui.PickFolder("Zielordner für die Wiederherstellung wählen");
        if (dest is null) return;
        try
        {
            // The returned folder may differ from the chosen destination and is the one shown and
            // opened.
            var (count, folder) = await Task.Run(() => Services.Backup.RestoreToFolder(id, dest));
            Say(BkStatus, $"{count} Dateien wiederhergestellt nach {folder}. Vorhandenes wurde nicht überschrieben.", true);
            Ui.Reveal(folder);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Say(BkStatus, "Wiederherstellung nicht möglich: " + ex.Message, false);
        }
    }

    private void BkPin_Click(object s, RoutedEventArgs e)
    {
        var id = SelectedGen();
        if (id is null) { Ui.Info("Bitte eine Generation in der Liste auswählen."); return; }
        // PinRescue returns false when the generation cannot be pinned; the message names
        // incompleteness as the reason.
        var pinned = Services.Backup.PinRescue(id);
        Say(BkStatus, pinned ? "Als Rettungsgeneration festgelegt; sie wird nie automatisch gelöscht."
            : "Nur vollständige Generationen lassen sich festlegen.", pinned);
    }

    private async void BkRescue_Click(object s, RoutedEventArgs e)
    {
        var id = SelectedGen();
        if (id is null) { Ui.Info("Bitte eine Generation in der Liste auswählen."); return; }
        var dest = Ui.PickFolder("Ziel der Rettungskopie wählen (z. B. USB-Laufwerk)");
        if (dest is null) return;
        Say(BkStatus, "Rettungskopie wird angelegt …", null);
        try
        {
            var folder = await Task.Run(() => Services.Backup.ExportRescueCopy(id, dest));
            Say(BkStatus, "Rettungskopie angelegt: " + folder + ". Laufwerk jetzt abziehen und sicher aufbewahren.", true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Say(BkStatus, "Rettungskopie nicht möglich: " + ex.Message, false);
        }
    }

    // === Reaktion ===

    private async void Undo_Click(object s, RoutedEventArgs e)
    {
        // The property pattern requires the selected item to be a ListBoxItem whose Tag holds an
        // ActiveMeasure.
        if (ActiveList.SelectedItem is not ListBoxItem { Tag: ActiveMeasure m }) { Ui.Info("Bitte eine Maßnahme auswählen."); return; }
        // Undoing a program block or network cut needs administrator rights, so the user is warned
        // about the Windows prompt.
        var elevated = m.Stage is ResponseStage.NetzwerkProgramm or ResponseStage.Netzwerk;
        if (!Ui.Confirm("Zurücknehmen: " + m.Description + (elevated ? "\n\nDazu erscheint die Windows-Rückfrage (Administratorrechte)." : "") + "\n\nFortfahren?"))
            return;
        // The undo is recorded with the current Windows user name, and its result message is shown
        // green or red by Ok.
        var result = await Task.Run(() => Services.Response.Undo(m.Id, Environment.UserName));
        Say(ActiveStatus, result.Message, result.Ok);
        Refresh();
    }

    private void NetSave_Click(object s, RoutedEventArgs e)
    {
        // Zero is accepted, and the upper bound is 240 minutes.
        if (!int.TryParse(NetRestore.Text, out var minutes) || minutes < 0 || minutes > 240)
        {
            Ui.Error("Bitte 0 bis 240 Minuten eintragen.");
            return;
        }
        Services.Settings.Response.NetworkRestoreMinutes = minutes;
        Services.Settings.Save();
        Say(ActiveStatus, "Gespeichert.", true);
    }

    // === SIEM ===

    private void ExpDir_Click(object s, RoutedEventArgs e)
    {
        var f = Ui.PickFolder("Exportordner wählen");
        if (f is not null) ExpDir.Text = f;
    }

    private void ExpSave_Click(object s, RoutedEventArgs e)
    {
        var export = Services.Settings.Export;
        export.Enabled = ExpEnabled.IsChecked == true;
        export.Json = ExpJson.IsChecked == true;
        export.Syslog = ExpSyslog.IsChecked == true;
        export.IncludeInfo = ExpInfo.IsChecked == true;
        export.Directory = ExpDir.Text.Trim();
        // Falls back to "rfc5424" when nothing is selected or the Tag is not a string.
        export.SyslogFormat = (ExpFormat.SelectedItem as ComboBoxItem)?.Tag as string ?? "rfc5424";
        Services.Settings.Save();
        Refresh();
    }

    private void ExpOpen_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Creating the directory first lets the shell open it even before any export has
            // written there; it does nothing if the folder exists.
            Directory.CreateDirectory(Services.Export.Directory);
            // UseShellExecute opens the folder with the shell's default handler; the returned
            // Process, possibly null, is disposed at once.
            Process.Start(new ProcessStartInfo(Services.Export.Directory) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            Ui.Error("Ordner nicht zugänglich.");
        }
    }
}
