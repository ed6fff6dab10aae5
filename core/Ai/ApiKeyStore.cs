/*
 * Stores one API key in a file encrypted with Windows DPAPI for the current account, using fixed
 * extra entropy. Get decrypts on every call and turns a missing file, non-Windows, I/O or
 * decryption failures into null, so Has is simply a Get that succeeded. Set validates and writes,
 * reporting every problem as ArgumentException, and Clear deletes the file while ignoring errors.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace SecManager.Core.Ai;

/// <summary>API-Schlüssel, mit Windows-Datenschutz (DPAPI, nur das eigene Konto) abgelegt.</summary>
/// <remarks>Ohne Windows gibt es keine geschützte Ablage: Has ist false, Set lehnt mit ArgumentException ab.</remarks>
public sealed class ApiKeyStore
{
    private readonly string _path;

    internal ApiKeyStore(string path) => _path = path;

    /// <summary>
    /// Decrypts the file each time it is read.
    /// </summary>
    public bool Has => Get() != null;

    public string? Get()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(_path)) return null;
        // A file written by another Windows account or with other entropy fails with
        // CryptographicException and yields null.
        try { return Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(_path))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }

    /// <summary>Speichert den Schlüssel; leere oder unplausible Eingaben und Ablagefehler als ArgumentException.</summary>
    public void Set(string key)
    {
        // Null is treated as empty, and trimming happens before the checks.
        key = (key ?? "").Trim();
        if (key.Length == 0) throw new ArgumentException("Bitte einen API-Schlüssel eingeben.");
        // A key of 19 characters, or one with an inner space, is rejected.
        if (key.Length < 20 || key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("Das sieht nicht wie ein API-Schlüssel aus (mindestens 20 Zeichen, keine Leerzeichen).");
        if (!OperatingSystem.IsWindows())
            throw new ArgumentException("Der Schlüssel kann nur unter Windows geschützt abgelegt werden; er wurde nicht gespeichert.");
        try
        {
            // Creates the data folder first, so the first save works on a fresh installation.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path, Dpapi.Protect(Encoding.UTF8.GetBytes(key)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        { throw new ArgumentException("Der Schlüssel konnte nicht gespeichert werden: " + ex.Message, ex); }
    }

    public void Clear()
    {
        // File.Delete does not throw for a missing file, so clearing twice is harmless.
        try { File.Delete(_path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Windows-Datenschutz für das angemeldete Konto.</summary>
[SupportedOSPlatform("windows")]
internal static class Dpapi
{
    /// <summary>
    /// Must stay the same, because keys stored with other entropy can no longer be decrypted.
    /// </summary>
    private static readonly byte[] Entropy = "SecManager.Ai"u8.ToArray();
    internal static byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    internal static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
