namespace SecManager.Core.Privacy;

public enum FindingKind { Iban, CardNumber, Email, Telefon, Credential }

/// <summary>Fundstelle eines sensiblen Inhalts (Zeile der Tabelle).</summary>
public sealed record Finding(string File, int Line, string Location, FindingKind Kind, string Preview);

public sealed record PrivacyScanResult(IReadOnlyList<Finding> Findings, int FilesScanned, IReadOnlyList<string> Skipped);

/// <summary>Datenschutz-Check: sucht IBAN, Kartennummern, E-Mail, Telefonnummern und Zugangsdaten.</summary>
public sealed class PrivacyScanner
{
    public static IReadOnlySet<string> TextExtensions => throw new NotImplementedException("Privacy");
    public IPdfOcr? Ocr { get; set; }
    public PrivacyScanResult Scan(IReadOnlyList<string> roots, CancellationToken ct) => throw new NotImplementedException("Privacy");
}
