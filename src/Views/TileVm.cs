namespace SecManager.App.Views;

/// <summary>Kachel der Startseite. Ohne Logik – nur das, was angezeigt wird.</summary>
public sealed record TileVm(
    string Title,
    string Value,
    string Detail,
    string Glyph,
    System.Windows.Media.Brush Brush,
    string Target);
