/*
 * Runs one proposed response action after checking the decision, an approver name, the settings
 * and an allow list of targets. A dry run only describes what would happen. A file to quarantine
 * is moved into a folder next to a JSON record named by a random token, and Rollback uses that
 * token to move the file back. Processes are killed by PID or by name. USB lock and network
 * isolation run through SelfElevatingRunner and only on Windows. Refusals and the listed expected
 * exceptions come back as an ExecutionResult with Ok false.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using SecManager.Core.Response;

namespace SecManager.Core.Ai;

/// <summary>Ergebnis einer Maßnahme; RollbackToken nur bei einer verschobenen Datei.</summary>
public sealed record ExecutionResult(bool Ok, string Message, string? RollbackToken);

/// <summary>Führt freigegebene Maßnahmen aus: nur erlaubte Ziele, ein Testlauf ändert nichts.</summary>
public sealed class ResponseExecutor
{
    /// <summary>
    /// Saved as token.json beside token.quarantine. Path is where the file originally was.
    /// </summary>
    private sealed record QuarantineRecord(string Path, string By, DateTime TimeUtc);

    /// <summary>
    /// Compared with Process.ProcessName, which has no extension, ignoring case.
    /// </summary>
    private static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
    { "system", "idle", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost", "explorer", "init", "systemd" };

    private readonly Func<AiSettings> _settings;
    private readonly string _dir;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Returns a verdict text, or null when no scanner is attached.
    /// </summary>
    private readonly Func<string, string?> _scan;
    // USB lock and network isolation need administrator rights: the program starts itself elevated for them.
    private readonly SelfElevatingRunner _elevation = new();

    public ResponseExecutor(Func<AiSettings> settings, string quarantineDir, Func<DateTime>? clock, Func<string, string?> scanForMeasure)
    {
        // Without a clock the local time is used; MoveToQuarantine turns it into UTC.
        _settings = settings; _dir = quarantineDir; _clock = clock ?? (() => DateTime.Now); _scan = scanForMeasure;
    }

    /// <summary>
    /// Blocked führt nichts aus, NotifyOnly nur einen Hinweis; ApprovalNeeded (nach Freigabe durch
    /// approvedBy) und HigherLevel (etwa der Autopilot aus eigener Befugnis) führen aus.
    /// </summary>
    public ExecutionResult Execute(ProposedAction action, Decision decision, bool dryRun, string approvedBy, IReadOnlyList<string> allowedTargets)
    {
        var t = (action.Target ?? "").Trim();
        // The checks run in order and the first hit wins. Notify is still allowed under
        // NotifyOnly. The allow list applies only to file checks, quarantine and termination, and
        // is compared with the trimmed target, ignoring case.
        var refuse = decision == Decision.Blocked ? "Diese Maßnahme ist nicht erlaubt."
            : decision == Decision.NotifyOnly && action.Type != ActionType.Notify ? "Diese Maßnahme ist nur zur Anzeige freigegeben."
            : string.IsNullOrWhiteSpace(approvedBy) ? "Ohne Freigabe wird nichts ausgeführt."
            : action.Type == ActionType.TerminateProcess && _settings().ProcessTermination == "never" ? "Prozesse zu beenden ist in den Einstellungen ausgeschlossen."
            : action.Type is ActionType.CheckFile or ActionType.QuarantineFile or ActionType.TerminateProcess
              && !allowedTargets.Contains(t, StringComparer.OrdinalIgnoreCase) ? $"Das Ziel „{t}“ ist nicht freigegeben."
            : null;
        if (refuse != null) return new(false, refuse, null);
        try
        {
            // The Windows guard sits after the first four action types, so those run on every
            // system, while RestrictUsb and every other remaining type fail elsewhere. The final
            // discard arm treats any remaining type as network isolation.
            return action.Type switch
            {
                ActionType.Notify => new(true, dryRun ? "Würde einen Hinweis anzeigen." : "Hinweis angezeigt.", null),
                ActionType.CheckFile => !File.Exists(t) ? new(false, $"Datei nicht gefunden: {t}", null)
                    : dryRun ? new(true, $"Würde „{t}“ prüfen.", null)
                    : _scan(t) is { } verdict ? new(true, $"Prüfung von „{t}“: {verdict}", null)
                    : new(false, "Die Dateiprüfung ist hier nicht angebunden.", null),
                ActionType.QuarantineFile => Quarantine(t, approvedBy, dryRun),
                ActionType.TerminateProcess => Terminate(t, dryRun),
                _ when !OperatingSystem.IsWindows() => new(false, "Nur unter Windows verfügbar.", null),
                ActionType.RestrictUsb => dryRun ? new(true, "Würde USB-Massenspeicher sperren.", null)
                    : Elevated("usb-block", "USB-Massenspeicher gesperrt (Aufheben: Wert Start von USBSTOR wieder auf 3 setzen).", "USB-Massenspeicher nicht gesperrt"),
                _ => dryRun ? new(true, "Würde das Netzwerk über die Windows-Firewall isolieren.", null)
                    : Elevated("network-isolate", "Netzwerk isoliert: Die Windows-Firewall sperrt ein- und ausgehend (Aufheben: firewallpolicy blockinbound,allowoutbound).", "Netzwerk nicht isoliert"),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these exception types become a failed result; any other exception leaves
            // Execute.
            return new(false, "Nicht ausgeführt: " + ex.Message, null);
        }
    }

    /// <summary>Legt eine verschobene Datei an ihren Ursprungsort zurück.</summary>
    public ExecutionResult Rollback(string token)
    {
        // Exactly 32 lowercase hex characters, the Guid "N" format from MoveToQuarantine. Because
        // of this, the token can never contain path separators.
        if (!Regex.IsMatch(token ?? "", "^[0-9a-f]{32}$")) return new(false, "Ungültiges Rückgängig-Kennzeichen.", null);
        var meta = Path.Combine(_dir, token + ".json");
        var data = Path.Combine(_dir, token + ".quarantine");
        try
        {
            if (!File.Exists(meta) || !File.Exists(data)) return new(false, "Diese Datei ist nicht (mehr) in der Quarantäne.", null);
            var rec = JsonSerializer.Deserialize<QuarantineRecord>(File.ReadAllText(meta))!;
            // An existing file at the original place is never overwritten.
            if (File.Exists(rec.Path)) return new(false, $"Am Ursprungsort liegt bereits eine Datei: {rec.Path}", null);
            Directory.CreateDirectory(Path.GetDirectoryName(rec.Path)!);
            // The file is moved before the record is deleted. If the move throws, the record stays
            // and the rollback can be tried again.
            File.Move(data, rec.Path);
            File.Delete(meta);
            return new(true, $"Zurückgelegt: {rec.Path}", null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NullReferenceException)
        {
            return new(false, "Zurücklegen nicht möglich: " + ex.Message, null);
        }
    }

    private ExecutionResult Quarantine(string path, string by, bool dryRun)
    {
        // Relative paths are rejected in the same way as missing files.
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) return new(false, $"Datei nicht gefunden: {path}", null);
        if (dryRun) return new(true, $"Würde „{path}“ in die Quarantäne verschieben.", null);
        var token = MoveToQuarantine(_dir, path, by, _clock());
        return new(true, $"„{path}“ in die Quarantäne verschoben (rückgängig zu machen).", token);
    }

    /// <summary>Verschiebt eine Datei mit Herkunftsangabe in den Quarantäne-Ordner; das Kennzeichen holt sie mit Rollback zurück.</summary>
    internal static string MoveToQuarantine(string dir, string path, string by, DateTime time)
    {
        var token = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(dir);
        // The record is written before the move. If the move fails, the record is deleted again
        // and the exception is rethrown to the caller.
        File.WriteAllText(Path.Combine(dir, token + ".json"), JsonSerializer.Serialize(new QuarantineRecord(path, by, time.ToUniversalTime())));
        try { File.Move(path, Path.Combine(dir, token + ".quarantine")); }
        catch { File.Delete(Path.Combine(dir, token + ".json")); throw; }
        return token;
    }

    private static ExecutionResult Terminate(string target, bool dryRun)
    {
        // A numeric target is taken as a PID. Any other target is reduced to its file name without
        // extension, so "C:\x\tool.exe" becomes "tool" and can match several processes.
        var procs = int.TryParse(target, out var pid)
            ? (Process.GetProcesses().FirstOrDefault(p => p.Id == pid) is { } p1 ? [p1] : Array.Empty<Process>())
            : Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target));
        if (procs.Length == 0) return new(false, $"Kein laufender Prozess „{target}“.", null);
        // If any matched process has a PID of 4 or less, is this program, or has a name in
        // Critical, none of them is killed.
        if (procs.Any(p => p.Id <= 4 || p.Id == Environment.ProcessId || Critical.Contains(p.ProcessName)))
            return new(false, $"„{target}“ ist ein System- oder eigener Prozess und wird nicht beendet.", null);
        if (dryRun) return new(true, $"Würde {procs.Length} Prozess(e) „{procs[0].ProcessName}“ beenden.", null);
        // Waits up to 5 seconds per process; the result does not depend on whether it exited.
        foreach (var p in procs) { p.Kill(); p.WaitForExit(5000); }
        return new(true, $"{procs.Length} Prozess(e) „{procs[0].ProcessName}“ beendet.", null);
    }

    /// <summary>
    /// Maps the runner's exit code: 0 is success, Declined means the Windows elevation prompt was
    /// refused, and any other code is reported with its number.
    /// </summary>
    private ExecutionResult Elevated(string step, string done, string failed) => _elevation.Run(step) switch
    {
        0 => new(true, done, null),
        SelfElevatingRunner.Declined => new(false, failed + ": Die Windows-Rückfrage wurde abgelehnt.", null),
        var rc => new(false, $"{failed} (Code {rc}).", null),
    };
}
