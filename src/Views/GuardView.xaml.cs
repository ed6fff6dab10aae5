/*
 * Shows the state of the scan engine's signatures and runs on-demand file and folder scans, with
 * an optional Microsoft Defender second opinion. Refresh rebuilds the info text from
 * Services.Engine.Signatures. It is called from the constructor and at the end of the reload,
 * update and scan handlers. Scan runs Services.Engine.Scan on a worker thread, then optionally
 * DefenderBridge for each picked path, fills the grid and log, picks a summary by severity, and
 * writes events. The _cts field links Scan to Cancel_Click.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SecManager.Core.Engine;
using SecManager.Core.Events;

namespace SecManager.App.Views
{
    public partial class GuardView : UserControl, IRefreshable
    {
        /// <summary>
        /// Replaced by each Scan call and read by Cancel_Click; it stays null until the first scan.
        /// </summary>
        private CancellationTokenSource _cts;

        public GuardView()
        {
            InitializeComponent();
            // The checkbox starts from the stored setting, so unchecking it later needs no licence
            // check.
            DefenderBox.IsChecked = Services.Settings.DefenderSecondOpinion;
            Refresh();
        }

        public void Refresh()
        {
            // Three mutually exclusive hash states: still loading (Loaded false), loaded but
            // empty, or loaded with entries plus source count and newest date.
            SignatureStore signatures = Services.Engine.Signatures;
            string info = "Eingebaut: EICAR-Test, Skript-/Programm-Heuristik, Archiv- und Makro-Prüfung.\n";
            if (!signatures.Loaded)
            {
                info += "Hash-Signaturen: werden geladen …";
            }
            else if (signatures.Count == 0)
            {
                info += "Hash-Signaturen: keine geladen. Laden Sie sie mit „Signaturen aktualisieren“ (SECCAV Downloader) oder legen Sie ClamAV-Datenbanken (.cvd) in den Signaturordner:\n" + SignatureStore.DefaultDir;
            }
            else
            {
                // IsStale(14) returning true appends the outdated marker to the date line.
                info += $"Hash-Signaturen: {signatures.Count:N0} aus {signatures.Sources.Count} Datei(en), Stand {signatures.Newest:dd.MM.yyyy}"
                    + (signatures.IsStale(14) ? " – VERALTET." : ".");
            }

            // The pattern line is independent of the hash count, so it can appear even when the
            // empty-hash hint above was shown.
            if (signatures.Loaded && signatures.PatternCount > 0)
            {
                info += $"\nMuster, Logik und PE-Abschnitte: {signatures.PatternCount:N0} (Muster {signatures.Patterns.NdbCount:N0}, Logik {signatures.Patterns.LdbCount:N0}, PE {signatures.Patterns.SectionCount:N0}); nicht auswertbare Signaturen werden übersprungen.";
            }

            // FindMpCmdRun is queried again on every Refresh; a null result is reported as
            // unavailable.
            info += "\nMicrosoft Defender als zweite Meinung: " + (DefenderBridge.FindMpCmdRun() == null ? "nicht verfügbar." : "verfügbar.");
            EngineInfo.Text = info;

            // Mirror_Click disables this button and re-enables it in its finally block, even when
            // the update throws; a scan or reload finishing meanwhile leaves it off.
            MirrorBtn.ToolTip = Services.Settings.AutoUpdateSignatures
                ? $"Automatische Aktualisierung alle {Services.Settings.SignatureUpdateHours} Stunden"
                : "Automatische Aktualisierung ist aus";
        }

        private void OpenDir_Click(object s, RoutedEventArgs e)
        {
            // Creating the folder first makes explorer open an existing directory even before any
            // signatures were placed there.
            Directory.CreateDirectory(SignatureStore.DefaultDir);
            Process.Start("explorer.exe", SignatureStore.DefaultDir);
        }

        private async void Reload_Click(object s, RoutedEventArgs e)
        {
            Result.Text = "Lade Signaturen …";
            Result.Foreground = Brushes.Black;
            try
            {
                // Loading runs off the UI thread; after the await the handler is back on the UI
                // thread, so it can set Result directly.
                await Task.Run(() => Services.Engine.LoadSignatures(null));
                Result.Text = $"{Services.Engine.Signatures.Count:N0} Signaturen geladen.";
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
            {
                Result.Text = "Signaturen nicht lesbar: " + ex.Message;
                Result.Foreground = Brushes.Firebrick;
            }
            // Runs after success and after a caught read error, so the info text reflects whatever
            // ended up loaded.
            Refresh();
        }

        private async void Mirror_Click(object s, RoutedEventArgs e)
        {
            // A refused licence check returns before the button is disabled or any text changes.
            if (!Services.RequirePro("Signatur-Updates (SECCAV)"))
            {
                return;
            }

            // Disabled while awaiting so a second click cannot start another update in parallel.
            MirrorBtn.IsEnabled = false;
            Result.Foreground = Brushes.Black;
            Result.Text = "Lade neue Signaturen (cvdupdate) …";
            try
            {
                bool ok = await Services.Monitor.UpdateSignaturesAsync();
                Result.Text = ok
                    ? $"Signaturen aktuell: {Services.Engine.Signatures.Count:N0} Hash-Signaturen."
                    : "Aktualisierung fehlgeschlagen – Details unter „Ereignisse“.";
                // A false result only changes text and colour; the details are left to the event
                // log.
                Result.Foreground = ok ? Brushes.DarkGreen : Brushes.Firebrick;
            }
            finally
            {
                MirrorBtn.IsEnabled = true;
                Refresh();
            }
        }

        private void DefenderBox_Click(object s, RoutedEventArgs e)
        {
            // Only turning the option on needs Pro. Unchecking is always saved. A refused check
            // resets the box and saves nothing.
            if (DefenderBox.IsChecked == true && !Services.RequirePro("Zweite Meinung mit Microsoft Defender"))
            {
                DefenderBox.IsChecked = false;
                return;
            }

            // The setting is persisted immediately, so the next Scan and the next constructor see
            // it.
            Services.Settings.DefenderSecondOpinion = DefenderBox.IsChecked == true;
            Services.Settings.Save();
        }

        private void Cancel_Click(object s, RoutedEventArgs e)
        {
            _cts?.Cancel();
        }

        private void ScanFiles_Click(object s, RoutedEventArgs e)
        {
            string[] files = Ui.PickFiles("Dateien auswählen");
            if (files.Length != 0)
            {
                Scan(files);
            }
        }

        private void ScanFolder_Click(object s, RoutedEventArgs e)
        {
            string folder = Ui.PickFolder("Ordner auswählen");
            if (folder != null)
            {
                Scan(new[] { folder });
            }
        }

        private void Grid_DoubleClick(object s, MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem is FindingRow row)
            {
                // Paths may name an entry inside a container after '!'; for example
                // "C:\a.zip!doc/x.js" reveals "C:\a.zip".
                Ui.Reveal(row.Path.Split('!')[0]);
            }
        }

        private async void Scan(string[] paths)
        {
            // Scanning is refused until the signature store reports Loaded, rather than scanning
            // with a partial set.
            if (!Services.Engine.Signatures.Loaded)
            {
                Ui.Info("Die Signaturen werden noch geladen. Bitte kurz warten.");
                return;
            }

            // A fresh source per scan means a cancel from a previous run does not affect this one.
            _cts = new CancellationTokenSource();
            CancelBtn.IsEnabled = true;
            // Disabling both pickers prevents a second scan from replacing _cts while this one
            // runs.
            FileBtn.IsEnabled = FolderBtn.IsEnabled = false;
            Result.Foreground = Brushes.Black;
            Result.Text = "Prüfung läuft …";
            Log.Text = "";
            Grid.ItemsSource = null;

            try
            {
                try
                {
                    // The Progress is created on the UI thread, so its callback updates
                    // Result.Text there even though Scan reports from the worker.
                    var progress = new Progress<string>(m => Result.Text = m);
                    ScanReport report = await Task.Run(() => Services.Engine.Scan(paths, progress, _cts.Token));

                    // Any verdict other than Malicious is shown as suspicious.
                    Grid.ItemsSource = report.Findings
                        .Select(f => new FindingRow(f.Verdict == Verdict.Malicious ? "SCHADSOFTWARE" : "verdächtig", f.Score, f.Summary, f.Path))
                        .ToList();

                    var log = new List<string>();
                    log.AddRange(report.Skipped.Select(x => "Nicht geprüft: " + x));

                    bool defenderThreat = false;
                    // Both the saved option and a current Pro licence are required. Defender
                    // checks each picked path in turn, after the engine scan, with the same token.
                    if (Services.Settings.DefenderSecondOpinion && Services.License.IsPro)
                    {
                        Result.Text = "Zweite Meinung: Microsoft Defender prüft …";
                        foreach (string path in paths)
                        {
                            DefenderResult defender = await DefenderBridge.ScanAsync(path, _cts.Token);
                            log.Add($"Defender ({path}): {defender.Outcome}");
                            // Defender output is logged only for threats, errors and
                            // unavailability; other outcomes log just the outcome line.
                            if (defender.Outcome == DefenderOutcome.ThreatFound)
                            {
                                defenderThreat = true;
                                log.Add(defender.Output);
                            }
                            else if (defender.Outcome is DefenderOutcome.Error or DefenderOutcome.NotAvailable)
                            {
                                log.Add(defender.Output);
                            }
                        }
                    }

                    Log.Text = string.Join("\n", log);

                    // Arms are checked in order: engine malware, then a Defender threat, then
                    // suspicious files, then an incomplete scan, then clean. For example, 0
                    // malicious, a Defender threat and 3 suspicious files yields the Defender
                    // message, and the suspicious count is not mentioned.
                    var (text, brush) = (report.MaliciousCount, defenderThreat, report.SuspiciousCount) switch
                    {
                        ( > 0, _, _) => ($"⚠ {report.MaliciousCount} bekannte Schadsoftware, {report.SuspiciousCount} verdächtig (von {report.FilesScanned} Dateien).", Brushes.Firebrick),
                        (_, true, _) => ("⚠ Microsoft Defender meldet eine Bedrohung (Details unten).", Brushes.Firebrick),
                        (_, _, > 0) => ($"{report.SuspiciousCount} verdächtige Datei(en) von {report.FilesScanned} – bitte manuell bewerten.", Brushes.DarkOrange),
                        _ when !report.Complete => ($"Keine Treffer in {report.FilesScanned} Datei(en), aber UNVOLLSTÄNDIG: {report.Skipped.Count} Eintrag/Einträge nicht geprüft (Details unten).", Brushes.DarkOrange),
                        _ => ($"Keine Treffer in {report.FilesScanned} Datei(en). Das ist keine Sicherheitsgarantie.", Brushes.DarkGreen)
                    };

                    // The missing-signature hint can also follow the suspicious or incomplete
                    // messages, since only malware and Defender threats suppress it.
                    if (report.MaliciousCount == 0 && Services.Engine.Signatures.Count == 0 && !defenderThreat)
                    {
                        text += " Hinweis: Es sind keine Hash-Signaturen geladen – erkannt werden nur Testdatei und Heuristik.";
                    }

                    Result.Text = text;
                    Result.Foreground = brush;

                    // A Defender threat alone counts as a hit, which records "0 Schadsoftware, 0
                    // verdächtig".
                    AppState.Record("Dateiwächter",
                        report.MaliciousCount + report.SuspiciousCount + (defenderThreat ? 1 : 0) > 0
                            ? $"{report.MaliciousCount} Schadsoftware, {report.SuspiciousCount} verdächtig"
                            : report.Complete ? "keine Treffer" : "unvollständig");

                    // One event per engine finding: malicious is written as Critical, suspicious as
                    // Warning.
                    foreach (FileVerdict finding in report.Findings)
                    {
                        Services.Events.Write(
                            finding.Verdict == Verdict.Malicious ? EventLevel.Critical : EventLevel.Warning,
                            "Dateiwächter", finding.Path, finding.Summary, null);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Results already placed before the cancel stay visible. A cancel during the
                    // Defender loop leaves the grid filled but the log empty.
                    Result.Text = "Abgebrochen – Prüfung unvollständig.";
                    Result.Foreground = Brushes.DarkOrange;
                }
            }
            finally
            {
                // Buttons are restored and the info refreshed on success, cancel or any other
                // exception.
                CancelBtn.IsEnabled = false;
                FileBtn.IsEnabled = FolderBtn.IsEnabled = true;
                Refresh();
            }
        }
    }
}
