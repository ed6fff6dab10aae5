using System.IO;
using System.Threading;
using System.Windows;
using SecManager.Core.Events;
using SecManager.Core.Response;
using SecManager.Core.Util;

namespace SecManager.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced and owned for as long as the app runs.
    /// </summary>
    static Mutex? _single;

    // Hintergrundinstanz und zweiter Start teilen sich das Programmdatenverzeichnis; der Import-Auftrag liegt als Datei bereit.
    static EventWaitHandle? _request;
    static string RequestFile => Path.Combine(AppState.DataDir, "import-request.txt");

    /// <summary>Der Pfad hinter --import-profile/--apply-profile (Start per Doppelklick), sonst null.</summary>
    static (bool Apply, string Path)? ProfileArg(string[] args)
    {
        // Stops one short of the end so a flag always has a value after it. A trailing flag with
        // no path is ignored, and the first matching flag wins.
        for (int a = 0; a < args.Length - 1; a++)
            if (args[a] is "--import-profile" or "--apply-profile")
                return (args[a] == "--apply-profile", args[a + 1]);
        return null;
    }

    /// <summary>--page &lt;Schlüssel&gt;: Start direkt auf einer Seite (auch im Zusammenspiel mit --docs-screenshots).</summary>
    static string? PageArg(string[] args)
    {
        int a = Array.IndexOf(args, "--page");
        // If "--page" is the last argument, there is no page and the result is null.
        return a >= 0 && a + 1 < args.Length ? args[a + 1] : null;
    }

    /// <summary>Ein Profil kam an: außer im stillen Fall das Fenster nach vorn holen, dann den Import öffnen.</summary>
    static void HandleProfileRequest(bool silent, string path)
    {
        if (System.Windows.Application.Current.MainWindow is MainWindow m && !silent) m.ShowFromTray();
        Services.OpenProfileImport(path, silent);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Tray-Symbole für alle Zustände als PNG erzeugen.
        int dump = Array.IndexOf(e.Args, "--dump-tray-icons");
        if (dump >= 0 && dump + 1 < e.Args.Length)
        {
            Directory.CreateDirectory(e.Args[dump + 1]);
            foreach (var (state, level) in new[] { ("ruhig", (EventLevel?)null), ("info", EventLevel.Info),
                                                   ("warnung", EventLevel.Warning), ("kritisch", EventLevel.Critical) })
            {
                using var icon = TrayIcon.Render(level, 128);
                using var bitmap = icon.ToBitmap();
                bitmap.Save(Path.Combine(e.Args[dump + 1], $"tray-{state}.png"));
            }
            Shutdown();
            return;
        }

        // Neustart mit erhöhten Rechten (vom Programm selbst mit --elevated aufgerufen): nur diesen Auftrag erledigen.
        if (e.Args.Contains("--elevated"))
        {
            // Environment.Exit ends the process with the helper's exit code, so the return below
            // is never reached.
            Environment.Exit(ElevatedActions.HelperMain(e.Args));
            return;
        }

        // Single-instance: ein zweiter Start baut keine zweite Instanz auf.
        // Kommt ein Profil mit, übergibt er es der bereits laufenden Instanz und beendet sich.
        _single = new Mutex(true, "SecManager.SingleInstance", out bool first);
        // Parsed before the instance check because both the handoff and the first instance's own
        // open use it.
        var profile = ProfileArg(e.Args);
        if (!first)
        {
            // The handoff happens only if a profile was given and the running instance has already
            // created its wait handle. Otherwise this start just quits. The full path is written
            // because the running instance has its own working directory.
            if (profile is (bool apply, string path) &&
                EventWaitHandle.TryOpenExisting("SecManager.ImportRequest", out var req))
            {
                try
                {
                    Directory.CreateDirectory(AppState.DataDir);
                    File.WriteAllText(RequestFile, (apply ? "apply|" : "import|") + Path.GetFullPath(path));
                    req.Set();
                }
                catch (IOException) { }
            }
            Shutdown();
            return;
        }
        base.OnStartup(e);

        // Absturzabsicherung: Details ins Absturzprotokoll, verständliche Meldung statt Absturz.
        var shown = new HashSet<string>();
        DispatcherUnhandledException += (_, a) =>
        {
            CrashLog.Write(AppState.DataDir, AppInfo.Full, "Oberfläche", a.Exception);
            try
            {
                Services.Events.Write(EventLevel.Warning, "System", "Unerwarteter Fehler: " + a.Exception.Message,
                    a.Exception.GetType().Name, null);
            }
            catch { }
            // Duplicates are detected by message text alone, and the set lives as long as the app.
            if (shown.Add(a.Exception.Message))   // gleicher Fehler mehrfach: eine Meldung genügt
                Ui.Error($"Unerwarteter Fehler: {a.Exception.Message}\n\nDetails stehen im Absturzprotokoll (Info → Diagnosepaket).");
            a.Handled = true;   // das Programm läuft weiter
        };
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        { if (a.ExceptionObject is Exception ex) CrashLog.Write(AppState.DataDir, AppInfo.Full, "Absturz", ex); };
        // SetObserved marks the exception as handled, so it is only logged.
        TaskScheduler.UnobservedTaskException += (_, a) =>
        { CrashLog.Write(AppState.DataDir, AppInfo.Full, "Hintergrundaufgabe", a.Exception); a.SetObserved(); };

        Services.Init();
        var main = new MainWindow();
        MainWindow = main;
        if (e.Args.Contains(StartupRegistration.MinimizedArg))
            new System.Windows.Interop.WindowInteropHelper(main).EnsureHandle();   // Fenster ohne Anzeige aufbauen → lebt im Tray
        else
            main.Show();
        int docs = Array.IndexOf(e.Args, "--docs-screenshots");
        if (docs >= 0 && docs + 1 < e.Args.Length) main.CaptureDocs(e.Args[docs + 1]);

        // Created only after the main window exists, so a second start before this point finds no
        // handle and hands nothing over. AutoReset wakes the waiter once per Set. There is only
        // one request file, so a newer request overwrites one that has not been read yet.
        _request = new EventWaitHandle(false, EventResetMode.AutoReset, "SecManager.ImportRequest");
        new Thread(() =>
        {
            while (_request.WaitOne())
                try
                {
                    // Split into at most two parts, so a path containing '|' stays whole.
                    var parts = File.ReadAllText(RequestFile).Split('|', 2);   // "import|<Pfad>" oder "apply|<Pfad>"
                    // Deleted before dispatch so the same request is not handled again on the next
                    // signal.
                    File.Delete(RequestFile);
                    if (parts.Length == 2)
                        Dispatcher.BeginInvoke(() => HandleProfileRequest(parts[0] == "apply", parts[1]));
                }
                catch (IOException) { }
        }) { IsBackground = true, Name = "ImportRequestWaiter" }.Start();

        string? page = PageArg(e.Args);
        // Background priority lets the window finish its own startup work before navigating.
        if (page != null) Dispatcher.BeginInvoke(() => main.Navigate(page), System.Windows.Threading.DispatcherPriority.Background);
        if (profile is (bool docApply, string docPath))
            Dispatcher.BeginInvoke(() => HandleProfileRequest(docApply, docPath), System.Windows.Threading.DispatcherPriority.Background);
    }
}
