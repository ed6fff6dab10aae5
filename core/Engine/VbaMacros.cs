using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SecManager.Core.Engine;

/// <summary>Findet und entpackt VBA-Quelltext in OLE2-Dateien (vbaProject.bin in docm/xlsm, alte .doc/.xls).</summary>
internal static class VbaMacros
{
    internal static bool IsOle2(byte[] d) => d.Length >= 512 && BinaryPrimitives.ReadUInt64LittleEndian(d) == 0xE11AB1A1E011CFD0;

    /// <summary>Quelltext aller gefundenen Module oder null.</summary>
    internal static string? Source(byte[] d)
    {
        // Every module's source is an MS-OVBA container that starts with "Attribute VB_Name": signature byte 1, a chunk
        // header with signature bits 011, a flag byte 0 and the literal "Attribut". The containers are found by that
        // start rather than through the OLE2 directory; a module spread over non-adjacent sectors is read up to the break.
        var text = new StringBuilder();
        for (int i = 3; (i = d.AsSpan(i).IndexOf("\0Attribut"u8) is var k and >= 0 ? i + k : -1) >= 3; i++)
            if (d[i - 3] == 1 && (d[i - 1] & 0xF0) == 0xB0)
                text.AppendLine(Decompress(d, i - 3));
        return text.Length > 0 ? text.ToString() : null;
    }

    /// <summary>MS-OVBA-Entpackung bis zum ersten ungültigen Block.</summary>
    static string Decompress(byte[] src, int start)
    {
        var o = new List<byte>();
        for (int p = start + 1; p + 2 <= src.Length;)
        {
            int head = BinaryPrimitives.ReadUInt16LittleEndian(src.AsSpan(p)), end = Math.Min(p + (head & 0xFFF) + 3, src.Length), chunk = o.Count;
            if ((head & 0xF000) != 0xB000) break; // source chunks are compressed; anything else is past the container
            p += 2;
            for (int flags = 0, b = 8; p < end;)
            {
                if (b == 8) (flags, b) = (src[p++], 0);
                else if ((flags >> b++ & 1) == 0) o.Add(src[p++]);
                else
                {
                    // The split between offset and length bits depends on how much of the chunk is decoded.
                    int done = o.Count - chunk, bits = Math.Max(4, 32 - BitOperations.LeadingZeroCount((uint)Math.Max(done - 1, 0)));
                    int token = p + 2 <= end ? BinaryPrimitives.ReadUInt16LittleEndian(src.AsSpan(p)) : -1, back = (token >> (16 - bits)) + 1;
                    if (token < 0 || back > done) return Text(o);
                    p += 2;
                    for (int n = (token & (0xFFFF >> bits)) + 3; n > 0; n--) o.Add(o[^back]);
                }
            }
            p = end;
        }
        return Text(o);
    }

    static string Text(List<byte> o) => Encoding.Latin1.GetString([.. o.TakeWhile(c => c is >= 32 or 9 or 10 or 13)]);
}
