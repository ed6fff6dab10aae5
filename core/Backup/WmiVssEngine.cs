using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace SecManager.Core.Backup;

/// <summary>Schattenkopien (VSS) über WMI.</summary>
public sealed class WmiVssEngine
{
    /// <summary>Legt je lokalem Laufwerk der Quellen eine Schattenkopie an; null mit Grund, wenn das nicht geht.</summary>
    internal ShadowSet? Open(IEnumerable<string> sources, out string why)
    {
        // Starting with an empty string means callers get a non-null reason even on success.
        why = "";
        if (!OperatingSystem.IsWindows()) { why = "nur unter Windows"; return null; }
        if (!IsAdmin()) { why = "dazu sind Administratorrechte nötig"; return null; }
        var set = new ShadowSet();
        try
        {
            // Only local drive roots ("C:\") get a shadow copy; network paths are read directly.
            foreach (var vol in sources.Select(Path.GetPathRoot).OfType<string>().Where(r => r.Length == 3 && r[1] == ':')
                         .Distinct(StringComparer.OrdinalIgnoreCase))
                set.Add(vol, Create(vol));
            return set;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Deletes the copies already made for earlier drives, so a failure on a later drive
            // leaves none of them behind.
            set.Dispose();
            why = ex.Message;
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    [SupportedOSPlatform("windows")]
    private static (string Device, ManagementObject Shadow) Create(string volume)
    {
        using var cls = new ManagementClass(@"root\cimv2", "Win32_ShadowCopy", null);
        using var input = cls.GetMethodParameters("Create");
        input["Volume"] = volume;
        // A ClientAccessible copy persists after this call, so only ShadowSet.Dispose removes it.
        input["Context"] = "ClientAccessible";
        using var output = cls.InvokeMethod("Create", input, null);
        var rc = Convert.ToUInt32(output["ReturnValue"]);
        // A zero return code is not enough on its own: the ShadowID must also parse as a GUID.
        // This keeps the WQL query below limited to a GUID string.
        if (rc != 0 || output["ShadowID"] is not string id || !Guid.TryParse(id, out _))
            throw new InvalidOperationException($"Schattenkopie für {volume} nicht angelegt (Code {rc}).");
        using var query = new ManagementObjectSearcher(@"root\cimv2", $"SELECT * FROM Win32_ShadowCopy WHERE ID='{id}'");
        foreach (ManagementObject o in query.Get())
            if (o["DeviceObject"] is string device) return (device, o);
        throw new InvalidOperationException($"Schattenkopie für {volume} nicht gefunden.");
    }
}

/// <summary>Offene Schattenkopien; Dispose löscht sie wieder.</summary>
internal sealed class ShadowSet : IDisposable
{
    private readonly Dictionary<string, (string Device, object Shadow)> _map = new(StringComparer.OrdinalIgnoreCase);

    internal void Add(string volume, (string Device, object Shadow) shadow) => _map[volume] = shadow;

    /// <summary>Derselbe Pfad in der Schattenkopie (\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN\…), sonst unverändert.</summary>
    internal string Map(string path)
    {
        var root = Path.GetPathRoot(path) ?? "";
        // With "C:\" mapped to "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3", "c:\Data\a.txt"
        // becomes that device plus "\Data\a.txt". The root match ignores case, and an unmapped or
        // relative path comes back unchanged.
        return _map.TryGetValue(root, out var s) ? s.Device + "\\" + path[root.Length..] : path;
    }

    public void Dispose()
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var (_, shadow) in _map.Values)
            try
            {
                using var o = (ManagementObject)shadow;
                o.Delete();
            }
            catch (Exception ex) when (ex is ManagementException or COMException) { }
        // Clearing makes a second Dispose a no-op.
        _map.Clear();
    }
}
