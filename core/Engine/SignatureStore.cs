namespace SecManager.Core.Engine;

/// <summary>Anzahl der Muster-, Logik- und PE-Abschnitts-Signaturen.</summary>
public sealed record PatternCounts(int NdbCount, int LdbCount, int SectionCount);

/// <summary>Geladene ClamAV-Signaturen.</summary>
public sealed class SignatureStore
{
    volatile SignatureDb _db = new();

    /// <summary>Signaturordner des Rechners (Windows: ProgramData, Linux: /var/lib).</summary>
    public static string DefaultDir => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SecManager", "Signatures")
        : "/var/lib/secmanager/signatures";

    public bool Loaded { get; internal set; }

    /// <summary>Hash-Signaturen über ganze Dateien (.hdb/.hsb).</summary>
    public int Count => _db.Hashes.Count;
    public IReadOnlyList<string> Sources => _db.Sources;
    public DateTime? Newest => _db.Newest;

    /// <summary>Pro: lädt zusätzlich Muster (.ndb), Logik (.ldb) und PE-Abschnitte (.mdb/.msb).</summary>
    public bool AllowExtended { get; set; }
    public int PatternCount => Patterns.NdbCount + Patterns.LdbCount + Patterns.SectionCount;
    public PatternCounts Patterns => new(_db.Patterns.NdbCount, _db.Patterns.LdbCount, _db.Sections.Count);
    public bool IsStale(int days) => Newest is not { } n || n < DateTime.Now.AddDays(-days);

    internal SignatureDb Db => _db;

    internal void Set(SignatureDb db)
    {
        _db = db;
        Loaded = true;
    }
}
