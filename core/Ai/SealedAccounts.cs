/*
 * Handles account lists in two forms. The first is a passphrase-sealed JSON envelope: Seal creates
 * it and Open decrypts it. The second is a DPAPI-protected file: Store writes it and Describe
 * reads back only role and user. The envelope key comes from PBKDF2-SHA256 over the UTF-8
 * passphrase, using the stored salt and iteration count. AES-GCM with a 16-byte tag protects the
 * data, so a wrong passphrase or an edited file fails in Decrypt.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Ai;

/// <summary>Ein Konto für den späteren Ausführungsdienst.</summary>
public sealed record SealedAccount(string Role, string User, string Secret);

/// <summary>
/// Verschlüsseltes Konten-Profil (.secaccounts) für den späteren Ausführungsdienst:
/// JSON mit PBKDF2-SHA256-Salz, Iterationen und AES-GCM-verschlüsselter Kontenliste.
/// </summary>
public static class SealedAccounts
{
    /// <summary>
    /// V is the format version. Salt, Nonce, Tag and Data are Base64 strings.
    /// </summary>
    private sealed record Envelope(int V, int Iter, string Salt, string Nonce, string Tag, string Data);

    /// <summary>Öffnet das Profil; falsche Passphrase oder beschädigte Datei → CryptographicException.</summary>
    public static IReadOnlyList<SealedAccount> Open(string text, string passphrase)
    {
        try
        {
            var e = JsonSerializer.Deserialize<Envelope>(text)!;
            // Only version 1 is accepted, and the iteration count must be between 10,000 and
            // 5,000,000, which caps the key-derivation work an envelope can demand.
            if (e.V != 1 || e.Iter is < 10_000 or > 5_000_000) throw new CryptographicException("Unbekanntes Format.");
            var data = Convert.FromBase64String(e.Data);
            // GCM ciphertext is exactly as long as the plaintext.
            var plain = new byte[data.Length];
            using (var gcm = new AesGcm(Key(passphrase, Convert.FromBase64String(e.Salt), e.Iter), 16))
                gcm.Decrypt(Convert.FromBase64String(e.Nonce), data, Convert.FromBase64String(e.Tag), plain);
            var list = JsonSerializer.Deserialize<List<SealedAccount>>(plain)!;
            // An empty list, or any entry without a role or user, is rejected. Secret may be
            // empty.
            if (list.Count == 0 || list.Any(a => string.IsNullOrWhiteSpace(a?.Role) || string.IsNullOrWhiteSpace(a.User)))
                throw new CryptographicException("Das Profil enthält keine gültigen Konten.");
            return list;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or NullReferenceException)
        {
            throw new CryptographicException("Beschädigtes Konten-Profil.", ex);
        }
    }

    /// <summary>Legt die Konten mit Windows-Datenschutz (nur dieses Konto) ab.</summary>
    public static void Store(IReadOnlyList<SealedAccount> accounts, string path)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("Geschützte Ablage (Windows-Datenschutz) ist auf diesem System nicht verfügbar.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(accounts)));
    }

    /// <summary>Nicht geheime Beschreibung der abgelegten Konten (Rolle und Konto, nie das Geheimnis).</summary>
    public static IReadOnlyList<string> Describe(string path)
    {
        // On another system, or when the file is missing, the result is an empty list. A file that
        // cannot be read gives one entry saying so.
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<SealedAccount>>(Dpapi.Unprotect(File.ReadAllBytes(path)))!
                .Select(a => $"{a.Role}: {a.User}").ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return ["Ablage nicht lesbar"];
        }
    }

    /// <summary>Erzeugt ein Profil (für Tests; das Programm öffnet nur).</summary>
    internal static string Seal(IReadOnlyList<SealedAccount> accounts, string passphrase, int iter = 10_000)
    {
        // A new 16-byte salt and 12-byte nonce are generated on every call. The tag is filled in
        // by Encrypt.
        var (salt, nonce, tag) = (RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(12), new byte[16]);
        var plain = JsonSerializer.SerializeToUtf8Bytes(accounts);
        var data = new byte[plain.Length];
        using (var gcm = new AesGcm(Key(passphrase, salt, iter), 16)) gcm.Encrypt(nonce, plain, data, tag);
        return JsonSerializer.Serialize(new Envelope(1, iter, Convert.ToBase64String(salt), Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag), Convert.ToBase64String(data)));
    }

    /// <summary>
    /// A 32-byte key selects AES-256. A null passphrase is treated as "".
    /// </summary>
    private static byte[] Key(string passphrase, byte[] salt, int iter) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase ?? ""), salt, iter, HashAlgorithmName.SHA256, 32);
}
