/*
 * Tests EvidenceCollector, which packs a ransomware alert into a zip with its SHA-256. The zip
 * holds numbered samples of encrypted files, ransom notes, the event log with the machine name
 * replaced, and optionally original files from the last backup taken before the alert. Backup
 * gives the tests a BackupService over a "docs" folder that shares its settings object with the
 * detection service, so both see the same sources.
 */
using SecManager.Core.Backup;
using System.IO.Compression;
using System.Security.Cryptography;
using SecManager.Core.Events;
using SecManager.Core.Forensics;

namespace SecManager.Core.Tests.Detection;

public class EvidenceTests
{
    // A backup of the folder "docs"; its own log stays apart from the detection's events.jsonl.
    private static BackupService Backup(TempDir dir, out string docs, out AppSettings s)
    {
        docs = Directory.CreateDirectory(dir.File("docs")).FullName;
        var settings = s = new AppSettings();
        s.Backup.Sources = [docs];
        return new BackupService(() => settings, new EventLog(dir.File("backup-events.jsonl")), dir.Path, new WmiVssEngine());
    }

    [Fact]
    public async Task Ransomware_alert_gives_a_zip_with_numbered_samples_notes_scrubbed_events_and_its_hash()
    {
        using var dir = new TempDir();
        var backup = Backup(dir, out var docs, out var s);
        File.WriteAllText(Path.Combine(docs, "bericht.docx"), "Original");
        Assert.NotNull(await backup.RunAsync("manual", "t"));
        File.Delete(Path.Combine(docs, "bericht.docx"));
        // Of the random files and the note, the expected counts show that only bericht.docx.locked
        // is taken as an encrypted sample; tool.exe and fotos.zip, which begins with four fixed
        // bytes, are not.
        var locked = RandomNumberGenerator.GetBytes(8192);
        File.WriteAllBytes(Path.Combine(docs, "bericht.docx.locked"), locked);
        File.WriteAllBytes(Path.Combine(docs, "tool.exe"), RandomNumberGenerator.GetBytes(8192));
        File.WriteAllBytes(Path.Combine(docs, "fotos.zip"), [0x50, 0x4B, 0x03, 0x04, .. RandomNumberGenerator.GetBytes(8192)]);
        File.WriteAllText(Path.Combine(docs, "README_DECRYPT.txt"), "All your files are encrypted. Pay 1 bitcoin to decrypt them.");
        using var svc = DetectionTests.New(dir, s, out var log);
        // The detail names the docs folder and this machine, so the scrubbing of the machine name
        // can be checked in ereignisse.jsonl.
        log.Write(EventLevel.Critical, "Überwachung", "Ransomware-Verdacht: 40 Dateien in 20 s umbenannt",
            $"{docs} auf {Environment.MachineName}");
        var a = Assert.Single(svc.RunOnce());
        Assert.Contains(a.Reasons, r => r.Contains("Verschlüsselung"));

        var r = new EvidenceCollector(() => s, log, dir.Path, backup, null, "2.0.0")
            .Collect(a, dir.File("out"), new EvidenceOptions { IncludeOriginals = true });
        Assert.Equal((1, 1, 1), (r.Samples, r.EncryptedFound, r.Notes));
        // ZipSha256 is the lower-case hex SHA-256 of the finished zip file.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(r.ZipPath))), r.ZipSha256);
        using var zip = ZipFile.OpenRead(r.ZipPath);
        using (var sample = new MemoryStream())
        {
            // Samples are stored under numbered names with their bytes unchanged.
            zip.GetEntry("stichproben/001.bin")!.Open().CopyTo(sample);
            Assert.Equal(locked, sample.ToArray());
        }
        Assert.NotNull(zip.GetEntry("notizen/01.txt"));
        // The original comes from the backup made before encryption and keeps only its extension;
        // the manifest names no file.
        Assert.Equal("Original", new StreamReader(zip.GetEntry("originale/001.docx")!.Open()).ReadToEnd());
        var events = new StreamReader(zip.GetEntry("ereignisse.jsonl")!.Open()).ReadToEnd();
        Assert.Contains("[RECHNER]", events);
        Assert.DoesNotContain(Environment.MachineName, events);
        Assert.DoesNotContain("bericht", new StreamReader(zip.GetEntry("manifest.json")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task Originals_come_from_the_last_clean_backup_before_the_alert_and_never_hold_the_sample_itself()
    {
        using var dir = new TempDir();
        var backup = Backup(dir, out var docs, out var s);
        void Encrypt(string name)
        {
            File.Delete(Path.Combine(docs, name));
            File.WriteAllBytes(Path.Combine(docs, name + ".locked"), RandomNumberGenerator.GetBytes(8192));
        }
        File.WriteAllText(Path.Combine(docs, "a.docx"), "A");
        File.WriteAllText(Path.Combine(docs, "b.docx"), "B");
        Assert.NotNull(await backup.RunAsync("manual", "t"));
        Encrypt("a.docx");
        // The second backup precedes the alert and holds a.docx.locked and b.docx. The third
        // follows the alert and is not used for originals.
        Assert.NotNull(await backup.RunAsync("manual", "t"));   // before the alert: holds a.docx.locked and b.docx
        using var svc = DetectionTests.New(dir, s, out var log);
        log.Write(EventLevel.Critical, "Überwachung", "Ransomware-Verdacht: 40 Dateien in 20 s umbenannt", docs);
        var alert = Assert.Single(svc.RunOnce());
        Encrypt("b.docx");
        Assert.NotNull(await backup.RunAsync("manual", "t"));   // "Jetzt sichern" after the alert

        var r = new EvidenceCollector(() => s, log, dir.Path, backup, null, "2.0.0")
            .Collect(alert, dir.File("out"), new EvidenceOptions { IncludeOriginals = true });
        // Both .locked files are samples, but only b.docx has a clean copy in the chosen backup.
        // That backup holds a.docx only as a.docx.locked, so a.docx gets no original.
        Assert.Equal(2, r.Samples);
        using var zip = ZipFile.OpenRead(r.ZipPath);
        var original = Assert.Single(zip.Entries, e => e.FullName.StartsWith("originale/"));
        Assert.Equal((".docx", "B"), (Path.GetExtension(original.FullName), new StreamReader(original.Open()).ReadToEnd()));
    }
}
