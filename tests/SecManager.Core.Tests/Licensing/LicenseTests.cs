/*
 * Tests licence activation, offline verification and reloading a stored licence. Sign builds a
 * token of three dot-separated parts: the service prefix, the base64url JSON payload, and an ECDSA
 * P-256 SHA-256 signature over the ASCII bytes of the first two parts. Verify accepts such tokens
 * only when given this key's public half. Activate and the start-up check, which use the key built
 * into Core, refuse them at the signature step. Every refusal must leave the edition at Free and
 * write no licence file, and a refused Activate must not raise Changed.
 */
using System.Security.Cryptography;
using System.Text;
using SecManager.Core.Licensing;

namespace SecManager.Core.Tests.Licensing;

public class LicenseTests
{
    // The test's own key pair; the key built into Core does not know it.
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Turns standard Base64 into base64url without padding, e.g. "ab+/cw==" becomes "ab-_cw".
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Sign(string json)
    {
        var head = LicenseService.Prefix + "." + B64(Encoding.UTF8.GetBytes(json));
        return head + "." + B64(Key.SignData(Encoding.ASCII.GetBytes(head), HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData("", "Lizenzschlüssel ein")]
    [InlineData("ABCD-1234-EFGH", "Format")]
    [InlineData("""{"id":"L-1","edition":"Business"}""", "Signatur")]
    public void Activate_refuses_and_Free_stays(string text, string reason)
    {
        using var dir = new TempDir();
        var lic = new LicenseService(dir.File("license.json"));
        var changed = false;
        lic.Changed += () => changed = true;

        // JSON rows are signed first so they get past the format check and fail only at the
        // signature; other rows go in as raw text.
        var (ok, message) = lic.Activate(text.StartsWith('{') ? Sign(text) : text);

        Assert.False(ok);
        Assert.Contains(reason, message);
        Assert.Equal(message, lic.LastError);
        Assert.Equal((Edition.Free, false, null, false), (lic.Edition, lic.IsPro, lic.Token, changed));
        Assert.False(File.Exists(dir.File("license.json")));
    }

    [Theory]
    [InlineData("""{"id":"L-2","edition":"Pro","device":"DEV-1","expires":"2030-01-31"}""", null)]
    [InlineData("""{"id":"L-3","edition":"Business"}""", null)]
    [InlineData("""{"id":"L-4","edition":"Pro","device":"DEV-1","expires":"2025-12-31"}""", "abgelaufen")]
    [InlineData("""{"id":"L-5","edition":"Pro","device":"DEV-2"}""", "anderes Gerät")]
    [InlineData("""{"id":"L-6","edition":"Free"}""", "unvollständig")]
    public void Each_check_step_refuses_on_its_own(string payload, string? reason)
    {
        var pub = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
        // The fixed check time falls after the L-4 expiry and before the L-2 one. DEV-1 makes L-5
        // a different device, and L-3 shows that a Business licence passes without device or
        // expiry.
        var (info, error) = LicenseService.Verify(Sign(payload), pub, "DEV-1", new DateTime(2026, 6, 1));
        // Exactly one of info and error carries the outcome. On success, error must still be a
        // string, because Contains with an empty expected text passes for any string.
        Assert.Equal(reason is null, info is not null);
        Assert.Contains(reason ?? "", error);
    }

    [Theory]
    [InlineData("FOREIGN", "Signatur")]
    [InlineData("{ kaputt", "nicht gelesen")]
    public void A_stored_licence_is_checked_again_on_start_and_Remove_returns_to_Free(string content, string reason)
    {
        using var dir = new TempDir();
        // A well-formed token signed by the test key, wrapped as the stored Token field; $$ makes
        // {{ }} the interpolation marker.
        if (content == "FOREIGN") content = $$"""{"Token":"{{Sign("""{"id":"L-7","edition":"Business"}""")}}"}""";
        File.WriteAllText(dir.File("license.json"), content);

        var lic = new LicenseService(dir.File("license.json"));
        Assert.Equal(Edition.Free, lic.Edition);
        Assert.Contains(reason, lic.LastError);
        // The device identifier does not depend on the licence file, since a service on another
        // path reports the same one.
        Assert.Equal(new LicenseService(dir.File("x.json")).DeviceIdentifier, lic.DeviceIdentifier);

        var changed = false;
        lic.Changed += () => changed = true;
        // Remove raises Changed, clears LastError and deletes the file, even though no valid
        // licence was loaded.
        lic.Remove();
        Assert.True(changed);
        Assert.Equal("", lic.LastError);
        Assert.False(File.Exists(dir.File("license.json")));
    }

}
