/*
 * Lets the user pick a document, lists its metadata fields and, after a Pro check, writes a
 * cleaned copy on a worker thread. Pick_Click fills _file and _before, which Clean_Click then
 * reads; Rows joins the fields found before cleaning with those still present afterward so the
 * grid shows both side by side. Failures of the listed exception kinds show up as red text in
 * Result.
 */
using Microsoft.Win32;
using SecManager.Core.Metadata;

namespace SecManager.App.Views;

/// <summary>Zeigt und bereinigt die Metadaten eines Dokuments.</summary>
public partial class MetadataView : System.Windows.Controls.UserControl {
    /// <summary>
    /// Path of the last picked document; it is null until the first pick, and Clean_Click does
    /// nothing while it is null.
    /// </summary>
    private string? _file;
    /// <summary>
    /// Fields found by the last inspection, which supply the left side of every grid row.
    /// </summary>
    private System.Collections.Generic.List<MetaField> _before = new();

    public MetadataView() => InitializeComponent();

    /// <summary>
    /// Builds one row per original field and matches it to the after list by name. When after is
    /// null the third column is empty, and a name missing from after shows entfernt. Example:
    /// before Author=A, Title=T and after Title=T give the rows (Author, A, entfernt) and (Title,
    /// T, T).
    /// </summary>
    private static System.Collections.Generic.List<MetaRow> Rows(System.Collections.Generic.List<MetaField> before, System.Collections.Generic.List<MetaField>? after)
        => before.Select(b => new MetaRow(b.Name, b.Value,
            after is null ? "" : after.FirstOrDefault(a => a.Name == b.Name)?.Value ?? "entfernt")).ToList();

    /// <summary>
    /// _file and the file name are set before inspection. A file that cannot be read still replaces
    /// the previous choice, with the grid cleared and CleanBtn disabled.
    /// </summary>
    private void Pick_Click(object s, System.Windows.RoutedEventArgs e) {
        var dlg = new OpenFileDialog { Filter = "Dokumente (*.pdf;*.docx;*.xlsx;*.pptx)|*.pdf;*.docx;*.xlsx;*.pptx;*.docm;*.xlsm;*.pptm" };
        if (dlg.ShowDialog() != true) return;
        _file = dlg.FileName;
        FileText.Text = "  " + System.IO.Path.GetFileName(_file);
        try {
            _before = MetadataService.Inspect(_file);
            Grid.ItemsSource = Rows(_before, null);
            CleanBtn.IsEnabled = true;
            Result.Foreground = System.Windows.Media.Brushes.Black;
            Result.Text = _before.Count == 0 ? "Keine Metadaten gefunden." : $"{_before.Count} Eigenschaft(en) gefunden.";
        } catch (System.Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or System.NotSupportedException or PdfSharp.Pdf.IO.PdfReaderException) {
            _before = new();
            Grid.ItemsSource = null;
            Result.Text = "Datei nicht lesbar: " + ex.Message;
            Result.Foreground = System.Windows.Media.Brushes.Firebrick;
            CleanBtn.IsEnabled = false;
        }
    }

    private async void Clean_Click(object s, System.Windows.RoutedEventArgs e) {
        if (!Services.RequirePro("Metadaten bereinigen") || _file == null) return;
        // Copies the path into a local so the background task works on the file chosen at click
        // time, even if another pick changes _file during the await.
        string file = _file;
        try {
            var (outPath, kept) = await System.Threading.Tasks.Task.Run(() => MetadataService.Clean(file, null));
            // Rebuilds the grid against the kept fields so each row shows what survived cleaning.
            Grid.ItemsSource = Rows(_before, kept);
            Result.Text = kept.Count == 0
                ? "Bereinigt. Kopie gespeichert als:\n" + outPath
                : $"Kopie gespeichert, aber {kept.Count} Eigenschaft(en) sind noch vorhanden:\n{outPath}";
            Result.Foreground = kept.Count == 0 ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkOrange;
            AppState.Record("Metadaten", "Datei bereinigt");
            Ui.Reveal(outPath);
        } catch (System.Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or System.NotSupportedException or System.UnauthorizedAccessException or PdfSharp.Pdf.IO.PdfReaderException) {
            Result.Text = "Bereinigung nicht möglich: " + ex.Message;
            Result.Foreground = System.Windows.Media.Brushes.Firebrick;
        }
    }
}
