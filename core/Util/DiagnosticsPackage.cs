/*
 * Builds a support ZIP from the status text, the settings with secrets masked, and the event and
 * crash logs when they exist in the data directory. WithoutSecrets turns the settings into a JSON
 * tree. Strip then walks its objects and arrays and replaces each value whose key looks secret
 * with "***".
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SecManager.Core.Util;

/// <summary>Diagnosepaket für den Support: Zustand, Einstellungen ohne Geheimnisse, Ereignis- und Absturzprotokoll.</summary>
public static class DiagnosticsPackage
{
    public static IReadOnlyList<string> Contents { get; } =
    [
        "status.txt – Version, Edition und Zustand",
        "settings.json – Einstellungen ohne Schlüssel und Zugangsdaten",
        "events.jsonl – Ereignisprotokoll",
        "crash.log – Absturzprotokoll (falls vorhanden)"
    ];

    /// <summary>Schreibt das ZIP und gibt den gespeicherten Pfad zurück.</summary>
    public static string Create(string zipPath, string dataDir, AppSettings settings, string status)
    {
        // A path without the extension gets one, e.g. "report" becomes "report.zip". The caller
        // receives this adjusted path.
        if (!zipPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) zipPath += ".zip";
        var dir = Path.GetDirectoryName(Path.GetFullPath(zipPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.Delete(zipPath); // the save dialog has already confirmed the overwrite
        // Create mode fails on an existing file, so the delete above must come first.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        Add(zip, "status.txt", status);
        Add(zip, "settings.json", WithoutSecrets(settings));
        foreach (var name in new[] { "events.jsonl", CrashLog.FileName })
        {
            var file = Path.Combine(dataDir, name);
            if (!File.Exists(file)) continue;
            // Shared read: the event log may be written while the package is made.
            using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var dst = zip.CreateEntry(name).Open();
            src.CopyTo(dst);
        }
        return zipPath;
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open());
        w.Write(text);
    }

    /// <summary>Entfernt alles, was nach Schlüssel, Token oder Passwort klingt.</summary>
    internal static string WithoutSecrets(AppSettings settings)
    {
        // Serializing with the app's own JSON options gives the same property names as
        // settings.json.
        var node = JsonNode.Parse(JsonSerializer.Serialize(settings, AppSettings.Json))!;
        Strip(node);
        return node.ToJsonString(AppSettings.Json);
    }

    private static void Strip(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            // Keys are copied to a list first, because assigning o[key] while enumerating the
            // object would break the enumeration.
            foreach (var key in o.Select(p => p.Key).ToList())
                if (IsSecret(key)) o[key] = "***";
                else Strip(o[key]);
        }
        else if (node is JsonArray a)
            foreach (var item in a) Strip(item);
    }

    /// <summary>
    /// This is a case-insensitive substring match, so "ApiKey" or "SiemToken" match too. A matching
    /// key whose value is an object is masked whole rather than entered.
    /// </summary>
    private static bool IsSecret(string key) =>
        new[] { "token", "password", "secret", "apikey", "privatekey" }.Any(s => key.Contains(s, StringComparison.OrdinalIgnoreCase));
}
