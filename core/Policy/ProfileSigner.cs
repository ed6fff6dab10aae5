namespace SecManager.Core.Policy;

/// <summary>Vertrauenswürdiger Aussteller von Profilen.</summary>
public sealed class TrustedKey
{
    public string Name { get; set; } = "";
    /// <summary>Öffentlicher ECDSA-Schlüssel, Base64 (SubjectPublicKeyInfo).</summary>
    public string PublicKey { get; set; } = "";
    public string KeyId => throw new NotImplementedException("Policy");
}

/// <summary>ECDSA-Schlüssel für signierte Profile.</summary>
public static class ProfileSigner
{
    public static (string PrivatePem, string PublicKey) GenerateKeyPair() => throw new NotImplementedException("Policy");
    public static string PublicKeyFromPrivate(string pem) => throw new NotImplementedException("Policy");
}
