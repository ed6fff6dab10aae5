/*
 * Holds the fixed catalogue of the three license tiers and the Business per-device price list as
 * immutable records. Each record is built once by a static property initializer and is then only
 * read. Prices are display strings, not numbers, so nothing here computes a total.
 */
namespace SecManager.Core.Licensing;

/// <summary>
/// Features and NotIncluded are shown as given; Business passes an empty NotIncluded array rather
/// than null.
/// </summary>
public sealed record Tier(string Id, string Name, string Price, string Audience, string[] Features, string[] NotIncluded);
public sealed record PriceRow(string Seats, string Price);

/// <summary>Die Lizenzstufen und Preise (Stand 2.0 „Zenith“).</summary>
public static class Tiers
{
    /// <summary>
    /// Free's NotIncluded list names the features of the higher tiers that this tier lacks.
    /// </summary>
    public static Tier Free { get; } = new("free", "Free", "kostenlos",
        "Automatisch aktiv, es ist nichts einzugeben. Nur NEMESIS Shield auf diesem PC.",
        ["NEMESIS Engine mit Hash-Signaturen und Heuristik (Dateiwächter)", "Integritätsprüfung auf Abruf",
         "Angriffserkennung (Basisversion)", "Sicherheits-Cockpit und Übersicht", "Mitteilungen mit „Nicht stören“",
         "PDF-Werkzeugkasten, Dateifinder und Datenschutz-Check"],
        ["Dauerhafte Überwachung", "erweiterte Signaturen", "Autopilot", "Präsentationsmodus", "Tresor",
         "Metadaten", "Schwärzen", "NEMESIS Talon", "Serverfunktionen"]);

    /// <summary>
    /// The audience text states the device binding that LicenseService enforces for Pro tokens.
    /// </summary>
    public static Tier Pro { get; } = new("pro", "Pro/Mobile", "29 € pro Jahr",
        "Ein PC und ein Mobilgerät (NEMESIS Talon). Die Lizenz ist an die Geräte-Kennung des PCs gebunden.",
        ["Alles aus Free", "Dauerhafte Überwachung von Integrität und Downloadordner",
         "Erweiterte Signaturen (Muster, Logik, PE)", "Autopilot", "Präsentationsmodus", "Tresor (AES-256)",
         "Metadaten-Bereinigung und Schwärzen", "NEMESIS Talon für ein Mobilgerät"],
        ["Serverfunktionen (NEMESIS Guard, NEMESIS Gate)", "Richtlinien und Compliance", "SIEM-Anbindung",
         "NEMESIS Master", "SecureConnect", "Geräteschutz", "KI-Assistent"]);

    public static Tier Business { get; } = new("business", "Business/Server", "ab 3 € je Gerät und Monat",
        "Für Unternehmen: Verwaltung mit NEMESIS Guard (Server) und NEMESIS Gate (Firewall), abgerechnet je Gerät und Monat.",
        ["Alles aus Pro", "Richtlinienmanager mit signierten Profilen", "Compliance-Prüfung mit Berichten",
         "SIEM-Anbindung und Heartbeat", "NEMESIS Master und SecureConnect", "Geräteschutz (USB, Ransomware)",
         "KI-Assistent"],
        []);

    /// <summary>
    /// Each row pairs a kind of seat with its monthly price, and the rows are listed in this order.
    /// </summary>
    public static IReadOnlyList<PriceRow> BusinessPrices { get; } =
    [
        new("je Client", "3 € pro Monat"),
        new("je Mobilgerät", "3 € pro Monat"),
        new("je Server (NEMESIS Guard)", "7 € pro Monat"),
        new("je Gate (NEMESIS Gate)", "14 € pro Monat"),
    ];
}
