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
        Try(() =>
        {
            // All three profiles (domain, private, public) must be switched on.
            var on = WindowsState.FirewallProfiles.Select(p => WindowsState.Firewall(p.Key)).ToList();
            if (on.All(v => v != null)) d["firewall"] = on.All(v => v == 1) ? "on" : "off";
        });
        Try(() =>
        {
            // Security Center (client Windows): bit 0x1000 of productState means real-time protection on.
            var av = WindowsState.SecurityCenter("AntiVirusProduct");
            if (av.Count > 0)
            {
                d["antivirus"] = av.Any(p => p.On) ? "on" : "off";
                d["antivirusName"] = string.Join(", ", av.Select(p => p.Name).Distinct());
            }
            else if (Query(@"root\Microsoft\Windows\Defender", "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus").FirstOrDefault() is { } mp)
                (d["antivirus"], d["antivirusName"]) = (mp["RealTimeProtectionEnabled"] is true ? "on" : "off", "Microsoft Defender");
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
