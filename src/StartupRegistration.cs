/*
 * Enables or disables per-user autostart through one value under the current user's Run key.
 */
using Microsoft.Win32;

namespace SecManager.App;

/// <summary>Start mit Windows über den Autostarteintrag des Benutzers (HKCU), minimiert in den Tray.</summary>
public static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "SECManager";
    public const string MinimizedArg = "--minimized";

    static string Command => $"\"{Environment.ProcessPath}\" {MinimizedArg}";

    public static bool IsEnabled()
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only an exact match counts, so another path or a missing flag reads as disabled.
        return k?.GetValue(ValueName) as string == Command;
    }

    public static void Set(bool enabled)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        // Disabling is not an error when the value is absent, because DeleteValue is passed false.
        if (enabled) k.SetValue(ValueName, Command);
        else k.DeleteValue(ValueName, false);
    }
}
