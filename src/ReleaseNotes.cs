/*
 * Holds the changelog as static data, one record per release, each sorting its entries into new
 * features, improvements and fixes as plain sentences for whatever reads All.
 */
namespace SecManager.App;

/// <summary>Versionshinweise – bei Neuerungen um einen Abschnitt ergänzen.</summary>
public static class ReleaseNotes
{
    /// <summary>
    /// Version, Codename and Date are plain strings that nothing parses or checks. The three arrays
    /// hold one sentence per entry and are empty, never null, when a release has nothing under that
    /// heading.
    /// </summary>
    public sealed record Release(string Version, string Codename, string Date, string[] New, string[] Improved, string[] Fixed);

    /// <summary>
    /// Entries run newest first (2.0, 1.2, 1.1, 1.0), and nothing sorts the array, so a new release
    /// goes at the top to keep that order. Each entry is built by position as Version, Codename,
    /// Date, New, Improved, Fixed. Because all three lists share the type string[], swapping two of
    /// them moves sentences under the wrong heading without a compile error. For example, 1.0
    /// passes two empty arrays, and 2.0 and 1.2 pass one empty array for Fixed. The top entry's
    /// version and codename are not linked to AppInfo, which takes Short from the assembly version
    /// and Codename from its own constant, so both need the same update.
    /// </summary>
    public static readonly Release[] All =
    {
        new("2.0", "Zenith", "2026-11-30", new[]
        {
            "Neue Marke: aus SEC Manager wird TALVITIX NEMESIS – Desktop (Windows, Linux) heißt NEMESIS Shield, der Server NEMESIS Guard, die Mobil-App NEMESIS Talon, die Firewall (in Planung) NEMESIS Gate. Neues Logo und Symbol; Dienste, Pfade und Lizenzen bleiben unverändert",
            "Neue Lizenzen: Free (automatisch aktiv, nur Shield), Pro/Mobile (29 € pro Jahr, ein PC und ein Mobilgerät, keine Serverfunktionen) und Business/Server (je Client 3 €, je Mobilgerät 3 €, je Server 7 €, je Gate 14 € pro Monat). Guard, Gate und Talon haben keine kostenlose Ausgabe: ohne Lizenz ist der Zugang gesperrt",
            "SECCAV Downloader (eigenes Programm „seccav“): lädt die ClamAV-Signaturen (Hash, Muster, Logik, PE) und hält sie aktuell. Prüft per DNS, ob es Neues gibt, nutzt freshclam, den Systemordner, cvdupdate oder einen eigenen Spiegel (die ClamAV-Verteilung lässt nur deren eigene Werkzeuge zu), kontrolliert Prüfsumme und verhindert ältere Fassungen",
            "NEMESIS Engine wertet jetzt Muster-Signaturen (ndb), logische Signaturen (ldb), PE-Abschnitts-Hashes (mdb/msb) und Ausnahmelisten (fp/sfp) aus – zusammen rund 3 Millionen Signaturen; nicht auswertbare werden gezählt und übersprungen, nie geraten",
            "Autopilot (EXPERIMENTELL, standardmäßig aus): hält die Sicherheit des Geräts aktiv aufrecht – Signaturen, tägliche Prüfung, Quarantäne bei eindeutiger Schadsoftware, bei Angriffen verdächtige Programme anhalten, Härtungslücken schließen. Betriebsarten Aus/Beobachten/Aktiv, drei Stufen, Stundengrenze, Notaus, Protokoll mit Rücknahme",
            "NEMESIS Shield für Linux (Avalonia) mit Linux-Prüfungen für Integrität, Compliance und Sicherheitsstatus",
        }, new[]
        {
            "Dateiprüfung läuft parallel; die Mustersuche hat ein Zeitlimit je Datei",
            "Muster- und Logiktreffer auf Dateien mit gültiger Herstellersignatur gelten nur als verdächtig (Schutz vor Fehlalarmen bei Systemdateien)",
        }, Array.Empty<string>()),
        new("1.2", "Curtain", "2026-11-21", new[]
        {
            "Angriffserkennung (Basisversion, standardmäßig an): feste Regeln bewerten Ereignisse und Windows-Protokolle, korrelieren zusammenhängende Hinweise und warnen mit Gründen; Gegenmaßnahmen (Datei prüfen, Quarantäne, Programm beenden, Schnellscan) nur nach Ihrer Bestätigung; arbeitet mit Microsoft Defender zusammen (Defender hat Vortritt) und rekonstruiert den Angriffsweg",
            "Absicherung (Basisversion, standardmäßig aus): Köder, versionierte lokale Sicherung mit Prüfsummen, Rettungsgeneration und Rollback, gestaffelte Reaktion (Prozess pausieren/beenden, Firewall-Regel, Netzwerk trennen, Rollback: nur nach Ihrer Bestätigung, zurücknehmbar) und Export-Schnittstelle für spätere Anbindungen",
            "Schwärzen (Premium): Inhalte werden in Office-Dokumenten und PDF dauerhaft entfernt statt überdeckt – mit Vorschau der Treffer, neuer Datei und Restprüfung des Ergebnisses",
            "Datenschutz-Check prüft jetzt auch PDF (Textebene) und Office-Dokumente (DOCX, XLSX, PPTX) mit Seiten- bzw. Ortsangabe",
            "Texterkennung (OCR) für gescannte PDFs über die Windows-Texterkennung, lokal: in Schwärzen (mit Kontrolle des Ergebnisses), Datenschutz-Check und Dateifinder",
            "Dateifinder: Inhaltssuche in Text, PDF (Textebene) und Office-Dokumenten",
            "Metadaten: Vorher/Nachher-Ansicht beim Bereinigen",
            "KI-Assistent (Premium, ALPHA, standardmäßig aus): feste Regeln erkennen Auffälligkeiten in Windows-Protokollen, eine KI (Claude mit eigenem API-Schlüssel oder lokal Ollama) ordnet sie ein und schlägt Maßnahmen vor. Ausgeführt wird nur nach Freigabe und nur, was die Richtlinie des Programms erlaubt; Notaus, Protokoll mit Manipulationserkennung, Pseudonymisierung vor dem Senden",
            "Richtlinienprofile enthalten die Einstellungen der KI-Funktion; verschlüsseltes Konten-Profil für den späteren Ausführungsdienst",
        }, new[]
        {
            "Ereignisse tragen eine stabile ID",
        }, Array.Empty<string>()),
        new("1.1", "Bastion", "2026-11-17", new[]
        {
            "Neue NEMESIS Engine: eigener Virenscanner ohne externes Programm – 540.000+ Hash-Signaturen aus der ClamAV-Datenbank, Skript- und Programm-Heuristik, Archiv- und Makro-Prüfung, optional Microsoft Defender als zweite Meinung",
            "Dauerhafte Integritätsprüfung (Autostart, Dienste, Aufgaben, hosts, Konten, Ports, Einstellungen, Software) mit Grundlinie",
            "Downloadordner-Überwachung, USB-Prüfung und Ransomware-Warnung (Premium)",
            "Business (Premium): SIEM-Anbindung (Syslog/CEF/RFC 5424/HEC), Compliance-Prüfung mit Berichten, Heartbeat, Richtlinienmanager mit signierten Profilen und Ein-Klick-Import",
            "Premium-Lizenz mit Tresor (AES-256), Metadaten-Bereinigung und weiteren Funktionen",
            "Mitteilungen: eigene Popups unten rechts, Tray-Symbol mit Statuspunkt, Mitteilungs-Zentrale, Wochenbericht, Tipps, „Nicht stören“",
            "Netzwerk-Prüfung (WLAN-Verschlüsselung), neue Übersicht mit Statuskacheln, modernes Design und neues Logo",
            "Info-Seite mit Änderungsprotokoll, „Mit Windows starten“ im Tray, Diagnosepaket für den Support, Absturzprotokoll",
            "Installer-Paket (eigenständig, ohne .NET-Installation)",
        }, new[]
        {
            "Menü neu geordnet (Sicherheit, Business, Werkzeuge) mit PRO-Marken",
            "Compliance-Prüfung erkennt Administratoren auch bei verwaisten Konten",
            "Windows-Updates werden anhand des Update-Dienstes beurteilt, nicht nur klassischer Hotfixes",
        }, new[]
        {
            "Ransomware-Warnung löste beim Kompilieren und bei Temp-Dateien fälschlich aus",
            "Profil-Export/Sicherung wurde bei leeren Feldern fälschlich abgelehnt",
            "Fehlerhafte Anzeige „320 Tage seit letztem Update“",
        }),
        new("1.0", "Archway", "2026-11-16", new[]
        {
            "Erste Beta: PDF-Werkzeugkasten, Dateifinder, Präsentationsmodus, Datenschutz-Check, Dateiwächter (ClamAV), Sicherheits-Cockpit, Tray und Tastenkürzel",
        }, Array.Empty<string>(), Array.Empty<string>()),
    };
}
