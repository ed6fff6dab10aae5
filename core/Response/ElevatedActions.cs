namespace SecManager.Core.Response;

/// <summary>Startet das Programm mit --elevated und Administratorrechten und wartet auf das Ergebnis.</summary>
public sealed class SelfElevatingRunner
{
}

/// <summary>Die Schritte, die Administratorrechte brauchen (im mit --elevated gestarteten Programm).</summary>
public static class ElevatedActions
{
    public static int HelperMain(string[] args) => throw new NotImplementedException("Response");
    public static bool IsNeverBlocked(string path) => throw new NotImplementedException("Response");
}
