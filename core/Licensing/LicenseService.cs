namespace SecManager.Core.Licensing;

public enum Edition { Free, Pro, Business }

/// <summary>Kennung der geltenden Lizenz.</summary>
public sealed record LicenseState(string Id);

/// <summary>Lizenz: offline geprüftes, signiertes Lizenz-Token (license.json).</summary>
public sealed class LicenseService
{
    public LicenseService(string path) => throw new NotImplementedException("Licensing");

    public event Action? Changed;
    public Edition Edition => throw new NotImplementedException("Licensing");
    public bool IsPro => throw new NotImplementedException("Licensing");
    public bool IsBusiness => throw new NotImplementedException("Licensing");
    public string Customer => throw new NotImplementedException("Licensing");
    public string Expires => throw new NotImplementedException("Licensing");
    public LicenseState State => throw new NotImplementedException("Licensing");
    public string? Token => throw new NotImplementedException("Licensing");
    public string LastError => throw new NotImplementedException("Licensing");
    public string DeviceIdentifier => throw new NotImplementedException("Licensing");

    public (bool Ok, string Message) Activate(string text) => throw new NotImplementedException("Licensing");
    public void Remove() => throw new NotImplementedException("Licensing");
}
