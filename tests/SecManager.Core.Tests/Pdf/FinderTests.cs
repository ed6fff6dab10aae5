/*
 * Tests FileFinder.Search: filters by name, extension, minimum size and modification date, content
 * search through text, PDF and DOCX, and the result counters. Find wraps a FileQuery on the single
 * root T.Path, and subfolders are searched too, as sub/notiz.txt shows.
 */
using SecManager.Core.Files;

namespace SecManager.Core.Tests.Pdf;

public class FinderTests : WithTemp
{
    private FileSearchResult Find(string name = "", string[]? exts = null, long? min = null, DateTime? since = null,
        string? content = null, CancellationToken ct = default) =>
        new FileFinder().Search(new FileQuery([T.Path], name, exts ?? [], min, Since: since, ContentText: content), ct);

    [Theory]
    [InlineData("bericht", "", null, 0, "Bericht_2024.txt")]
    [InlineData("*.PDF", "", null, 0, "alt.pdf")]
    [InlineData("", "*.txt docx", null, 0, "Bericht_2024.txt notiz.txt")]
    [InlineData("", "", 2000L, 0, "notiz.txt")]
    [InlineData("", "", null, 5, "alt.pdf Bericht_2024.txt")]
    public void Filters_by_name_type_size_and_date(string name, string exts, long? min, int daysBack, string expected)
    {
        File.WriteAllText(F("Bericht_2024.txt"), "x");
        File.WriteAllText(F("alt.pdf"), "x");
        Directory.CreateDirectory(F("sub"));
        File.WriteAllText(F("sub/notiz.txt"), new string('n', 3000));
        File.SetLastWriteTime(F("sub/notiz.txt"), DateTime.Now.AddDays(-30));

        // Extensions are split on spaces, and "*.txt docx" shows they are taken with or without a
        // wildcard. daysBack 0 means no date filter. Name matching ignores case, the 2000-byte
        // minimum keeps only the 3000-character file, and five days back excludes the file dated
        // 30 days ago.
        var r = Find(name, exts.Split(' ', StringSplitOptions.RemoveEmptyEntries), min, daysBack > 0 ? DateTime.Today.AddDays(-daysBack) : null);
        // Sorting ignores case so the joined list is stable.
        Assert.Equal(expected, string.Join(" ", r.Files.Select(f => f.Name).Order(StringComparer.OrdinalIgnoreCase)));
    }

    [Fact]
    public void Content_search_reads_text_pdf_and_docx_and_counts_unreadable()
    {
        File.WriteAllText(F("a.txt"), "Zeile\nDer Vertrag läuft");
        Samples.Pdf(F("b.pdf"), "Seite eins", "Kein VERTRAG ohne Unterschrift");
        Samples.Docx(F("c.docx"), null, ["Der Ver", "trag"]);
        File.WriteAllText(F("d.txt"), "nichts");
        File.WriteAllText(F("e.pdf"), "kaputt");

        // The surrounding spaces are dropped and case is ignored. "Der Ver" and "trag" lie in
        // separate DOCX runs and still match, so runs are joined before matching.
        var r = Find(content: " vertrag ");
        Assert.Equal(["a.txt", "b.pdf", "c.docx"], r.Files.Select(f => f.Name).Order());
        // Only the broken e.pdf counts as unreadable, while d.txt simply does not match.
        Assert.Equal(1, r.ContentUnreadable);
    }

    [Fact]
    public void Caps_the_list_counts_missing_folders_and_cancels()
    {
        for (int i = 0; i < 3; i++) File.WriteAllText(F($"{i}.txt"), "");
        // Three files against MaxHits 2 set Truncated, and a root that does not exist is counted
        // rather than thrown.
        var r = new FileFinder { MaxHits = 2 }.Search(new FileQuery([T.Path, F("fehlt")], "", [], null), default);
        Assert.Equal((true, 2, 1), (r.Truncated, r.Files.Count, r.InaccessibleFolders));
        // A token that is already cancelled makes Search throw.
        Assert.Throws<OperationCanceledException>(() => Find(ct: new CancellationToken(true)));
    }
}
