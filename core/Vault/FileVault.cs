using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SecManager.Core.Vault;

/// <summary>Fehler des Tresors mit einer Meldung für die Oberfläche.</summary>
public sealed class VaultException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Tresor: Dateien mit Passwort verschlüsseln (AES-256-GCM).</summary>
public static class FileVault
{
    // Layout: header (magic, version, PBKDF2 iterations, salt, nonce prefix), then the file name as
    // its own record (length + ciphertext + tag), then the content in chunks of ChunkSize plus tag.
    // A record's nonce ends in its counter (0 = name) and the header plus a kind byte (name, chunk,
    // last chunk) is authenticated with every record, so records can't be swapped, moved or cut off.
    static readonly byte[] Magic = "SECVAULT"u8.ToArray();
    const byte Version = 1, KindName = 0, KindChunk = 1, KindLast = 2;
    const int SaltLen = 16, PrefixLen = 8, TagLen = 16, HeaderLen = 8 + 1 + 4 + SaltLen + PrefixLen;
    const int ChunkSize = 1 << 20, MaxName = 4096;
    internal static int Iterations = 600_000; // tests lower it to stay fast

    /// <summary>Verschlüsselt die Datei nach „&lt;Datei&gt;.secvault“ daneben; das Original bleibt.</summary>
    public static string Encrypt(string path, string password)
    {
        RequirePassword(password);
        using var input = File.OpenRead(path);
        var header = new byte[HeaderLen];
        Magic.CopyTo(header, 0);
        header[8] = Version;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(9), Iterations);
        RandomNumberGenerator.Fill(header.AsSpan(13));
        using var aes = new AesGcm(Key(password, header, Iterations), TagLen);
        return Write(FreeName(path + ".secvault"), output =>
        {
            output.Write(header);
            var name = Seal(aes, header, 0, KindName, Encoding.UTF8.GetBytes(Path.GetFileName(path)));
            Span<byte> len = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(len, name.Length);
            output.Write(len);
            output.Write(name);
            var buf = new byte[ChunkSize];
            for (uint counter = 1; ; counter++)
            {
                var n = input.ReadAtLeast(buf, buf.Length, false);
                var last = n < buf.Length || input.Position >= input.Length;
                output.Write(Seal(aes, header, counter, last ? KindLast : KindChunk, buf.AsSpan(0, n)));
                if (last) return;
            }
        });
    }

    /// <summary>Stellt die Datei unter ihrem ursprünglichen Namen in outputDir wieder her (nie überschreibend).</summary>
    public static string Decrypt(string path, string password, string outputDir)
    {
        RequirePassword(password);
        using var input = File.OpenRead(path);
        var header = new byte[HeaderLen];
        if (input.ReadAtLeast(header, HeaderLen, false) < HeaderLen || !header.AsSpan(0, 8).SequenceEqual(Magic))
            throw new VaultException("Das ist keine Tresordatei (.secvault), oder sie ist beschädigt.");
        if (header[8] != Version)
            throw new VaultException("Diese Tresordatei stammt aus einer anderen Programmversion und kann nicht geöffnet werden.");
        var iterations = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(9));
        var lenBuf = new byte[4];
        var nameLen = input.ReadAtLeast(lenBuf, 4, false) == 4 ? BinaryPrimitives.ReadInt32BigEndian(lenBuf) : -1;
        if (iterations is < 1 or > 10_000_000 || nameLen is < TagLen or > MaxName + TagLen) throw Damaged();
        var sealedName = new byte[nameLen];
        if (input.ReadAtLeast(sealedName, nameLen, false) < nameLen) throw Damaged();
        using var aes = new AesGcm(Key(password, header, iterations), TagLen);
        string name;
        // The name record is the first thing the key opens: failing here is almost always the password.
        try { name = Encoding.UTF8.GetString(Open(aes, header, 0, KindName, sealedName)); }
        catch (CryptographicException ex) { throw new VaultException("Falsches Passwort – oder die Tresordatei ist beschädigt.", ex); }
        Directory.CreateDirectory(outputDir);
        return Write(FreeName(Path.Combine(outputDir, SafeName(name))), output =>
        {
            var buf = new byte[ChunkSize + TagLen];
            for (uint counter = 1; ; counter++)
            {
                var n = input.ReadAtLeast(buf, buf.Length, false);
                var last = input.Position >= input.Length;
                if (n < TagLen || (!last && n < buf.Length)) throw Damaged();
                try { output.Write(Open(aes, header, counter, last ? KindLast : KindChunk, buf.AsSpan(0, n))); }
                catch (CryptographicException ex) { throw Damaged(ex); }
                if (last) return;
            }
        });
    }

    static void RequirePassword(string password)
    {
        if (string.IsNullOrEmpty(password)) throw new VaultException("Bitte ein Passwort eingeben.");
    }

    static VaultException Damaged(Exception? inner = null) =>
        new("Die Tresordatei ist beschädigt oder unvollständig und kann nicht entschlüsselt werden.", inner);

    static byte[] Key(string password, byte[] header, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, header.AsSpan(13, SaltLen), iterations, HashAlgorithmName.SHA256, 32);

    static byte[] Nonce(byte[] header, uint counter)
    {
        var nonce = new byte[12];
        header.AsSpan(HeaderLen - PrefixLen).CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(PrefixLen), counter);
        return nonce;
    }

    static byte[] Seal(AesGcm aes, byte[] header, uint counter, byte kind, ReadOnlySpan<byte> plain)
    {
        var result = new byte[plain.Length + TagLen];
        aes.Encrypt(Nonce(header, counter), plain, result.AsSpan(0, plain.Length), result.AsSpan(plain.Length), [.. header, kind]);
        return result;
    }

    static byte[] Open(AesGcm aes, byte[] header, uint counter, byte kind, ReadOnlySpan<byte> data)
    {
        var plain = new byte[data.Length - TagLen];
        aes.Decrypt(Nonce(header, counter), data[..^TagLen], data[^TagLen..], plain, [.. header, kind]);
        return plain;
    }

    /// <summary>Schreibt eine neue Datei; bei einem Fehler wird der angefangene Rest gelöscht.</summary>
    static string Write(string target, Action<FileStream> body)
    {
        // CreateNew throws before the file is ours, so an existing file is never touched.
        var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
        try
        {
            using (output) body(output);
            return target;
        }
        catch
        {
            TryDelete(target);
            throw;
        }
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    static string FreeName(string path)
    {
        var (dir, stem, ext) = (Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path), Path.GetExtension(path));
        for (var i = 2; File.Exists(path) || Directory.Exists(path); i++) path = Path.Combine(dir, $"{stem} ({i}){ext}");
        return path;
    }

    /// <summary>Nur der Dateiname aus dem Tresor zählt, damit keine Pfadangabe aus dem Zielordner führt.</summary>
    static string SafeName(string name)
    {
        name = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim() is "" or "." or ".." ? "entschlüsselt" : name;
    }
}
