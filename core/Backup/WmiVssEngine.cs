namespace SecManager.Core.Backup;

/// <summary>Schattenkopien (VSS) über WMI.</summary>
public sealed class WmiVssEngine
{
}
