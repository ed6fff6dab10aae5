namespace SecManager.Core.Security;

public enum Health { Good, Warning, Critical, Unknown }

public sealed record StatusItem(string Area, Health Health, string Summary, string? NextStep);

/// <summary>Sicherheitsstatus von Windows: Virenschutz, Firewall, Laufwerksverschlüsselung, Updates, Netzwerk.</summary>
public sealed class SecurityStatusService
{
    public Task<IReadOnlyList<StatusItem>> GetStatusAsync() => throw new NotImplementedException("Security");
}
