/*
 * Holds one file-search hit for the finder grid, with its size in whole kilobytes.
 */
namespace SecManager.App.Views;

public sealed record FinderRow(string Name, string Folder, string Path,
                               long KB, System.DateTime Modified);
