/*
 * Exposes build facts for display and support reports, all derived from the executing assembly's
 * version, the process executable's timestamp and the runtime environment.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SecManager.App;

public static class AppInfo
{
    public const string Product = "TALVITIX NEMESIS Shield";
    public const string Codename = "Zenith";
    public static Version Version { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 2, 0, 0);

    /// <summary>Angezeigte Minor-Version, z. B. "2.9"; Full: Major.Minor.Build der Version.</summary>
    public static string Short => $"{Version.Major}.{Version.Minor}";
    public static string Full => Version.ToString(3);
    public static string Display => $"NEMESIS {Short} {Codename}";
    /// <summary>
    /// Null when the process path is unknown or reading the timestamp raises an IOException; other
    /// exceptions propagate.
    /// </summary>
    public static DateTime? BuildDate
    { get { try { var p = Environment.ProcessPath; return p == null ? null : File.GetLastWriteTime(p); } catch (IOException) { return null; } } }
    /// <summary>Betriebssystem und Laufzeit, für Berichte und Supportfälle.</summary>
    public static string Runtime => $".NET {Environment.Version} · {RuntimeInformation.OSDescription}";
}
