using System.Security.Cryptography;

namespace SecManager.Core.Policy;

/// <summary>Vertrauenswürdiger Aussteller von Profilen.</summary>
public sealed class TrustedKey
{
    public string Name { get; set; } = "";
    /// <summary>Öffentlicher ECDSA-Schlüssel, Base64 (SubjectPublicKeyInfo).</summary>
    public string PublicKey { get; set; } = "";
    /// <summary>Kurzer Fingerabdruck zum Vergleichen am Telefon, wie ihn die Profilprüfung zeigt.</summary>
    public string KeyId => ProfileSigner.TryDecode(PublicKey) is { } spki ? ProfileSigner.KeyId(spki) : "ungültig";
}

/// <summary>ECDSA-Schlüssel (P-256) für signierte Profile.</summary>
public static class ProfileSigner
{
    /// <summary>Neues Schlüsselpaar: privater Schlüssel als PEM (PKCS#8), öffentlicher als Base64 (SubjectPublicKeyInfo).</summary>
    public static (string PrivatePem, string PublicKey) GenerateKeyPair()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ec.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Öffentlicher Schlüssel zum privaten; wirft <see cref="ArgumentException"/> oder
    /// <see cref="CryptographicException"/>, wenn der Text kein privater P-256-Schlüssel ist.</summary>
    public static string PublicKeyFromPrivate(string pem)
    {
        using var ec = Private(pem);
        return Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
    }

    internal static ECDsa Private(string pem)
    {
        var ec = ECDsa.Create();
        try
        {
            ec.ImportFromPem(pem);
            if (ec.KeySize != 256) throw new CryptographicException("Nur ECDSA-Schlüssel mit P-256 werden unterstützt.");
            ec.ExportParameters(true); // a public key alone throws here
            return ec;
        }
        catch { ec.Dispose(); throw; }
    }

    /// <summary>Die ersten 8 Byte des SHA-256 über den öffentlichen Schlüssel, hexadezimal in Vierergruppen.</summary>
    internal static string KeyId(byte[] spki)
    {
        var hex = Convert.ToHexString(SHA256.HashData(spki), 0, 8);
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    internal static byte[]? TryDecode(string base64)
    {
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
    }
}
