using System.Management;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SecManager.Core.Security;

/// <summary>Rohwerte des Windows-Schutzes, die Sicherheitsstatus, Compliance und Gerätezustand gemeinsam lesen.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsState
{
    internal static readonly (string Key, string Name)[] FirewallProfiles =
        [("DomainProfile", "Domäne"), ("StandardProfile", "Privat"), ("PublicProfile", "Öffentlich")];

    public static List<ManagementBaseObject> Wmi(string scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>Produkte aus dem Windows-Sicherheitscenter; productState 0x1000 = an, 0x10 = Signaturen veraltet.</summary>
    public static List<(string Name, bool On, bool Current)> SecurityCenter(string cls) =>
        Wmi(@"root\SecurityCenter2", $"SELECT displayName, productState FROM {cls}")
            .Select(o => (o["displayName"] as string ?? "?", Convert.ToUInt32(o["productState"])))
            .Select(p => (p.Item1, (p.Item2 & 0x1000) != 0, (p.Item2 & 0x10) == 0)).ToList();

    /// <summary>Wie <see cref="SecurityCenter"/>; ohne Sicherheitscenter (Windows Server) keine Produkte statt eines Fehlers.</summary>
    public static List<(string Name, bool On, bool Current)> SecurityCenterOrNone(string cls)
    {
        try { return SecurityCenter(cls); }
        catch (ManagementException) { return []; }
    }

    /// <summary>EnableFirewall eines Profils; ein Gruppenrichtlinienwert geht dem lokalen vor. null = nicht lesbar.</summary>
    public static int? Firewall(string profileKey) =>
        Dword(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\WindowsFirewall\" + profileKey, "EnableFirewall")
        ?? Dword(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profileKey, "EnableFirewall");

    /// <summary>BitLocker-Schutzstatus des Systemlaufwerks (1 = an, 0 = aus, sonst unbekannt).</summary>
    public static (string Drive, int? Status) SystemDriveEncryption()
    {
        var drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        var v = Wmi(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
            $"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='{drive.Replace("'", "")}'").FirstOrDefault();
        return (drive, v?["ProtectionStatus"] is { } ps ? Convert.ToInt32(ps) : null);
    }

    public static int? Dword(string key, string name) => Registry.GetValue(key, name, null) switch
    {
        int i => i,
        string s when int.TryParse(s, out var i) => i,
        _ => null,
    };
}
