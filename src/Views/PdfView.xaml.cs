/*
 * Hosts four PDF tools (merge, split, rotate and compress), each reading its input and writing a
 * new file beside it or to a chosen path. Every tool runs its work through Run, which shows a wait
 * cursor on the UI thread and turns the listed exception types into an error message. Split,
 * rotate and compress each keep their picked file in a separate field, so a choice for one tool
 * does not affect the others. Merge input lives only in the MergeList items, and their order is
 * the merge order.
 */
using Microsoft.Win32;
using SecManager.Core.Pdf;

namespace SecManager.App.Views;

/// <summary>PDF-Werkzeuge — alle lokal. Original bleibt unverändert, Ergebnis wird daneben angelegt.</summary>
public partial class PdfView : System.Windows.Controls.UserControl {
    private readonly PdfService _pdf = new();
    private string? _split, _rotate, _compress;

    public PdfView() => InitializeComponent();

    /// <summary>
    /// Builds a sibling path with a suffix and a forced .pdf extension, e.g. docs/report.pdf with
    /// _gedreht gives docs/report_gedreht.pdf.
    /// </summary>
    private static string Suffixed(string path, string suffix)
        => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path)!, System.IO.Path.GetFileNameWithoutExtension(path) + suffix + ".pdf");

    /// <summary>
    /// Runs the action synchronously on the UI thread. The finally clears the wait cursor whether
    /// the action succeeds, fails with a listed type or returns early.
    /// </summary>
    private void Run(System.Action a) {
        try { Cursor = System.Windows.Input.Cursors.Wait; a(); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.FormatException or System.ArgumentException or System.UnauthorizedAccessException or PdfSharp.Pdf.IO.PdfReaderException or System.InvalidOperationException) { Ui.Error("Vorgang nicht möglich: " + ex.Message); }
        finally { Cursor = null; }
    }

    // ---------- Zusammenführen ----------------------------------------------

    private void MergeAdd(object s, System.Windows.RoutedEventArgs e) {
        foreach (var f in Ui.PickPdfs(true, "PDF auswählen")) MergeList.Items.Add(f);
    }

    private void MergeRemove(object s, System.Windows.RoutedEventArgs e) {
        if (MergeList.SelectedIndex >= 0) MergeList.Items.RemoveAt(MergeList.SelectedIndex);
    }

    private void MergeUp(object s, System.Windows.RoutedEventArgs e) => Move(-1);
    private void MergeDown(object s, System.Windows.RoutedEventArgs e) => Move(1);

    /// <summary>
    /// Moves the selected item by d places and keeps it selected. Example: with three items and
    /// index 2 selected, d = -1 gives j = 1, so the item is removed and reinserted at 1. With no
    /// selection, or a move past either end, nothing happens.
    /// </summary>
    private void Move(int d) {
        int i = MergeList.SelectedIndex, j = i + d;
        if (i < 0 || j < 0 || j >= MergeList.Items.Count) return;
        var item = MergeList.Items[i];
        MergeList.Items.RemoveAt(i);
        MergeList.Items.Insert(j, item);
        MergeList.SelectedIndex = j;
    }

    private void MergeRun(object s, System.Windows.RoutedEventArgs e) {
        var files = MergeList.Items.Cast<string>().ToList();
        if (files.Count < 2) { Ui.Info("Bitte mindestens zwei PDFs hinzufügen."); return; }
        var dlg = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "Zusammengeführt.pdf",
            InitialDirectory = System.IO.Path.GetDirectoryName(files[0]) };
        if (dlg.ShowDialog() != true) return;
        Run(() => {
            // Counts the pages of every input before merging, so an unreadable file ends the run
            // inside Run before Merge is called.
            int pages = files.Sum(PdfService.GetPageCount);
            var outPath = _pdf.Merge(files, dlg.FileName);
            AppState.Record("PDF", $"{files.Count} Dateien zusammengeführt");
            Ui.Info($"{pages} Seiten gespeichert in:\n{outPath}");
            Ui.Reveal(outPath);
        });
    }

    // ---------- Teilen -------------------------------------------------------

    private void SplitPick(object s, System.Windows.RoutedEventArgs e) {
        // The list pattern accepts exactly one picked file. _split is set before the page count,
        // so a file whose pages cannot be counted is still kept as the split source while the
        // error is shown.
        if (Ui.PickPdfs(false, "PDF auswählen") is [var f]) Run(() => { _split = f; SplitFile.Text = f; SplitInfo.Text = $"{PdfService.GetPageCount(f)} Seiten"; });
    }

    private void SplitRun(object s, System.Windows.RoutedEventArgs e) {
        if (_split == null) { Ui.Info("Bitte zuerst eine PDF wählen."); return; }
        // Comma-separated ranges with blanks dropped and entries trimmed, e.g. "1-3, 5,," gives
        // two ranges and so two files in the confirmation. Empty text passes null to Split, and
        // the confirmation then counts one file per page.
        string[] ranges = SplitRanges.Text.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_split)!, System.IO.Path.GetFileNameWithoutExtension(_split) + "_geteilt");
        Run(() => {
            int count = ranges.Length == 0 ? PdfService.GetPageCount(_split) : ranges.Length;
            // Declining returns from the lambda only, so nothing is split or recorded.
            if (!Ui.Confirm($"{count} neue Datei(en) werden erstellt in:\n{dir}\n\nDas Original bleibt unverändert.")) return;
            var files = _pdf.Split(_split, dir, ranges.Length == 0 ? null : ranges);
            AppState.Record("PDF", $"geteilt in {files.Count} Dateien");
            Ui.Info($"{files.Count} Dateien erstellt.");
            // Opens only the first created file, and only when there is one.
            if (files.Count > 0) Ui.Reveal(files[0]);
        });
    }

    // ---------- Drehen -------------------------------------------------------

    private void RotatePick(object s, System.Windows.RoutedEventArgs e) {
        if (Ui.PickPdfs(false, "PDF auswählen") is [var f]) { _rotate = f; RotateFile.Text = f; }
    }

    private void RotateRun(object s, System.Windows.RoutedEventArgs e) {
        if (_rotate == null) { Ui.Info("Bitte zuerst eine PDF wählen."); return; }
        // The rotation angle comes from the Tag string of the selected combo item; the page text
        // is passed on unparsed.
        int deg = int.Parse((string)((System.Windows.Controls.ComboBoxItem)RotateDeg.SelectedItem).Tag);
        Run(() => {
            var outPath = _pdf.Rotate(_rotate, Suffixed(_rotate, "_gedreht"), deg, RotatePages.Text);
            AppState.Record("PDF", "Seiten gedreht");
            Ui.Info("Gespeichert als:\n" + outPath);
            Ui.Reveal(outPath);
        });
    }

    // ---------- Komprimieren -------------------------------------------------

    private void CompressPick(object s, System.Windows.RoutedEventArgs e) {
        if (Ui.PickPdfs(false, "PDF auswählen") is [var f]) { _compress = f; CompressFile.Text = f; CompressResult.Text = ""; }
    }

    private void CompressRun(object s, System.Windows.RoutedEventArgs e) {
        // The Pro check comes before the file check, so without Pro the choose-a-file message
        // never appears.
        if (!Services.RequirePro("PDF komprimieren")) return;
        if (_compress == null) { Ui.Info("Bitte zuerst eine PDF wählen."); return; }
        Run(() => {
            var r = _pdf.Compress(_compress, Suffixed(_compress, "_komprimiert"));
            // Sizes use integer division by 1024, e.g. 1536000 bytes show as 1500 KB. The saved
            // share shows one optional decimal here and none in the history entry.
            CompressResult.Text = $"{r.OriginalBytes / 1024} KB → {r.NewBytes / 1024} KB ({r.SavedPercent:0.#} % gespart)\n{r.OutputPath}";
            AppState.Record("PDF", $"komprimiert ({r.SavedPercent:0} % gespart)");
        });
    }
}
