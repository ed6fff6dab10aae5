/*
 * Lets the user pick root folders and filters, runs the file search on a worker thread and lists
 * the hits with a preview. Search_Click builds a FileQuery from the inputs and stores a fresh
 * cancellation source in _cts, which Cancel_Click signals. It also toggles the two buttons so that
 * only one search runs at a time.
 */
namespace SecManager.App.Views;

public partial class FinderView : System.Windows.Controls.UserControl
{
    private System.Threading.CancellationTokenSource? _cts;

    public FinderView()
    {
        InitializeComponent();
        Roots.Items.Add(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.MyDocuments));
    }

    private void AddRoot(object s, System.Windows.RoutedEventArgs e)
    {
        var path = Ui.PickFolder("Ordner auswählen");
        // A cancelled picker returns null, and duplicates are skipped so each folder is listed
        // only once.
        if (path is not null && !Roots.Items.Contains(path)) Roots.Items.Add(path);
    }

    private void RemoveRoot(object s, System.Windows.RoutedEventArgs e)
    {
        if (Roots.SelectedIndex >= 0) Roots.Items.RemoveAt(Roots.SelectedIndex);
    }

    private void NameBox_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
    {
        // Enter runs the button's handler only while no search is running.
        if (e.Key == System.Windows.Input.Key.Enter && SearchBtn.IsEnabled) Search_Click(s, e);
    }

    private void Cancel_Click(object s, System.Windows.RoutedEventArgs e) => _cts?.Cancel();

    private async void Search_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (Roots.Items.Count == 0)
        {
            Ui.Info("Bitte mindestens einen Ordner wählen.");
            return;
        }

        // The minimum size is typed in megabytes in the current culture, so 2 gives 2 × 1024 ×
        // 1024 = 2097152 bytes, while empty or unparseable text leaves it null.
        long? min = double.TryParse(MinBox.Text, out var mb) ? (long)(mb * 1024 * 1024) : null;

        // Texterkennung nur anbinden, wenn der Haken gesetzt ist – und sonst sagen,
        // warum sie nicht da ist.
        SecManager.Core.Privacy.IPdfOcr? ocr = OcrBox.IsChecked == true
            ? OcrProvider.Get() : null;
        // This is only a hint, and the search still runs without text recognition.
        if (OcrBox.IsChecked == true && ocr is null)
            Ui.Info(OcrProvider.MissingHint);

        var roots = Roots.Items.Cast<string>().ToList();
        var name  = NameBox.Text;
        // Extensions may be separated by commas, semicolons or spaces, so "pdf; docx" gives two
        // entries once the empty pieces are dropped.
        var exts  = ExtBox.Text.Split([',', ';', ' '],
                        System.StringSplitOptions.RemoveEmptyEntries);
        var since = SinceBox.SelectedDate;

        var q = new SecManager.Core.Files.FileQuery(
            roots, name, exts, min, Since: since, ContentText: ContentBox.Text, Ocr: ocr);

        _cts = new System.Threading.CancellationTokenSource();
        // The finally block re-enables the button, which blocks a second search while this one
        // runs.
        SearchBtn.IsEnabled = false;
        CancelBtn.IsEnabled = true;
        Status.Text = " Suche läuft …";

        try
        {
            // The search runs on the thread pool so the window stays responsive, and an
            // OperationCanceledException is shown as cancelled.
            var result = await System.Threading.Tasks.Task.Run(
                () => new SecManager.Core.Files.FileFinder().Search(q, _cts.Token));

            // Integer division rounds down, so a 1500-byte file shows as 1 KB and anything under
            // 1024 bytes shows as 0.
            Grid.ItemsSource = result.Files.Select(f =>
                new FinderRow(f.Name, f.Folder, f.Path, f.Bytes / 1024, f.Modified)).ToList();

            Status.Text = " " + result.Files.Count + " Treffer"
                        + (result.Truncated ? " (Liste gekürzt – Suche eingrenzen)" : "")
                        + (result.InaccessibleFolders > 0
                            ? " · " + result.InaccessibleFolders + " Ordner nicht lesbar" : "")
                        + (result.ContentUnreadable > 0
                            ? " · " + result.ContentUnreadable + " Datei(en) im Inhalt nicht lesbar" : "");
            AppState.Record("Dateifinder", result.Files.Count + " Treffer");
        }
        catch (System.OperationCanceledException)
        {
            Status.Text = " Abgebrochen.";
        }
        finally
        {
            // This runs on success, cancellation or error, so the buttons never stay locked.
            SearchBtn.IsEnabled = true;
            CancelBtn.IsEnabled = false;
        }
    }

    private void Grid_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is FinderRow r) Ui.Reveal(r.Path);
    }

    // Vorschau bei Bildern, bei Text der Anfang der Datei.
    private static readonly string[] ImageExt = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    private void Grid_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The old preview is cleared first, so a deselection or a failed load leaves nothing
        // stale.
        PreviewImg.Source = null;
        PreviewTxt.Text = "";
        if (Grid.SelectedItem is not FinderRow r) return;

        var path = r.Path;
        try
        {
            var ext = System.IO.Path.GetExtension(path);
            if (ImageExt.Contains(ext, System.StringComparer.OrdinalIgnoreCase))
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open after
                // loading.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 600;     // decode small – don't keep a huge photo in memory
                bmp.UriSource = new System.Uri(path);
                bmp.EndInit();
                PreviewImg.Source = bmp;
            }
            else if (SecManager.Core.Privacy.PrivacyScanner.TextExtensions.Contains(ext))
            {
                // Nur der Anfang.
                using var reader = new System.IO.StreamReader(path);
                // A single Read call takes at most 4000 characters and may return fewer, so n is
                // the count actually read.
                var buf = new char[4000];
                var n = reader.Read(buf, 0, buf.Length);
                PreviewTxt.Text = new string(buf, 0, n);
            }
            else PreviewTxt.Text = "Keine Vorschau für diesen Dateityp.";
        }
        catch (System.Exception ex) when (ex is System.IO.IOException
            || ex is System.UnauthorizedAccessException || ex is System.NotSupportedException
            || ex is System.IO.FileFormatException)
        {
            PreviewTxt.Text = "Vorschau nicht möglich: " + ex.Message;
        }
    }
}
