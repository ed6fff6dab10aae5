/*
 * Runs Microsoft Defender's command-line scanner on a path without remediation and maps its exit
 * code to an outcome. ScanAsync reports NotAvailable when FindMpCmdRun finds no executable under
 * Program Files. It reports Error when the process cannot start or ends with a code other than 0
 * or 2, and passes the trimmed console output along.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace SecManager.Core.Engine;

public enum DefenderOutcome { NoThreat, ThreatFound, Error, NotAvailable }
public sealed record DefenderResult(DefenderOutcome Outcome, string Output);

/// <summary>Microsoft Defender als zweite Meinung (MpCmdRun).</summary>
public static class DefenderBridge
{
    /// <summary>Pfad zu MpCmdRun.exe oder null (außerhalb von Windows immer).</summary>
    public static string? FindMpCmdRun()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>Prüft Datei oder Ordner ohne Entfernen (Exit 0: sauber, 2: Bedrohung).</summary>
    public static async Task<DefenderResult> ScanAsync(string path, CancellationToken ct)
    {
        if (FindMpCmdRun() is not { } exe)
            return new(DefenderOutcome.NotAvailable, "Microsoft Defender (MpCmdRun.exe) ist auf diesem System nicht verfügbar.");
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        // ArgumentList passes each value as one argument, so a path with spaces is not split.
        foreach (var a in new[] { "-Scan", "-ScanType", "3", "-File", path, "-DisableRemediation" }) psi.ArgumentList.Add(a);
        Process p;
        try
        {
            p = Process.Start(psi)!;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new(DefenderOutcome.Error, "Microsoft Defender ließ sich nicht starten: " + ex.Message);
        }
        using (p)
        {
            // Output is read before waiting so a full pipe cannot block the scanner; this read
            // takes no token and ends when the process does.
            var output = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
            try
            {
                await p.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // A cancelled wait kills the whole process tree, then rethrows instead of
                // returning a result.
                try { p.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
                throw;
            }
            string text = (await output).Trim();
            return p.ExitCode switch
            {
                0 => new(DefenderOutcome.NoThreat, text),
                2 => new(DefenderOutcome.ThreatFound, text),
                _ => new(DefenderOutcome.Error, $"MpCmdRun endete mit Code {p.ExitCode}: {text}"),
            };
        }
    }
}
