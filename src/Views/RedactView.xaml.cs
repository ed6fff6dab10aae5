/*
 * Lets the user pick a PDF or Office document, builds a RedactionSpec from the checkboxes and the
 * line-separated terms, and either lists hits or writes a redacted copy. Both actions read the
 * path that Pick_Click stores in _file and rebuild the spec on each click. The Redactor work runs
 * on a thread-pool task, and Result, Grid and Notes are updated afterwards. Redaction also needs
 * the Pro check and a confirmation, and afterwards the grid shows the residual items from the
 * post-check.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SecManager.Core.Privacy;

namespace SecManager.App.Views;

/// <summary>
/// Where holds a location from the preview, or the fixed text "Rest" for residual items after
/// redaction.
/// </summary>
public sealed record RedactRow(string Where, string Preview);

/// <summary>
/// Schwärzen aus der App. Vorschau zuerst, ersetzen erst mit
/// ausdrücklicher Bestätigung; das Original bleibt immer unverändert.
/// </summary>
public partial class RedactView : UserControl
{
    /// <summary>
    /// Null until a file is picked, and both action handlers return silently while it is null.
    /// </summary>
    private string? _file;

    public RedactView() => InitializeComponent();

    private RedactionSpec Spec()
    {
        // The HashSet keeps each ticked kind once.
        var kinds = new System.Collections.Generic.HashSet<FindingKind>();
        if (IbanBox.IsChecked == true) kinds.Add(FindingKind.Iban);
        if (CardBox.IsChecked == true) kinds.Add(FindingKind.CardNumber);
        if (MailBox.IsChecked == true) kinds.Add(FindingKind.Email);
        if (PhoneBox.IsChecked == true) kinds.Add(FindingKind.Telefon);
        if (CredBox.IsChecked == true) kinds.Add(FindingKind.Credential);

        // Splitting on CR and LF with both options handles CRLF input, so "Müller\r\n\r\n  ACME "
        // yields "Müller" and "ACME", and whitespace-only lines drop out.
        var terms = TermsBox.Text
            .Split(['\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .ToList();
        return new RedactionSpec(terms, kinds);
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Dokumente (*.pdf;*.docx;*.xlsx;*.pptx)|*.pdf;*.docx;*.xlsx;*.pptx;*.docm;*.xlsm;*.pptm"
        };
        // Cancelling the dialog keeps the previous file and its results.
        if (dlg.ShowDialog() != true) return;

        _file = dlg.FileName;
        FileText.Text = "  " + Path.GetFileName(_file);
        PreviewBtn.IsEnabled = RedactBtn.IsEnabled = true;
        // Clears the old hits and messages so they are not shown next to the new file name.
        Grid.ItemsSource = null;
        Notes.Text = "";
        Result.Text = "";
    }

    /// <summary>
    /// Cancellation and out-of-memory are not caught by the handlers and propagate out of the async
    /// void methods.
    /// </summary>
    private static bool Reportable(System.Exception ex)
        => ex is not (System.OperationCanceledException or System.OutOfMemoryException);

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (_file is null) return;
        var spec = Spec();
        if (spec.IsEmpty) { Ui.Info("Bitte Arten oder Begriffe wählen."); return; }

        // The lambda captures this local, so the background work uses the file chosen at click
        // time.
        var file = _file;
        Result.Foreground = Brushes.Black;
        Result.Text = "Suche läuft …";
        try
        {
            // If OCR is ticked but no provider is returned, Notes shows a hint and the search
            // still runs with a null provider.
            var ocr = OcrBox.IsChecked == true ? OcrProvider.Get() : null;
            if (OcrBox.IsChecked == true && ocr is null)
                Notes.Text = OcrProvider.MissingHint;
            var hits = await System.Threading.Tasks.Task.Run(() => Redactor.Preview(file, spec, ocr));
            Grid.ItemsSource = hits.Select(h => new RedactRow(h.Where, h.Preview)).ToList();
            Result.Text = hits.Count == 0
                ? "Keine Treffer. Gescannte PDFs werden nur mit eingeschalteter Texterkennung gelesen."
                : $"{hits.Count} Treffer (nichts wurde verändert).";
        }
        catch (System.Exception ex) when (Reportable(ex))
        {
            Result.Text = "Datei nicht lesbar: " + ex.Message;
            Result.Foreground = Brushes.Firebrick;
        }
    }

    private async void Redact_Click(object sender, RoutedEventArgs e)
    {
        // The Pro check comes first, so it applies even before a file is chosen.
        if (!Services.RequirePro("Schwärzen")) return;
        if (_file is null) return;
        var spec = Spec();
        if (spec.IsEmpty) { Ui.Info("Bitte Arten oder Begriffe wählen."); return; }

        if (!Ui.Confirm("Es wird eine neue, geschwärzte Kopie erstellt; das Original bleibt unverändert.\n\n"
                        + "Prüfen Sie das Ergebnis vor der Weitergabe. Fortfahren?"))
            return;

        var file = _file;
        var meta = MetaBox.IsChecked == true;
        Result.Foreground = Brushes.Black;
        Result.Text = "Schwärzung läuft …";
        // Blocks a second redaction while one runs; the finally block re-enables the button on
        // success or failure.
        RedactBtn.IsEnabled = false;
        try
        {
            var ocr = OcrBox.IsChecked == true ? OcrProvider.Get() : null;
            var report = await System.Threading.Tasks.Task.Run(() =>
                Redactor.Redact(file, null, spec, new WinPdfRenderer(), meta, ocr));

            // An unverified report still has a written copy, so its path is shown together with a
            // warning not to pass it on.
            Result.Text = report.Verified
                ? $"Geschwärzt: {report.Replacements} Stelle(n). Restprüfung ohne Befund.\n{report.OutputPath}"
                : $"Kopie erstellt, aber die Restprüfung meldet {report.Residual.Count} Punkt(e). "
                  + $"Bitte nicht weitergeben:\n{report.OutputPath}";
            Result.Foreground = report.Verified ? Brushes.DarkGreen : Brushes.DarkOrange;
            // Replaces the preview hits with the residual items.
            Grid.ItemsSource = report.Residual.Select(r => new RedactRow("Rest", r)).ToList();
            Notes.Text = string.Join("\n", report.Notes);
            AppState.Record("Schwärzen", $"{report.Replacements} Stellen"
                                         + (report.Verified ? "" : " (Rest gemeldet)"));
            // Reveal also runs for an unverified copy.
            Ui.Reveal(report.OutputPath);
        }
        catch (System.Exception ex) when (Reportable(ex))
        {
            Result.Text = "Schwärzung nicht möglich: " + ex.Message;
            Result.Foreground = Brushes.Firebrick;
        }
        finally { RedactBtn.IsEnabled = true; }
    }
}
