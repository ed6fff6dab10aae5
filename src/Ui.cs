/*
 * Wraps the file, folder and message dialogs behind small calls. Cancelling gives an empty array
 * or null instead of throwing. Every message box goes through LocMessageBox with the same caption.
 * Prompt builds a modal one-line input window in code, with a text or password box over OK and
 * Cancel buttons, and returns the typed text only when OK closed it. Reveal opens Explorer on an
 * existing file.
 */
using Microsoft.Win32;

namespace SecManager.App;

/// <summary>
/// Kleine UI-Helfer: Datei- und Ordnerwahl, Bestätigungen, Texteingabe.
/// </summary>
public static class Ui
{
    public static string[] PickPdfs(bool multi, string title = "PDF auswählen")
    {
        var dlg = new OpenFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            Multiselect = multi,
            Title = title
        };
        // ShowDialog returns bool?, and only true counts; a cancel gives an empty array rather
        // than null.
        return dlg.ShowDialog() == true ? dlg.FileNames : Array.Empty<string>();
    }

    public static string[] PickFiles(string title = "Dateien auswählen")
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = title };
        return dlg.ShowDialog() == true ? dlg.FileNames : Array.Empty<string>();
    }

    public static string? PickFolder(string title = "Ordner auswählen")
    {
        var dlg = new OpenFolderDialog { Title = title };
        // Gives null when the dialog is cancelled or closed.
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    public static void Info(string text)
        => LocMessageBox.Show(text, "NEMESIS Shield",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);

    public static void Error(string text)
        => LocMessageBox.Show(text, "NEMESIS Shield",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);

    /// <summary>
    /// True only for OK; Cancel or closing the box gives false.
    /// </summary>
    public static bool Confirm(string text)
        => LocMessageBox.Show(text, "NEMESIS Shield",
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Question)
            == System.Windows.MessageBoxResult.OK;

    /// <summary>Einfache Einzeilen-Eingabe; null bei Abbruch.</summary>
    public static string? Prompt(string title, string label, bool password)
    {
        // Owned by the main window and centred on it; the height follows the content while the
        // width stays at 420.
        var win = new System.Windows.Window
        {
            Title = title,
            Width = 420,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            Owner = System.Windows.Application.Current.MainWindow,
            ShowInTaskbar = false
        };
        // Typed as Control so either box fits, and the OK handler picks the right property by the
        // box's real type.
        System.Windows.Controls.Control box = password
            ? new System.Windows.Controls.PasswordBox { Margin = new System.Windows.Thickness(0, 6, 0, 12), Padding = new System.Windows.Thickness(6) }
            : new System.Windows.Controls.TextBox { Margin = new System.Windows.Thickness(0, 6, 0, 12) };

        // Stays null unless OK is clicked, so Escape, Cancel or closing the window all lead to
        // null.
        string? result = null;
        // IsDefault lets Enter click OK; IsCancel lets Escape close the dialog without setting
        // result.
        var ok = new System.Windows.Controls.Button { Content = "OK", IsDefault = true, Width = 80 };
        var cancel = new System.Windows.Controls.Button { Content = "Abbrechen", IsCancel = true, Width = 90, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
        ok.Click += (_, _) =>
        {
            result = box is System.Windows.Controls.PasswordBox pb
                ? pb.Password
                : ((System.Windows.Controls.TextBox)box).Text;
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            win.DialogResult = true;
        };
        var row = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        row.Children.Add(ok);
        row.Children.Add(cancel);

        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = label, TextWrapping = System.Windows.TextWrapping.Wrap });
        panel.Children.Add(box);
        panel.Children.Add(row);
        win.Content = panel;
        // OK with an empty box returns an empty string, not null.
        return win.ShowDialog() == true ? result : null;
    }

    public static void Reveal(string path)
    {
        if (System.IO.File.Exists(path))
        {
            // File.Exists is false for folders, so the call does nothing for a folder or a missing
            // path. The quoted /select argument opens the containing folder with the file
            // selected.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
    }
}
