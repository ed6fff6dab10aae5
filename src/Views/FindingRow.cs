/*
 * Holds one scored verdict row with its summary and file path.
 */
namespace SecManager.App.Views;

public sealed record FindingRow(string VerdictText, int Score, string Summary, string Path);
