namespace SecManager.Core.Suite;

/// <summary>Einstellungen, die eine gekoppelte Suite-Installation für dieses Programm hinterlegt.</summary>
public static class SuiteLink
{
    public static AppSettings? FetchSettings() => throw new NotImplementedException("Suite");
    public static void Apply(AppSettings settings, AppSettings linked) => throw new NotImplementedException("Suite");
}
