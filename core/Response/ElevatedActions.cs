/*
 * Runs the privileged half of the response actions in a second copy of the program.
 * SelfElevatingRunner starts the current executable with --elevated followed by an action and its
 * arguments. It asks Windows for administrator rights through the runas verb and passes back the
 * child's exit code. In the child, HelperMain drops everything up to --elevated, checks the
 * action, its argument count and its targets, and only then calls Execute. Execute maps the action
 * to netsh calls or a registry write. All results are exit codes, which callers turn into
 * messages.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using SecManager.Core.Backup;

namespace SecManager.Core.Response;

/// <summary>Startet das Programm mit --elevated und Administratorrechten und wartet auf das Ergebnis.</summary>
public sealed class SelfElevatingRunner
{
    /// <summary>
    /// These exit codes are shared with callers. NotAvailable is this program's own value for no
    /// Windows or no process. The other two are what the runner and helper return for a declined
    /// prompt and a rejected request.
    /// </summary>
    internal const int NotAvailable = -2, Declined = 1223, BadRequest = 87;
    /// <summary>
    /// When set, _run replaces the whole restart. The public constructor leaves it null, so Run
    /// starts a real elevated process.
    /// </summary>
    private readonly Func<string[], int>? _run;

    public SelfElevatingRunner() { }

    /// <summary>Für Tests statt des Neustarts.</summary>
    internal SelfElevatingRunner(Func<string[], int> run) => _run = run;

    /// <summary>Exit-Code: 0 gelungen, 1223 Rückfrage abgelehnt, -2 nicht verfügbar.</summary>
    internal int Run(params string[] args) =>
        _run?.Invoke(args) ?? (OperatingSystem.IsWindows() ? RunElevated(args) : NotAvailable);

    [SupportedOSPlatform("windows")]
    private static int RunElevated(string[] args)
    {
        // Without a path to the running executable there is nothing to restart, so the result is
        // NotAvailable.
        if (Environment.ProcessPath is not { } exe) return NotAvailable;
        // Arguments are joined with spaces, and any argument containing a space is quoted, e.g.
        // adapter-off and Ethernet 2 become: --elevated adapter-off "Ethernet 2". HelperMain
        // rejects any later argument that contains a quote.
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Prepend("--elevated").Select(a => a.Contains(' ') ? $"\"{a}\"" : a)))
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return NotAvailable;
            // Waits at most two minutes, including the time the prompt is open. On timeout the
            // child is left running and the caller gets the timeout code.
            return p.WaitForExit(TimeSpan.FromMinutes(2)) ? p.ExitCode : 1460; // ERROR_TIMEOUT
        }
        catch (Win32Exception ex) { return ex.NativeErrorCode; }
    }
}

/// <summary>Die Schritte, die Administratorrechte brauchen (im mit --elevated gestarteten Programm).</summary>
public static class ElevatedActions
{
    /// <summary>
    /// Every firewall rule this program adds starts with this prefix, and HelperMain adds or
    /// deletes only rules whose names start with it.
    /// </summary>
    internal const string RulePrefix = "SecManager-Sperre-";

    /// <summary>Systemprozesse und Sicherheitssoftware: nie angehalten, beendet oder blockiert.</summary>
    internal static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost", "dwm", "MsMpEng",
        "NisSrv", "MpDefenderCoreService", "SecurityHealthService", "MsSense", "smartscreen", "init", "systemd"
    };

    /// <summary>firewall-add Regel Programm, firewall-remove Regel, adapter-off/-on Namen…, usb-block, network-isolate; gibt den Exit-Code zurück.</summary>
    public static int HelperMain(string[] args)
    {
        // Everything up to and including --elevated is dropped, so a[0] is the action. Without
        // --elevated, a is empty and the request is refused.
        var a = args.SkipWhile(x => x != "--elevated").Skip(1).ToArray();
        // Arguments after the action may not be empty or contain a double quote, because Execute
        // puts each of them inside quotes on the netsh command line.
        if (a.Length == 0 || a.Skip(1).Any(x => x.Length == 0 || x.Contains('"'))) return SelfElevatingRunner.BadRequest;
        // Only rules this program made are touched, and never a system or security program.
        var valid = a[0] switch
        {
            "firewall-add" => a.Length == 3 && a[1].StartsWith(RulePrefix) && !IsNeverBlocked(a[2]),
            "firewall-remove" => a.Length == 2 && a[1].StartsWith(RulePrefix),
            "adapter-off" or "adapter-on" => a.Length >= 2,
            "usb-block" or "network-isolate" => a.Length == 1,
            _ => false
        };
        if (!valid) return SelfElevatingRunner.BadRequest;
        // Validation runs on every platform, so a malformed request returns BadRequest even where
        // nothing could be executed.
        return OperatingSystem.IsWindows() ? Execute(a) : SelfElevatingRunner.NotAvailable;
    }

    /// <summary>
    /// The adapter actions run netsh once per name and keep going after a failure. They return the
    /// first non-zero code, or 0 when every call succeeded.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static int Execute(string[] a) =>
        a[0] switch
        {
            "firewall-add" => Netsh($"advfirewall firewall add rule name=\"{a[1]}\" dir=out action=block program=\"{a[2]}\" enable=yes"),
            "firewall-remove" => Netsh($"advfirewall firewall delete rule name=\"{a[1]}\""),
            "usb-block" => BlockUsb(),
            "network-isolate" => Netsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound"),
            _ => a.Skip(1).Select(n => Netsh($"interface set interface name=\"{n}\" admin={(a[0] == "adapter-off" ? "disabled" : "enabled")}"))
                .ToList().FirstOrDefault(rc => rc != 0)
        };

    /// <summary>Nie blockiert: Windows selbst, Microsoft Defender und dieses Programm.</summary>
    public static bool IsNeverBlocked(string path)
    {
        // An empty path, or one that cannot be made absolute, counts as never blocked, so a
        // malformed request is refused instead of turned into a rule.
        if (string.IsNullOrWhiteSpace(path)) return true;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
        // The running executable itself is never blocked; the comparison uses
        // BackupService.PathCase.
        if (Environment.ProcessPath is { } own && full.Equals(own, BackupService.PathCase)) return true;
        // Matched by file name alone, so a protected name is exempt in any folder, e.g.
        // C:\Tools\svchost.exe.
        if (Protected.Contains(Path.GetFileNameWithoutExtension(full))) return true;
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // When the Windows folder is unknown, no folder rule applies and only the own-path and
        // name checks above remain.
        string[] dirs = win.Length == 0 ? [] :
        [
            win, Path.Combine(pf, "Windows Defender"), Path.Combine(pf, "Windows Defender Advanced Threat Protection"),
            Path.Combine(pd, "Microsoft", "Windows Defender")
        ];
        // BackupService.Under decides whether the full path lies inside one of these folders.
        return dirs.Any(d => BackupService.Under(full, d));
    }

    /// <summary>Schaltet den USB-Speichertreiber ab (USBSTOR Start = 4).</summary>
    [SupportedOSPlatform("windows")]
    private static int BlockUsb()
    {
        // Registry permission errors come back as an access-denied code rather than an exception,
        // so the runner always receives an exit code.
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\USBSTOR", true);
            if (k == null) return 2; // ERROR_FILE_NOT_FOUND: no USB storage driver
            // A DWORD of 4 is written as the driver's Start value.
            k.SetValue("Start", 4, Microsoft.Win32.RegistryValueKind.DWord);
            return 0;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { return 5; } // ERROR_ACCESS_DENIED
    }

    [SupportedOSPlatform("windows")]
    private static int Netsh(string arguments)
    {
        try
        {
            // netsh is started by its full path in the system directory, with no shell and no
            // window, and its exit code is the result.
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"), arguments)
                { UseShellExecute = false, CreateNoWindow = true });
            if (p == null) return SelfElevatingRunner.NotAvailable;
            // Each call is given one minute; on timeout the same timeout code as in RunElevated is
            // returned.
            return p.WaitForExit(TimeSpan.FromMinutes(1)) ? p.ExitCode : 1460;
        }
        catch (Win32Exception ex) { return ex.NativeErrorCode; }
    }
}
