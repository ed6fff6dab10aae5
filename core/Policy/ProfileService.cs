/*
 * Exports, loads, compares, applies and backs up policy profiles. Export writes the chosen areas'
 * settings into a payload and parses that text once to normalize it. With a PEM key, it signs the
 * canonical bytes of the payload using ECDSA P-256. Load parses the text and rebuilds the same
 * canonical bytes, then verifies the embedded public key and looks it up among the trusted keys.
 * Diff and Apply both use Changes, which lists valid profile values that differ from the current
 * ones; Apply needs a LoadedProfile from Load. Backup exports every area unsigned into a
 * timestamped file and keeps only the newest files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SecManager.Core.Compliance;

namespace SecManager.Core.Policy;

/// <summary>
/// Unsigned: no signature. Valid: verifies and the key is trusted. Unknown: verifies but the key is
/// not in the list. Tampered: a signature is present but fails to decode or verify.
/// </summary>
public enum SignatureStatus { Unsigned, Valid, Unknown, Tampered }

/// <summary>Was ein Profil mitnimmt; <see cref="Ai"/>: die Einstellungen der KI-Funktion.</summary>
public sealed record ExportOptions(string Name, string Description, string Issuer,
    bool Monitoring, bool Notifications, bool Siem, bool Heartbeat, bool Compliance, bool Ai);

/// <summary>
/// Filled from the payload's "meta" object; Created stays default when missing or unreadable.
/// </summary>
public sealed class ProfileMeta
{
    public string Name { get; set; } = "";
    public string? Issuer { get; set; }
    public DateTime Created { get; set; }
    public string? Description { get; set; }
}

public sealed class ProfilePayload
{
    public ProfileMeta Meta { get; set; } = new();
    /// <summary>Die Nutzdaten wie signiert: „meta“ und je gewähltem Bereich die Einstellungen.</summary>
    internal JsonObject Data { get; init; } = new();
}

/// <summary>
/// KeyId is derived from the SubjectPublicKeyInfo bytes; PublicKey holds those bytes as Base64.
/// </summary>
public sealed record ProfileSignature(string KeyId, string PublicKey);

public sealed class LoadedProfile
{
    public ProfilePayload Payload { get; init; } = new();
    public SignatureStatus Status { get; init; }
    public string? SignerName { get; init; }
    public ProfileSignature? Signature { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    /// <summary>
    /// Lowercase hex SHA-256 of the whole profile text as UTF-8, covering more than the signed
    /// payload.
    /// </summary>
    public string Sha256 { get; init; } = "";
}

/// <summary>
/// Current and New hold display strings from ProfileFields.Show, not raw values.
/// </summary>
public sealed record ProfileChange(string Group, string Label, string Current, string New, bool Weakening, bool Sensitive);

public sealed class ProfileException(string message) : Exception(message);

/// <summary>Richtlinienprofile (.secprofile): Export, Prüfung, Vergleich, Anwendung und Sicherung.</summary>
/// <remarks>Eine .secprofile-Datei ist JSON: {"format":"secprofile","version":1,"payload":{…},"signature":{…}}.
/// Die Signatur (ECDSA P-256, SHA-256) gilt der kanonischen Form von „payload“ (Schlüssel sortiert, ohne Leerraum).</remarks>
public sealed class ProfileService
{
    private const string Format = "secprofile";
    private const int KeepBackups = 20;
    private const string NotAProfile = "Das ist keine gültige Profildatei.";
    /// <summary>
    /// Only the final document is indented; the signature stays unaffected because it covers
    /// canonical bytes without whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Die gewählten Bereiche und die Richtlinie als Profiltext; mit <paramref name="privatePem"/> signiert.</summary>
    public string Export(AppSettings settings, CompliancePolicy policy, ExportOptions options, string? privatePem)
    {
        // A blank issuer or description is stored as null; created is local time.
        var payload = new JsonObject
        {
            ["meta"] = new JsonObject
            {
                ["name"] = options.Name.Trim(),
                ["issuer"] = string.IsNullOrWhiteSpace(options.Issuer) ? null : options.Issuer.Trim(),
                ["created"] = DateTime.Now,
                ["description"] = string.IsNullOrWhiteSpace(options.Description) ? null : options.Description.Trim(),
            },
        };
        // Only areas chosen in the options are exported, each as an object keyed by dot path, e.g.
        // "monitoring": {"MonitorEnabled": true, "Detection.Sensitivity": "normal", …}.
        foreach (var area in ProfileFields.All.Where(f => ProfileFields.Chosen(options, f.Area)).GroupBy(f => f.Area))
            payload[area.Key] = new JsonObject(area.Select(f =>
                KeyValuePair.Create(f.Path, JsonSerializer.SerializeToNode(f.Get(settings, policy), f.Type))));

        // Parsed back once, so the signature covers exactly what Load will read.
        payload = JsonNode.Parse(payload.ToJsonString())!.AsObject();
        // Load checks "format" but not "version".
        var doc = new JsonObject { ["format"] = Format, ["version"] = 1, ["payload"] = payload };
        // With a null key the profile stays unsigned and Load reports Unsigned.
        if (privatePem != null)
        {
            // Throws for a key that is not P-256 or holds only a public key.
            using var ec = ProfileSigner.Private(privatePem);
            // The public key travels in the file so Load can verify without prior knowledge;
            // whether it is trusted is decided separately.
            var spki = ec.ExportSubjectPublicKeyInfo();
            doc["signature"] = new JsonObject
            {
                ["algorithm"] = "ECDSA-P256-SHA256",
                ["keyId"] = ProfileSigner.KeyId(spki),
                ["publicKey"] = Convert.ToBase64String(spki),
                ["value"] = Convert.ToBase64String(ec.SignData(Canonical(payload), HashAlgorithmName.SHA256)),
            };
        }
        return doc.ToJsonString(Indented);
    }

    /// <summary>Liest und prüft ein Profil; <see cref="ProfileException"/>, wenn der Text kein Profil ist.</summary>
    public LoadedProfile Load(string text, List<TrustedKey> trustedKeys)
    {
        JsonObject doc, payload, meta;
        byte[] canonical;
        try
        {
            // Inside the try: a JsonObject reads its members lazily, so a duplicate key only throws on first access.
            doc = JsonNode.Parse(text)?.AsObject() ?? throw new ProfileException(NotAProfile);
            // Str yields null for anything but a JSON string, so a numeric "format" is rejected
            // too.
            if (Str(doc["format"]) != Format || doc["payload"] is not JsonObject p || p["meta"] is not JsonObject m)
                throw new ProfileException(NotAProfile);
            (payload, meta, canonical) = (p, m, Canonical(p));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        { throw new ProfileException(NotAProfile); }

        var status = SignatureStatus.Unsigned;
        ProfileSignature? signature = null;
        string? signer = null;
        // A JSON null "signature" reads as a null node and counts as unsigned.
        if (doc["signature"] is { } node)
        {
            // Whatever is signed but does not verify counts as tampered, a missing key or value included.
            status = SignatureStatus.Tampered;
            // A non-object signature node or a non-Base64 entry leaves decoding or verification
            // failing, so the status stays Tampered.
            var spki = ProfileSigner.TryDecode(Str((node as JsonObject)?["publicKey"]) ?? "");
            var value = ProfileSigner.TryDecode(Str((node as JsonObject)?["value"]) ?? "");
            // The "algorithm" entry is not read; Verify alone demands a 256-bit key and SHA-256.
            if (spki != null && value != null && Verify(spki, value, canonical))
            {
                signature = new ProfileSignature(ProfileSigner.KeyId(spki), Convert.ToBase64String(spki));
                // Trust is matched by byte-equal public keys rather than by KeyId; trusted entries
                // that fail to decode are skipped.
                var trusted = trustedKeys.FirstOrDefault(k => ProfileSigner.TryDecode(k.PublicKey) is { } b && b.AsSpan().SequenceEqual(spki));
                (status, signer) = trusted is null ? (SignatureStatus.Unknown, null) : (SignatureStatus.Valid, trusted.Name);
            }
        }

        var warnings = new List<string>();
        foreach (var (f, value) in ProfileFields.Values(payload, warnings))
            if (f.Sensitive && value is string s && Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == "http" && !u.IsLoopback)
                warnings.Add($"„{f.Label}“ wird unverschlüsselt (http) angesprochen: {s}");
        // Added only when the SIEM area's mode is one of these two exact values.
        if (payload["siem"] is JsonObject siem && Str(siem["Siem.Mode"]) is "Splunk HEC" or "Webhook (JSON)")
            warnings.Add("Profile enthalten nie das SIEM-Token: es gilt das auf diesem PC eingetragene (SIEM-Anbindung).");

        // An empty or missing name becomes the placeholder text.
        return new LoadedProfile
        {
            Payload = new ProfilePayload
            {
                Meta = new ProfileMeta
                {
                    Name = Str(meta["name"]) is { Length: > 0 } name ? name : "Profil ohne Namen",
                    Issuer = Str(meta["issuer"]),
                    Description = Str(meta["description"]),
                    Created = meta["created"] is JsonValue c && c.TryGetValue<DateTime>(out var created) ? created : default,
                },
                Data = payload,
            },
            Status = status,
            SignerName = signer,
            Signature = signature,
            Warnings = warnings,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))),
        };
    }

    /// <summary>Was das Profil an den jetzigen Einstellungen und der Richtlinie ändern würde.</summary>
    public List<ProfileChange> Diff(LoadedProfile loaded, AppSettings settings, CompliancePolicy policy) =>
        Changes(loaded, settings, policy).Select(c => new ProfileChange(ProfileFields.Groups[c.F.Area], c.F.Label,
            ProfileFields.Show(c.Current), ProfileFields.Show(c.New), c.F.Weakens(c.Current, c.New), c.F.Sensitive)).ToList();

    /// <summary>
    /// Keeps the payload's order and drops values that ProfileFields.Same finds equal to the
    /// current ones.
    /// </summary>
    private static List<(Field F, object Current, object New)> Changes(LoadedProfile loaded, AppSettings settings, CompliancePolicy policy) =>
        ProfileFields.Values(loaded.Payload.Data, null).Select(x => (x.F, Current: x.F.Get(settings, policy), New: x.Value))
            .Where(x => !ProfileFields.Same(x.Current, x.New)).ToList();

    /// <summary>Übernimmt das Profil in die Einstellungen und (über <paramref name="policy"/>) die Richtlinie;
    /// vermerkt es als angewendet und gibt die Zahl der Änderungen zurück.</summary>
    public int Apply(LoadedProfile loaded, AppSettings settings, ref CompliancePolicy policy)
    {
        // Only Tampered blocks; Unknown and Unsigned profiles can be applied.
        if (loaded.Status == SignatureStatus.Tampered) throw new ProfileException("Die Signatur des Profils ist ungültig.");
        // Works on a copy with its own list, so compliance values are set on the copy and the
        // caller's policy is replaced only after every Set has run. Settings, however, are changed
        // in place.
        var target = new CompliancePolicy { Name = policy.Name, DisabledChecks = policy.DisabledChecks.ToList() };
        var changes = Changes(loaded, settings, target);
        foreach (var (f, _, value) in changes) f.Set(settings, target, value);
        policy = target;
        var meta = loaded.Payload.Meta;
        settings.AppliedProfile = new AppliedProfileInfo
        {
            Name = meta.Name,
            Issuer = meta.Issuer,
            AppliedAt = DateTime.Now,
            Signature = loaded.Status switch
            {
                SignatureStatus.Valid => $"signiert, vertrauenswürdig ({loaded.SignerName}, Schlüssel-ID {loaded.Signature?.KeyId})",
                SignatureStatus.Unknown => $"signiert, Aussteller nicht als vertrauenswürdig eingetragen (Schlüssel-ID {loaded.Signature?.KeyId})",
                _ => "nicht signiert",
            },
        };
        // Can be 0 when nothing differs; AppliedProfile is still updated.
        return changes.Count;
    }

    /// <summary>Sichert den jetzigen Stand als Profil mit allen Bereichen; gibt den Pfad der Sicherung zurück.</summary>
    public string Backup(AppSettings settings, CompliancePolicy policy, string dir, string name)
    {
        // All six areas are included, unsigned, with the machine name as issuer.
        var text = Export(settings, policy, new ExportOptions($"Stand vor „{name}“",
            $"Automatische Sicherung vor dem Anwenden von „{name}“.", Environment.MachineName,
            true, true, true, true, true, true), null);
        try
        {
            Directory.CreateDirectory(dir);
            // The fixed-width timestamp makes ordinal name order chronological, which is what
            // Backups relies on.
            var path = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.secprofile");
            File.WriteAllText(path, text);
            // The file just written counts among the newest 20; with 23 files, the 3 oldest are
            // deleted.
            foreach (var old in Backups(dir).Skip(KeepBackups)) File.Delete(old);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ProfileException("Der bisherige Stand konnte nicht gesichert werden: " + ex.Message);
        }
    }

    /// <summary>Die jüngste Sicherung im Ordner oder null.</summary>
    public static string? LatestBackup(string dir)
    {
        // A missing folder or an I/O or access error yields null.
        try { return Directory.Exists(dir) ? Backups(dir).FirstOrDefault() : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static IEnumerable<string> Backups(string dir) =>
        Directory.EnumerateFiles(dir, "*.secprofile").OrderByDescending(Path.GetFileName, StringComparer.Ordinal);

    /// <summary>
    /// Returns null for numbers, booleans, objects, arrays and JSON null.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool Verify(byte[] spki, byte[] signature, byte[] data)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(spki, out _);
            // The key-size check rejects keys on other curves; a malformed key throws
            // CryptographicException, which is caught and yields false.
            return ec.KeySize == 256 && ec.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Kanonische Form: Objektschlüssel ordinal sortiert, Zeichenketten neu kodiert, ohne Leerraum.</summary>
    internal static byte[] Canonical(JsonNode? node)
    {
        using var ms = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray; otherwise the buffered output
        // would be missing.
        using (var w = new Utf8JsonWriter(ms)) Write(w, node);
        return ms.ToArray();

        static void Write(Utf8JsonWriter w, JsonNode? n)
        {
            switch (n)
            {
                case JsonObject o:
                    w.WriteStartObject();
                    // Ordinal key sorting makes the order of keys in the file irrelevant:
                    // {"b":1,"a":2} becomes {"a":2,"b":1}.
                    foreach (var (k, v) in o.OrderBy(p => p.Key, StringComparer.Ordinal)) { w.WritePropertyName(k); Write(w, v); }
                    w.WriteEndObject();
                    break;
                case JsonArray a:
                    w.WriteStartArray();
                    foreach (var v in a) Write(w, v);
                    w.WriteEndArray();
                    break;
                // Strings are re-encoded by the writer, so different escape spellings of the same
                // text give identical bytes.
                case JsonValue v when v.GetValueKind() == JsonValueKind.String:
                    w.WriteStringValue(v.GetValue<string>());
                    break;
                case null:
                    w.WriteNullValue();
                    break;
                default:
                    // Numbers and booleans are written as the node holds them.
                    n.WriteTo(w);
                    break;
            }
        }
    }
}
