/*
 * Registers the .secprofile file type per user under HKCU\Software\Classes. The extension key
 * names a ProgId, and the ProgId supplies a display name, an icon taken from the running
 * executable, and an open command that starts this executable with --import-profile and the opened
 * file's path. IsRegistered compares the stored command with the one built for the current process
 * path. Register and Unregister both notify the shell afterwards so that Explorer picks up the
 * change.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SecManager.App;

/// <summary>
/// Dateityp-Verknuepfung fuer .secprofile — HKCU, keine Adminrechte. Oeffnen einer Profildatei
/// startet die App mit --import-profile.
/// </summary>
public static class FileAssociation
{
    private const string ProgId = "SECManager.Profile";
    private const string Ext = ".secprofile";

    private static string Command =>
        $"\"{Environment.ProcessPath}\" --import-profile \"%1\"";

    public static bool IsRegistered()
    {
        using var k = Registry.CurrentUser.OpenSubKey(
            $@"Software\Classes\{ProgId}\shell\open\command");
        // A missing key yields null and therefore false; any other difference in the text, even in
        // quoting, also counts as not registered.
        return k?.GetValue(null) as string == Command;
    }

    public static void Register()
    {
        using (var e = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Ext}"))
            e.SetValue(null, ProgId);
        using (var p = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
            p.SetValue(null, "NEMESIS-Profil");
        using (var i = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}\DefaultIcon"))
            i.SetValue(null, $"\"{Environment.ProcessPath}\",0");
        using (var c = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}\shell\open\command"))
            c.SetValue(null, Command);
        SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, 0, 0);
    }

    public static void Unregister()
    {
        // With throwOnMissingSubKey false, unregistering when nothing is registered does nothing
        // instead of throwing.
        Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{ProgId}", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{Ext}", throwOnMissingSubKey: false);
        SHChangeNotify(0x08000000, 0, 0, 0);
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
