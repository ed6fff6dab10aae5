namespace SecManager.Core.Engine;

/// <summary>Anzahl der Muster-, Logik- und PE-Abschnitts-Signaturen.</summary>
public sealed record PatternCounts(int NdbCount, int LdbCount, int SectionCount);

/// <summary>Geladene ClamAV-Signaturen.</summary>
public sealed class SignatureStore
{
    public static string DefaultDir => throw new NotImplementedException("Engine");
    public bool Loaded { get; internal set; }
    public int Count => throw new NotImplementedException("Engine");
    public IReadOnlyList<string> Sources => throw new NotImplementedException("Engine");
    public DateTime? Newest => throw new NotImplementedException("Engine");
    public bool AllowExtended { get; set; }
    public int PatternCount => throw new NotImplementedException("Engine");
    public PatternCounts Patterns => throw new NotImplementedException("Engine");
    public bool IsStale(int days) => throw new NotImplementedException("Engine");
}
