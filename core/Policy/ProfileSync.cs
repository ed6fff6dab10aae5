using SecManager.Core.Compliance;
using SecManager.Core.Events;

namespace SecManager.Core.Policy;

/// <summary>Zentrale Richtlinie: gleicht regelmäßig mit einer Profildatei ab.</summary>
/// <remarks>Übernommen wird nur, was auch ein stiller Import übernähme: Business-Lizenz, gültige Signatur
/// eines vertrauenswürdigen Ausstellers und mindestens eine Änderung.</remarks>
public sealed class ProfileSync : IDisposable
{
    private readonly AppSettings _settings;
    private readonly ProfileService _profiles;
    private readonly EventLog _events;
    private readonly Func<CompliancePolicy> _getPolicy;
    private readonly Action<CompliancePolicy> _setPolicy;
    private readonly Action _afterApply;
    private readonly Func<bool> _isBusiness;
    private readonly object _timerLock = new(), _syncLock = new();
    private Timer? _timer;
    private bool _disposed;

    public ProfileSync(AppSettings settings, ProfileService profiles, EventLog events, Func<CompliancePolicy> getPolicy,
        Action<CompliancePolicy> setPolicy, Action afterApply, Func<bool> isBusiness)
    {
        (_settings, _profiles, _events) = (settings, profiles, events);
        (_getPolicy, _setPolicy, _afterApply, _isBusiness) = (getPolicy, setPolicy, afterApply, isBusiness);
    }

    /// <summary>Dauer einer Intervall-Minute; Tests verkürzen sie.</summary>
    internal TimeSpan Minute { get; set; } = TimeSpan.FromMinutes(1);
    /// <summary>Abstand der Abgleiche: ProfileSyncMinutes, mindestens 5.</summary>
    internal TimeSpan Interval => Minute * Math.Max(5, _settings.ProfileSyncMinutes);

    /// <summary>Ergebnis des letzten Abgleichs für die Anzeige.</summary>
    public string? LastMessage { get; private set; }

    /// <summary>(Neu-)Start: ist ein Pfad gesetzt, wird eine Minute nach dem Start und dann im Intervall abgeglichen.</summary>
    public void Start()
    {
        lock (_timerLock)
        {
            _timer?.Dispose();
            _timer = null;
            if (_disposed || string.IsNullOrWhiteSpace(_settings.ProfileSyncPath)) return;
            _timer = new Timer(_ => Tick(), null, Minute, Interval);
        }
    }

    private void Tick()
    {
        // A timer callback must not throw: that would end the process.
        try { SyncOnce(); }
        catch (Exception ex) { LastMessage = "Abgleich fehlgeschlagen: " + ex.Message; }
    }

    /// <summary>Liest die zentrale Profildatei und übernimmt sie, wenn sie die Regeln des stillen Imports erfüllt (blockiert).</summary>
    public void SyncOnce()
    {
        lock (_syncLock)
        {
            var path = _settings.ProfileSyncPath;
            if (string.IsNullOrWhiteSpace(path)) { LastMessage = "Zentrale Richtlinie ist aus."; return; }
            if (!_isBusiness()) { LastMessage = "Die zentrale Richtlinie ist eine Business-Funktion."; return; }
            LoadedProfile loaded;
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists) throw new ProfileException("Profil nicht gefunden: " + path);
                if (file.Length > 1048576) throw new ProfileException("Die Profildatei ist zu groß.");
                loaded = _profiles.Load(File.ReadAllText(path), _settings.TrustedKeys);
            }
            catch (Exception ex) when (ex is ProfileException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Refuse(ex.Message, path);
                return;
            }
            var name = loaded.Payload.Meta.Name;
            if (loaded.Status != SignatureStatus.Valid)
            {
                Refuse($"„{name}“ nicht übernommen: nur signierte Profile vertrauenswürdiger Aussteller sind erlaubt.", path);
                return;
            }
            if (_profiles.Diff(loaded, _settings, _getPolicy()).Count == 0)
            {
                LastMessage = $"Abgeglichen {DateTime.Now:dd.MM.yyyy HH:mm}: „{name}“ ist bereits übernommen.";
                return;
            }
            var policy = _getPolicy();
            var changed = _profiles.Apply(loaded, _settings, ref policy);
            _settings.AppliedProfile!.Source = path;
            _settings.Save();
            _setPolicy(policy);
            _events.Write(EventLevel.Info, "Richtlinie",
                $"Zentrale Richtlinie: Profil „{name}“ übernommen ({changed} Änderung(en)).", _settings.AppliedProfile.Signature);
            LastMessage = $"Abgeglichen {DateTime.Now:dd.MM.yyyy HH:mm}: „{name}“ übernommen ({changed} Änderung(en)).";
            _afterApply();
        }
    }

    // Logged once per new reason, so an unreachable share does not fill the log at every interval.
    private void Refuse(string reason, string path)
    {
        var message = "Zentrale Richtlinie: " + reason.Split('\n')[0];
        if (message != LastMessage) _events.Write(EventLevel.Warning, "Richtlinie", message, path);
        LastMessage = message;
    }

    public void Dispose()
    {
        lock (_timerLock)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
