/*
 * Shows and edits the autopilot settings and its decision log. Refresh copies
 * Services.Settings.Autopilot into the controls and rebuilds the status line and grid from
 * Services.Autopilot. Save_Click writes the controls back, saves, restarts the autopilot and
 * refreshes. The run, pause and undo buttons call the service directly and then refresh, and the
 * service's Changed event also leads to a refresh.
 */
using System.Windows;
using System.Windows.Controls;
using SecManager.Core.Ai;
using SecManager.Core.Autopilot;

namespace SecManager.App.Views;

/// <summary>Eigenschaften eines Protokolleintrags.</summary>
public sealed record DecisionRow(string Id, string Time, string Mode, string Action, string Target, string Result, bool CanUndo);

public partial class AutopilotView : UserControl, IRefreshable
{
    public AutopilotView()
    {
        InitializeComponent();
        // The handler queues Refresh on this control's Dispatcher, so the controls are touched
        // only on the UI thread, whichever thread raises Changed.
        Services.Autopilot.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    private bool _loading;

    public void Refresh()
    {
        var set = Services.Settings.Autopilot;
        _loading = true;
        ModeOff.IsChecked = set.Mode == AutopilotMode.Off;
        ModeObserve.IsChecked = set.Mode == AutopilotMode.Observe;
        ModeActive.IsChecked = set.Mode == AutopilotMode.Active;
        // Maps the stored level to the three-item box: a stored 5 clamps to 3 and selects index 2,
        // and a stored 0 clamps to 1 and selects index 0.
        LevelBox.SelectedIndex = Math.Clamp(set.Level, 1, 3) - 1;
        RuleSig.IsChecked = set.KeepSignatures;
        RuleScan.IsChecked = set.DailyScan;
        RuleQuar.IsChecked = set.QuarantineMalware;
        RuleStop.IsChecked = set.StopSuspiciousProcesses;
        RuleBlock.IsChecked = set.BlockPrograms;
        RuleNet.IsChecked = set.IsolateNetwork;
        RuleHarden.IsChecked = set.Harden;
        RuleBackup.IsChecked = set.KeepBackupFresh;
        // This is skipped while the box has focus, so a refresh from the Changed event does not
        // overwrite a value the user is typing.
        if (!MaxBox.IsFocused) MaxBox.Text = set.MaxActionsPerHour.ToString();
        _loading = false;

        var svc = Services.Autopilot;
        // Take an empty service status, Active mode, no ConsentAt and 3 of 12 actions: the line
        // shows "bereit", the count 3/12 and the hint that without consent the autopilot only
        // observes.
        StatusText.Text = "Zustand: " + (svc.StatusText.Length > 0 ? svc.StatusText : (set.Mode == AutopilotMode.Off ? "Aus" : "bereit"))
                          + (svc.LastCycle is { } last ? $" · letzter Zyklus {last:HH:mm}" : "")
                          + $" · Maßnahmen in der letzten Stunde: {svc.ActionsLastHour}/{set.MaxActionsPerHour}"
                          + (set.Mode == AutopilotMode.Active && set.ConsentAt is null ? " · ohne Zustimmung nur Beobachten" : "")
                          + (set.PausedUntil is { } p && p > DateTime.Now ? $" · pausiert bis {p:HH:mm}" : "");

        // Lists at most 200 decisions. A row is undoable only if its decision has an UndoKind and
        // has not already been undone.
        Grid.ItemsSource = svc.Decisions.Take(200).Select(d => new DecisionRow(
            d.Id, d.Time.ToString("dd.MM. HH:mm"), d.Mode,
            d.Action + (d.Undone ? " (zurückgenommen)" : ""), d.Target, d.Result,
            d.UndoKind is not null && !d.Undone)).ToList();
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        var set = Services.Settings.Autopilot;
        var newMode = ModeActive.IsChecked == true ? AutopilotMode.Active : ModeObserve.IsChecked == true ? AutopilotMode.Observe : AutopilotMode.Off;
        // Any mode other than Off needs RequirePro to return true; otherwise the method returns
        // before any setting changes.
        if (newMode != AutopilotMode.Off && !Services.RequirePro("Autopilot")) return;
        // Consent is asked only while ConsentAt is empty. Declining reloads the saved settings
        // into the controls and saves nothing.
        if (newMode == AutopilotMode.Active && set.ConsentAt is null)
        {
            if (!Ui.Confirm(
                "Autopilot im aktiven Modus (EXPERIMENTELL)\n\n" +
                "Der Autopilot darf dann ohne Rückfrage handeln: Signaturen laden, Dateien in die Quarantäne verschieben, " +
                "auffällige Programme anhalten und – je nach Stufe – Verbindungen blockieren oder das Netzwerk trennen. " +
                "Alle Maßnahmen werden protokolliert und lassen sich zurücknehmen, aber Fehlentscheidungen sind möglich " +
                "(zum Beispiel ein Fehlalarm bei einer harmlosen Datei).\n\nMöchten Sie den aktiven Modus einschalten?"))
            { Refresh(); return; }
            set.ConsentAt = DateTime.Now;
        }
        set.Mode = newMode;
        // SelectedIndex is -1 when nothing is selected, and Max turns that into level 1.
        set.Level = Math.Max(1, LevelBox.SelectedIndex + 1);
        set.KeepSignatures = RuleSig.IsChecked == true;
        set.DailyScan = RuleScan.IsChecked == true;
        set.QuarantineMalware = RuleQuar.IsChecked == true;
        set.StopSuspiciousProcesses = RuleStop.IsChecked == true;
        set.BlockPrograms = RuleBlock.IsChecked == true;
        set.IsolateNetwork = RuleNet.IsChecked == true;
        set.Harden = RuleHarden.IsChecked == true;
        set.KeepBackupFresh = RuleBackup.IsChecked == true;
        // Non-numeric text falls back to 12, and numbers clamp to 1..100, so 250 becomes 100 and 0
        // becomes 1.
        set.MaxActionsPerHour = int.TryParse(MaxBox.Text, out var mx) ? Math.Clamp(mx, 1, 100) : 12;
        Services.Settings.Save();
        Services.Autopilot.Restart();
        Refresh();
    }

    private async void Run_Click(object s, RoutedEventArgs e)
    {
        // The button stays disabled for the whole Tick, so repeated clicks cannot start
        // overlapping manual runs. The finally block re-enables it and refreshes even when Tick
        // throws.
        RunBtn.IsEnabled = false;
        try { await Services.Autopilot.Tick(); }
        finally { RunBtn.IsEnabled = true; Refresh(); }
    }

    private void Pause_Click(object s, RoutedEventArgs e)
    {
        Services.Autopilot.Pause(TimeSpan.FromHours(1));
        Refresh();
    }

    private void Undo_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not DecisionRow row) { UndoMsg.Text = "Bitte erst einen Eintrag auswählen."; return; }
        if (!row.CanUndo) { UndoMsg.Text = "Diese Maßnahme lässt sich nicht zurücknehmen."; return; }
        // The service's message is shown whatever the outcome, and the grid is then rebuilt from
        // the service's decisions.
        var res = Services.Autopilot.Undo(row.Id);
        UndoMsg.Text = res.Message;
        Refresh();
    }
}
