namespace SecManager.Core.Vault;

public sealed class VaultException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Tresor: Dateien mit Passwort verschlüsseln (AES-256-GCM).</summary>
public static class FileVault
{
    public static string Encrypt(string path, string password) => throw new NotImplementedException("Vault");
    public static string Decrypt(string path, string password, string outputDir) => throw new NotImplementedException("Vault");
}
