/*
 * Holds all program settings as one object graph stored in settings.json, with enums written as
 * names. Load falls back to defaults when the file is missing or unreadable and remembers the
 * path. Save writes back to that path through a temporary file. The nested classes group settings
 * by feature; their initializers are the values used when a JSON property is missing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SecManager.Core.Ai;
using SecManager.Core.Autopilot;
using SecManager.Core.Policy;
using SecManager.Core.Siem;

namespace SecManager.Core;

/// <summary>Einstellungen des Programms (settings.json im Datenordner).</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Shared by Load and Save. JsonStringEnumConverter writes enums such as AutopilotMode as their
    /// names instead of numbers.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Private fields are not serialized by System.Text.Json by default, so the path never appears
    /// in the file. Only Load sets it.
    /// </summary>
    private string? _path;

    public string? Language { get; set; }
    public string? LastRunVersion { get; set; }
    public NotifySettings Notify { get; set; } = new();

    // Überwachung, Integrität und Engine
    public bool MonitorEnabled { get; set; }
    public bool DownloadScanEnabled { get; set; }
    /// <summary>
    /// Evaluated when the object is created, so a saved value replaces it.
    /// </summary>
    public string DownloadFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public int IntegrityIntervalMinutes { get; set; } = 60;
    public List<string> WatchFolders { get; set; } = new();
    public bool AutoUpdateSignatures { get; set; } = true;
    /// <summary>
    /// The autopilot treats signatures as outdated after this many hours, at least 1.
    /// </summary>
    public int SignatureUpdateHours { get; set; } = 24;
    public bool DefenderSecondOpinion { get; set; }

    // Richtlinien und Profile
    public string? PolicyPath { get; set; }
    public AppliedProfileInfo? AppliedProfile { get; set; }
    public bool RequireSignedProfiles { get; set; }
    public List<TrustedKey> TrustedKeys { get; set; } = new();
    public string? ProfileSyncPath { get; set; }
    /// <summary>
    /// The interval between profile syncs, in minutes.
    /// </summary>
    public int ProfileSyncMinutes { get; set; } = 60;

    // Business-Überwachung
    public SiemSettings Siem { get; set; } = new();
    public bool HeartbeatEnabled { get; set; }
    public string HeartbeatUrl { get; set; } = "";
    public int HeartbeatMinutes { get; set; } = 15;
    public bool UsbWatchEnabled { get; set; }
    public bool UsbAutoScan { get; set; }
    public bool RansomwareWatch { get; set; }
    public string SecureConnectHost { get; set; } = "";
    public string SecureConnectUser { get; set; } = "";

    // Angriffserkennung, Absicherung, KI und Autopilot
    public DetectionSettings Detection { get; set; } = new();
    public DeceptionSettings Deception { get; set; } = new();
    public BackupSettings Backup { get; set; } = new();
    public ResponseSettings Response { get; set; } = new();
    public ExportSettings Export { get; set; } = new();
    public AiSettings Ai { get; set; } = new();
    public AutopilotSettings Autopilot { get; set; } = new();

    /// <summary>Lädt die Einstellungen; fehlt die Datei oder ist sie unlesbar, gelten die Vorgaben.</summary>
    public static AppSettings Load(string path)
    {
        AppSettings? s = null;
        try
        {
            // A file containing only JSON null also deserializes to null and leads to defaults.
            if (File.Exists(path)) s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        s ??= new AppSettings();
        s._path = path;
        return s;
    }

    /// <summary>Speichert unter dem Pfad, von dem geladen wurde; false, wenn das nicht ging.</summary>
    public bool Save()
    {
        // An instance created with new and not loaded has no path, so it cannot be saved.
        if (_path == null) return false;
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing to .tmp and then replacing the file means a failed write leaves the previous
            // settings.json untouched.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, _path, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}

/// <summary>Welche Mitteilungen aufpoppen.</summary>
public sealed class NotifySettings
{
    public bool Popups { get; set; } = true;
    public bool UseWindowsToast { get; set; }
    public bool Security { get; set; } = true;
    public bool Status { get; set; } = true;
    public bool Report { get; set; } = true;
    public bool Tips { get; set; } = true;
    public bool Promo { get; set; } = true;
}

/// <summary>Zuletzt angewendetes Richtlinienprofil.</summary>
public sealed class AppliedProfileInfo
{
    public string Name { get; set; } = "";
    public string? Issuer { get; set; }
    public DateTime AppliedAt { get; set; }
    public string Signature { get; set; } = "";
    public string? Source { get; set; }
}

public sealed class DetectionSettings
{
    public bool Enabled { get; set; } = true;
    public bool ReadWindowsLogs { get; set; } = true;
    public bool CheckPersistence { get; set; } = true;
    public bool DefenderFirst { get; set; } = true;
    /// <summary>"low", "normal" oder "high".</summary>
    public string Sensitivity { get; set; } = "normal";
}

public sealed class DeceptionSettings
{
    public bool Enabled { get; set; }
    public List<string> Folders { get; set; } = new();
}

public sealed class BackupSettings
{
    public bool Enabled { get; set; }
    public bool SnapshotOnAlert { get; set; } = true;
    public bool UseVss { get; set; }
    /// <summary>Leer: Ordner „backup“ im Datenordner.</summary>
    public string TargetDir { get; set; } = "";
    public List<string> Sources { get; set; } = new();
    public int KeepGenerations { get; set; } = 10;
    /// <summary>
    /// The autopilot treats the backup as stale only after twice this many hours, at least 1 hour
    /// each.
    /// </summary>
    public int IntervalHours { get; set; } = 24;
    public int MaxSizeGb { get; set; } = 50;
}

public sealed class ResponseSettings
{
    /// <summary>Nach so vielen Minuten ist das Netzwerk von selbst wieder an; 0 = nie.</summary>
    public int NetworkRestoreMinutes { get; set; } = 30;
}

public sealed class ExportSettings
{
    public bool Enabled { get; set; }
    public bool Json { get; set; } = true;
    public bool Syslog { get; set; }
    public bool IncludeInfo { get; set; }
    /// <summary>Leer: Ordner „export“ im Datenordner.</summary>
    public string Directory { get; set; } = "";
    /// <summary>"rfc5424" oder "rfc3164".</summary>
    public string SyslogFormat { get; set; } = "rfc5424";
}

public sealed class AutopilotSettings
{
    /// <summary>
    /// In Off the autopilot starts no timer, and Gate stops every cycle.
    /// </summary>
    public AutopilotMode Mode { get; set; } = AutopilotMode.Off;
    /// <summary>
    /// The autopilot clamps this to 1–3: level 2 allows blocking programs and hardening, level 3
    /// allows cutting the network.
    /// </summary>
    public int Level { get; set; } = 1;
    public bool KeepSignatures { get; set; } = true;
    public bool DailyScan { get; set; } = true;
    public bool QuarantineMalware { get; set; } = true;
    public bool StopSuspiciousProcesses { get; set; } = true;
    public bool BlockPrograms { get; set; }
    public bool IsolateNetwork { get; set; }
    public bool Harden { get; set; }
    public bool KeepBackupFresh { get; set; } = true;
    /// <summary>
    /// Counts active-mode decisions of the last hour, including failed ones.
    /// </summary>
    public int MaxActionsPerHour { get; set; } = 12;
    /// <summary>
    /// Without consent, Active mode only observes.
    /// </summary>
    public DateTime? ConsentAt { get; set; }
    /// <summary>
    /// Set by AutopilotService.Pause; cycles do nothing until this time has passed.
    /// </summary>
    public DateTime? PausedUntil { get; set; }
}
