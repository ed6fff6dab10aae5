namespace SecManager.Core;

public static partial class Loc
{
    /// <summary>Deutsch → Englisch.</summary>
    private static readonly Dictionary<string, string> Table = new()
    {
    };
}
