/*
 * Reads the Windows-only areas of an integrity snapshot from the registry, the service controller,
 * the scheduled-task tool and WMI. Each reader returns entry → value pairs that IntegrityService
 * prefixes with the area name. Values are reduced to text that stays the same between runs unless
 * something changed, such as start mode plus image path for services or "an"/"aus" for settings.
 * The Checks table drives both Settings, which turns registry numbers into "an" or "aus", and
 * RiskOf, which Judge uses to flag a setting in its risky state.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;
using Item = System.Collections.Generic.KeyValuePair<string, string>;

namespace SecManager.Core.Integrity;

/// <summary>Die Windows-Teile der Integritätsaufnahme (Registrierung, Dienste, Aufgaben, WMI).</summary>
internal static class WindowsParts
{
    /// <summary>
    /// Both the native and the WOW6432Node views are read, under HKLM and HKCU.
    /// </summary>
    private static readonly string[] RunKeys =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"
    ];
    private static readonly string[] UninstallKeys =
        [@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"];
    /// <summary>
    /// Each firewall profile appends its own subkey name to this prefix.
    /// </summary>
    private const string Firewall = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";

    /// <summary>Sicherheitseinstellung: Name, Schlüssel (HKLM), Wert, Vorgabe wenn er fehlt, Wert für „an“, riskanter Zustand.</summary>
    private static readonly (string Name, string Key, string Value, int Default, int On, string Risky, Severity Severity, string Advice)[] Checks =
    [
        ("Benutzerkontensteuerung (UAC)", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1, 1, "aus", Severity.Critical, "Benutzerkontensteuerung wieder einschalten."),
        ("Firewall (Domäne)", Firewall + "DomainProfile", "EnableFirewall", 1, 1, "aus", Severity.Critical, "Firewall für dieses Profil einschalten."),
        ("Firewall (privat)", Firewall + "StandardProfile", "EnableFirewall", 1, 1, "aus", Severity.Critical, "Firewall für dieses Profil einschalten."),
        ("Firewall (öffentlich)", Firewall + "PublicProfile", "EnableFirewall", 1, 1, "aus", Severity.Critical, "Firewall für dieses Profil einschalten."),
        ("Remotedesktop", @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 1, 0, "an", Severity.Warning, "Remotedesktop ausschalten, wenn er nicht gebraucht wird."),
        ("Defender per Richtlinie abgeschaltet", @"SOFTWARE\Policies\Microsoft\Windows Defender", "DisableAntiSpyware", 0, 1, "an", Severity.Critical, "Richtlinie entfernen und Microsoft Defender einschalten."),
        ("SMBv1-Server", @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 0, 1, "an", Severity.Warning, "SMBv1 abschalten (veraltet, Ziel bekannter Würmer)."),
    ];

    /// <summary>Schwere und Empfehlung, wenn eine Einstellung im riskanten Zustand ist.</summary>
    internal static (Severity Severity, string Advice)? RiskOf(string name, string value) =>
        Checks.FirstOrDefault(c => c.Name == name) is { Name: not null } c && c.Risky == value ? (c.Severity, c.Advice) : null;

    /// <summary>
    /// Keys are the hive tag, key path and value name. Winlogon values get a shortened path.
    /// Startup-folder files are keyed by full path with a fingerprint, so changed content also
    /// shows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static IEnumerable<Item> Autostart()
    {
        var list = new List<Item>();
        foreach (var (hive, tag) in new[] { (Registry.LocalMachine, "HKLM"), (Registry.CurrentUser, "HKCU") })
            foreach (var path in RunKeys)
            {
                // A missing key gives null and contributes nothing.
                using var k = hive.OpenSubKey(path);
                foreach (var v in k?.GetValueNames() ?? []) list.Add(new($@"{tag}\{path}\{v}", k!.GetValue(v)?.ToString() ?? ""));
            }
        using (var w = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            foreach (var v in new[] { "Shell", "Userinit" })
                if (w?.GetValue(v) is { } x) list.Add(new($@"HKLM\...\Winlogon\{v}", x.ToString() ?? ""));
        foreach (var sf in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
        {
            var dir = Environment.GetFolderPath(sf);
            if (!Directory.Exists(dir)) continue;
            // desktop.ini is folder metadata that Windows keeps in these folders, not a startup
            // item.
            foreach (var f in Directory.EnumerateFiles(dir).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                list.Add(new(f, IntegrityService.Fingerprint(f)));
        }
        return list;
    }

    [SupportedOSPlatform("windows")]
    internal static IEnumerable<Item> Services()
    {
        var list = new List<Item>();
        // Each controller is disposed once its entry is built.
        foreach (var sc in ServiceController.GetServices())
            using (sc)
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + sc.ServiceName);
                // Per-user service instances carry a suffix that changes with every logon.
                var name = ((int)sc.ServiceType & 0x80) != 0 && sc.ServiceName.LastIndexOf('_') is > 0 and var i ? sc.ServiceName[..i] + "_*" : sc.ServiceName;
                // Boot and System start modes both fall to the last branch.
                var start = sc.StartType switch
                {
                    ServiceStartMode.Automatic => "automatisch", ServiceStartMode.Manual => "manuell",
                    ServiceStartMode.Disabled => "deaktiviert", _ => "beim Systemstart"
                };
                // The value is the start mode plus the registry ImagePath, empty when the key or
                // value is missing.
                list.Add(new(name, $"{start}: {k?.GetValue("ImagePath")}"));
            }
        return list;
    }

    [SupportedOSPlatform("windows")]
    internal static IEnumerable<Item> Tasks()
    {
        // Verbose CSV output without header lines.
        var psi = new ProcessStartInfo("schtasks.exe", "/query /fo csv /v /nh") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("schtasks nicht startbar");
        // The output is read to the end before WaitForExit, so a full output pipe cannot stall the
        // tool while it is being waited on. Lines are split on "," between quoted fields, and only
        // rows with more than eight fields whose task name starts with "\" are kept.
        var lines = p.StandardOutput.ReadToEnd().Split('\n');
        p.WaitForExit();
        // A failing tool throws, so Part records a warning and the area gets no scope.
        if (p.ExitCode != 0) throw new InvalidOperationException($"schtasks endete mit {p.ExitCode}");
        // Columns: host, task name, next run, status, logon mode, last run, last result, author, task to run, …
        return lines.Select(l => l.Trim().Trim('"').Split("\",\"")).Where(f => f.Length > 8 && f[1].StartsWith('\\'))
            .Select(f => new Item(f[1], f[8]));
    }

    /// <summary>
    /// The value is "aktiv" or "deaktiviert", plus " (Gastkonto)" when the SID ends in -501; Judge
    /// looks for "aktiv (Gastkonto)".
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static IEnumerable<Item> Accounts() =>
        Wmi("SELECT Name, Disabled, SID FROM Win32_UserAccount WHERE LocalAccount=True", o => new Item((string)o["Name"],
            ((bool)o["Disabled"] ? "deaktiviert" : "aktiv") + (((string)o["SID"]).EndsWith("-501") ? " (Gastkonto)" : "")));

    /// <summary>
    /// The first query finds the group, and each result becomes an ASSOCIATORS query for its
    /// members. Each member's Caption becomes a key with the value "Mitglied".
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static IEnumerable<Item> Administrators() =>
        // The group's name is localised; its well-known SID is not.
        Wmi("SELECT Name, Domain FROM Win32_Group WHERE LocalAccount=True AND SID='S-1-5-32-544'", g =>
            $"ASSOCIATORS OF {{Win32_Group.Domain='{g["Domain"]}',Name='{g["Name"]}'}} WHERE AssocClass=Win32_GroupUser Role=GroupComponent")
        .SelectMany(q => Wmi(q, m => new Item((string)m["Caption"], "Mitglied")));

    [SupportedOSPlatform("windows")]
    internal static IEnumerable<Item> Settings()
    {
        foreach (var c in Checks)
        {
            using var k = Registry.LocalMachine.OpenSubKey(c.Key);
            // A missing or non-int value takes Default. Example: fDenyTSConnections has On 0, so 0
            // reads "an", which RiskOf flags as the risky Remotedesktop state. A missing EnableLUA
            // defaults to 1 and reads "an". In RiskOf, no matching name yields a default tuple
            // with a null Name, which its pattern rejects.
            var v = k?.GetValue(c.Value) is int i ? i : c.Default;
            yield return new(c.Name, v == c.On ? "an" : "aus");
        }
    }

    [SupportedOSPlatform("windows")]
    internal static IEnumerable<Item> Software()
    {
        var list = new List<Item>();
        // Reads both HKLM uninstall views plus the native view under HKCU.
        foreach (var (hive, path) in UninstallKeys.Select(p => (Registry.LocalMachine, p)).Append((Registry.CurrentUser, UninstallKeys[0])))
        {
            using var k = hive.OpenSubKey(path);
            foreach (var n in k?.GetSubKeyNames() ?? [])
            {
                using var e = k!.OpenSubKey(n);
                // Entries without a display name, and those with SystemComponent 1, are skipped.
                // The display name is the key, so a product listed in two views keeps the first
                // version read.
                if (e?.GetValue("DisplayName") is string d && d != "" && e.GetValue("SystemComponent") is not 1)
                    list.Add(new(d, e.GetValue("DisplayVersion")?.ToString() ?? ""));
            }
        }
        return list;
    }

    [SupportedOSPlatform("windows")]
    private static List<T> Wmi<T>(string query, Func<ManagementBaseObject, T> map)
    {
        using var s = new ManagementObjectSearcher(query);
        using var all = s.Get();
        // Each result is disposed right after mapping, and ToList runs the mapping before the
        // collection and searcher are disposed.
        return all.Cast<ManagementBaseObject>().Select(o => { using (o) return map(o); }).ToList();
    }
}
