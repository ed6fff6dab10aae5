using SecManager.Core.Files;
using UglyToad.PdfPig.Exceptions;

namespace SecManager.Core.Privacy;

public enum FindingKind { Iban, CardNumber, Email, Telefon, Credential }

/// <summary>Fundstelle eines sensiblen Inhalts (Zeile der Tabelle).</summary>
public sealed record Finding(string File, int Line, string Location, FindingKind Kind, string Preview);

public sealed record PrivacyScanResult(IReadOnlyList<Finding> Findings, int FilesScanned, IReadOnlyList<string> Skipped);

/// <summary>Datenschutz-Check: sucht IBAN, Kartennummern, E-Mail, Telefonnummern und Zugangsdaten.</summary>
public sealed class PrivacyScanner
{
    private static readonly HashSet<string> Text = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".tsv", ".log", ".md", ".json", ".xml", ".ini", ".cfg", ".conf", ".config", ".yaml", ".yml",
        ".htm", ".html", ".eml", ".vcf", ".sql", ".ps1", ".bat", ".cmd", ".sh", ".env", ".properties",
    };

    /// <summary>Dateiendungen, die als reiner Text gelesen werden (mit Punkt, Groß-/Kleinschreibung egal).</summary>
    public static IReadOnlySet<string> TextExtensions => Text;

    public IPdfOcr? Ocr { get; set; }

    /// <summary>
    /// Files are checked as given, folders recursively (only the types it can read). A file or folder that
    /// cannot be read lands in Skipped with its reason; only cancellation leaves by exception.
    /// </summary>
    public PrivacyScanResult Scan(IReadOnlyList<string> roots, CancellationToken ct)
    {
        var findings = new List<Finding>();
        var skipped = new List<string>();
        int scanned = 0;
        var picked = roots.Where(File.Exists).Select(Path.GetFullPath).ToHashSet();
        foreach (var f in FileWalk.Files(roots, d => skipped.Add($"{d} (Ordner nicht lesbar)"), ct))
        {
            if (!DocumentText.Supported(f.FullName))
            {
                if (picked.Contains(f.FullName)) skipped.Add($"{f.FullName} (Dateityp wird nicht geprüft)");
                continue;
            }
            try
            {
                foreach (var part in DocumentText.Read(f.FullName, Ocr, ct))
                    findings.AddRange(Detector.Find(part.Text, Detector.AllKinds, [])
                        .Select(h => new Finding(f.FullName, part.Line, part.Where, h.Kind!.Value, h.Preview)));
                scanned++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                skipped.Add($"{f.FullName} ({Reason(ex)})");
            }
        }
        return new PrivacyScanResult(findings, scanned, skipped);
    }

    private static string Reason(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "kein Zugriff",
        PdfDocumentEncryptedException => "verschlüsselt",
        IOException => "nicht lesbar",
        _ => "Format nicht lesbar",
    };
}
