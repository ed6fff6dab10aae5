/*
 * Shows the overall security picture as a grid of tiles, a headline, the latest check runs and
 * recent warnings. The constructor adds quick-action buttons and subscribes to app state, event
 * and licence changes, and BeginInvoke queues each redraw on the UI dispatcher. Refresh redraws at
 * once from current data, then awaits the Windows security status and rebuilds the tiles. Until
 * that status arrives, the Windows tiles show a pending state. Each tile and button carries a
 * target area name that is handed to the navigate callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SecManager.Core.Events;
using SecManager.Core.Security;

namespace SecManager.App.Views;

/// <summary>
/// Dashboard: Gesamtlage, Bereichs-Kacheln mit Status, Schnellmaßnahmen, letzte Warnungen und Prüfläufe.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class DashboardView : UserControl, IRefreshable
{
    /// <summary>
    /// Callback that takes a target area name; the quick-action buttons and Tile_Click use it to
    /// switch views.
    /// </summary>
    private readonly Action<string> _navigate;
    /// <summary>
    /// Last fetched Windows security status. It starts empty, so BuildTiles shows "Prüfe …" tiles.
    /// Only a successful fetch in Refresh replaces it, so a failed fetch keeps the previous list.
    /// </summary>
    private IReadOnlyList<StatusItem> _os = [];

    public DashboardView(Action<string> navigate)
    {
        _navigate = navigate;
        InitializeComponent();

        // Schnellmaßnahmen – führen direkt zum jeweiligen Bereich.
        (string Title, string Target)[] actions =
        [
            ("Datei prüfen", "Dateiwächter"),
            ("Integrität prüfen", "Integrität"),
            ("PDFs bearbeiten", "PDF-Werkzeugkasten"),
            ("Datei suchen", "Dateifinder"),
            ("Datenschutz-Check", "Datenschutz-Check"),
            ("Meeting starten", "Präsentationsmodus"),
        ];
        foreach (var (title, target) in actions)
        {
            var b = new Button { Content = title, Margin = new Thickness(0, 0, 8, 8) };
            // The foreach variable is fresh on each pass, so each lambda captures its own target
            // and each button opens its own area.
            b.Click += (_, _) => _navigate(target);
            Actions.Children.Add(b);
        }

        // These handlers may be raised off the UI thread; BeginInvoke queues the redraw on the
        // dispatcher, which owns the controls.
        AppState.Changed += () => Dispatcher.BeginInvoke(ShowRuns);
        // A new event changes both the warning list and the "Ereignisse (24 Std.)" tile, so both
        // are rebuilt.
        Services.Events.Raised += _ => Dispatcher.BeginInvoke(() => { ShowEvents(); BuildTiles(); });
        Services.License.Changed += () => Dispatcher.BeginInvoke(BuildTiles);
    }

    /// <summary>
    /// Only InvalidOperationException and Win32Exception are caught. Any other exception from the
    /// fetch escapes this async void method onto the dispatcher.
    /// </summary>
    public async void Refresh()
    {
        // Draws from current data before the await, so the view is filled while the status fetch
        // runs.
        ShowRuns();
        ShowEvents();
        BuildTiles();
        Scroll.ScrollToTop();
        try
        {
            // The continuation after await resumes on the WPF synchronization context, so
            // BuildTiles here runs on the UI thread.
            _os = await new SecurityStatusService().GetStatusAsync();
            BuildTiles();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Status nicht ermittelbar – die Kacheln bleiben bei „Prüfe …“.
        }
    }

    private void Tile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Tiles store their target area as a string Tag; a sender without a string Tag does
        // nothing.
        if (sender is FrameworkElement { Tag: string target })
        {
            _navigate(target);
        }
    }

    /// <summary>Statusfarbe als Verlauf.</summary>
    private static Brush Color(Health h) => h switch
    {
        Health.Good => Gradient(("#16A34A", "#15803D")),
        Health.Warning => Gradient(("#F59E0B", "#D97706")),
        Health.Critical => Gradient(("#EF4444", "#B91C1C")),
        _ => Gradient(("#6B7280", "#4B5563")),
    };

    private static Brush Gradient((string From, string To) c)
    {
        // Parses both hex colour strings and builds a 45-degree linear gradient between them.
        var b = new LinearGradientBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(c.From),
            (Color)System.Windows.Media.ColorConverter.ConvertFromString(c.To), 45);
        // A frozen brush can't be changed and can be shared across threads; a new one is still
        // built on each call.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// AddTile appends a tile and its health together, so call order is display order. Only states
    /// gathered through AddTile feed the headline.
    /// </summary>
    private void BuildTiles()
    {
        var tiles = new List<TileVm>();
        var states = new List<Health>();

        // Engine tile has three cases: still loading (Unknown), loaded with zero signatures
        // (Warning), or loaded with signatures.
        var engineStore = Services.Engine.Signatures;
        if (!engineStore.Loaded)
        {
            AddTile("NEMESIS Engine", "Lädt …", "Signaturen werden geladen", "\uEA18", Health.Unknown, "Dateiwächter");
        }
        else if (engineStore.Count == 0)
        {
            AddTile("NEMESIS Engine", "Eingeschränkt", "Keine Hash-Signaturen geladen", "\uEA18", Health.Warning, "Dateiwächter");
        }
        else
        {
            // When IsStale(14) is true, the tile shows "Veraltet", asks for an update and is a
            // Warning. Otherwise it is Good and shows the date of the newest signature.
            AddTile("NEMESIS Engine", engineStore.IsStale(14) ? "Veraltet" : "Aktiv",
                $"{engineStore.Count:N0} Signaturen" + (engineStore.IsStale(14) ? " – bitte aktualisieren" : $", Stand {engineStore.Newest:dd.MM.yyyy}"),
                "\uEA18", engineStore.IsStale(14) ? Health.Warning : Health.Good, "Dateiwächter");
        }

        // Der dauerhafte Datei-Wächter ist eine Pro-Funktion – in kostenlosen Editionen ausdrücklich nicht aktiv.
        if (!Services.License.IsPro)
        {
            // In free editions this tile goes through AddTile as Unknown, so the headline counts
            // it among the areas not determinable.
            AddTile("Dauerhafte Überwachung", "Pro", "Mit Pro: Integrität und Downloads laufend prüfen", "\uE7B3", Health.Unknown, "Lizenz");
        }
        else
        {
            AddTile("Dauerhafte Überwachung", Services.Monitor.Running ? "Aktiv" : "Aus",
                Services.Monitor.Running ? "Integrität und Downloads werden geprüft" : "Überwachung ist ausgeschaltet",
                "\uE7B3", Services.Monitor.Running ? Health.Good : Health.Warning, "Integrität");
        }

        if (!Services.Settings.Detection.Enabled)
        {
            AddTile("Angriffserkennung", "Aus", "Nicht aktiv", "\uEA18", Health.Warning, "Angriffserkennung");
        }
        else if (Services.Detection.OpenCount > 0)
        {
            // Critical when the worst open alert is at or above Gefahr, otherwise Warning.
            AddTile("Angriffserkennung", $"{Services.Detection.OpenCount} Warnung(en)", "Bitte prüfen und Maßnahmen wählen",
                "\uEA18", Services.Detection.WorstOpen >= Core.Detection.AlertSeverity.Gefahr ? Health.Critical : Health.Warning, "Angriffserkennung");
        }
        else
        {
            AddTile("Angriffserkennung", "Aktiv", "Keine offene Warnung", "\uEA18", Health.Good, "Angriffserkennung");
        }

        var report = Services.Integrity.LastReport;
        if (report is null)
        {
            AddTile("Integrität", "Nicht geprüft", "Jetzt prüfen", "\uE9D9", Health.Unknown, "Integrität");
        }
        else
        {
            // Changes and risks both count as hints. Example: 2 changes and 1 risk give "3
            // Hinweis(e)". The tile is Critical if any entry is Critical, otherwise Warning, and
            // Good only at 0 hints.
            var hints = report.Changes.Count + report.Risks.Count;
            var h = hints == 0 ? Health.Good
                : report.Risks.Any(x => x.Severity == Core.Integrity.Severity.Critical) || report.Changes.Any(x => x.Severity == Core.Integrity.Severity.Critical)
                    ? Health.Critical : Health.Warning;
            AddTile("Integrität", hints == 0 ? "Unverändert" : $"{hints} Hinweis(e)",
                $"{report.Changes.Count} Abweichung(en), {report.Risks.Count} Risiko(en) · {report.Current.Taken:HH:mm}", "\uE9D9", h, "Integrität");
        }

        // Only entries returned by Recent(300) are considered, then filtered to non-Info levels
        // and the last 24 hours. Example: 3 such entries, 1 of them Critical, give "3
        // Meldung(en)", "1 kritisch" and Critical.
        var warnings = Services.Events.Recent(300).Where(x => x.Level != EventLevel.Info && (DateTime.Now - x.Time).TotalHours < 24).ToList();
        var crit = warnings.Count(x => x.Level == EventLevel.Critical);
        AddTile("Ereignisse (24 Std.)", warnings.Count == 0 ? "Keine" : $"{warnings.Count} Meldung(en)",
            crit > 0 ? $"{crit} kritisch" : warnings.Count == 0 ? "Keine Warnungen" : "Warnungen vorhanden",
            "\uE81C", crit > 0 ? Health.Critical : warnings.Count > 0 ? Health.Warning : Health.Good, "Ereignisse");

        // Compliance und SIEM sind Business-Funktionen – in kostenlosen Editionen ausdrücklich als „nicht enthalten“ gekennzeichnet.
        var compliance = Services.Compliance.LastReport;
        if (!Services.License.IsBusiness)
        {
            AddTile("Compliance", "Business", "Basislinie prüfen, Berichte erstellen", "\uE73E", Health.Unknown, "Compliance");
        }
        else if (compliance is null || compliance.Known == 0)
        {
            // A report with Known == 0 holds no scorable result, so it is shown as Unknown like a
            // missing report.
            AddTile("Compliance", compliance is null ? "Nicht geprüft" : "Unbekannt", "Jetzt prüfen", "\uE73E", Health.Unknown, "Compliance");
        }
        else
        {
            // Score bands: 95 is Good, 75 is Warning and 60 is Critical, since Warning starts at
            // 70 and Good at 90.
            AddTile("Compliance", compliance.Score + " %", $"{compliance.Failed} nicht erfüllt, {compliance.UnknownCount} unbekannt · {compliance.PolicyName}",
                "\uE73E", compliance.Score >= 90 ? Health.Good : compliance.Score >= 70 ? Health.Warning : Health.Critical, "Compliance");
        }

        // Business may be null, so Sent and Pending fall back to 0 when siem is null.
        var siem = Services.Business?.Siem;
        if (!Services.License.IsBusiness)
        {
            AddTile("SIEM-Anbindung", "Business", "Ereignisse an Ihr SIEM weiterleiten", "\uE774", Health.Unknown, "SIEM-Anbindung");
        }
        else if (!Services.Settings.Siem.Enabled)
        {
            AddTile("SIEM-Anbindung", "Aus", "Nicht eingerichtet", "\uE774", Health.Unknown, "SIEM-Anbindung");
        }
        else
        {
            var error = siem?.LastError;
            // Any non-null LastError marks the link as "Gestört" and Critical.
            AddTile("SIEM-Anbindung", error is null ? "Verbunden" : "Gestört",
                error is null ? $"{siem?.Sent ?? 0} gesendet · {siem?.Pending ?? 0} in Warteschlange" : $"{siem?.Pending ?? 0} in Warteschlange · {error}",
                "\uE774", error is null ? Health.Good : Health.Critical, "SIEM-Anbindung");
        }

        // ---- Windows-Sicherheit -----------------------------------------------------
        (string Area, string Title, string Glyph)[] boxes =
        [
            ("Virenschutz", "Virenschutz (Windows)", "\uE83D"),
            ("Firewall", "Firewall", "\uE785"),
            ("Laufwerksverschlüsselung", "Verschlüsselung", "\uE72E"),
            ("Updates", "Windows-Updates", "\uE895"),
            ("Netzwerk", "Netzwerk (WLAN)", "\uE701"),
        ];
        foreach (var (area, title, glyph) in boxes)
        {
            // Matches by the Area string; an area missing from _os stays in the pending "Prüfe …"
            // state.
            var s = _os.FirstOrDefault(x => x.Area == area);
            if (s is null)
            {
                AddTile(title, "Prüfe …", "Status wird ermittelt", glyph, Health.Unknown, "Sicherheits-Cockpit");
            }
            else
            {
                AddTile(title, HealthStyle.Label(s.Health), s.Summary, glyph, s.Health, "Sicherheits-Cockpit");
            }
        }

        // ---- Lizenz -----------------------------------------------------------------
        var edition = Services.License.Edition;
        // Added without AddTile, so the licence tile never counts toward the headline and carries no
        // glyph.
        tiles.Add(new TileVm("Lizenz", edition == Core.Licensing.Edition.Business ? "Business" : edition == Core.Licensing.Edition.Pro ? "Pro" : "Free",
            edition == Core.Licensing.Edition.Business ? "Alle Funktionen freigeschaltet"
            : edition == Core.Licensing.Edition.Pro ? "Business-Funktionen nicht enthalten"
            : "Free aktiv (automatisch) – Pro freischalten",
            "", edition == Core.Licensing.Edition.Business ? Color(Health.Good)
               : edition == Core.Licensing.Edition.Pro ? Gradient(("#2563EB", "#1D4ED8")) : Gradient(("#6B7280", "#4B5563")), "Lizenz"));

        // A new list is assigned on each rebuild, which replaces the whole tile set.
        Tiles.ItemsSource = tiles;

        // Example: 1 Critical and 2 Warning states give "1 Problem(e) und 2 Hinweis(e) – bitte
        // prüfen.". All Good gives "Alles in Ordnung.".
        var bad = states.Count(s => s == Health.Critical);
        var warn = states.Count(s => s == Health.Warning);
        Headline.Text = bad > 0 ? $"{bad} Problem(e) und {warn} Hinweis(e) – bitte prüfen."
            : warn > 0 ? $"{warn} Hinweis(e) – sonst in Ordnung."
            : states.Contains(Health.Unknown) ? $"Keine Probleme erkannt – {states.Count(s => s == Health.Unknown)} Bereich(e) nicht ermittelbar oder noch nicht geprüft."
            : "Alles in Ordnung.";

        // Lokale Funktion: fügt Kachel und Zustand den gemeinsamen Listen hinzu.
        void AddTile(string title, string value, string detail, string glyph, Health h, string target)
        {
            // Tile and health are added in the same step, so the headline counts exactly the tiles
            // added here.
            tiles.Add(new TileVm(title, value, detail, glyph, Color(h), target));
            states.Add(h);
        }
    }

    private void ShowRuns()
    {
        // Runs are keyed entries, newest first. An empty collection gives a single placeholder
        // line.
        Runs.ItemsSource = AppState.Runs.Count == 0
            ? new[] { "Noch keine Prüfung durchgeführt." }
            : AppState.Runs.OrderByDescending(r => r.Value.When).Select(r => $"{r.Key}: {r.Value.When:dd.MM.yyyy HH:mm} – {r.Value.Summary}").ToList();
    }

    private void ShowEvents()
    {
        // Nur Warnungen und kritische Meldungen – ruhige Liste ohne Rauschen.
        var alerts = Services.Events.Recent(40).Where(x => x.Level != EventLevel.Info).Take(6).ToList();
        // Shows at most 6 non-Info entries taken from Recent(40).
        Events.ItemsSource = alerts.Count == 0
            ? new[] { "Keine Warnungen." }
            : alerts.Select(x => $"{x.Time:dd.MM. HH:mm} [{x.Level}] {x.Message}").ToList();
    }
}
