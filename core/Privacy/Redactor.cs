namespace SecManager.Core.Privacy;

public sealed record RedactionSpec(IReadOnlyList<string> Terms, IReadOnlySet<FindingKind> Kinds)
{
    public bool IsEmpty => Terms.Count == 0 && Kinds.Count == 0;
}

public sealed record RedactionReport(string OutputPath, int Replacements, bool Verified, IReadOnlyList<string> Residual,
    IReadOnlyList<string> Notes);

/// <summary>Schwärzen: entfernt Inhalte dauerhaft in einer neuen Datei und prüft das Ergebnis nach.</summary>
public static class Redactor
{
    public static List<(string Where, string Preview)> Preview(string path, RedactionSpec spec, IPdfOcr? ocr) =>
        throw new NotImplementedException("Privacy");

    public static RedactionReport Redact(string path, string? output, RedactionSpec spec, IPdfPageRenderer renderer,
        bool removeMetadata, IPdfOcr? ocr) => throw new NotImplementedException("Privacy");
}
