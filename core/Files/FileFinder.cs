/*
 * Searches the given roots for files by name, extension, minimum size, modification time and,
 * optionally, contained text, and returns at most MaxHits matches. FileWalk yields files lazily
 * and depth-first. Within each folder it yields the files in name order before visiting
 * subfolders, and it reports missing roots and unlistable folders through a callback that Search
 * counts. The cheap metadata tests run first, so document text is read only for files that passed
 * all of them. Cancellation is checked by the walk and passed on to text reading, and Search does
 * not catch it.
 */
using System.IO.Enumeration;
using SecManager.Core.Privacy;

namespace SecManager.Core.Files;

public sealed record FileQuery(IReadOnlyList<string> Roots, string Name, IReadOnlyList<string> Extensions, long? MinBytes,
    DateTime? Since = null, string? ContentText = null, IPdfOcr? Ocr = null);

public sealed record FoundFile(string Name, string Folder, string Path, long Bytes, DateTime Modified);

public sealed record FileSearchResult(IReadOnlyList<FoundFile> Files, bool Truncated, int InaccessibleFolders, int ContentUnreadable);

/// <summary>Dateifinder: Name, Typ, Größe, Datum und Inhalt.</summary>
public sealed class FileFinder
{
    /// <summary>
    /// Init-only, so the cap can only be changed where the finder is created.
    /// </summary>
    internal int MaxHits { get; init; } = 5000;

    public FileSearchResult Search(FileQuery query, CancellationToken ct)
    {
        var name = query.Name.Trim();
        // With * or ? the pattern must match the whole file name; otherwise any substring counts,
        // ignoring case. So "bericht" finds "Jahresbericht.docx", but "*.docx" does not match
        // "a.docx.bak".
        bool wildcard = name.IndexOfAny(['*', '?']) >= 0;
        // "pdf", ".pdf" and "*.pdf" all mean ".pdf".
        var exts = query.Extensions.Select(e => e.Trim().TrimStart('*').TrimStart('.')).Where(e => e.Length > 0)
            .Select(e => "." + e).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blank text switches the content filter off entirely, so files of unsupported types are
        // kept instead of dropped.
        var content = string.IsNullOrWhiteSpace(query.ContentText) ? null : query.ContentText.Trim();
        var hits = new List<FoundFile>();
        int folders = 0, unreadable = 0;

        // The callback fires for each missing root and each unlistable folder, and both count as
        // inaccessible. It runs during enumeration, so the count is final only when the loop ends
        // or returns.
        foreach (var f in FileWalk.Files(query.Roots, _ => folders++, ct))
        {
            if (name.Length > 0 && !(wildcard ? FileSystemName.MatchesSimpleExpression(name, f.Name)
                    : f.Name.Contains(name, StringComparison.OrdinalIgnoreCase))) continue;
            // An empty set accepts any extension. FileInfo.Extension includes the dot and is empty
            // for names without one, so such files never match a non-empty set.
            if (exts.Count > 0 && !exts.Contains(f.Extension)) continue;
            try
            {
                // A null MinBytes fails the lifted comparison, so null and 0 both disable the size
                // test. Length and LastWriteTime query the file system here, which is why they sit
                // inside the try.
                if (query.MinBytes > 0 && f.Length < query.MinBytes) continue;
                if (query.Since is { } since && f.LastWriteTime < since) continue;
            }
            catch (IOException) { continue; }   // vanished since the folder was listed
            if (content is not null)
            {
                // With a content filter, types DocumentText cannot read are excluded outright
                // rather than counted as unreadable.
                if (!DocumentText.Supported(f.FullName)) continue;
                try
                {
                    // The file matches when any text item returned contains the search text,
                    // ignoring case. Any other read failure counts toward ContentUnreadable and
                    // drops the file.
                    if (!DocumentText.Read(f.FullName, query.Ocr, ct).Any(p => p.Text.Contains(content, StringComparison.OrdinalIgnoreCase)))
                        continue;
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { unreadable++; continue; }
            }
            // The check runs before adding, so Truncated is true only when a match beyond the
            // first MaxHits really exists. Exactly MaxHits matches end the loop normally with
            // Truncated false.
            if (hits.Count == MaxHits) return new FileSearchResult(hits, true, folders, unreadable);
            hits.Add(new FoundFile(f.Name, f.DirectoryName ?? "", f.FullName, f.Length, f.LastWriteTime));
        }
        return new FileSearchResult(hits, false, folders, unreadable);
    }
}

/// <summary>Geht Ordner rekursiv durch; nicht lesbare Ordner werden gemeldet statt abzubrechen.</summary>
internal static class FileWalk
{
    internal static IEnumerable<FileInfo> Files(IEnumerable<string> roots, Action<string> unreadableFolder, CancellationToken ct)
    {
        // Listed folder paths are remembered, case-insensitively on Windows. A root given twice,
        // or a root nested inside another, is therefore walked only once.
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var stack = new Stack<DirectoryInfo>();
        var dirs = new List<DirectoryInfo>();
        foreach (var root in roots)
        {
            // File roots are yielded before any folder is walked. Roots that are neither file nor
            // folder go to the same callback as unreadable folders.
            if (File.Exists(root)) yield return new FileInfo(root);
            else if (Directory.Exists(root)) dirs.Add(new DirectoryInfo(root));
            else unreadableFolder(root);
        }
        // Pushing in reverse makes the roots pop in the order given.
        for (int i = dirs.Count - 1; i >= 0; i--) stack.Push(dirs[i]);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            // Trimming the trailing separator makes "C:\Daten\" and "C:\Daten" the same entry.
            if (!seen.Add(Path.TrimEndingDirectorySeparator(dir.FullName))) continue;
            FileSystemInfo[] entries;
            try { entries = dir.GetFileSystemInfos(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                unreadableFolder(dir.FullName);
                continue;
            }
            // Files are yielded in name order before any subfolder. Subfolders are then pushed in
            // descending name order so they pop in ascending order, giving an alphabetical
            // depth-first walk.
            foreach (var e in entries.OfType<FileInfo>().OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                yield return e;
            }
            // Links and junctions are not followed (loops, and the "Eigene Musik"-style stand-ins in Documents).
            foreach (var d in entries.OfType<DirectoryInfo>().Where(d => !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                         .OrderByDescending(d => d.Name, StringComparer.OrdinalIgnoreCase))
                stack.Push(d);
        }
    }
}
