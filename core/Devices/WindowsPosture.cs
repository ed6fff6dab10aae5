using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using SecManager.Core.Security;

namespace SecManager.Core.Devices;

/// <summary>Zustand dieses Geräts für den Master: Betriebssystem, Firewall, Virenschutz, Verschlüsselung, Updates.</summary>
public static class WindowsPosture
{
    /// <summary>Schlüssel/Wert-Paare; "on", "off" oder "unknown" für die Schutzfunktionen.</summary>
    public static Dictionary<string, string> Collect()
    {
        var d = new Dictionary<string, string>
        {
            ["hostname"] = Environment.MachineName,
            ["os"] = RuntimeInformation.OSDescription,
            ["osVersion"] = Environment.OSVersion.Version.ToString(),
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["firewall"] = "unknown", ["antivirus"] = "unknown", ["encryption"] = "unknown", ["lastUpdate"] = "unknown"
        };
        if (OperatingSystem.IsWindows()) CollectWindows(d);
        return d;
    }

    [SupportedOSPlatform("windows")]
    private static void CollectWindows(Dictionary<string, string> d)
    {
        Try(() =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (k?.GetValue("ProductName") is string p) d["os"] = p + (k.GetValue("DisplayVersion") is string v ? " " + v : "");
            if (k?.GetValue("CurrentBuild") is string b) d["osVersion"] = $"10.0.{b}.{k.GetValue("UBR") ?? 0}";
        });
        Try(() => d["firewall"] = Firewall(WindowsState.FirewallProfiles.Select(p => WindowsState.Firewall(p.Key)).ToList(),
            WindowsState.SecurityCenterOrNone("FirewallProduct").Any(p => p.On)));
        Try(() =>
        {
            var (state, name) = Antivirus(WindowsState.SecurityCenterOrNone("AntiVirusProduct"), () =>
                Query(@"root\Microsoft\Windows\Defender", "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus").FirstOrDefault() is { } mp
                    ? mp["RealTimeProtectionEnabled"] is true : null);
            d["antivirus"] = state;
            if (name != null) d["antivirusName"] = name;
        });
        Try(() =>
        {
            // BitLocker on the system drive; reading it needs administrator rights, else it stays unknown.
            if (WindowsState.SystemDriveEncryption().Status is { } ps) d["encryption"] = ps switch { 1 => "on", 0 => "off", _ => "unknown" };
        });
        Try(() =>
        {
            var last = Query(@"root\CIMV2", "SELECT InstalledOn FROM Win32_QuickFixEngineering")
                .Select(o => DateTime.TryParse(o["InstalledOn"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : (DateTime?)null)
                .Max();
            if (last != null) d["lastUpdate"] = last.Value.ToString("yyyy-MM-dd");
        });
    }

    /// <summary>Wie Cockpit und Compliance: ein aktives Firewall-Produkt des Sicherheitscenters genügt, sonst müssen alle drei Profile an sein.</summary>
    internal static string Firewall(List<int?> profiles, bool productOn) =>
        productOn ? "on" : profiles.Any(v => v == null) ? "unknown" : profiles.All(v => v == 1) ? "on" : "off";

    /// <summary>Sicherheitscenter (Bit 0x1000 = Echtzeitschutz an); wo es fehlt oder leer ist (Windows Server), Microsoft Defender selbst.</summary>
    internal static (string State, string? Name) Antivirus(List<(string Name, bool On, bool Current)> products, Func<bool?> defender)
    {
        if (products.Count > 0) return (products.Any(p => p.On) ? "on" : "off", string.Join(", ", products.Select(p => p.Name).Distinct()));
        return defender() is { } on ? (on ? "on" : "off", "Microsoft Defender") : ("unknown", null);
    }

    [SupportedOSPlatform("windows")]
    private static List<ManagementBaseObject> Query(string scope, string wql) => WindowsState.Wmi(scope, wql);

    // A part that cannot be read (no rights, service off, class missing) keeps "unknown".
    private static void Try(Action read)
    {
        try { read(); }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException
            or System.Security.SecurityException or InvalidCastException or FormatException or IOException) { }
    }
}
