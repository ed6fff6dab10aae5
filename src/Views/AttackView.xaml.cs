/*
 * Drives the attack-detection page: it shows the detection status and Microsoft Defender state,
 * lists the detection service's alerts, shows the selected alert's details, and sends the user's
 * actions back to the services. Refresh rebuilds the whole view from Services.Detection and
 * Services.Settings, and it runs on construction, on every Loaded, after saves and checks, and
 * whenever the detection service raises Changed. The selected alert is kept only as its id in
 * _selected and is looked up again each time, so a refreshed alert list never leaves the view
 * holding an old object. Slow work such as vector analysis, evidence collection, checks and most
 * response stages runs through Task.Run, and the results are written to the controls after the
 * await. _loading marks the times when code, not the user, is setting controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SecManager.Core.Detection;
using SecManager.Core.Events;
using SecManager.Core.Response;

namespace SecManager.App.Views;

public partial class AttackView : UserControl
{
    /// <summary>
    /// Id of the selected alert, or null. It survives Refresh because Refresh selects the row with
    /// this id again in the rebuilt list.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// True only while Load or Refresh set controls from code. Alert_Changed and Save_Click return
    /// early while it is set, so changes made by code are not taken as user edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Vector reports cached by alert id, filled by Vector_Click and read by ShowVector. No code
    /// here ever removes an entry.
    /// </summary>
    private readonly Dictionary<string, VectorReport> _vectors = new();

    public AttackView()
    {
        // Load runs once, here, so the settings controls are only filled when the view is built.
        // Later Loaded events only call Refresh.
        InitializeComponent();
        Load();
        // MainWindow reuses the page, so it subscribes on every Loaded (refreshing what changed
        // meanwhile) and unsubscribes on Unloaded, which drops the service's reference to this view.
        Loaded += (_, _) => { Services.Detection.Changed += OnChanged; Refresh(); };
        Unloaded += (_, _) => Services.Detection.Changed -= OnChanged;
    }

    /// <summary>
    /// Dispatcher.BeginInvoke queues Refresh on the UI thread, so this handler works whichever
    /// thread raises Changed.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Gefahr, Hoch and Mittel each get their own colour. Every other severity falls through to
    /// gray.
    /// </summary>
    private static Brush BrushFor(AlertSeverity s) => s switch
    {
        AlertSeverity.Gefahr => Brushes.Firebrick,
        AlertSeverity.Hoch => Brushes.OrangeRed,
        AlertSeverity.Mittel => Brushes.DarkOrange,
        _ => Brushes.Gray
    };

    private void Load()
    {
        // The checkbox and combo assignments below raise control events, and this flag keeps any
        // handler that checks it from saving while the values are still half loaded.
        _loading = true;
        var d = Services.Settings.Detection;
        EnabledBox.IsChecked = d.Enabled;
        LogsBox.IsChecked = d.ReadWindowsLogs;
        PersistBox.IsChecked = d.CheckPersistence;
        DefenderBox.IsChecked = d.DefenderFirst;
        // Selects the item whose Tag equals the stored sensitivity string. The comparison is
        // ordinal and case-sensitive.
        foreach (ComboBoxItem it in SensBox.Items)
            if ((string?)it.Tag == d.Sensitivity) SensBox.SelectedItem = it;
        // If no item's Tag matches, for example because the stored value is unknown, index 1 is
        // selected instead.
        if (SensBox.SelectedItem == null) SensBox.SelectedIndex = 1;
        _loading = false;
        Refresh();
    }

    private void Refresh()
    {
        var svc = Services.Detection;
        var settings = Services.Settings.Detection;
        int open = svc.OpenCount;
        // With detection on, the text is the alert part followed by the run part. For example, 2
        // open alerts and a last run at 14:05 give "2 offene Warnung(en) – bitte prüfen. Letzte
        // Prüfung: 14:05 Uhr."
        StatusText.Text = settings.Enabled
            ? (open > 0
                ? $"{open} offene Warnung(en) – bitte prüfen. "
                : "Aktiv, keine offene Warnung. ")
              + (svc.LastRun is { } t ? $"Letzte Prüfung: {t:HH:mm} Uhr." : "Erste Prüfung folgt in Kürze.")
            : "Die Angriffserkennung ist ausgeschaltet.";
        // Orange when detection is off. With open alerts it takes the colour of the worst open
        // severity, falling back to Mittel's colour if WorstOpen is null. Otherwise it is green.
        StatusText.Foreground = !settings.Enabled ? Brushes.DarkOrange
            : open > 0 ? BrushFor(svc.WorstOpen ?? AlertSeverity.Mittel) : Brushes.DarkGreen;

        var def = svc.DefenderState;
        // The branches are checked in order: cooperation switched off, state unknown, Defender
        // active, service on but real-time protection off, and anything else. A signature age of 0
        // reads "heute", and for example 3 reads "3 Tage".
        DefenderText.Text = !settings.DefenderFirst
            ? "Zusammenarbeit mit Microsoft Defender ist aus; NEMESIS arbeitet eigenständig."
            : !def.Known ? "Microsoft Defender: Zustand noch nicht gelesen oder nicht verfügbar."
            : def.Active
                ? "Microsoft Defender ist aktiv und hat Vortritt (Echtzeitschutz an, Signaturen "
                  + (def.SignatureAgeDays == 0 ? "heute" : def.SignatureAgeDays + " Tage") + " alt). "
                  + "NEMESIS analysiert tiefer und ergänzt."
            : def.ServiceEnabled && !def.RealTime
                ? "Microsoft Defender: Echtzeitschutz ist AUS. Bitte in der Windows-Sicherheit einschalten; bis dahin arbeitet NEMESIS eigenständig."
                : "Microsoft Defender ist nicht der aktive Virenschutz (anderes Produkt?). NEMESIS arbeitet eigenständig.";
        // Red only in the case that needs the user's attention: cooperation is on, the state is
        // known and Defender is not active. Every other case is gray.
        DefenderText.Foreground = settings.DefenderFirst && def.Known && !def.Active
            ? Brushes.Firebrick : Brushes.Gray;

        // The head is the upper-cased severity name plus the last time. A status suffix is added
        // only for Neu, Bearbeitet and Ignoriert, so other statuses such as Gesehen get none.
        var rows = svc.Alerts.Select(a => new AlertRow(
            a.Id, $"{DetectionService.SeverityName(a.Severity).ToUpperInvariant()} · {a.LastTime:dd.MM. HH:mm}" +
                  (a.Status == AlertStatus.Neu ? " · neu" : a.Status == AlertStatus.Bearbeitet ? " · bearbeitet"
                   : a.Status == AlertStatus.Ignoriert ? " · ignoriert" : ""),
            a.Title, BrushFor(a.Severity))).ToList();
        // Setting ItemsSource clears the WPF selection and raises SelectionChanged. Without the
        // flag, Alert_Changed would reset _selected to null and the old selection would be lost.
        _loading = true;
        AlertList.ItemsSource = rows;
        // If the previously selected alert is no longer in the list, this sets null and nothing is
        // selected.
        AlertList.SelectedItem = rows.FirstOrDefault(r => r.Id == _selected);
        _loading = false;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AlertList.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // ShowDetail finds the alert again by _selected, so the detail pane shows the data just
        // refreshed.
        ShowDetail();
    }

    /// <summary>
    /// Searches the service's current alerts each time instead of keeping a reference. It returns
    /// null when nothing is selected or the alert has disappeared.
    /// </summary>
    private DetectionAlert? Current() =>
        _selected == null ? null : Services.Detection.Alerts.FirstOrDefault(a => a.Id == _selected);

    private void ShowDetail()
    {
        var a = Current();
        bool has = a != null;
        // These labels and panels are shown only while an alert is selected.
        ReasonsLabel.Visibility = MeasuresLabel.Visibility = StatusButtons.Visibility = VectorLabel.Visibility
            = VectorPanel.Visibility = LadderLabel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // The evidence button appears only for an alert with at least one reason text containing
        // "Verschlüsselung". The check is ordinal and case-sensitive.
        EvidenceLabel.Visibility = EvidenceBtn.Visibility =
            a != null && a.Reasons.Any(r => r.Contains("Verschlüsselung")) ? Visibility.Visible : Visibility.Collapsed;
        if (a == null)
        {
            // With no alert, the text fields are cleared and the lists unbound. The vector and
            // ladder lists keep their old items but are hidden by the visibility settings above.
            DetailTitle.Text = DetailSummary.Text = ActionLog.Text = "";
            ReasonList.ItemsSource = null;
            MeasureList.ItemsSource = null;
            return;
        }
        // Score is formatted with at most one decimal, so 7 shows as "7" and 7.25 as "7.3".
        DetailTitle.Text = $"{DetectionService.SeverityName(a.Severity)} · Punktzahl {a.Score:0.#} · {a.Title}";
        DetailSummary.Text = a.Summary;
        ReasonList.ItemsSource = a.Reasons.Select(r => "• " + r).ToList();
        MeasureList.ItemsSource = Services.Detection.MeasuresFor(a);
        ShowVector(a);
        // The ladder rows are the same for every alert. Each row keeps its stage info so that
        // Stage_Click can read it back from the clicked element's Tag.
        LadderList.ItemsSource = ResponseLadder.Stages
            .Select(s => new LadderRow(s, s.Title, $"{s.What} Folgen: {s.Consequence} Umkehr: {s.Undo}."))
            .ToList();
        ActionLog.Text = a.Actions.Count == 0 ? "" : "Bisher ausgeführt:\n" + string.Join("\n", a.Actions);
    }

    private void ShowVector(DetectionAlert a)
    {
        // Only cached reports are shown. Without one, the list is cleared and the button invites a
        // first analysis.
        if (!_vectors.TryGetValue(a.Id, out var rep))
        {
            VectorList.ItemsSource = null;
            VectorRec.Text = "";
            VectorBtn.Content = "Angriffsweg analysieren";
            return;
        }
        var lines = new List<string>();
        // Each step becomes "phase · HH:mm: text", or "phase: text" when the step has no time.
        foreach (var step in rep.Steps)
            lines.Add(AttackDetector.PhaseName(step.Phase)
                      + (step.Time is { } t ? $" · {t:HH:mm}" : "") + ": " + step.Text);
        // Open traces come after the steps and findings after those, so the list order is fixed as
        // steps, traces, findings.
        lines.AddRange(rep.OpenTraces.Select(x => "⚠ Offene Spur: " + x));
        lines.AddRange(rep.Findings.Select(x => "Befund: " + x));
        // Shows a single notice line instead of an empty list.
        if (lines.Count == 0) lines.Add("Keine Dateien oder Spuren zu dieser Lage gefunden.");
        VectorList.ItemsSource = lines;
        VectorRec.Text = rep.Recommendation;
        // The button text changes so that a second click is offered as a re-analysis. It
        // overwrites the cached report.
        VectorBtn.Content = "Angriffsweg neu analysieren";
    }

    private async void Vector_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // The id is copied before the await because _selected can change while the analysis runs.
        var id = _selected;
        VectorBtn.IsEnabled = false;
        VectorRec.Text = "Analyse läuft …";
        try
        {
            // The result is cached for the captured id even if the user has since selected another
            // alert.
            _vectors[id] = await Task.Run(() => Services.Detection.AnalyzeVector(id));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure the cache is not changed, so any earlier report for this alert stays
            // stored.
            VectorRec.Text = "Analyse nicht möglich: " + ex.GetType().Name;
            return;
        }
        finally { VectorBtn.IsEnabled = true; }
        // The report is shown only if the same alert is still selected and still exists. Otherwise
        // it waits in the cache until that alert is shown again.
        if (_selected == id && Current() is { } a) ShowVector(a);
    }

    private async void Evidence_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null || Current() is not { } a) return;
        if (!Ui.Confirm(
            "Es wird eine ZIP-Datei für Sicherheitsforscher erstellt, ausschließlich lokal (nichts wird gesendet):\n\n" +
            "• Stichproben der verschlüsselten Dateien (unverändert, große Dateien gekürzt)\n" +
            "• Lösegeld-Notizen im Originaltext (können Kennungen der Angreifer enthalten)\n" +
            "• Manifest mit Prüfsummen, Entropie, Dateikopf und Zeitverlauf\n" +
            "• bereinigte Ereignisse (Benutzer-, Rechner- und Domänennamen ersetzt)\n\n" +
            "Dateinamen werden durch Nummern ersetzt, Programme (.exe usw.) nie aufgenommen. Fortfahren?"))
            return;
        // The second question is asked only when Services.Backup.LastClean() returns a value.
        // Because && short-circuits, withOriginals is false without a dialog when there is none.
        bool withOriginals = Services.Backup.LastClean() != null && Ui.Confirm(
            "Zusätzlich die UNVERSCHLÜSSELTEN Originale aus Ihrer Sicherung beilegen?\n\n" +
            "Das hilft der Analyse sehr (Vergleich vorher/nachher), enthält aber Ihre echten Daten. " +
            "OK = beilegen, Abbrechen = nicht beilegen.");
        var dir = Ui.PickFolder("Zielordner für das Beweispaket wählen");
        // Cancelling the folder choice ends the process before anything is disabled or written.
        if (dir == null) return;
        EvidenceBtn.IsEnabled = false;
        ActionResult.Foreground = Brushes.Black;
        ActionResult.Text = "Beweispaket wird erstellt …";
        try
        {
            // The alert object captured at the start is passed to Collect, not looked up again, so
            // a selection change during collection does not matter.
            var r = await Task.Run(() => Services.Evidence.Collect(a, dir,
                new SecManager.Core.Forensics.EvidenceOptions { IncludeOriginals = withOriginals }));
            // With no samples the package path is still reported. Otherwise the counts, the
            // package's SHA-256 and any warnings, joined by spaces, are added.
            ActionResult.Text = r.Samples == 0
                ? "Es wurden keine verschlüsselten Dateien gefunden. Das Paket enthält trotzdem Manifest und Ereignisse: " + r.ZipPath
                : $"Beweispaket erstellt: {r.Samples} Stichprobe(n) von {r.EncryptedFound} gefundenen, {r.Notes} Notiz(en). " +
                  $"SHA-256 des Pakets: {r.ZipSha256}\n{r.ZipPath}" +
                  (r.Warnings.Count > 0 ? "\nHinweis: " + string.Join(" ", r.Warnings) : "");
            ActionResult.Foreground = Brushes.DarkGreen;
            Ui.Reveal(r.ZipPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only IOException, UnauthorizedAccessException and InvalidOperationException are
            // caught here. The button is enabled again in every case by the finally block.
            ActionResult.Text = "Beweispaket nicht möglich: " + ex.Message;
            ActionResult.Foreground = Brushes.Firebrick;
        }
        finally { EvidenceBtn.IsEnabled = true; }
    }

    private async void Stage_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null || Current() is not { } a) return;
        // The clicked element's Tag must hold the LadderRow set in ShowDetail. Any other sender is
        // ignored.
        if ((s as FrameworkElement)?.Tag is not LadderRow row) return;
        // The Windows user name is passed to each response call below.
        var user = Environment.UserName;
        ActionResult.Foreground = Brushes.Black;
        try
        {
            switch (row.Info.Stage)
            {
                case ResponseStage.Warnung:
                    Ui.Info("Stufe 1 ist die Warnung selbst: Sie sehen oben die Begründung und die "
                            + "Angriffsphasen. Es wurde nichts verändert.");
                    break;
                // Stage 2: candidates are searched off the UI thread, one is chosen, the action is
                // confirmed, and then the process is paused or terminated.
                case ResponseStage.Prozess:
                {
                    ActionResult.Text = "Suche verdächtige Prozesse (ca. 2 Sekunden) …";
                    var cands = await Task.Run(() => Services.Response.Candidates(a));
                    if (cands.Count == 0)
                    {
                        ActionResult.Text = "";
                        Ui.Info("Es wurde kein verdächtiger Prozess gefunden (weder aus der Warnung noch "
                                + "mit hoher Schreibrate). Systemprozesse, Sicherheitssoftware und "
                                + "NEMESIS Shield werden nie angeboten.");
                        break;
                    }
                    var choice = Dialogs.Choose("Stufe 2: Prozess wählen",
                        "Welcher Prozess soll angehalten oder beendet werden? „Pausieren“ ist umkehrbar; "
                        + "„Beenden“ nicht (ungespeicherte Daten darin gehen verloren).",
                        cands.Select(c => new Dialogs.Choice($"{c.Name} (PID {c.Pid})",
                            c.Path + "\n" + c.Reason, c)).ToList(), false,
                        new[] { "Pausieren", "Beenden" });
                    if (choice == null) { ActionResult.Text = ""; break; }
                    // Single selection, so the first selected item is the chosen candidate. Its
                    // Tag holds the ProcessCandidate given to the dialog.
                    var p = (ProcessCandidate)choice.Value.Items[0].Tag!;
                    // Index is the pressed button, in the order given above: 0 is "Pausieren" and
                    // 1 is "Beenden".
                    bool terminate = choice.Value.Index == 1;
                    if (!Ui.Confirm((terminate
                            ? "Prozess BEENDEN?\n\nUngespeicherte Daten in diesem Programm gehen verloren; "
                              + "nicht umkehrbar (das Programm lässt sich neu starten).\n\n"
                            : "Prozess PAUSIEREN?\n\nDas Programm friert ein, bis Sie es unter "
                              + "„Absicherung“ fortsetzen.\n\n") + $"{p.Name} (PID {p.Pid})\n{p.Path}"))
                    { ActionResult.Text = ""; break; }
                    // Pause and Terminate are called directly here, not through Task.Run.
                    var r = terminate
                        ? Services.Response.Terminate(p, user)
                        : Services.Response.Pause(p, user);
                    ActionResult.Text = r.Message;
                    ActionResult.Foreground = r.Ok ? Brushes.DarkGreen : Brushes.Firebrick;
                    break;
                }
                case ResponseStage.NetzwerkProgramm:
                {
                    ActionResult.Text = "Suche Programme …";
                    var cands = await Task.Run(() => Services.Response.Candidates(a));
                    // Combines the candidates' paths with .exe paths from the alert's evidence
                    // texts that exist on disk. It drops never-blocked programs and keeps the
                    // first entry for each path, ignoring case. Because candidates come first,
                    // "C:\X\a.exe" from a candidate and "c:\x\A.EXE" from the evidence give one
                    // entry with the candidate's reason.
                    var paths = cands.Select(c => (c.Path, c.Reason)).Concat(a.EvidenceTexts
                        .SelectMany(AttackDetector.ExtractPaths)
                        .Where(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                    && System.IO.File.Exists(p))
                        .Select(p => (p, "Die Datei steht in der Warnung")))
                        .Where(x => !ElevatedActions.IsNeverBlocked(x.Item1))
                        .GroupBy(x => x.Item1, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First()).ToList();
                    if (paths.Count == 0)
                    {
                        ActionResult.Text = "";
                        Ui.Info("Es gibt kein Programm, dessen Verbindungen sinnvoll und zulässig "
                                + "blockiert werden könnten (System- und Sicherheitsprogramme werden nie "
                                + "blockiert).");
                        break;
                    }
                    var choice = Dialogs.Choose("Stufe 3: Programm blockieren",
                        "Für welches Programm sollen ausgehende Verbindungen gesperrt werden? Es entsteht "
                        + "eine lokale Windows-Firewall-Regel (nur auf diesem Rechner), die Sie unter "
                        + "„Absicherung“ wieder entfernen können. Windows fragt nach Administratorrechten.",
                        paths.Select(p => new Dialogs.Choice(Path.GetFileName(p.Item1),
                            p.Item1 + "\n" + p.Item2, p.Item1)).ToList(), false,
                        new[] { "Blockieren" });
                    if (choice == null) { ActionResult.Text = ""; break; }
                    // The Tag is the full path, while the dialog shows only the file name.
                    string path = (string)choice.Value.Items[0].Tag!;
                    if (!Ui.Confirm("Ausgehende Verbindungen blockieren für:\n" + path
                            + "\n\nDas Programm kann danach nicht mehr ins Netzwerk senden. "
                            + "Weiter mit der Windows-Rückfrage?"))
                    { ActionResult.Text = ""; break; }
                    ActionResult.Text = "Warte auf die Windows-Rückfrage …";
                    var r = await Task.Run(() => Services.Response.BlockProgram(path, user));
                    ActionResult.Text = r.Message;
                    ActionResult.Foreground = r.Ok ? Brushes.DarkGreen : Brushes.Firebrick;
                    break;
                }
                case ResponseStage.Netzwerk:
                {
                    var adapters = await Task.Run(() => Services.Response.NetworkAdapters());
                    if (adapters.Count == 0)
                    {
                        Ui.Info("Es wurden keine Netzwerkadapter gefunden.");
                        break;
                    }
                    // A value of 0 or less means the adapters are not switched on again
                    // automatically. That choice is reflected in the dialog text.
                    int restoreMin = Services.Settings.Response.NetworkRestoreMinutes;
                    var choice = Dialogs.Choose("Stufe 4: Netzwerk trennen",
                        "Welche Netzwerkadapter sollen deaktiviert werden? Danach ist dieser Rechner nicht "
                        + "mehr im Netzwerk erreichbar" + (restoreMin <= 0
                            ? " und bleibt es, bis Sie ihn unter „Absicherung“ wieder aktivieren."
                            : $"; nach {restoreMin} Minuten werden sie automatisch wieder aktiviert.")
                        + " Windows fragt nach Administratorrechten.",
                        adapters.Select(n => new Dialogs.Choice(n, "", n)).ToList(), true,
                        new[] { "Netzwerk trennen" });
                    if (choice == null) break;
                    // Every chosen adapter's name is collected and passed to DisableNetwork
                    // together.
                    var names = choice.Value.Items.Select(x => (string)x.Tag!).ToList();
                    if (!Ui.Confirm("Netzwerk WIRKLICH trennen?\n\n" + string.Join("\n", names)
                            + "\n\nLaufende Downloads, Cloud-Synchronisation und Fernwartung werden "
                            + "unterbrochen."))
                        break;
                    ActionResult.Text = "Warte auf die Windows-Rückfrage …";
                    var r = await Task.Run(() => Services.Response.DisableNetwork(names, user));
                    ActionResult.Text = r.Message;
                    ActionResult.Foreground = r.Ok ? Brushes.DarkGreen : Brushes.Firebrick;
                    break;
                }
                case ResponseStage.Rollback:
                {
                    // A null target means there is no usable backup before the incident, and
                    // nothing is changed.
                    var gen = Services.Response.RollbackTarget(a);
                    if (gen == null)
                    {
                        Ui.Info("Es gibt keine geprüfte, saubere Sicherung vor diesem Vorfall. "
                                + "Richten Sie unter „Absicherung“ die Sicherung ein.");
                        break;
                    }
                    // The backup time is stored in UTC and is shown in local time.
                    if (!Ui.Confirm($"Rollback auf die Sicherung vom "
                            + $"{gen.TimeUtc.ToLocalTime():dd.MM.yyyy HH:mm} ({gen.Files} Dateien)?\n\n"
                            + "Dateien aus dieser Sicherung werden an ihrem Ort wiederhergestellt. "
                            + "Abweichende vorhandene Dateien werden NICHT überschrieben, sondern vorher in "
                            + "einen Rücknahme-Ordner verschoben. Änderungen seit der Sicherung gehen im "
                            + "Originalordner verloren, lassen sich aber über „Absicherung › Zurücknehmen“ "
                            + "wieder herstellen.\n\nFortfahren?"))
                        break;
                    ActionResult.Text = "Rollback läuft …";
                    var r = await Task.Run(() => Services.Response.Rollback(a, user));
                    ActionResult.Text = r.Message;
                    ActionResult.Foreground = r.Ok ? Brushes.DarkGreen : Brushes.Firebrick;
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the exception's type name is shown, and OutOfMemoryException is left uncaught.
            ActionResult.Text = "Aktion nicht möglich: " + ex.GetType().Name;
            ActionResult.Foreground = Brushes.Firebrick;
        }
    }

    private void Alert_Changed(object s, SelectionChangedEventArgs e)
    {
        // Ignores the selection changes that Refresh causes while rebinding the list.
        if (_loading) return;
        // A cleared selection sets _selected to null. The last action's result text is then wiped,
        // because it belonged to the earlier alert.
        _selected = (AlertList.SelectedItem as AlertRow)?.Id;
        ActionResult.Text = "";
        // Beim Anzeigen als gesehen markieren
        if (_selected != null && Current() is { } a && a.Status == AlertStatus.Neu)
            Services.Detection.SetStatus(_selected, AlertStatus.Gesehen);
        else ShowDetail();
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        // Skips saving while Load is writing settings into the controls.
        if (_loading) return;
        var d = Services.Settings.Detection;
        d.Enabled = EnabledBox.IsChecked == true;
        d.ReadWindowsLogs = LogsBox.IsChecked == true;
        d.CheckPersistence = PersistBox.IsChecked == true;
        d.DefenderFirst = DefenderBox.IsChecked == true;
        // Falls back to "normal" when no item is selected or its Tag is not a string.
        d.Sensitivity = (SensBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "normal";
        Services.Settings.Save();
        // Start is called after the values are written to the shared settings object and saved, so
        // it sees the new values.
        Services.Detection.Start();
        Services.Events.Write(EventLevel.Info, "Einstellungen",
            $"Angriffserkennung: {(d.Enabled ? "an" : "aus")}, Empfindlichkeit {d.Sensitivity}, Windows-Protokolle {(d.ReadWindowsLogs ? "an" : "aus")}.");
        Refresh();
    }

    private async void Run_Click(object s, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, which stops a second check from
        // starting while one runs.
        RunBtn.IsEnabled = false;
        ActionResult.Text = "Prüfung läuft …";
        ActionResult.Foreground = Brushes.Black;
        try
        {
            // RunOnce returns the alerts this check found. Its count decides which message is
            // shown.
            var found = await Task.Run(() => Services.Detection.RunOnce());
            ActionResult.Text = found.Count == 0
                ? "Prüfung abgeschlossen. Keine neue Warnung."
                : $"Prüfung abgeschlossen. {found.Count} neue Warnung(en).";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            ActionResult.Text = "Prüfung nicht möglich: " + ex.Message;
            ActionResult.Foreground = Brushes.Firebrick;
        }
        finally { RunBtn.IsEnabled = true; Refresh(); }
    }

    private void Seen_Click(object s, RoutedEventArgs e)
    {
        // Only changes the status. This handler does not redraw the view itself.
        if (_selected != null) Services.Detection.SetStatus(_selected, AlertStatus.Gesehen);
    }

    private void Dismiss_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // Only a confirmed dialog sets Ignoriert. Cancelling leaves the alert unchanged.
        if (Ui.Confirm("Diese Warnung als harmlos ausblenden?\nSie wird nur erneut gemeldet, wenn sich die Lage verschärft."))
            Services.Detection.SetStatus(_selected, AlertStatus.Ignoriert);
    }

    /// <summary>Setzt eine der empfohlenen Maßnahmen um.</summary>
    private async void Measure_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // The measure comes from the clicked element's Tag, bound from the list filled by
        // MeasuresFor in ShowDetail.
        if (Current() is not { } a || (s as FrameworkElement)?.Tag is not Measure m) return;
        ActionResult.Text = "Wird ausgeführt …";
        ActionResult.Foreground = Brushes.Black;
        try
        {
            // The id is captured so that the background task works on the alert that was selected
            // at the click.
            var id = _selected;
            var r = await Task.Run(() => Services.Detection.Apply(id, m, Environment.UserName));
            ActionResult.Text = r.Message;
            ActionResult.Foreground = r.Ok ? Brushes.DarkGreen : Brushes.Firebrick;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Like the stage actions, failures show only the exception's type name, and
            // OutOfMemoryException is left uncaught.
            ActionResult.Text = "Maßnahme nicht möglich: " + ex.GetType().Name;
            ActionResult.Foreground = Brushes.Firebrick;
        }
    }
}
