/*
 * Checks a file's embedded Authenticode signature with WinVerifyTrust and returns false outside
 * Windows. Verify copies the file description into unmanaged memory, points the trust data at it
 * and counts only a zero result as valid, so any nonzero result reads as invalid.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SecManager.Core.Engine;

/// <summary>Prüft die eingebettete Herstellersignatur (Authenticode) einer Datei mit WinVerifyTrust.</summary>
internal static class Authenticode
{
    internal static bool IsValid(string path) => OperatingSystem.IsWindows() && Verify(path);

    [SupportedOSPlatform("windows")]
    static bool Verify(string path)
    {
        var file = new FileData { Size = Marshal.SizeOf<FileData>(), Path = path };
        IntPtr pFile = Marshal.AllocHGlobal(file.Size);
        // StructureToPtr allocates a native copy of the path string, which DestroyStructure
        // releases in the finally block before the block itself is freed.
        Marshal.StructureToPtr(file, pFile, false);
        try
        {
            // No UI, no revocation check, no network retrieval.
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = pFile, ProviderFlags = 0x1000 };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<FileData>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

    /// <summary>
    /// Fields must stay in the native order because the structures are marshalled by position; each
    /// Size is set to the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileData
    {
        public int Size;
        public string Path;
        public IntPtr Handle, KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public int Size;
        public IntPtr PolicyData, SipData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr State, UrlReference;
        public int ProviderFlags, UiContext;
        public IntPtr SignatureSettings;
    }
}
