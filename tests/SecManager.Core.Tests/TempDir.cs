/*
 * Gives each test its own random folder under the system temp path and removes it on Dispose.
 */
namespace SecManager.Core.Tests;

/// <summary>Ein frischer Datenordner je Test, danach gelöscht.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "secm-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Cleanup errors are ignored, so a folder that cannot be deleted never fails a test.
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
