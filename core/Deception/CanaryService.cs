using SecManager.Core.Events;

namespace SecManager.Core.Deception;

public enum CanaryKind { File, Registry }

public sealed record CanaryItem(CanaryKind Kind, string Location, string Hash);

/// <summary>Köder-Dateien und -Schlüssel, deren Berührung einen Angriff verrät.</summary>
public sealed class CanaryService : IDisposable
{
    public CanaryService(Func<AppSettings> settings, EventLog events, string dataDir) =>
        throw new NotImplementedException("Deception");

    public IReadOnlyList<CanaryItem> Items => throw new NotImplementedException("Deception");
    public (int files, int keys, IReadOnlyList<string> skipped) Deploy() => throw new NotImplementedException("Deception");
    public IReadOnlyList<CanaryItem> Check() => throw new NotImplementedException("Deception");
    public (int removed, IReadOnlyList<string> keptBecauseChanged) Remove() => throw new NotImplementedException("Deception");
    public void Start() => throw new NotImplementedException("Deception");
    public void Dispose() => throw new NotImplementedException("Deception");
}
