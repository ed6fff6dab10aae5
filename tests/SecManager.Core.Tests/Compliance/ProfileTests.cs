/*
 * Tests the profile format ProfileService uses to move settings and the compliance policy between
 * machines. Export writes JSON with a "payload" holding "meta" and the chosen areas, optionally
 * signed with a ProfileSigner private key. Load checks the signature against a list of trusted
 * keys and collects warnings. Diff lists what would change, and Apply writes those changes and
 * returns how many there were. ProfileSync repeats load-and-apply from a central file on a timer.
 * SuiteLink lays a suite JSON file over the settings.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SecManager.Core.Compliance;
using SecManager.Core.Events;
using SecManager.Core.Policy;
using SecManager.Core.Suite;

namespace SecManager.Core.Tests.Compliance;

public class ProfileTests
{
    private static readonly ProfileService Profiles = new();
    /// <summary>
    /// The six flags select the payload areas; All turns every one on.
    /// </summary>
    private static readonly ExportOptions All = new("Firma", "", "IT", true, true, true, true, true, true);
    private static string Export(AppSettings s, string? pem, string policy = "Standard") =>
        Profiles.Export(s, new CompliancePolicy { Name = policy }, All, pem);

    [Fact]
    public void Signature_status_follows_trust_and_content()
    {
        var (pem, pub) = ProfileSigner.GenerateKeyPair();
        Assert.Equal(pub, ProfileSigner.PublicKeyFromPrivate(pem));
        // PublicKeyFromPrivate must reject both arbitrary text and a public-key PEM, throwing
        // either of the two exception types.
        foreach (var notPrivate in new[] { "kein Schlüssel", $"-----BEGIN PUBLIC KEY-----\n{pub}\n-----END PUBLIC KEY-----" })
            Assert.True(Record.Exception(() => ProfileSigner.PublicKeyFromPrivate(notPrivate)) is ArgumentException or CryptographicException);

        var key = new TrustedKey { Name = "IT-Abteilung", PublicKey = pub };
        var signed = Export(new AppSettings(), pem);
        var valid = Profiles.Load(signed, [key]);
        Assert.Equal((SignatureStatus.Valid, "IT-Abteilung", key.KeyId), (valid.Status, valid.SignerName, valid.Signature!.KeyId));
        // KeyId is derived from the public key as four groups of four upper-case hex digits.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", key.KeyId);
        Assert.Equal(SignatureStatus.Unknown, Profiles.Load(signed, []).Status);
        Assert.Equal(SignatureStatus.Unsigned, Profiles.Load(Export(new AppSettings(), null), [key]).Status);

        // Changing one value after signing leaves the JSON readable but invalidates the signature.
        // NotEqual proves that the replacement actually matched the exported text.
        var tampered = signed.Replace("\"Siem.Port\": 514", "\"Siem.Port\": 515");
        Assert.NotEqual(signed, tampered);
        var bad = Profiles.Load(tampered, [key]);
        Assert.Equal(SignatureStatus.Tampered, bad.Status);
        var policy = new CompliancePolicy();
        Assert.Throws<ProfileException>(() => Profiles.Apply(bad, new AppSettings(), ref policy));
    }

    /// <summary>
    /// Refused inputs: empty text, non-JSON, a payload without meta, and a payload where "meta"
    /// appears twice.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("kein json")]
    [InlineData("{\"format\":\"secprofile\",\"payload\":{}}")]
    [InlineData("{\"format\":\"secprofile\",\"payload\":{\"meta\":{},\"meta\":{}}}")]
    public void Text_that_is_no_profile_is_refused(string text) =>
        Assert.Throws<ProfileException>(() => Profiles.Load(text, []));

    [Fact]
    public void Export_carries_only_the_chosen_areas_and_never_the_siem_token()
    {
        var s = new AppSettings();
        (s.Siem.Mode, s.Siem.Token) = ("Splunk HEC", "geheim-123");
        // Only the fifth flag is set, so the payload holds just meta and siem. The token is never
        // written, and Load warns that it is missing.
        var text = Profiles.Export(s, new CompliancePolicy(), new ExportOptions("X", "", "", false, false, true, false, false, false), null);
        Assert.DoesNotContain("geheim-123", text);
        Assert.Equal(["meta", "siem"], JsonNode.Parse(text)!["payload"]!.AsObject().Select(p => p.Key));
        Assert.Contains(Profiles.Load(text, []).Warnings, w => w.Contains("SIEM-Token"));
    }

    [Fact]
    public void Diff_marks_weakening_and_sensitive_changes_and_apply_makes_them()
    {
        var (pem, pub) = ProfileSigner.GenerateKeyPair();
        var source = new AppSettings { HeartbeatUrl = "https://hb.firma.de/ping" };
        source.Detection.Sensitivity = "low";
        var text = Profiles.Export(source, new CompliancePolicy { Name = "Firma", DisabledChecks = ["smb1"] }, All, pem);
        var profile = Profiles.Load(text, [new() { Name = "IT", PublicKey = pub }]);
        var local = new AppSettings { MonitorEnabled = true };
        local.Siem.Token = "geheim";
        var policy = new CompliancePolicy();

        var diff = Profiles.Diff(profile, local, policy);
        Assert.Equal(5, diff.Count);
        Assert.Contains(diff, c => c is { Label: "Echtzeit-Überwachung", Current: "an", New: "aus", Weakening: true });
        Assert.Contains(diff, c => c is { Label: "Empfindlichkeit der Angriffserkennung", Weakening: true });
        Assert.Contains(diff, c => c is { Group: "Compliance", Weakening: true, New: "SMBv1 ist abgeschaltet" });
        Assert.Contains(diff, c => c is { Label: "Heartbeat-Adresse", Sensitive: true, Weakening: false });

        // Apply reports the same five changes. The local Siem token survives because the profile
        // never carries one, and once applied the profile yields an empty Diff.
        Assert.Equal(5, Profiles.Apply(profile, local, ref policy));
        Assert.Equal(("Firma", "smb1", false, "geheim"), (policy.Name, policy.DisabledChecks.Single(), local.MonitorEnabled, local.Siem.Token));
        Assert.StartsWith("signiert, vertrauenswürdig", local.AppliedProfile!.Signature);
        Assert.Empty(Profiles.Diff(profile, local, policy));
    }

    [Fact]
    public void Unknown_and_invalid_values_are_named_and_skipped()
    {
        var doc = JsonNode.Parse(Export(new AppSettings(), null))!;
        var mon = doc["payload"]!["monitoring"]!;
        // Four problems are planted: an interval of 0, a string where a bool is expected, an
        // unknown key, and a file URL. Each gives one warning and is skipped, so nothing differs
        // from the defaults.
        mon["IntegrityIntervalMinutes"] = 0;
        mon["MonitorEnabled"] = "ja";
        mon["gibtsnicht"] = true;
        doc["payload"]!["siem"]!["Siem.Url"] = "file:///etc/passwd";
        var p = Profiles.Load(doc.ToJsonString(), []);
        Assert.Equal(4, p.Warnings.Count);
        Assert.Empty(Profiles.Diff(p, new AppSettings(), new CompliancePolicy()));
    }

    [Fact]
    public void Backup_restores_the_state_before_a_profile()
    {
        using var dir = new TempDir();
        Assert.Null(ProfileService.LatestBackup(dir.Path));
        var s = new AppSettings { MonitorEnabled = true };
        var policy = new CompliancePolicy { Name = "Lokal" };
        // Backup writes the current settings and policy as a profile in the folder, and
        // LatestBackup finds that file.
        var path = Profiles.Backup(s, policy, dir.Path, "Neu");
        Assert.Equal(path, ProfileService.LatestBackup(dir.Path));

        (s.MonitorEnabled, policy) = (false, new CompliancePolicy { Name = "Fremd", DisabledChecks = ["uac"] });
        var backup = Profiles.Load(File.ReadAllText(path), []);
        Assert.Equal("Stand vor „Neu“", backup.Payload.Meta.Name);
        Assert.InRange(backup.Payload.Meta.Created, DateTime.Now.AddMinutes(-5), DateTime.Now);
        // Applying the backup reverts the three changes made above: monitoring, policy name and
        // disabled checks.
        Assert.Equal(3, Profiles.Apply(backup, s, ref policy));
        Assert.Equal((true, "Lokal", 0), (s.MonitorEnabled, policy.Name, policy.DisabledChecks.Count));
    }

    /// <summary>
    /// Writes a central profile with HeartbeatMinutes 30 and policy "Zentral" to the sync path. The
    /// signing key is in the settings' trusted list, but the file is signed with it only when
    /// signed is true.
    /// </summary>
    private static AppSettings Central(TempDir dir, bool signed)
    {
        var (pem, pub) = ProfileSigner.GenerateKeyPair();
        var s = AppSettings.Load(dir.File("settings.json"));
        s.TrustedKeys.Add(new TrustedKey { Name = "IT", PublicKey = pub });
        s.ProfileSyncPath = dir.File("zentral.secprofile");
        File.WriteAllText(s.ProfileSyncPath, Export(new AppSettings { HeartbeatMinutes = 30 }, signed ? pem : null, "Zentral"));
        return s;
    }

    [Theory]
    [InlineData(true, true, 1)]
    [InlineData(false, true, 0)]
    [InlineData(true, false, 0)]
    public void Sync_applies_only_a_valid_changed_profile_under_business(bool signed, bool business, int applied)
    {
        using var dir = new TempDir();
        var s = Central(dir, signed);
        var policy = new CompliancePolicy();
        var after = 0;
        // The callbacks read and replace the policy, count each apply, and say whether business
        // mode is on.
        using var sync = new ProfileSync(s, Profiles, new EventLog(dir.File("events.jsonl")), () => policy, p => policy = p, () => after++, () => business);
        sync.SyncOnce();
        // The second sync sees an unchanged profile, so at most one apply happens. Unsigned or
        // non-business runs leave policy "Standard" and heartbeat 15.
        sync.SyncOnce();
        Assert.Equal(applied, after);
        Assert.Equal((applied == 1 ? "Zentral" : "Standard", applied == 1 ? 30 : 15), (policy.Name, s.HeartbeatMinutes));
        // The applied profile's source is persisted to settings.json, which is re-read here from
        // disk.
        Assert.Equal(applied == 1 ? s.ProfileSyncPath : null, AppSettings.Load(dir.File("settings.json")).AppliedProfile?.Source);
    }

    [Fact]
    public void Sync_runs_by_itself_at_its_interval_of_at_least_five_minutes()
    {
        using var dir = new TempDir();
        var s = Central(dir, true);
        s.ProfileSyncMinutes = 1;
        using var applied = new ManualResetEventSlim();
        var policy = new CompliancePolicy();
        using var sync = new ProfileSync(s, Profiles, new EventLog(dir.File("events.jsonl")), () => policy, p => policy = p, applied.Set, () => true)
            { Minute = TimeSpan.FromMilliseconds(20) };
        // Minute is scaled to 20 ms and the configured single minute is raised to the minimum of
        // five, giving 100 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(100), sync.Interval);
        sync.Start();
        Assert.True(applied.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("Zentral", policy.Name);
    }

    [Fact]
    public void Suite_settings_are_laid_over_only_where_given()
    {
        using var dir = new TempDir();
        // FilePath is static and is pointed at the temp folder; with no file there, FetchSettings
        // returns null.
        SuiteLink.FilePath = dir.File("suite.json");
        Assert.Null(SuiteLink.FetchSettings());
        var text = "{\"heartbeatEnabled\":true,\"Siem\":{\"Host\":\"siem.firma\",\"Port\":\"falsch\"},\"Unbekannt\":1}";
        File.WriteAllText(SuiteLink.FilePath, text);
        // On Windows a file the user owns does not count.
        var linked = OperatingSystem.IsWindows() ? JsonNode.Parse(text)!.AsObject() : SuiteLink.FetchSettings()!;
        var s = new AppSettings { MonitorEnabled = true };
        // Only valid given keys are applied: MonitorEnabled is untouched, the non-numeric port
        // leaves 514, and the unknown key is ignored.
        SuiteLink.Apply(s, linked);
        Assert.Equal((true, true, "siem.firma", 514), (s.HeartbeatEnabled, s.MonitorEnabled, s.Siem.Host, s.Siem.Port));
    }
}
