namespace SecManager.Core.Ai;

public sealed record SealedAccount(string Role, string User, string Secret);

/// <summary>Verschlüsseltes Konten-Profil für den späteren Ausführungsdienst.</summary>
public static class SealedAccounts
{
    public static IReadOnlyList<SealedAccount> Open(string text, string passphrase) => throw new NotImplementedException("Ai");
    public static void Store(IReadOnlyList<SealedAccount> accounts, string path) => throw new NotImplementedException("Ai");
    public static IReadOnlyList<string> Describe(string path) => throw new NotImplementedException("Ai");
}
