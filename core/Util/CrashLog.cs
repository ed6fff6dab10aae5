/*
 * Appends crash reports to crash.log in the given data folder, creating the folder first. A static
 * lock keeps concurrent writers in this process from interleaving, and any exception is swallowed,
 * so reporting a crash cannot raise a new one.
 */
namespace SecManager.Core.Util;

/// <summary>Absturzprotokoll (crash.log im Datenordner).</summary>
public static class CrashLog
{
    public const string FileName = "crash.log";
    private static readonly object Lock = new();

    /// <summary>Hängt einen Eintrag an; wirft nie.</summary>
    public static void Write(string dataDir, string version, string area, Exception ex)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(dataDir);
                File.AppendAllText(Path.Combine(dataDir, FileName),
                    $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} · Version {version} · {area}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
