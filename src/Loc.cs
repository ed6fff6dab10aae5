/*
 * Translates the running WPF UI for English mode by repeatedly walking every open window and
 * passing displayed texts through Loc.T. A change is applied only when Loc.T returns something
 * different from its input. Plain string properties are overwritten in place. Data-bound
 * properties are instead rebound with a LocConverter, which wraps the binding's original converter
 * so that values coming from the source are translated as they are displayed. LocMessageBox
 * translates message text and caption the same way before calling the WPF MessageBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using SecManager.Core;

namespace SecManager.App;

/// <summary>
/// Binding-Converter, der gebundene Texte beim Anzeigen ueber Loc.T uebersetzt; ein vorhandener
/// Converter der urspruenglichen Bindung wird vorher angewendet.
/// </summary>
internal sealed class LocConverter : IValueConverter
{
    private readonly IValueConverter? _inner;
    public LocConverter(IValueConverter? inner) => _inner = inner;

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // The original converter runs first so that translation sees the final display string,
        // including strings produced from non-string values.
        var v = _inner == null ? value : _inner.Convert(value, targetType, parameter, culture);
        return v is string s ? Loc.T(s) : v;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => _inner?.ConvertBack(value, targetType, parameter, culture) ?? Binding.DoNothing;
}

internal static class LocUi
{
    private static System.Windows.Threading.DispatcherTimer? _timer;

    public static void Start()
    {
        // Only runs in English mode and only once; later calls find the timer already set and
        // return.
        if (!Loc.English || _timer != null) return;
        // The sweep repeats every 500 ms at Background priority, so windows and elements created
        // later are also translated without the calls that create them doing anything.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => ApplyAll();
        _timer.Start();
        // The first pass runs immediately instead of waiting for the first tick.
        ApplyAll();
    }

    public static void ApplyAll()
    {
        foreach (System.Windows.Window w in System.Windows.Application.Current.Windows) Apply(w);
    }

    /// <summary>
    /// Uebersetzt UI-Texte (Fenstertitel/Text/Header/Content/DataGrid-Spaltenkoepfe/ToolTip) im
    /// Visualbaum, bei TabControl/TabItem auch im logischen Baum. Gebundene Ziele bekommen per Rebind
    /// den <see cref="LocConverter"/>; unuebersetzte Texte bleiben unveraendert.
    /// </summary>
    public static void Apply(DependencyObject o)
    {
        switch (o)
        {
            case System.Windows.Window w: Set(w, System.Windows.Window.TitleProperty, w.Title, t => w.Title = t); break;
            // A TextBlock made of several inlines, or of one that is not a Run, is translated run
            // by run so that formatting is kept; a single plain Run falls through to the case
            // below, which sets Text.
            case TextBlock tb when tb.Inlines.Count > 0 && !(tb.Inlines.Count == 1 && tb.Inlines.FirstInline is Run):
                foreach (var r in tb.Inlines.OfType<Run>())
                    if (!BindingOperations.IsDataBound(r, Run.TextProperty)) { var rs = Loc.T(r.Text); if (rs != r.Text) r.Text = rs; }
                break;
            case TextBlock tb: Set(tb, TextBlock.TextProperty, tb.Text, t => tb.Text = t); break;
            case HeaderedContentControl h when h.Header is string s: Set(h, HeaderedContentControl.HeaderProperty, s, t => h.Header = t); break;
            case HeaderedItemsControl h when h.Header is string s: Set(h, HeaderedItemsControl.HeaderProperty, s, t => h.Header = t); break;
            case ContentControl c when c.Content is string s: Set(c, ContentControl.ContentProperty, s, t => c.Content = t); break;
            // Column headers are not visual children of the grid, so they are translated here
            // directly.
            case System.Windows.Controls.DataGrid dg: foreach (var col in dg.Columns)
                if (col.Header is string colH) { var cs = Loc.T(colH); if (cs != colH) col.Header = cs; } break;
        }
        // Tooltips are checked for every element independently of the switch above, because a
        // control matched by a case may also have one.
        if (o is FrameworkElement fe && fe.ToolTip is string tt && !BindingOperations.IsDataBound(fe, FrameworkElement.ToolTipProperty))
        {
            var ts = Loc.T(tt); if (ts != tt) fe.ToolTip = ts;
        }
        // Objects that are not visuals make GetChildrenCount throw InvalidOperationException; the
        // walk stops at them.
        int n; try { n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o); } catch (InvalidOperationException) { return; }
        for (int i = 0; i < n; i++) Apply(System.Windows.Media.VisualTreeHelper.GetChild(o, i));
        // TabControl/TabItem-Inhalte stecken teils nur im logischen Baum
        if (o is TabControl || o is TabItem) foreach (var c in System.Windows.LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>()) Apply(c);
    }

    private static void Set(DependencyObject d, DependencyProperty p, string current, Action<string> set)
    {
        // Bound properties are never overwritten, since that would drop the binding; empty text is
        // skipped.
        if (BindingOperations.IsDataBound(d, p)) Rebind(d, p);
        else if (!string.IsNullOrEmpty(current)) { var t = Loc.T(current); if (t != current) set(t); }
    }

    private static void Rebind(DependencyObject d, DependencyProperty p)
    {
        var b = BindingOperations.GetBindingExpression(d, p)?.ParentBinding;
        // Bindings that already use LocConverter are skipped, which keeps repeated timer sweeps
        // from wrapping them again. XPath bindings and bindings that write back to the source are
        // also left unchanged.
        if (b == null || b.Converter is LocConverter || b.XPath != null || b.Mode is BindingMode.TwoWay or BindingMode.OneWayToSource) return;
        var nb = new Binding
        {
            Path = b.Path,
            Mode = b.Mode,
            Converter = new LocConverter(b.Converter),
            ConverterParameter = b.ConverterParameter,
            ConverterCulture = b.ConverterCulture,
            StringFormat = b.StringFormat == null ? null : Loc.T(b.StringFormat),
            FallbackValue = b.FallbackValue,
            TargetNullValue = b.TargetNullValue is string tns ? Loc.T(tns) : b.TargetNullValue,
            BindsDirectlyToSource = b.BindsDirectlyToSource,
        };
        // Only one kind of source is copied, with ElementName first, because a WPF Binding accepts
        // only one of these; with none set, the new binding uses the DataContext like the old one.
        if (!string.IsNullOrEmpty(b.ElementName)) nb.ElementName = b.ElementName;
        else if (b.RelativeSource != null) nb.RelativeSource = b.RelativeSource;
        else if (b.Source != null) nb.Source = b.Source;
        // This replaces the existing binding expression on the property with the translating one.
        BindingOperations.SetBinding(d, p, nb);
    }
}

/// <summary>
/// MessageBox-Adapter: uebersetzt Text und Caption mit Loc.T;
/// Dialog-Buttons kommen von WPF in eingebauter Sprache.
/// </summary>
internal static class LocMessageBox
{
    /// <summary>
    /// Each overload translates text and caption (where given) before showing; the buttons still
    /// show in the built-in WPF language.
    /// </summary>
    public static MessageBoxResult Show(string text)
        => System.Windows.MessageBox.Show(Loc.T(text));
    public static MessageBoxResult Show(string text, string caption)
        => System.Windows.MessageBox.Show(Loc.T(text), Loc.T(caption));
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton b)
        => System.Windows.MessageBox.Show(Loc.T(text), Loc.T(caption), b);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton b, MessageBoxImage i)
        => System.Windows.MessageBox.Show(Loc.T(text), Loc.T(caption), b, i);
    public static MessageBoxResult Show(Window owner, string text)
        => System.Windows.MessageBox.Show(owner, Loc.T(text));
    public static MessageBoxResult Show(Window owner, string text, string caption)
        => System.Windows.MessageBox.Show(owner, Loc.T(text), Loc.T(caption));
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton b, MessageBoxImage i)
        => System.Windows.MessageBox.Show(owner, Loc.T(text), Loc.T(caption), b, i);
}
