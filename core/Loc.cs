using System.Globalization;

namespace SecManager.Core;

/// <summary>Sprachumschaltung: deutsche Texte der Oberfläche und ihre englische Fassung.</summary>
public static partial class Loc
{
    /// <summary>"de" oder "en".</summary>
    public static string Lang { get; set; } = "de";
    public static bool English => Lang == "en";

    /// <summary>"de" oder "en" aus der Einstellung; ohne Einstellung die Sprache der Windows-Oberfläche.</summary>
    public static string Resolve(string? setting) =>
        setting is "de" or "en" ? setting
        : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";

    /// <summary>Im englischen Modus die Übersetzung, sonst (und für unbekannte Texte) der Text selbst.</summary>
    public static string T(string german) =>
        English && Table.TryGetValue(german, out var en) ? en : german;
}
