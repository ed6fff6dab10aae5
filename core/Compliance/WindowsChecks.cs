using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using SecManager.Core.Security;

namespace SecManager.Core.Compliance;

/// <summary>Liest und behebt die Windows-Einstellungen des Compliance-Katalogs.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsChecks
{
    /// <summary>
    /// Registry.GetValue needs the full hive name, so reads prefix Lm or Cu. SetDword opens
    /// Registry.LocalMachine directly and takes the relative paths.
    /// </summary>
    private const string Lm = @"HKEY_LOCAL_MACHINE\", Cu = @"HKEY_CURRENT_USER\";
    private const string PolSystem = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string Ts = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    private const string Smb = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
    private const string AuPolicy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

    private static (CheckStatus, string) Pass(string d) => (CheckStatus.Pass, d);
    private static (CheckStatus, string) Fail(string d) => (CheckStatus.Fail, d);
    private static (CheckStatus, string) Unknown(string d) => (CheckStatus.Unknown, d);
    private static (CheckStatus, string) Is(bool ok, string pass, string fail) => ok ? Pass(pass) : Fail(fail);

    private static int? Dword(string key, string name) => WindowsState.Dword(key, name);
    private static List<ManagementBaseObject> Wmi(string scope, string query) => WindowsState.Wmi(scope, query);

    /// <summary>Produkte, die das Windows-Sicherheitscenter kennt; auf Servern (ohne Sicherheitscenter) keine.</summary>
    private static List<(string Name, bool On, bool Current)> SecurityCenter(string cls) => WindowsState.SecurityCenterOrNone(cls);

    /// <summary>
    /// A missing EnableLUA counts as 1 and a missing ConsentPromptBehaviorAdmin as 5, so only an
    /// explicit 0 fails. The guest account is found by RID 501, and having none passes. For
    /// passwords, level 0 starts with the minimum length, and the third int of level 3 is the
    /// lockout threshold; 0 there means no lockout and fails the 1–10 range. If SMB1 is missing or
    /// not 0, smb1 passes only when the mrxsmb10 key has no Start value.
    /// </summary>
    public static (CheckStatus, string) Probe(string id) => id switch
    {
        "firewall" => Firewall(),
        "av-realtime" => Antivirus(true),
        "av-signatures" => Antivirus(false),
        "bitlocker" => BitLocker(),
        "updates" => Updates(),
        "uac" => (Dword(Lm + PolSystem, "EnableLUA") ?? 1) == 0 ? Fail("Benutzerkontensteuerung ist ausgeschaltet.")
            : Is((Dword(Lm + PolSystem, "ConsentPromptBehaviorAdmin") ?? 5) != 0, "Benutzerkontensteuerung ist aktiv.",
                "Administratoren werden ohne Nachfrage erhöht."),
        "guest" => LocalAccount("501") is not { } g ? Pass("Kein Gastkonto vorhanden.")
            : Is(g.Disabled, $"Gastkonto „{g.Name}“ ist deaktiviert.", $"Gastkonto „{g.Name}“ ist aktiv."),
        "admins" => Admins(),
        "passwords" => (Modals(0, 1), Modals(3, 3)) is ({ } m, { } l)
            ? Is(m[0] >= 8 && l[2] is >= 1 and <= 10, $"Mindestlänge {m[0]} Zeichen, Sperre nach {l[2]} Fehlversuchen.",
                $"Mindestlänge {m[0]} Zeichen, Sperre {(l[2] == 0 ? "nie" : $"nach {l[2]} Fehlversuchen")}.")
            : Unknown("Kennwortrichtlinie nicht lesbar."),
        "screen-lock" => ScreenLock(),
        "smb1" => Dword(Lm + Smb, "SMB1") == 0 ? Pass("SMBv1 ist im Serverdienst abgeschaltet.")
            : Registry.GetValue(Lm + @"SYSTEM\CurrentControlSet\Services\mrxsmb10", "Start", null) is null
                ? Pass("SMBv1 ist nicht installiert.") : Fail("SMBv1 ist installiert und nicht abgeschaltet."),
        "rdp-nla" => Rdp(),
        _ => Unknown("Unbekannte Prüfung."),
    };

    private static (CheckStatus, string) Firewall()
    {
        // Any enabled firewall product known to Security Center passes without looking at the
        // Windows Firewall profiles.
        var other = SecurityCenter("FirewallProduct").Where(p => p.On).Select(p => p.Name).ToList();
        if (other.Count > 0) return Pass("Aktiv: " + string.Join(", ", other) + ".");
        var off = new List<string>();
        foreach (var (key, name) in WindowsState.FirewallProfiles)
        {
            var on = WindowsState.Firewall(key);
            // One unreadable profile makes the whole check Unknown, even if another profile is
            // off.
            if (on is null) return Unknown("Firewall-Einstellung nicht lesbar.");
            if (on == 0) off.Add(name);
        }
        return Is(off.Count == 0, "Windows-Firewall ist für alle Profile aktiv.", "Firewall aus für: " + string.Join(", ", off) + ".");
    }

    private static (CheckStatus, string) Antivirus(bool realtime)
    {
        var products = SecurityCenter("AntiVirusProduct");
        if (products.Count > 0)
        {
            var on = products.Where(p => p.On).ToList();
            // With no enabled product, "av-signatures" fails with the same message as
            // "av-realtime".
            if (on.Count == 0) return Fail("Kein Virenschutz mit aktivem Echtzeitschutz (" + string.Join(", ", products.Select(p => p.Name)) + ").");
            // Staleness is judged only for enabled products.
            var old = on.Where(p => !p.Current).Select(p => p.Name).ToList();
            return realtime ? Pass("Aktiv: " + string.Join(", ", on.Select(p => p.Name)) + ".")
                : Is(old.Count == 0, "Definitionen aktuell.", "Veraltete Definitionen: " + string.Join(", ", old) + ".");
        }
        // Windows Server has no Security Center: ask Microsoft Defender directly.
        var mp = Wmi(@"root\Microsoft\Windows\Defender", "SELECT RealTimeProtectionEnabled, AntivirusSignatureAge FROM MSFT_MpComputerStatus").FirstOrDefault();
        if (mp is null) return Unknown("Kein Virenschutz gemeldet.");
        var age = Convert.ToInt32(mp["AntivirusSignatureAge"]);
        return realtime
            ? Is(mp["RealTimeProtectionEnabled"] is true, "Microsoft Defender: Echtzeitschutz aktiv.", "Microsoft Defender: Echtzeitschutz aus.")
            : Is(age <= 7, $"Microsoft Defender: Definitionen {age} Tag(e) alt.", $"Microsoft Defender: Definitionen {age} Tage alt.");
    }

    private static (CheckStatus, string) BitLocker()
    {
        var (drive, status) = WindowsState.SystemDriveEncryption();
        return status switch
        {
            1 => Pass($"Laufwerk {drive} ist verschlüsselt."),
            0 => Fail($"Laufwerk {drive} ist nicht verschlüsselt."),
            _ => Unknown($"Verschlüsselung von {drive} nicht feststellbar."),
        };
    }

    private static (CheckStatus, string) Updates()
    {
        var start = Dword(Lm + @"SYSTEM\CurrentControlSet\Services\wuauserv", "Start");
        if (start is null) return Unknown("Dienst „Windows Update“ nicht gefunden.");
        // Start type 4 means the service is disabled; any other value passes this step.
        if (start == 4) return Fail("Dienst „Windows Update“ ist deaktiviert.");
        // Only a NoAutoUpdate of exactly 1 fails; a missing value passes.
        return Is(Dword(Lm + AuPolicy, "NoAutoUpdate") != 1, "Dienst „Windows Update“ ist aktiv.",
            "Automatische Updates sind per Richtlinie abgeschaltet.");
    }

    /// <summary>
    /// The cast to a nullable tuple makes FirstOrDefault return null when no account matches,
    /// rather than a default tuple.
    /// </summary>
    private static (string Name, bool Disabled)? LocalAccount(string rid) =>
        Wmi(@"root\CIMV2", $"SELECT Name, Disabled FROM Win32_UserAccount WHERE LocalAccount=True AND SID LIKE '%-{rid}'")
            .Select(o => ((string Name, bool Disabled)?)((string)o["Name"], o["Disabled"] is true)).FirstOrDefault();

    /// <summary>Mitglieder der Administratorgruppe, verwaiste (gelöschte) Konten eingeschlossen.</summary>
    private static (CheckStatus, string) Admins()
    {
        // The group name is resolved from the well-known SID because it is localized;
        // "BUILTIN\Administratoren" yields "Administratoren".
        var group = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            .Translate(typeof(NTAccount)).Value.Split('\\')[^1];
        // -1 asks for all members in one buffer, so no resume handle is needed. On failure nothing
        // is freed.
        var rc = NetLocalGroupGetMembers(null, group, 0, out var buf, -1, out var read, out _, IntPtr.Zero);
        if (rc != 0) return Unknown($"Administratorgruppe nicht lesbar (Fehler {rc}).");
        var names = new List<string>();
        var orphans = 0;
        try
        {
            // Level 0 lists bare SIDs, so accounts whose user was deleted are counted too.
            for (var i = 0; i < read; i++)
            {
                // Each level 0 entry holds a single SID pointer, so entry i sits at i *
                // IntPtr.Size.
                var sid = new SecurityIdentifier(Marshal.ReadIntPtr(buf, i * IntPtr.Size));
                try { names.Add(sid.Translate(typeof(NTAccount)).Value); }
                catch (IdentityNotMappedException) { orphans++; }
            }
        }
        finally { NetApiBufferFree(buf); }
        var text = $"{names.Count + orphans} Administrator(en): {string.Join(", ", names)}"
                   + (orphans > 0 ? $"; {orphans} verwaiste(s) Konto/Konten." : ".");
        // Passes only with at most three members and no orphans; two named accounts plus one
        // orphan total 3 but fail.
        return Is(names.Count + orphans <= 3 && orphans == 0, text, text);
    }

    /// <summary>
    /// Copies the first count ints of the structure, so count must not exceed its number of DWORD
    /// fields.
    /// </summary>
    private static int[]? Modals(int level, int count)
    {
        if (NetUserModalsGet(null, level, out var buf) != 0) return null;
        try
        {
            var v = new int[count];
            Marshal.Copy(buf, v, 0, count);
            return v;
        }
        finally { NetApiBufferFree(buf); }
    }

    private static (CheckStatus, string) ScreenLock()
    {
        var idle = Dword(Lm + PolSystem, "InactivityTimeoutSecs");
        // A machine policy of 1–900 seconds passes at once; otherwise the current user's screen
        // saver decides.
        if (idle is > 0 and <= 900) return Pass($"Sperre nach {idle} Sekunden Inaktivität (Richtlinie).");
        // The user policy key overrides the Control Panel value. HKCU is the hive of the account
        // running this process.
        int? V(string name) => Dword(Cu + @"Software\Policies\Microsoft\Windows\Control Panel\Desktop", name)
                               ?? Dword(Cu + @"Control Panel\Desktop", name);
        var active = V("ScreenSaveActive") == 1;
        var secure = V("ScreenSaverIsSecure") == 1;
        var timeout = V("ScreenSaveTimeOut");
        // A timeout that is 0, missing or over 900 fails even with an active, secured screen
        // saver.
        return Is(active && secure && timeout is > 0 and <= 900, $"Bildschirmschoner mit Sperre nach {timeout} Sekunden.",
            !active ? "Weder Bildschirmschoner noch Inaktivitätsgrenze eingerichtet."
            : !secure ? "Bildschirmschoner ohne Anmeldung bei Reaktivierung." : $"Sperre erst nach {timeout} Sekunden.");
    }

    private static (CheckStatus, string) Rdp()
    {
        const string policy = Lm + @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
        // The policy value takes precedence over the Terminal Server setting.
        if ((Dword(policy, "fDenyTSConnections") ?? Dword(Lm + Ts, "fDenyTSConnections")) != 0)
            return Pass("Remotedesktop ist ausgeschaltet.");
        // Only 1 counts as NLA required; a missing value fails.
        return Is((Dword(policy, "UserAuthentication") ?? Dword(Lm + Ts + @"\WinStations\RDP-Tcp", "UserAuthentication")) == 1,
            "Remotedesktop ist an, nur mit NLA.", "Remotedesktop ist an und erlaubt Verbindungen ohne NLA.");
    }

    /// <summary>Wendet die Behebung an und sagt, was geändert wurde; wirft bei einem Fehler.</summary>
    public static string Fix(string id)
    {
        switch (id)
        {
            case "firewall":
                Run("netsh.exe", "advfirewall", "set", "allprofiles", "state", "on");
                return "Windows-Firewall für alle Profile eingeschaltet.";
            case "av-realtime":
                PowerShell("Set-MpPreference -DisableRealtimeMonitoring $false");
                return "Echtzeitschutz von Microsoft Defender eingeschaltet.";
            case "av-signatures":
                PowerShell("Update-MpSignature");
                return "Virendefinitionen von Microsoft Defender aktualisiert.";
            case "updates":
                // sc.exe needs "start=" and its value as separate arguments; demand sets manual
                // start.
                Run("sc.exe", "config", "wuauserv", "start=", "demand");
                // The policy key may not exist, and false keeps DeleteValue from throwing when the
                // value is missing.
                using (var k = Registry.LocalMachine.OpenSubKey(AuPolicy, true)) k?.DeleteValue("NoAutoUpdate", false);
                return "Dienst „Windows Update“ wieder aktiviert, Sperre automatischer Updates entfernt.";
            case "uac":
                SetDword(PolSystem, "EnableLUA", 1);
                // Only a 0 is reset to 5; other prompt levels are left as they are.
                if (Dword(Lm + PolSystem, "ConsentPromptBehaviorAdmin") == 0) SetDword(PolSystem, "ConsentPromptBehaviorAdmin", 5);
                return "Benutzerkontensteuerung eingeschaltet (wirksam nach einem Neustart).";
            case "guest":
                // The account is looked up by RID because the guest account can be renamed or
                // localized.
                Run("net.exe", "user", LocalAccount("501")?.Name ?? throw new InvalidOperationException("Gastkonto nicht gefunden."), "/active:no");
                return "Gastkonto deaktiviert.";
            case "passwords":
                // 10 is the upper end of the range the check accepts.
                Run("net.exe", "accounts", "/minpwlen:8", "/lockoutthreshold:10");
                return "Mindestlänge 8 Zeichen und Kontosperre nach 10 Fehlversuchen eingerichtet.";
            case "screen-lock":
                // 900 seconds is the maximum the screen-lock check accepts.
                SetDword(PolSystem, "InactivityTimeoutSecs", 900);
                return "Computer sperrt nach 15 Minuten Inaktivität (wirksam nach einem Neustart).";
            case "smb1":
                SetDword(Smb, "SMB1", 0);
                return "SMBv1 im Serverdienst abgeschaltet (wirksam nach einem Neustart).";
            case "rdp-nla":
                // Rdp reads the policy key first, so this changes the result only when no policy
                // value is set.
                SetDword(Ts + @"\WinStations\RDP-Tcp", "UserAuthentication", 1);
                return "Remotedesktop verlangt jetzt die Authentifizierung auf Netzwerkebene.";
            default:
                throw new InvalidOperationException("Keine automatische Behebung vorhanden.");
        }
    }

    private static void SetDword(string key, string name, int value)
    {
        // CreateSubKey creates missing keys. Without write access to HKLM it throws, and Fix
        // passes that on.
        using var k = Registry.LocalMachine.CreateSubKey(key);
        k.SetValue(name, value, RegistryValueKind.DWord);
    }

    private static void PowerShell(string command) =>
        Run(@"WindowsPowerShell\v1.0\powershell.exe", "-NoProfile", "-NonInteractive", "-Command", command);

    /// <summary>Startet ein Systemprogramm aus dem System32-Ordner; wirft, wenn es einen Fehler meldet.</summary>
    private static void Run(string exe, params string[] args)
    {
        // A full System32 path keeps the search path and working directory from supplying another
        // program.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList passes each argument separately, so no manual quoting is needed.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(exe + " ließ sich nicht starten.");
        // Reading stderr asynchronously while draining stdout avoids a deadlock when the child
        // fills one pipe while the other is being read.
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(exe)} meldet Fehler {p.ExitCode}: {(error.Result + " " + output).Trim().Split('\n')[0]}");
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserModalsGet(string? server, int level, out IntPtr buf);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(string? server, string group, int level, out IntPtr buf, int prefMax,
        out int read, out int total, IntPtr resume);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buf);
}
