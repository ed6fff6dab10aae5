/*
 * Reads just enough of a PE header from an in-memory file to give the scanner its section table,
 * the file offset of the entry point and whether a certificate table is present. Parse returns
 * null when the DOS or PE signature is missing or the headers do not fit in the data.
 */
using System.Buffers.Binary;

namespace SecManager.Core.Engine;

internal sealed record PeSection(int Raw, int RawSize, uint Va, uint Flags);

/// <summary>Kopf einer Windows-Programmdatei (PE): Abschnitte, Einsprungpunkt, Signaturtabelle.</summary>
internal sealed record PeFile(IReadOnlyList<PeSection> Sections, int EntryOffset, bool HasCertificate)
{
    static uint U(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt32LittleEndian(d[at..]);

    internal static PeFile? Parse(ReadOnlySpan<byte> d)
    {
        if (d.Length < 64 || d[0] != 'M' || d[1] != 'Z') return null;
        int pe = (int)U(d, 0x3C);
        // pe is the offset stored at 0x3C; the bound keeps the 24-byte signature and file header
        // inside the data before the signature is compared.
        if (pe < 0 || pe > d.Length - 24 || U(d, pe) != 0x4550) return null;
        int count = (ushort)U(d, pe + 6);
        int opt = pe + 24, optSize = (ushort)U(d, pe + 20);
        if (opt + optSize > d.Length || optSize < 96) return null;
        bool plus = (ushort)U(d, opt) == 0x20B;
        uint ep = U(d, opt + 16);
        // Data directory 4 is the certificate table (Authenticode), given as file offset and size.
        int dirs = opt + (plus ? 112 : 96), dirCount = dirs <= opt + optSize ? (int)U(d, dirs - 4) : 0;
        // Each directory entry is 8 bytes with the size after the offset, so dirs + 36 is the size
        // of entry 4; any nonzero size counts as a certificate.
        bool cert = dirCount > 4 && dirs + 40 <= opt + optSize && U(d, dirs + 36) > 0;
        var sections = new List<PeSection>();
        for (int i = 0, s = opt + optSize; i < count && s + 40 <= d.Length; i++, s += 40)
        {
            int raw = (int)U(d, s + 20), size = (int)U(d, s + 16);
            if (raw < 0 || size < 0 || raw > d.Length) raw = size = 0;
            // RawSize is clipped to the bytes left, e.g. Raw 1000 and size 4096 in a 2048-byte
            // file give 1048.
            sections.Add(new(raw, Math.Min(size, d.Length - raw), U(d, s + 12), U(d, s + 36)));
        }
        // The entry point is a virtual address; the first section whose range (sized by RawSize)
        // holds it converts it, e.g. ep 0x1010 in a section at Va 0x1000, Raw 0x400 gives offset
        // 0x410, and -1 when none does.
        var hit = sections.FirstOrDefault(s => ep >= s.Va && ep - s.Va < (uint)s.RawSize);
        return new(sections, hit == null ? -1 : hit.Raw + (int)(ep - hit.Va), cert);
    }
}
