namespace SecManager.Core.Metadata;

public sealed record MetaField(string Name, string Value);

/// <summary>Metadaten von PDF- und Office-Dateien anzeigen und entfernen.</summary>
public static class MetadataService
{
    public static List<MetaField> Inspect(string path) => throw new NotImplementedException("Metadata");
    public static (string OutputPath, List<MetaField> Kept) Clean(string path, string? output) =>
        throw new NotImplementedException("Metadata");
}
