using SecManager.Core.Privacy;

namespace SecManager.Core.Files;

public sealed record FileQuery(IReadOnlyList<string> Roots, string Name, IReadOnlyList<string> Extensions, long? MinBytes,
    DateTime? Since = null, string? ContentText = null, IPdfOcr? Ocr = null);

public sealed record FoundFile(string Name, string Folder, string Path, long Bytes, DateTime Modified);

public sealed record FileSearchResult(IReadOnlyList<FoundFile> Files, bool Truncated, int InaccessibleFolders, int ContentUnreadable);

/// <summary>Dateifinder: Name, Typ, Größe, Datum und Inhalt.</summary>
public sealed class FileFinder
{
    public FileSearchResult Search(FileQuery query, CancellationToken ct) => throw new NotImplementedException("Files");
}
