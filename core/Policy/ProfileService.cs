using SecManager.Core.Compliance;

namespace SecManager.Core.Policy;

public enum SignatureStatus { Unsigned, Valid, Unknown, Tampered }

public sealed record ExportOptions(string Name, string Description, string Issuer,
    bool Monitoring, bool Notifications, bool Siem, bool Heartbeat, bool Compliance, bool Ai);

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
}

public sealed record ProfileSignature(string KeyId, string PublicKey);

public sealed class LoadedProfile
{
    public ProfilePayload Payload { get; init; } = new();
    public SignatureStatus Status { get; init; }
    public string? SignerName { get; init; }
    public ProfileSignature? Signature { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public string Sha256 { get; init; } = "";
}

public sealed record ProfileChange(string Group, string Label, string Current, string New, bool Weakening, bool Sensitive);

public sealed class ProfileException(string message) : Exception(message);

/// <summary>Richtlinienprofile (.secprofile): Export, Prüfung, Vergleich, Anwendung und Sicherung.</summary>
public sealed class ProfileService
{
    public string Export(AppSettings settings, CompliancePolicy policy, ExportOptions options, string? privatePem) =>
        throw new NotImplementedException("Policy");
    public LoadedProfile Load(string text, List<TrustedKey> trustedKeys) => throw new NotImplementedException("Policy");
    public List<ProfileChange> Diff(LoadedProfile loaded, AppSettings settings, CompliancePolicy policy) =>
        throw new NotImplementedException("Policy");
    public int Apply(LoadedProfile loaded, AppSettings settings, ref CompliancePolicy policy) =>
        throw new NotImplementedException("Policy");
    public string Backup(AppSettings settings, CompliancePolicy policy, string dir, string name) =>
        throw new NotImplementedException("Policy");
    public static string? LatestBackup(string dir) => throw new NotImplementedException("Policy");
}
