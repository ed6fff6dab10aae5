/*
 * Builds and shows a modal WPF selection window each time Choose is called, then turns what the
 * user picked into a return value. Each Choice becomes a ListBoxItem whose Tag holds the Choice,
 * so the selected rows can be mapped back to the caller's objects afterwards. The custom buttons
 * stay disabled while nothing is selected; the SelectionChanged handler turns them on and off. A
 * click records the button's index and closes the dialog. The result pairs the selected choices
 * with that index, or is null when the user cancels or closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace SecManager.App;

/// <summary>
/// Auswahl-Dialog: Liste (Einfach- oder Mehrfachauswahl) mit eigenen Buttons + Abbrechen.
/// Rueckgabe: ausgewaehlte Eintraege + Index des gedrueckten Buttons; null bei Abbruch oder Schliessen.
/// Die Buttons sind erst aktiv, wenn mindestens ein Eintrag ausgewaehlt ist.
/// </summary>
public static class Dialogs
{
    public sealed record Choice(string Label, string Detail, object? Tag);

    public static (List<Choice> Items, int Index)? Choose(string title, string intro,
        IReadOnlyList<Choice> items, bool multi, params string[] buttons)
    {
        var win = new Window { Title = title, Owner = Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, MaxWidth = 640, MinWidth = 460, ShowInTaskbar = false };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = intro, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var list = new ListBox { SelectionMode = multi ? SelectionMode.Multiple : SelectionMode.Single,
            MaxHeight = 280, MinHeight = 80 };
        foreach (var c in items)
        {
            var row = new StackPanel { Margin = new Thickness(2, 4, 2, 4) };
            row.Children.Add(new TextBlock { Text = c.Label, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // An empty Detail adds no second line, so the row shows only the bold label.
            if (c.Detail.Length > 0)
                row.Children.Add(new TextBlock { Text = c.Detail, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 });
            list.Items.Add(new ListBoxItem { Content = row, Tag = c });
        }
        // With exactly one entry it is preselected, so the buttons are usable at once without a
        // click.
        if (items.Count == 1) list.SelectedIndex = 0;
        panel.Children.Add(list);
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0) };
        // Only a custom button sets this, so it stays -1 when the dialog is closed by Cancel,
        // Escape or the title bar.
        int pressed = -1;
        for (int i = 0; i < buttons.Length; i++)
        {
            // Each lambda captures its own copy, because the loop variable i is shared by all
            // iterations; with buttons "A","B", clicking B yields 1.
            int idx = i;
            var b = new Button { Content = buttons[i], Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            b.Click += (_, _) => { pressed = idx; win.DialogResult = true; };
            buttonRow.Children.Add(b);
        }
        var cancel = new Button { Content = "Abbrechen", Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        buttonRow.Children.Add(cancel);
        panel.Children.Add(buttonRow);
        void updateButtons()
        {
            // Cancel is excluded so it stays enabled while nothing is selected.
            foreach (var b in buttonRow.Children.OfType<Button>().Where(x => x != cancel)) b.IsEnabled = list.SelectedItems.Count > 0;
        }
        list.SelectionChanged += (_, _) => updateButtons();
        // The handler is attached after the single-item preselection above, so this initial call
        // is needed to enable the buttons in that case.
        updateButtons();
        win.Content = panel;
        if (win.ShowDialog() != true || pressed < 0) return null;
        // Each Tag was set to its Choice when the row was built, so this cast recovers the
        // caller's objects.
        var picked = list.SelectedItems.Cast<ListBoxItem>().Select(i => (Choice)i.Tag!).ToList();
        return (picked, pressed);
    }
}
