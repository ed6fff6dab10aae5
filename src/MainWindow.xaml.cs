/*
 * Builds the app's main window: a side navigation of grouped pages, a content host that shows one
 * page at a time, a tray icon with menu and balloon tips, and global Ctrl+Alt hotkeys. Every route
 * to a page (nav button, tray menu, hotkey, notification click, service request) goes through
 * Navigate. Navigate checks the page's radio button, and that button's Checked handler calls
 * ShowPage. ShowPage creates each view once, caches it, and either shows it or shows an upgrade
 * panel. Notification and license events are queued onto the dispatcher so that all UI changes
 * happen on the window's thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using SecManager.App.Views;
using SecManager.Core;
using SecManager.Core.Licensing;

namespace SecManager.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// One navigation entry. Name is the single key used by buttons, the view cache, the tray menu
    /// and hotkeys. A null Group puts the entry at the top level. Create is called at most once per
    /// name because its result is cached.
    /// </summary>
    private record Page(string Name, string Glyph, string? Group, Func<UserControl> Create, bool Premium = false);

    /// <summary>
    /// Order matters: the first entry is placed at the top of the nav, and the tray and group loops
    /// list pages in this order.
    /// </summary>
    private readonly Page[] _pages;
    /// <summary>
    /// Views already created, by page name, so each page keeps its state between visits.
    /// </summary>
    private readonly Dictionary<string, UserControl> _cache = new();
    private readonly Dictionary<string, RadioButton> _buttons = new();
    private Forms.NotifyIcon? _tray;
    /// <summary>
    /// Per nav group: its header toggle, the panel holding its items, and the chevron glyph.
    /// Navigate uses these to expand a collapsed group.
    /// </summary>
    private readonly Dictionary<string, (ToggleButton toggle, StackPanel items, TextBlock chevron)> _groups = new();
    /// <summary>
    /// Premium badges paired with their page, so they can be shown or hidden again when the license
    /// changes.
    /// </summary>
    private readonly List<(Page page, Border badge)> _badges = new();
    /// <summary>
    /// Target of the most recent tray balloon, which is opened when that balloon is clicked.
    /// </summary>
    private string? _lastTarget;
    private Border? _unreadBadge;
    private TextBlock? _unreadText;
    /// <summary>
    /// Set only by the tray "Beenden" item. While false, closing the window just hides it.
    /// </summary>
    private bool _exiting;
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// RegisterHotKey modifier flags, OR-ed together so every hotkey needs Ctrl+Alt.
    /// </summary>
    private const uint MOD_CTRL = 0x0002, MOD_ALT = 0x0001;
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr h, int id);

    public MainWindow()
    {
        InitializeComponent();
        // The button shows the language it would switch to, not the current one.
        LangBtn.Content = Loc.English ? "DE" : "EN";
        _pages = new Page[]
        {
            new("Übersicht",   "\uE80F", null, () => new DashboardView(Navigate)),
            new("Dateiwächter","\uEA18", Security, () => new GuardView()),
            new("Integrität",  "\uE9D9", Security, () => new IntegrityView()),
            new("Angriffserkennung", "\uE9D9", Security, () => new AttackView()),
            new("Absicherung", "\uE9D9", Security, () => new SecureView()),
            new("Autopilot",  "\uE945", Security, () => new AutopilotView(), Premium: true),
            new("Sicherheits-Cockpit", "\uE713", Security, () => new CockpitView()),
            new("Datenschutz-Check",   "\uE7B3", Security, () => new PrivacyView()),
            new("Mitteilungen",        "\uEA8F", Security, () => new MessagesView()),
            new("Ereignisse",          "\uE81C", Security, () => new EventsView()),
            new("Richtlinien",         "\uE8FD", Business, () => new PolicyView(), Premium: true),
            new("Compliance", "\uE73E", Business, () => new ComplianceView(), Premium: true),
            new("SIEM-Anbindung", "\uE774", Business, () => new SiemView(), Premium: true),
            new("NEMESIS Master", "\uE774", Business, () => new MasterView(), Premium: true),
            new("SecureConnect", "\uE774", Business, () => new SecureConnectView(), Premium: true),
            new("KI-Assistent",  "\uE9D9", Business, () => new AiView(), Premium: true),
            new("Geräteschutz",  "\uE88E", Business, () => new DevicesView(), Premium: true),
            new("PDF-Werkzeugkasten", "\uE7C3", Tools, () => new PdfView()),
            new("Dateifinder", "\uE721", Tools, () => new FinderView()),
            new("Präsentationsmodus", "\uE7F4", Tools, () => new PresentationView(), Premium: true),
            new("Tresor", "\uE72E", Tools, () => new VaultView(), Premium: true),
            new("Metadaten", "\uE70F", Tools, () => new MetadataView(), Premium: true),
            new("Schwärzen", "\uE70F", Tools, () => new RedactView(), Premium: true),
            new("Info", "\uE946", null, () => new AboutView()),
            new("Lizenz", "\uE735", null, () => new LicenseView()),
        };
        // The nav and the footer must exist before the Checked assignment below, because checking
        // the button triggers ShowPage.
        Title = AppInfo.Display + " – " + AppInfo.Product;
        FooterText.Text = AppInfo.Display + "\nStrg+Alt+D Übersicht · P PDF · F Finder · S Cockpit";
        BuildNav();
        // Service navigation requests are queued onto the dispatcher so Navigate runs on the UI
        // thread.
        Services.NavigateRequested += n => Dispatcher.BeginInvoke(() => Navigate(n));
        // Checking the dashboard button raises Checked, which shows the first page.
        _buttons["Übersicht"].IsChecked = true;
        // The tray must exist before the notification handler and the UpdateUnread call, because
        // both use _tray.
        SetupTray();
        Services.Notifications.Posted += (n, popup) => Dispatcher.BeginInvoke(() =>
        {
            // The unread badge and tray tooltip are refreshed for every notification. Only popup
            // notifications go on to a toast or balloon.
            UpdateUnread();
            if (!popup)
            {
                return;
            }
            // When Windows toasts are not chosen, the in-app ToastManager is tried first. If it
            // throws, a warning is logged and the goto falls through to the tray balloon. When
            // Windows toasts are chosen, the tray balloon is used directly.
            if (!Services.Settings.Notify.UseWindowsToast)
            {
                try
                {
                    ToastManager.Show(n);
                }
                catch (Exception ex)
                {
                    Services.Events.Write(SecManager.Core.Events.EventLevel.Warning, "Popup", "Popup konnte nicht angezeigt werden.", ex.GetType().Name + ": " + ex.Message);
                    goto balloon;
                }
                return;
            }
            balloon:
            if (_tray is not null)
            {
                _lastTarget = n.Target;
                // Messages longer than 240 characters are cut. For example, a 300-character
                // message becomes its first 240 characters plus "…". The icon follows the level:
                // Critical shows Error, Warning shows Warning, and anything else shows Info.
                _tray.ShowBalloonTip(6000, n.Title, n.Message.Length > 240 ? n.Message[..240] + "…" : n.Message,
                    n.Level == SecManager.Core.Events.EventLevel.Critical ? Forms.ToolTipIcon.Error :
                    n.Level == SecManager.Core.Events.EventLevel.Warning ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);
            }
        });
        Services.UnreadChanged += () => Dispatcher.BeginInvoke(UpdateUnread);
        UpdateUnread();
        // The window handle exists only from SourceInitialized onward, so the message hook and the
        // hotkeys are registered here. Ids 1 to 4 must match the switch in WndProc and the
        // unregister loop in OnClosed.
        SourceInitialized += (_, _) =>
        {
            var src = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            src.AddHook(WndProc);
            RegisterHotKey(src.Handle, 1, MOD_CTRL | MOD_ALT, (uint)KeyInterop.VirtualKeyFromKey(Key.D));
            RegisterHotKey(src.Handle, 2, MOD_CTRL | MOD_ALT, (uint)KeyInterop.VirtualKeyFromKey(Key.P));
            RegisterHotKey(src.Handle, 3, MOD_CTRL | MOD_ALT, (uint)KeyInterop.VirtualKeyFromKey(Key.F));
            RegisterHotKey(src.Handle, 4, MOD_CTRL | MOD_ALT, (uint)KeyInterop.VirtualKeyFromKey(Key.S));
        };
    }
    private void Lang_Click(object s, RoutedEventArgs e)
    {
        // Toggles between the two languages and saves the choice. It takes effect only after a
        // restart.
        var next = Loc.English ? "de" : "en";
        if (MessageBox.Show(next == "en" ? "The language is applied after a restart. Restart now?" : "Die Sprache wird nach einem Neustart übernommen. Jetzt neu starten?",
                "NEMESIS Shield", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        Services.Settings.Language = next;
        Services.Settings.Save();
        try
        {
            // Starts a new instance of the same executable. If the start fails, the error is
            // ignored and the app still shuts down; the saved setting applies on the next manual
            // start.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
        Application.Current.Shutdown();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            // Maps hotkey ids to pages: 1 is the dashboard, 2 the PDF toolbox, 3 the finder, and
            // any other id (in practice 4) the cockpit. Navigate also brings a hidden window back
            // from the tray.
            Navigate(wParam.ToInt32() switch { 1 => "Übersicht", 2 => "PDF-Werkzeugkasten", 3 => "Dateifinder", _ => "Sicherheits-Cockpit" });
            handled = true;
        }
        return IntPtr.Zero;
    }
    private const string Security = "Sicherheit", Business = "Business", Tools = "Werkzeuge";
    private void BuildNav()
    {
        // Builds the nav in this order: dashboard, then the Security, Business and Tools groups,
        // then Lizenz with extra top margin, then Info. Lizenz and Info have no group, so the
        // group loop skips them.
        var glyphFont = new FontFamily("Segoe MDL2 Assets");
        var gray = (Brush)FindResource("LogoGray");

        var itemStyle = (Style)FindResource("NavItem");
        var groupStyle = (Style)FindResource("NavGroup");

        // Builds one nav button with a glyph, the name, and optional badges. It registers the
        // button in _buttons by name, so a duplicate page name would replace the earlier entry.
        RadioButton MakeItem(Page p, double indent)
        {
            var cp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            cp.Children.Add(new TextBlock
            {
                Text = p.Glyph, FontFamily = glyphFont, FontSize = 16, Width = 30,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = Brushes.White
            });
            cp.Children.Add(new TextBlock
            {
                Text = p.Name, FontSize = 14,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = gray
            });
            // Only the messages page gets the unread counter badge. It starts collapsed until
            // UpdateUnread sets a count.
            if (p.Name == "Mitteilungen")
            {
                _unreadText = new TextBlock { FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
                _unreadBadge = new Border
                {
                    Background = (Brush)FindResource("Accent"), CornerRadius = new CornerRadius(9),
                    MinWidth = 18, Height = 18, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(5, 0, 5, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center, Child = _unreadText, Visibility = Visibility.Collapsed
                };
                cp.Children.Add(_unreadBadge);
            }
            if (p.Premium)
            {
                var badge = new Border
                {
                    Background = (Brush)FindResource("Accent"),
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(5, 1, 5, 1),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = p.Group == Business ? "BUSINESS" : "PRO",
                        FontSize = 9,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White
                    },
                    Visibility = NeedsUpgrade(p) ? Visibility.Visible : Visibility.Collapsed,
                };
                cp.Children.Add(badge);
                _badges.Add((p, badge));
            }
            var b = new RadioButton { Content = cp, Style = itemStyle, Margin = new Thickness(indent, 0, 0, 0) };
            // The name is copied into a local so each Checked handler captures its own page name.
            var name = p.Name;
            b.Checked += (_, _) => ShowPage(name);
            _buttons[name] = b;
            return b;
        }

        NavPanel.Children.Add(MakeItem(_pages[0], 0));
        // When the license changes, every premium badge is re-evaluated. A page that is already
        // displayed is not re-rendered here.
        Services.License.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            foreach (var (p, badge) in _badges)
            {
                badge.Visibility = NeedsUpgrade(p) ? Visibility.Visible : Visibility.Collapsed;
            }
        });

        foreach (var group in new[] { Security, Business, Tools })
        {
            var chevron = new TextBlock { FontFamily = glyphFont, FontSize = 11, Foreground = Brushes.Gray };
            chevron.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var label = new TextBlock { Text = group.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Muted") };
            label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var header = new DockPanel();
            DockPanel.SetDock(chevron, Dock.Right);
            header.Children.Add(chevron);
            header.Children.Add(label);

            var items = new StackPanel();
            // Only the Security group starts expanded.
            var toggle = new ToggleButton { Content = header, Style = groupStyle, IsChecked = group == Security };
            // Syncs the items panel visibility and chevron glyph with the toggle state. Click runs
            // it for the user, and it is called once at build time for the initial state.
            void Apply()
            {
                items.Visibility = toggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                chevron.Text = toggle.IsChecked == true ? "\uE70D" : "\uE76C";
            }
            toggle.Click += (_, _) => Apply();
            Apply();
            foreach (var p in _pages.Where(p => p.Group == group))
            {
                items.Children.Add(MakeItem(p, 6));
            }
            _groups[group] = (toggle, items, chevron);
            NavPanel.Children.Add(toggle);
            NavPanel.Children.Add(items);
        }
        var licenseItem = MakeItem(_pages.First(p => p.Name == "Lizenz"), 0);
        licenseItem.Margin = new Thickness(0, 12, 0, 0);
        NavPanel.Children.Add(licenseItem);
        NavPanel.Children.Add(MakeItem(_pages.First(p => p.Name == "Info"), 0));
    }

    /// <summary>
    /// Brings the window forward, expands the page's group if needed, and checks its button.
    /// Unknown names only show the window.
    /// </summary>
    public void Navigate(string name)
    {
        ShowFromTray();
        var page = Array.Find(_pages, p => p.Name == name);
        if (page is null)
        {
            return;
        }
        // Setting IsChecked in code does not raise Click, so Apply does not run. That is why
        // visibility and the open-state chevron are set here directly.
        if (page.Group is not null && _groups.TryGetValue(page.Group, out var g) && g.toggle.IsChecked != true)
        {
            g.toggle.IsChecked = true;
            g.items.Visibility = Visibility.Visible;
            g.chevron.Text = "\uE70D";
        }
        // Checking the button raises Checked, which calls ShowPage. If the button is already
        // checked, no event fires and the page is not refreshed.
        if (_buttons.TryGetValue(name, out var b))
        {
            b.IsChecked = true;
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // The copy cursor appears when at least one dragged file has a .secprofile extension,
        // compared case-insensitively.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && ((string[])e.Data.GetData(DataFormats.FileDrop)!).Any(f => f.EndsWith(".secprofile", StringComparison.OrdinalIgnoreCase))
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }
        // Only the first matching .secprofile file is imported; other dropped files are ignored.
        var file = ((string[])e.Data.GetData(DataFormats.FileDrop)!).FirstOrDefault(f => f.EndsWith(".secprofile", StringComparison.OrdinalIgnoreCase));
        if (file is not null)
        {
            // The import is queued so that the drop event finishes before the import starts.
            Dispatcher.BeginInvoke(() => Services.OpenProfileImport(file));
        }
    }

    /// <summary>
    /// Shows the unread count on the messages badge and hides it at zero. Counts above 99 show as
    /// "99+", so 150 displays "99+". It then refreshes the tray.
    /// </summary>
    private void UpdateUnread()
    {
        // Both fields are set only while BuildNav builds the messages item, so this returns early
        // before that.
        if (_unreadBadge is null || _unreadText is null)
        {
            return;
        }
        var n = Services.Notifications.Unread;
        _unreadBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        _unreadText.Text = n > 99 ? "99+" : n.ToString();
        UpdateTray();
    }

    private Drawing.Icon? _trayIcon;
    private SecManager.Core.Events.EventLevel? _trayLevel;
    private bool _trayInit;
    private string? _current;
    /// <summary>
    /// Sets the tray icon from the worst unread level and the tooltip from the count and
    /// do-not-disturb state.
    /// </summary>
    private void UpdateTray()
    {
        if (_tray is null)
        {
            return;
        }
        var worst = Services.Notifications.UnreadWorst;
        // The icon is rendered again only the first time and whenever the worst level changes.
        // _trayInit is needed because a first level equal to the initial null would otherwise skip
        // rendering.
        if (!_trayInit || worst != _trayLevel)
        {
            var old = _trayIcon;
            _trayIcon = TrayIcon.Render(worst);
            _tray.Icon = _trayIcon;
            // The old icon is disposed only after the tray holds the new one.
            old?.Dispose();
            _trayLevel = worst;
            _trayInit = true;
        }
        _tray.Text = TrayIcon.Tooltip(Services.Notifications.Unread, worst, Services.DoNotDisturb);
    }

    /// <summary>
    /// Saves a PNG screenshot of every page into dir, then shuts the app down.
    /// </summary>
    public async Task CaptureDocs(string dir)
    {
        Directory.CreateDirectory(dir);
        // A fixed size and position make every capture 1280x820. The first delay gives startup
        // work time to settle.
        Width = 1280; Height = 820; WindowState = WindowState.Normal;
        Left = 40; Top = 40;
        await Task.Delay(3000);
        foreach (var p in _pages)
        {
            try
            {
                // ShowPage is called directly, so the nav selection does not change. The wait
                // before rendering lets each view load its content.
                ShowPage(p.Name);
                UpdateLayout();
                await Task.Delay(2200);
                UpdateLayout();
                var v = (FrameworkElement)Content;
                // The whole window content is rendered at 96 DPI, using the window's actual pixel
                // size.
                var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(v);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var fs = File.Create(Path.Combine(dir, ScreenshotFileName(p.Name) + ".png"));
                enc.Save(fs);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                File.AppendAllText(Path.Combine(dir, "fehler.txt"), p.Name + ": " + ex.Message + "\n");
            }
        }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Builds a file name from a page name: lowercase, German umlauts and ß transliterated, spaces
    /// turned into hyphens. For example, "Präsentationsmodus" becomes "praesentationsmodus" and
    /// "NEMESIS Master" becomes "nemesis-master".
    /// </summary>
    internal static string ScreenshotFileName(string s) => s.ToLowerInvariant()
        .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss").Replace(' ', '-');

    /// <summary>
    /// Displays a page in Host. A Business page the license does not cover gets the upgrade panel,
    /// and no view is created for it. Premium pages in other groups are shown normally; for them
    /// the badge is the only marker.
    /// </summary>
    private void ShowPage(string name)
    {
        var page = Array.Find(_pages, p => p.Name == name);
        if (page is null)
        {
            return;
        }
        _current = name;
        if (page.Group == Business && NeedsUpgrade(page))
        {
            Host.Content = UpgradePanel(page.Name);
            return;
        }
        if (!_cache.TryGetValue(name, out var uc))
        {
            // Views are created on first display and reused afterwards. Refreshable views are
            // refreshed on every display, including the first.
            _cache[name] = uc = page.Create();
        }
        Host.Content = uc;
        (uc as IRefreshable)?.Refresh();
    }

    /// <summary>
    /// Non-premium pages never need an upgrade. Business pages need a Business license and other
    /// premium pages need Pro. For example, Autopilot with a Pro license returns false.
    /// </summary>
    private bool NeedsUpgrade(Page p) => p.Premium &&
        (p.Group == Business ? !Services.License.IsBusiness : !Services.License.IsPro);

    /// <summary>
    /// Builds the notice shown in place of a locked Business page: the page title, the current
    /// edition, one line per price tier, and a button to the license page.
    /// </summary>
    private UIElement UpgradePanel(string name)
    {
        var panel = new StackPanel { MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock { Text = name, Style = (Style)FindResource("H1") });
        panel.Children.Add(new TextBlock
        {
            Text = $"„{name}“ gehört zu NEMESIS Shield Business: Verwaltung mit NEMESIS Guard (Server) und NEMESIS Gate (Firewall), Richtlinien, Compliance, SIEM, SecureConnect, Geräteschutz und KI-Assistent. Ihre Lizenzstufe: {Services.License.Edition}.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new TextBlock
        {
            Text = string.Join("\n", Tiers.BusinessPrices.Select(x => x.Seats + ": " + x.Price)),
            TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(0, 0, 0, 14)
        });
        var btn = new Button { Content = "Zur Lizenzseite", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        btn.Click += (_, _) => Navigate("Lizenz");
        panel.Children.Add(btn);
        return panel;
    }

    private void SetupTray()
    {
        // The tray menu holds open, messages and do-not-disturb items, then every page by group,
        // then exit.
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Öffnen", null, (_, _) => ShowFromTray());
        var msgItem = new Forms.ToolStripMenuItem("Mitteilungen", null, (_, _) => Navigate("Mitteilungen"));
        var dndItem = new Forms.ToolStripMenuItem("Nicht stören") { CheckOnClick = true };
        // The do-not-disturb state is written straight to the service, then the tooltip is
        // refreshed.
        dndItem.CheckedChanged += (_, _) => { Services.ManualDnd = dndItem.Checked; UpdateTray(); };
        menu.Items.Add(msgItem);
        menu.Items.Add(dndItem);
        // The menu reads fresh state each time it opens: it shows the unread count in the messages
        // item and re-syncs the do-not-disturb check, since that can change elsewhere.
        menu.Opening += (_, _) =>
        {
            var c = Services.Notifications.Unread;
            msgItem.Text = c > 0 ? $"Mitteilungen ({c} neu)" : "Mitteilungen";
            dndItem.Checked = Services.ManualDnd;
        };
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Übersicht", null, (_, _) => Navigate("Übersicht"));
        foreach (var group in new[] { Security, Business, Tools })
        {
            var gi = new Forms.ToolStripMenuItem(group);
            foreach (var p in _pages.Where(p => p.Group == group))
            {
                var name = p.Name;
                gi.DropDownItems.Add(name, null, (_, _) => Navigate(name));
            }
            menu.Items.Add(gi);
        }
        menu.Items.Add("Lizenz", null, (_, _) => Navigate("Lizenz"));
        menu.Items.Add(new Forms.ToolStripSeparator());
        // The only path that sets _exiting, so this is the only way the window closes instead of
        // hiding.
        menu.Items.Add("Beenden", null, (_, _) => { _exiting = true; Close(); });
        _tray = new Forms.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? Drawing.SystemIcons.Shield,
            Text = "NEMESIS Shield",
            Visible = true,
            ContextMenuStrip = menu
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) ShowFromTray(); };
        // A clicked balloon opens the page its notification targeted; a balloon without a target
        // just shows the window.
        _tray.BalloonTipClicked += (_, _) =>
        {
            if (_lastTarget is not null)
            {
                Navigate(_lastTarget);
            }
            else
            {
                ShowFromTray();
            }
        };
    }

    /// <summary>
    /// Show undoes an earlier Hide, a minimized window is restored, and Activate brings the window
    /// to the front.
    /// </summary>
    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing through the window chrome only hides the window to the tray, so background work
        // continues.
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        var h = new WindowInteropHelper(this).Handle;
        // Releases the same four hotkey ids registered in SourceInitialized.
        for (int i = 1; i <= 4; i++) UnregisterHotKey(h, i);
        // Disposing the NotifyIcon removes it from the tray. The rendered icon is disposed
        // separately.
        _tray?.Dispose();
        _trayIcon?.Dispose();
        Services.Shutdown();
        base.OnClosed(e);
        // Ends the application explicitly once the main window is gone.
        Application.Current.Shutdown();
    }
}
