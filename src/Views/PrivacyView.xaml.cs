/*
 * Lets the user pick a folder or files, scans them with PrivacyScanner on a worker thread, and
 * shows the findings in the grid with a summary in the status text; the result is also recorded
 * through AppState. While Run is busy, the pick buttons are off and Cancel is on, so only one scan
 * runs at a time. Cancel trips the token that the scan observes, and double-clicking a finding
 * reveals its file.
 */
using SecManager.Core.Privacy;

namespace SecManager.App.Views;

public partial class PrivacyView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Created anew by each Run; it is null before the first scan, so Cancel then does nothing.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;

    public PrivacyView()
    {
        InitializeComponent();
    }

    private void ScanFolder(object s, System.Windows.RoutedEventArgs e)
    {
        var folder = Ui.PickFolder("Ordner auswählen");
        if (folder is not null) Run([folder]);
    }

    private void ScanFiles(object s, System.Windows.RoutedEventArgs e)
    {
        var files = Ui.PickFiles("Dateien auswählen");
        if (files.Length > 0) Run(files);
    }

    private void Cancel(object s, System.Windows.RoutedEventArgs e) => _cts?.Cancel();

    private void Grid_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is Finding finding) Ui.Reveal(finding.File);
    }

    private async void Run(IReadOnlyList<string> roots)
    {
        _cts = new System.Threading.CancellationTokenSource();
        CancelBtn.IsEnabled = true;
        FolderBtn.IsEnabled = FilesBtn.IsEnabled = false;
        Status.Text = "Prüfung läuft …";
        Grid.ItemsSource = null;
        try
        {
            // If OCR is wanted but no provider is available, the user sees the hint and the scan
            // still runs, without OCR.
            IPdfOcr? ocr = OcrBox.IsChecked == true ? OcrProvider.Get() : null;
            if (OcrBox.IsChecked == true && ocr is null)
                Ui.Info(OcrProvider.MissingHint);

            // Scanning runs off the UI thread; the await resumes on the UI thread, so the grid and
            // status can be set afterwards.
            var result = await Task.Run(() =>
            {
                var scanner = new PrivacyScanner { Ocr = ocr };
                return scanner.Scan(roots, _cts.Token);
            });

            Grid.ItemsSource = result.Findings;
            Status.Text =
                $"{result.Findings.Count} Fundstelle(n) in {result.FilesScanned} Datei(en)." +
                (result.Skipped.Count > 0 ? $"\n⚠ Unvollständig: {result.Skipped.Count} Datei(en) übersprungen (z. B. {result.Skipped[0]})." : "") +
                "\nHinweis: Gescannte PDFs ohne Textebene werden nur mit eingeschalteter Texterkennung geprüft; Bilder in Dokumenten und Bilddateien nicht. Texterkennung kann Zeichen verwechseln.";
            AppState.Record("Datenschutz-Check",
                $"{result.Findings.Count} Fundstellen" + (result.Skipped.Count > 0 ? " (unvollständig)" : ""));
        }
        catch (OperationCanceledException)
        {
            // The grid stays empty here because ItemsSource was cleared before the scan.
            Status.Text = "Abgebrochen – Ergebnis unvollständig.";
        }
        finally
        {
            CancelBtn.IsEnabled = false;
            FolderBtn.IsEnabled = FilesBtn.IsEnabled = true;
        }
    }
}
