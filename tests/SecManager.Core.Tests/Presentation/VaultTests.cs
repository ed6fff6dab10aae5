/*
 * Round-trips files through FileVault. It checks that a wrong or empty password, a flipped bit, a
 * cut file and non-vault input each raise a VaultException with a matching message and leave no
 * file in the output folder.
 */
using SecManager.Core.Vault;
using Xunit;

namespace SecManager.Core.Tests.Presentation;

public class VaultTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the static Iterations is set to 1000 before
    /// every test in this class; it stays at that value for any other code that reads it.
    /// </summary>
    public VaultTests() => FileVault.Iterations = 1000;

    [Fact]
    public void Encrypting_two_files_and_decrypting_one_gives_the_bytes_back()
    {
        using var dir = new TempDir();
        // Larger than one chunk, so the chunk boundary is crossed.
        var big = new byte[(1 << 20) + 4321];
        Random.Shared.NextBytes(big);
        File.WriteAllBytes(dir.File("bericht.pdf"), big);
        File.WriteAllText(dir.File("notiz.txt"), "geheim");
        var vaults = new[] { "bericht.pdf", "notiz.txt" }.Select(f => FileVault.Encrypt(dir.File(f), "pw")).ToList();
        Assert.Equal(dir.File("bericht.pdf.secvault"), vaults[0]);
        // The short text file is checked too, so even a tiny input must not show its plaintext in
        // the vault.
        Assert.DoesNotContain("geheim", File.ReadAllText(vaults[1]));

        var outDir = Path.Combine(dir.Path, "aus");
        var restored = FileVault.Decrypt(vaults[0], "pw", outDir);
        Assert.Equal(Path.Combine(outDir, "bericht.pdf"), restored);
        Assert.Equal(big, File.ReadAllBytes(restored));
        // A second decrypt never overwrites the first.
        Assert.Equal(Path.Combine(outDir, "bericht (2).pdf"), FileVault.Decrypt(vaults[0], "pw", outDir));
    }

    [Theory]
    [InlineData("falsch", "Falsches Passwort")]
    [InlineData("", "Passwort eingeben")]
    [InlineData("flip", "beschädigt")]
    [InlineData("cut", "beschädigt")]
    [InlineData("text", "keine Tresordatei")]
    public void Wrong_password_empty_password_or_damage_give_a_VaultException(string kind, string message)
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("a.bin"), new byte[(1 << 20) * 2]);
        var vault = FileVault.Encrypt(dir.File("a.bin"), "pw");
        var bytes = File.ReadAllBytes(vault);
        // Flipping the lowest bit of the byte 100 from the end damages the last chunk.
        if (kind == "flip") bytes[^100] ^= 1;
        // Without its last chunk the file ends on a chunk boundary and still looks whole.
        if (kind == "cut") bytes = bytes[..^((1 << 20) + 16)];
        if (kind == "text") bytes = "kein Tresor"u8.ToArray();
        File.WriteAllBytes(vault, bytes);
        // Only the two password cases pass their own text. The damage cases use the right
        // password, so the damage alone must cause the error.
        var ex = Assert.Throws<VaultException>(() => FileVault.Decrypt(vault, kind is "falsch" or "" ? kind : "pw", dir.File("aus")));
        Assert.Contains(message, ex.Message);
        // The output folder may never be created; if it exists, it must hold no partial file.
        Assert.Empty(Directory.Exists(dir.File("aus")) ? Directory.GetFiles(dir.File("aus")) : []);
    }
}
