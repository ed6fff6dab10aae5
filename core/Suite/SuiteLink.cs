using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SecManager.Core.Suite;

/// <summary>Einstellungen, die eine gekoppelte Suite-Installation für dieses Programm hinterlegt:
/// „%ProgramData%\SecManager\suite-settings.json“, ein JSON-Objekt im Aufbau von settings.json mit nur den vorgegebenen
/// Feldern (z. B. {"Siem":{"Host":"siem.firma.local"},"HeartbeatEnabled":true}); unter Windows gilt die Datei nur,
/// wenn sie Administratoren oder SYSTEM gehört.</summary>
public static class SuiteLink
{
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SecManager", "suite-settings.json");

    /// <summary>Die hinterlegten Felder oder null, wenn keine (gültige) Datei da ist.</summary>
    public static JsonObject? FetchSettings()
    {
        try
        {
            var file = new FileInfo(FilePath);
            if (!file.Exists || file.Length > 1048576) return null;
            if (OperatingSystem.IsWindows() && !OwnedByAdmins(file)) return null;
            return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    // Anyone may create files below ProgramData; only an installer running as administrator may speak for the suite.
    [SupportedOSPlatform("windows")]
    private static bool OwnedByAdmins(FileInfo file) =>
        file.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
        && (owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || owner.IsWellKnown(WellKnownSidType.LocalSystemSid));

    /// <summary>Legt die hinterlegten Felder über die Einstellungen des Anwenders; was fehlt, bleibt wie es ist.</summary>
    public static void Apply(AppSettings settings, JsonObject linked) => Overlay(settings, linked);

    // Each named property is set; nested settings objects are entered, so only the fields given change.
    // Unknown names and values of the wrong type are skipped.
    private static void Overlay(object target, JsonObject values)
    {
        foreach (var (name, node) in values)
        {
            var prop = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || node is null) continue;
            if (node is JsonObject inner && prop.PropertyType != typeof(string) && prop.GetValue(target) is { } child)
            {
                Overlay(child, inner);
                continue;
            }
            if (!prop.CanWrite) continue;
            try { prop.SetValue(target, node.Deserialize(prop.PropertyType, AppSettings.Json)); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException) { }
        }
    }
}
