/*
 * Positional record bundling one row of eight values, two of them integer counts.
 */
namespace SecManager.App.Views;

public sealed record GenRow(
    string Id, string Time, string Kind, int Files, int Stored, string Mb, string Verified, string Rescue);
