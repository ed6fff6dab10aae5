/*
 * Builds a status report for five Windows protection areas. Each area gets a Health rating, a
 * German summary and an optional next step. GetStatusAsync runs on a pool thread and pairs the
 * Areas names by position with five private readers. It turns any exception from a reader, except
 * OutOfMemoryException, into an Unknown item, so one failing area never hides the others. The
 * readers take raw values from WindowsState (WMI, Security Center, registry) or, for Wi-Fi, from
 * wlanapi.dll through P/Invoke and fixed pointer offsets. On other operating systems every area is
 * Unknown and no reader runs.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace SecManager.Core.Security;

/// <summary>
/// The declaration order gives Good 0, Warning 1, Critical 2 and Unknown 3. Wifi ranks connections
/// with MaxBy on this value, so an Unknown connection outranks a Critical one there.
/// </summary>
public enum Health { Good, Warning, Critical, Unknown }

/// <summary>
/// NextStep is null where a reader suggests no action, as for every Good result.
/// </summary>
public sealed record StatusItem(string Area, Health Health, string Summary, string? NextStep);

/// <summary>Sicherheitsstatus von Windows: Virenschutz, Firewall, Laufwerksverschlüsselung, Updates, Netzwerk.</summary>
public sealed class SecurityStatusService
{
    /// <summary>
    /// Zip at the end of GetStatusAsync pairs these names with the reads array by position, so both
    /// must keep the same order and length. Reordering only one of them puts results under the
    /// wrong area.
    /// </summary>
    internal static readonly string[] Areas = ["Virenschutz", "Firewall", "Laufwerksverschlüsselung", "Updates", "Netzwerk"];

    /// <summary>Liest die fünf Bereiche; was nicht lesbar ist, kommt als Unknown mit Grund zurück (wirft nie).</summary>
    public Task<IReadOnlyList<StatusItem>> GetStatusAsync() => Task.Run<IReadOnlyList<StatusItem>>(() =>
    {
        // The readers are Windows-only, so this branch returns one Unknown item per area and calls
        // none of them.
        if (!OperatingSystem.IsWindows())
            return Areas.Select(a => new StatusItem(a, Health.Unknown,
                $"Nicht ermittelbar: Dieser Bereich wird aus Windows gelesen, das Programm läuft hier aber unter {RuntimeInformation.OSDescription}.",
                null)).ToList();
        // Same order as Areas: antivirus, firewall, BitLocker, updates, Wi-Fi.
        Func<(Health, string, string?)>[] reads = [Antivirus, Firewall, BitLocker, Updates, Wifi];
        return Areas.Zip(reads, (area, read) =>
        {
            try
            {
                var (h, summary, next) = read();
                return new StatusItem(area, h, summary, next);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return new StatusItem(area, Health.Unknown, "Nicht ermittelbar: " + ex.Message, null);
            }
        }).ToList();
    });

    [SupportedOSPlatform("windows")]
    private static (Health, string, string?) Antivirus()
    {
        // This uses SecurityCenter, not SecurityCenterOrNone, so a WMI failure here reaches
        // GetStatusAsync's catch and yields Unknown rather than the Critical result for no
        // products.
        var all = WindowsState.SecurityCenter("AntiVirusProduct");
        if (all.Count == 0)
            return (Health.Critical, "Bei Windows ist kein Virenschutz registriert.", "Microsoft Defender einschalten oder einen Virenschutz installieren.");
        // The checks narrow in steps: registered, then switched on, then current signatures. Only
        // the last step can reach Good.
        var on = all.Where(p => p.On).ToList();
        if (on.Count == 0)
            return (Health.Critical, $"Virenschutz ausgeschaltet ({string.Join(", ", all.Select(p => p.Name))}).",
                "Den Echtzeitschutz in „Windows-Sicherheit“ einschalten.");
        var current = on.Where(p => p.Current).ToList();
        // With two enabled products and neither current, only on[0] is named in the warning. If
        // any enabled product is current, only the current ones are listed.
        return current.Count == 0
            ? (Health.Warning, $"{on[0].Name} ist aktiv, aber seine Signaturen sind veraltet.", "Die Signaturen des Virenschutzes aktualisieren.")
            : (Health.Good, $"{string.Join(", ", current.Select(p => p.Name))} aktiv und aktuell.", null);
    }

    [SupportedOSPlatform("windows")]
    private static (Health, string, string?) Firewall()
    {
        var profiles = WindowsState.FirewallProfiles;
        // Each profile's EnableFirewall value comes from WindowsState.Firewall, policy first. Null
        // means the value was unreadable.
        var states = profiles.Select(p => (p.Name, On: WindowsState.Firewall(p.Key))).ToList();
        // Unknown only when all three profiles are unreadable. Otherwise unreadable profiles are
        // simply not counted as off.
        if (states.All(s => s.On is null))
            return (Health.Unknown, "Die Einstellungen der Windows-Firewall sind nicht lesbar.", null);
        // A profile counts as off only for the value 0. So one readable enabled profile plus two
        // unreadable ones gives Good.
        var off = states.Where(s => s.On == 0).Select(s => s.Name).ToList();
        if (off.Count == 0) return (Health.Good, "Windows-Firewall in allen Netzwerkprofilen aktiv.", null);
        // FirstOrDefault on a list of value tuples returns a default tuple whose Name is null,
        // which is what the next check tests for.
        var other = WindowsState.SecurityCenter("FirewallProduct").FirstOrDefault(p => p.On);
        if (other.Name is not null)
            return (Health.Good, $"Firewall von {other.Name} aktiv (Windows-Firewall aus: {string.Join(", ", off)}).", null);
        // Critical only when every profile is off. For example, off = [Öffentlich] gives Warning
        // with "Windows-Firewall aus im Profil Öffentlich".
        return (off.Count == profiles.Length ? Health.Critical : Health.Warning,
            off.Count == profiles.Length ? "Die Windows-Firewall ist ausgeschaltet." : $"Windows-Firewall aus im Profil {string.Join(", ", off)}.",
            "Die Firewall in „Windows-Sicherheit“ für alle Netzwerkprofile einschalten.");
    }

    [SupportedOSPlatform("windows")]
    private static (Health, string, string?) BitLocker()
    {
        // Falls back to "C:" without the variable. The value is compared case-insensitively with
        // DriveLetter below.
        var drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        List<ManagementBaseObject> volumes;
        // Both shapes of access denial lead to the administrator hint, and InvalidNamespace means
        // an edition without BitLocker. Any other ManagementException goes up to GetStatusAsync.
        try { volumes = WindowsState.Wmi(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume"); }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is ManagementException { ErrorCode: ManagementStatus.AccessDenied })
        { return (Health.Unknown, "Der BitLocker-Status ist nur mit Administratorrechten lesbar.", "Das Programm als Administrator starten und erneut prüfen."); }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.InvalidNamespace)
        { return (Health.Unknown, "BitLocker ist auf dieser Windows-Edition nicht vorhanden.", null); }
        // No matching volume leaves v null, which falls to the Unknown arm.
        var v = volumes.FirstOrDefault(o => string.Equals(o["DriveLetter"] as string, drive, StringComparison.OrdinalIgnoreCase));
        // ProtectionStatus is read as a boxed uint. Any other type or a missing value becomes null
        // and ends in Unknown.
        return (v?["ProtectionStatus"] as uint?) switch
        {
            1 => (Health.Good, $"Systemlaufwerk {drive} ist mit BitLocker verschlüsselt.", null),
            0 => (Health.Warning, $"Systemlaufwerk {drive} ist nicht verschlüsselt.",
                  "BitLocker oder die Geräteverschlüsselung einschalten, damit ein verlorener PC keine Daten preisgibt."),
            _ => (Health.Unknown, $"Für Laufwerk {drive} meldet BitLocker keinen Schutzstatus.", null),
        };
    }

    [SupportedOSPlatform("windows")]
    private static (Health, string, string?) Updates()
    {
        // A disabled service returns Critical before any dates are read. An exception from
        // ServiceController ends in GetStatusAsync's catch.
        using (var service = new ServiceController("wuauserv"))
            if (service.StartType == ServiceStartMode.Disabled)
                return (Health.Critical, "Der Dienst „Windows Update“ ist deaktiviert.", "Den Dienst „Windows Update“ wieder auf „Manuell“ stellen.");
        // LINQ Max over nullable values skips nulls and is null only when both sources are null.
        // For example, agent null and hotfix 3 March gives 3 March.
        var last = new[] { LastAgentInstall(), LastHotfix() }.Max();
        if (last is not { } d)
            return (Health.Unknown, "Update-Dienst aktiv; wann zuletzt Updates installiert wurden, ist nicht ermittelbar.", null);
        // Future dates clamp to 0, and TotalDays is truncated. So 40.9 days counts as 40 and stays
        // Good, while 41 gives Warning.
        var days = Math.Max(0, (int)(DateTime.Now - d).TotalDays);
        return days <= 40
            ? (Health.Good, $"Zuletzt am {d:dd.MM.yyyy} Updates installiert.", null)
            : (Health.Warning, $"Seit {days} Tagen keine Updates installiert (zuletzt am {d:dd.MM.yyyy}).", "Unter „Windows Update“ nach Updates suchen.");
    }

    /// <summary>Jüngste erfolgreiche Installation laut Update-Agent (COM „Microsoft.Update.Session“).</summary>
    [SupportedOSPlatform("windows")]
    private static DateTime? LastAgentInstall()
    {
        try
        {
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true)!)!;
            dynamic searcher = session.CreateUpdateSearcher();
            int count = searcher.GetTotalHistoryCount();
            // At most 300 history entries are read, starting at index 0.
            dynamic history = searcher.QueryHistory(0, Math.Min(count, 300));
            DateTime? best = null;
            for (int i = 0; i < (int)history.Count; i++)
            {
                // In the next condition, !(d <= best) is true while best is null, because a
                // comparison with a null nullable is false. The first successful install sets
                // best, and later ones replace it only when newer.
                dynamic e = history.Item(i);
                // Operation 1 = installation, ResultCode 2 = succeeded; Date is UTC.
                if ((int)e.Operation == 1 && (int)e.ResultCode == 2 && ((DateTime)e.Date).ToLocalTime() is var d && !(d <= best)) best = d;
            }
            // Null when no successful installation appears among the entries read.
            return best;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return null; }
    }

    /// <summary>Jüngster klassischer Hotfix (Win32_QuickFixEngineering.InstalledOn, Format M/d/yyyy).</summary>
    [SupportedOSPlatform("windows")]
    private static DateTime? LastHotfix()
    {
        try
        {
            // Dates that don't parse as invariant M/d/yyyy, or that lie in the future, become
            // null. Max over an empty or all-null sequence is null.
            return WindowsState.Wmi(@"root\CIMV2", "SELECT InstalledOn FROM Win32_QuickFixEngineering")
                .Select(o => DateTime.TryParseExact(o["InstalledOn"] as string, "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d) && d <= DateTime.Now ? d : (DateTime?)null)
                .Max();
        }
        catch (ManagementException) { return null; }
    }

    /// <summary>
    /// Handle-based API: WlanOpenHandle is paired with WlanCloseHandle, and buffers returned by
    /// WlanEnumInterfaces and WlanQueryInterface must go back through WlanFreeMemory.
    /// </summary>
    [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint version, nint reserved, out uint negotiated, out nint handle);
    [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(nint handle, nint reserved);
    [DllImport("wlanapi.dll")] private static extern uint WlanEnumInterfaces(nint handle, nint reserved, out nint list);
    [DllImport("wlanapi.dll")] private static extern uint WlanQueryInterface(nint handle, ref Guid iface, int opCode, nint reserved, out uint size, out nint data, nint valueType);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(nint memory);

    /// <summary>Sicherheit der verbundenen WLANs über die WLAN-API (sprachunabhängig, anders als netsh).</summary>
    [SupportedOSPlatform("windows")]
    private static (Health, string, string?) Wifi()
    {
        var rc = WlanOpenHandle(2, 0, out _, out var handle);
        if (rc == 1062) return (Health.Good, "Kein WLAN in Betrieb (WLAN-Dienst nicht aktiv).", null);   // ERROR_SERVICE_NOT_ACTIVE
        if (rc != 0) return (Health.Unknown, $"Die WLAN-Schnittstelle ist nicht lesbar (Fehler {rc}).", null);
        // Collects one rating per connected interface whose connection data could be read.
        var found = new List<(Health H, string Text)>();
        try
        {
            // This early return still passes through the outer finally, so the handle is closed.
            if (WlanEnumInterfaces(handle, 0, out var list) != 0) return (Health.Unknown, "Die WLAN-Adapter sind nicht lesbar.", null);
            try
            {
                // WLAN_INTERFACE_INFO_LIST: two DWORDs, then entries of 532 bytes (GUID, 256 WCHAR, state at 528).
                for (int i = 0, n = Marshal.ReadInt32(list); i < n; i++)
                {
                    // Header of 8 bytes, then fixed 532-byte entries. For example, i = 1 starts at
                    // list + 540.
                    var entry = list + 8 + i * 532;
                    if (Marshal.ReadInt32(entry, 528) != 1) continue;   // wlan_interface_state_connected
                    var guid = Marshal.PtrToStructure<Guid>(entry);
                    // An interface whose query fails is skipped without a message.
                    if (WlanQueryInterface(handle, ref guid, 7, 0, out _, out var data, 0) != 0) continue;   // current_connection
                    // Rate reads all it needs from data before the finally frees it.
                    try { found.Add(Rate(data)); }
                    finally { WlanFreeMemory(data); }
                }
            }
            finally { WlanFreeMemory(list); }
        }
        finally { WlanCloseHandle(handle, 0); }
        // Also reached when every connected interface failed its query.
        if (found.Count == 0) return (Health.Good, "Kein WLAN verbunden.", null);
        // MaxBy keeps the first of equal maxima. Because of the Health order, an Unknown
        // connection makes the whole area Unknown, and the next step is then null.
        var worst = found.MaxBy(f => f.H);
        return (worst.H, string.Join(" ", found.Select(f => f.Text)), worst.H switch
        {
            Health.Critical => "Dieses Netz nur mit VPN nutzen; am eigenen Router WPA2 (AES) oder WPA3 einstellen.",
            Health.Warning => "Am Router WPA2 (AES) oder WPA3 einstellen.",
            _ => null
        });
    }

    /// <summary>Bewertet WLAN_CONNECTION_ATTRIBUTES: SSID ab 520, Sicherheit ab 588 (an, 802.1X, Auth, Cipher).</summary>
    private static (Health, string) Rate(nint data)
    {
        // Clamping keeps Marshal.Copy to at most 32 bytes from offset 524, whatever the length
        // field holds. The bytes are decoded as UTF-8.
        var ssidLength = Math.Clamp(Marshal.ReadInt32(data, 520), 0, 32);
        var bytes = new byte[ssidLength];
        Marshal.Copy(data + 524, bytes, 0, ssidLength);
        var ssid = System.Text.Encoding.UTF8.GetString(bytes);
        bool secured = Marshal.ReadInt32(data, 588) != 0;
        int auth = Marshal.ReadInt32(data, 596), cipher = Marshal.ReadInt32(data, 600);
        // The first matching arm wins. An unsecured connection is caught before any cipher check,
        // and auth 7 with cipher 2 yields the WPA/TKIP warning, not WPA2-Personal. Unlisted pairs
        // give Unknown with both numbers in the text.
        return (auth, cipher) switch
        {
            _ when !secured || (auth == 1 && cipher == 0) => (Health.Critical, $"WLAN „{ssid}“ ist offen und unverschlüsselt."),
            (2, _) or (_, 1 or 5 or 0x101) => (Health.Critical, $"WLAN „{ssid}“ nutzt das unsichere WEP."),
            (3 or 4, _) or (_, 2) => (Health.Warning, $"WLAN „{ssid}“ nutzt das veraltete WPA/TKIP."),
            (10, _) => (Health.Warning, $"WLAN „{ssid}“ ist verschlüsselt, aber ohne Anmeldung offen (OWE)."),
            (6, _) => (Health.Good, $"WLAN „{ssid}“: WPA2-Enterprise."),
            (7, _) => (Health.Good, $"WLAN „{ssid}“: WPA2-Personal."),
            (8 or 9 or 11, _) => (Health.Good, $"WLAN „{ssid}“: WPA3."),
            _ => (Health.Unknown, $"WLAN „{ssid}“: Verschlüsselungsart nicht erkannt ({auth}/{cipher})."),
        };
    }
}
