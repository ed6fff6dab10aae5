/*
 * Tests the scan engine end to end. Signature databases are written into a temp sigs folder,
 * either as loose .hdb/.ndb/.ldb files or as a CVD built by PackCvd, and then files in a separate
 * files folder are scanned. The Engine helper writes the databases and sets AllowExtended before
 * LoadSignatures, because pattern and logic signatures are only taken in when that flag is set at
 * load time. Covered cases: hash hits, EICAR on disk and inside a zip, locked and missing files
 * making a scan incomplete, cancellation, CVD counts and damage, staleness, pattern and logic
 * syntax, allow and ignore lists, heuristics, VBA macro decoding and the pattern time limit.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SecManager.Core.Engine;

namespace SecManager.Core.Tests.Engine;

public sealed class ScanEngineTests : IDisposable
{
    readonly TempDir _tmp = new();
    readonly string _sigs, _files;
    /// <summary>
    /// Arbitrary bytes that count as malware only because a test database lists their MD5.
    /// </summary>
    static readonly byte[] Bad = Encoding.ASCII.GetBytes("bytes a test database calls malware");

    public ScanEngineTests()
    {
        _sigs = Directory.CreateDirectory(_tmp.File("sigs")).FullName;
        _files = Directory.CreateDirectory(_tmp.File("files")).FullName;
    }

    public void Dispose() => _tmp.Dispose();

    string Write(string name, byte[] data)
    {
        File.WriteAllBytes(Path.Combine(_files, name), data);
        return Path.Combine(_files, name);
    }

    static byte[] A(string s) => Encoding.ASCII.GetBytes(s);
    /// <summary>
    /// Builds an .hdb line as uppercase hex MD5, byte length and signature name, separated by
    /// colons.
    /// </summary>
    static string Md5Line(byte[] d, string name) => $"{Convert.ToHexString(MD5.HashData(d))}:{d.Length}:{name}";

    // As Services.Init: new ScanEngine(), AllowExtended from the licence, LoadSignatures.
    ScanEngine Engine(bool pro = false, params (string File, string Text)[] dbs)
    {
        foreach (var (f, t) in dbs) File.WriteAllText(Path.Combine(_sigs, f), t);
        var engine = new ScanEngine();
        // Must come before LoadSignatures; setting it later does not count patterns that were
        // skipped at load.
        engine.Signatures.AllowExtended = pro;
        engine.LoadSignatures(_sigs);
        return engine;
    }

    static byte[] Zip(string name, byte[] data)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed, which is when the zip directory
        // gets written.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var s = z.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a CVD: a text header padded to 512 bytes, followed by a gzip-compressed tar of the
    /// given files. The header carries the MD5 of the compressed body, and badMd5 replaces it with
    /// zeros to mark the file as damaged. The last header field is the build time in Unix seconds,
    /// which the loader reports as Newest.
    /// </summary>
    void PackCvd(string name, DateTime time, bool badMd5, params (string Name, string Text)[] files)
    {
        var body = new MemoryStream();
        // gzip leaves body open. The tar writer and then gzip are disposed before body.ToArray, so
        // all compressed bytes are flushed.
        using (var gz = new GZipStream(body, CompressionLevel.Fastest, true))
        using (var tar = new TarWriter(gz))
            foreach (var (n, t) in files)
                tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, n) { DataStream = new MemoryStream(A(t)) });
        var md5 = badMd5 ? new string('0', 32) : Convert.ToHexString(MD5.HashData(body.ToArray()));
        var head = $"ClamAV-VDB:02 Jan 2026 03-04 +0000:5:{files.Length}:90:{md5}:dsig:test:{new DateTimeOffset(time).ToUnixTimeSeconds()}";
        File.WriteAllBytes(Path.Combine(_sigs, name), [.. A(head.PadRight(512)), .. body.ToArray()]);
    }

    [Fact]
    public void FolderScanFindsEicarHashHitAndEicarInZip()
    {
        Write("eicar.com", A(ScanEngine.Eicar));
        Write("bad.bin", Bad);
        Write("x.zip", Zip("eicar.com", A(ScanEngine.Eicar)));
        Write("clean.txt", A("nothing to see"));
        // Only the hash database is given; EICAR is found without any signature file. A zip member
        // is reported as "archive!entry", findings are ordered by path, and the zip counts as one
        // of the four files scanned.
        var r = Engine(false, ("t.hdb", Md5Line(Bad, "Win.Test.Bad-1"))).Scan([_files]);
        Assert.Equal(["bad.bin", "eicar.com", "x.zip!eicar.com"], r.Findings.Select(f => Path.GetRelativePath(_files, f.Path)));
        Assert.All(r.Findings, f => Assert.Equal(Verdict.Malicious, f.Verdict));
        Assert.Contains("Win.Test.Bad-1", r.Findings[0].Summary);
        Assert.True(r.Complete);
        Assert.Equal(4, r.FilesScanned);
    }

    [Fact]
    public void CleanFolderHasNoFindingAndIsComplete()
    {
        Write("notes.txt", A("Einkaufsliste"));
        // A script with a single weak indicator stays under the heuristic threshold, and the
        // pattern's bytes occur in neither file.
        Write("update.ps1", A("Invoke-WebRequest https://example.org/a.zip -OutFile a.zip")); // one weak indicator only
        var r = Engine(true, ("t.ndb", "Win.Test.Pat-1:0:*:41424344")).Scan([_files]);
        Assert.Empty(r.Findings);
        Assert.True(r.Complete);
    }

    [Fact]
    public void LockedFileIsListedAsNotCheckedAndScanIncomplete()
    {
        var locked = Write("locked.bin", Bad);
        // FileShare.None holds the file exclusively so the engine cannot open it. The skipped
        // entry starts with its path, and only ok.txt counts as scanned.
        using var hold = new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var r = Engine().Scan(new[] { locked, Write("ok.txt", A("ok")) });
        Assert.StartsWith(locked, Assert.Single(r.Skipped));
        Assert.False(r.Complete);
        Assert.Equal(1, r.FilesScanned);
    }

    [Fact]
    public void CancelStopsARunningScan()
    {
        // Forty files keep the scan running when the first progress report cancels the token, so
        // the engine must notice the token mid-scan and throw.
        for (int i = 0; i < 40; i++) Write($"f{i}.txt", A("x"));
        using var cts = new CancellationTokenSource();
        var engine = Engine();
        Assert.ThrowsAny<OperationCanceledException>(() => engine.Scan([_files], new CancelOnReport(cts), cts.Token));
    }

    sealed class CancelOnReport(CancellationTokenSource cts) : IProgress<string> { public void Report(string value) => cts.Cancel(); }

    [Theory, InlineData(false), InlineData(true)]
    public void ReloadCountsCvdAndLooseFilesPatternsOnlyForPro(bool pro)
    {
        // Two days ago at 03:00 has no fractional seconds, so it survives the Unix-seconds round
        // trip and can be compared exactly. It also lies within the 14-day freshness window.
        var time = DateTime.Today.AddDays(-2).AddHours(3);
        // Count 3 is the two CVD hashes plus local.hdb; the .mdb line and COPYING do not add to
        // it. With pro, P-1, L-1 and the .mdb line fit the three ones in Patterns, and P-2 and L-2
        // fit the two Unsupported.
        PackCvd("main.cvd", time, false,
            ("main.hdb", Md5Line(A("one"), "A-1") + "\n" + Md5Line(A("two"), "A-2")),
            ("main.ndb", "P-1:0:*:41424344\nP-2:7:*:41424344"), // target 7: not evaluated
            ("main.ldb", "L-1;Target:0;0;41424344\nL-2;Target:0;0;0/abc/i"), // PCRE: not evaluated
            ("main.mdb", "512:" + new string('a', 32) + ":S-1"),
            ("COPYING", "licence text"));
        File.WriteAllText(Path.Combine(_sigs, "local.hdb"), Md5Line(Bad, "B-1"));
        // Backdating local.hdb makes the CVD header time the newest source.
        File.SetLastWriteTime(Path.Combine(_sigs, "local.hdb"), time.AddDays(-30));
        var s = Engine(pro).Signatures;
        Assert.Equal(3, s.Count);
        Assert.Equal(["local.hdb", "main.cvd"], s.Sources.Order());
        Assert.Equal(time, s.Newest);
        Assert.Equal(pro ? new PatternCounts(1, 1, 1) : new PatternCounts(0, 0, 0), s.Patterns);
        Assert.Equal(pro ? 2 : 0, s.Db.Unsupported);
    }

    [Fact]
    public void DamagedCvdIsReportedWhileTheRestLoads()
    {
        PackCvd("daily.cvd", DateTime.Now, true, ("daily.hdb", Md5Line(A("one"), "A-1")));
        File.WriteAllText(Path.Combine(_sigs, "local.hdb"), Md5Line(Bad, "B-1"));
        var engine = new ScanEngine();
        // The damaged CVD makes LoadSignatures throw an IOException that names the file, yet
        // local.hdb is still loaded and Loaded is set.
        Assert.Contains("daily.cvd", Assert.Throws<IOException>(() => engine.LoadSignatures(_sigs)).Message);
        Assert.True(engine.Signatures.Loaded);
        Assert.Equal(1, engine.Signatures.Count);
    }

    /// <summary>
    /// Rows: ageDays -1 means an empty folder, which counts as loaded with 0 signatures and stale;
    /// 20 days is stale; 1 day is fresh.
    /// </summary>
    [Theory, InlineData(-1, 0, true), InlineData(20, 1, true), InlineData(1, 1, false)]
    public void EngineTileLoadedCountAndStaleAfter14Days(int ageDays, int count, bool stale)
    {
        var engine = new ScanEngine();
        Assert.False(engine.Signatures.Loaded);
        if (ageDays >= 0)
        {
            File.WriteAllText(Path.Combine(_sigs, "a.hdb"), Md5Line(Bad, "B-1"));
            File.SetLastWriteTime(Path.Combine(_sigs, "a.hdb"), DateTime.Now.AddDays(-ageDays));
        }
        engine.LoadSignatures(_sigs);
        Assert.True(engine.Signatures.Loaded);
        Assert.Equal(count, engine.Signatures.Count);
        Assert.Equal(stale, engine.Signatures.IsStale(14));
    }

    [Fact]
    public void ScanFileAsScanForMeasureCallsIt()
    {
        var engine = Engine();
        var incomplete = new List<string>();
        // EICAR followed by CRLF is still a hit. A missing file gives no findings, complete false
        // and one "nicht gefunden" entry in the list passed in.
        var v = engine.ScanFile(Write("e.com", A(ScanEngine.Eicar + "\r\n")), incomplete, CancellationToken.None, out var complete);
        Assert.Equal(Verdict.Malicious, Assert.Single(v).Verdict);
        Assert.True(complete);
        Assert.Empty(engine.ScanFile(Path.Combine(_files, "gone.exe"), incomplete, CancellationToken.None, out complete));
        Assert.False(complete);
        Assert.Contains("nicht gefunden", Assert.Single(incomplete));
    }

    [Theory]
    [InlineData("t.ndb", "X:0:*:2e2e*5a5a5a5a", "..ABCD......ZZZZ", true)] // anchor after a gap: whole-file search
    [InlineData("t.ndb", "X:0:*:4142??43444546", "ABxCDEF", true)]
    [InlineData("t.ndb", "X:0:*:41424344{2-3}45464748", "ABCD.....EFGH", false)]
    [InlineData("t.ndb", "X:0:*:41424344(58|59)4546??48", "ABCDYEFxH", true)]
    [InlineData("t.ndb", "X:0:*:41424344!(58|59)45464748", "ABCDYEFGH", false)]
    [InlineData("t.ndb", "X:0:*:4?42434445", "JBCDE", true)]
    [InlineData("t.ndb", "X:0:2:41424344", "..ABCD", true)]
    [InlineData("t.ndb", "X:0:EOF-6:41424344", "..ABCD", false)]
    [InlineData("t.ndb", "X:1:*:41424344", "ABCD", false)] // PE only
    [InlineData("t.ldb", "X;Target:0;0&1;41414141;42424242", "AAAA BBBB", true)]
    [InlineData("t.ldb", "X;Target:0;0&1=0;41414141;42424242", "AAAA BBBB", false)]
    [InlineData("t.ldb", "X;Target:0;0>1;41414141;42424242", "AAAA AAAA", true)]
    [InlineData("t.ldb", "X;Target:0;(0|1)>1,2;41414141;42424242", "AAAA AAAA", false)]
    [InlineData("t.ldb", "X;Engine:51-255,Target:0,FileSize:0-5;0;41414141", "AAAA BBBB", false)]
    public void PatternAndLogicSignatures(string db, string line, string content, bool hit)
    {
        var file = Write("f.bin", A(content));
        var r = Engine(true, (db, line)).ScanFile(file, [], CancellationToken.None, out _);
        Assert.Equal(hit, r.Count == 1 && r[0].Verdict == Verdict.Malicious);
    }

    [Theory]
    [InlineData("Win.Test.Bad-1", "x.fp", null)]
    [InlineData("Win.Test.Bad-1", "x.ign2", null)]
    [InlineData("PUA.Win.Tool-1", "", Verdict.Suspicious)]
    public void AllowListIgnoreListAndPuaAreNotMalware(string name, string extra, Verdict? expected)
    {
        var file = Write("f.bin", Bad);
        // The second file is an .fp holding the same MD5 (allow-listed), an .ign2 holding the
        // signature name (ignored), or for the PUA row a none.txt that is not a database. In the
        // PUA row the name's prefix lowers the hit to Suspicious.
        var engine = Engine(false, ("t.hdb", Md5Line(Bad, name)), (extra == "" ? "none.txt" : extra, extra == "x.fp" ? Md5Line(Bad, "ok") : name));
        Assert.Equal(expected, engine.ScanFile(file, [], CancellationToken.None, out _).SingleOrDefault()?.Verdict);
    }

    [Theory]
    [InlineData("run.ps1", "IEX (New-Object Net.WebClient).DownloadString('http://h/x') -WindowStyle Hidden", true)]
    [InlineData("a\u202Etxt.exe", "text", true)]
    [InlineData("Rechnung.pdf", "PE", true)]
    [InlineData("tool.exe", "PE", false)]
    public void HeuristicsGiveOnlySuspicious(string name, string content, bool suspicious)
    {
        // Minimal PE32 image: MZ, e_lfanew 0x40 at 0x3C, the PE signature at 0x40, the
        // optional-header size at 0x54 and the 0x10B magic at 0x58. Named .pdf it is suspicious;
        // named .exe it is not.
        var pe = new byte[512];
        "MZ"u8.CopyTo(pe);
        pe[0x3C] = 0x40;
        "PE\0\0"u8.CopyTo(pe.AsSpan(0x40));
        pe[0x54] = 0xE0; // size of the optional header
        pe[0x58] = 0x0B;
        pe[0x59] = 0x01;
        var file = Write(name, content == "PE" ? pe : A(content));
        var r = Engine().ScanFile(file, [], CancellationToken.None, out _);
        // Heuristics only ever add Suspicious findings, never Malicious.
        Assert.Equal(suspicious ? new[] { Verdict.Suspicious } : [], r.Select(f => f.Verdict));
    }

    [Fact]
    public void MacroIsDecodedAndJudgedByScriptRules()
    {
        // 88 literals (autoopen, shell(, -w hidden: 45 points), then a copy token that appends '("p' to "iex" (iex(: 20 more).
        var text = "Attribute VB_Name = \"M\"\r\nSub AutoOpen()\r\nShell(\"powershell -w hidden\")\r\n' next step\r\niex";
        // Compressed VBA chunk data: each run of 8 literal bytes is preceded by a flag byte 0.
        var body = A(text).Chunk(8).SelectMany(g => g.Prepend((byte)0)).ToList();
        // A flag byte 1 introduces one copy token. Its top 7 bits hold distance minus 1, and zero
        // length bits mean the minimum copy of 3 bytes.
        body.AddRange([1, .. BitConverter.GetBytes((ushort)(text.Length - text.IndexOf("(\"p") - 1 << 9))]); // 88 decoded: 7 offset bits
        var ole = new byte[2048];
        // The OLE compound-file signature, then 1 as the compressed-container signature, then the
        // chunk header at offset 9: 0xB000 marks a compressed chunk, with its size minus 1 in the
        // low bits.
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 1 }.CopyTo(ole, 0);
        BitConverter.GetBytes((ushort)(0xB000 | body.Count - 1)).CopyTo(ole, 9);
        body.CopyTo(ole, 11);
        var file = Write("x.docm", Zip("word/vbaProject.bin", ole));
        var f = Assert.Single(Engine().Scan([file]).Findings);
        // 45 + 20 gives the score of 65, reported under the archive!entry path.
        Assert.Equal((file + "!word/vbaProject.bin", Verdict.Suspicious, 65), (f.Path, f.Verdict, f.Score));
    }

    [Fact]
    public void PatternTimeLimitLeavesFileIncomplete()
    {
        var engine = Engine(true, ("t.ndb", "Win.Test.Pat-1:0:*:41424344"));
        // A zero limit makes pattern matching time out immediately, so the file is marked
        // incomplete with a "Zeitlimit" reason.
        engine.PatternTimeLimit = TimeSpan.Zero;
        var incomplete = new List<string>();
        engine.ScanFile(Write("f.bin", A("ABCD")), incomplete, CancellationToken.None, out var complete);
        Assert.False(complete);
        Assert.Contains("Zeitlimit", Assert.Single(incomplete));
    }
}
