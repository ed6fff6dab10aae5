using SecManager.Core.Compliance;
using SecManager.Core.Events;

namespace SecManager.Core.Policy;

/// <summary>Zentrale Richtlinie: gleicht regelmäßig mit einer Profildatei ab.</summary>
public sealed class ProfileSync : IDisposable
{
    public ProfileSync(AppSettings settings, ProfileService profiles, EventLog events, Func<CompliancePolicy> getPolicy,
        Action<CompliancePolicy> setPolicy, Action afterApply, Func<bool> isBusiness) =>
        throw new NotImplementedException("Policy");

    public string? LastMessage { get; private set; }
    public void Start() => throw new NotImplementedException("Policy");
    public void SyncOnce() => throw new NotImplementedException("Policy");
    public void Dispose() => throw new NotImplementedException("Policy");
}
