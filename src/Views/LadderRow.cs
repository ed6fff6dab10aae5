/*
 * Immutable records pairing stage or alert data with display text.
 */
using System.Windows.Media;
using SecManager.Core.Response;

namespace SecManager.App.Views;

public sealed record LadderRow(StageInfo Info, string Label, string Tip);

/// <summary>
/// Carries a WPF brush for coloring the alert.
/// </summary>
public sealed record AlertRow(string Id, string Head, string Title, Brush Brush);
