/*
 * Computes an import hash from raw PE bytes. The code checks the MZ and PE signatures, then uses
 * the optional-header magic to choose PE32 or PE32+ offsets. It reads the section table so the
 * local `Off` can turn RVAs into file offsets. It then walks the import descriptors and their
 * thunk arrays to build a "dll.func" list. Malformed input, out-of-range reads and files with no
 * imports all yield null.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valritor.Analyzer.Core.Modules.Signatures;

/// <summary>
/// Reads just enough of a PE32/PE32+ file to compute its import hash: a compiler, packer
/// or cheat framework leaves a far more stable fingerprint here than in section names
/// (which many tools rename freely).
/// </summary>
public static class PeTools
{
    /// <summary>
    /// Standard imphash: MD5 of the lower-cased "dll.func" list in import-table order,
    /// with ".dll"/".ocx"/".sys" stripped and ordinal imports written as ord&lt;N&gt;.
    /// </summary>
    public static string? Imphash(byte[] b)
    {
        try
        {
            if (b.Length < 64 || b[0] != 'M' || b[1] != 'Z') return null;
            int pe = BitConverter.ToInt32(b, 0x3c);
            // `0x00004550` is the "PE\0\0" signature read little-endian; `pe + 24` ensures the
            // file header fits inside the buffer.
            if (pe <= 0 || pe + 24 > b.Length || BitConverter.ToUInt32(b, pe) != 0x00004550) return null;
            int sectionCount = BitConverter.ToUInt16(b, pe + 6), optSize = BitConverter.ToUInt16(b, pe + 20);
            int optOff = pe + 24;
            bool pe32p = BitConverter.ToUInt16(b, optOff) == 0x20b;
            // Data directories begin at 96 bytes into the optional header for PE32 and 112 for
            // PE32+; the import directory is the second entry, hence +8.
            int dirOff = optOff + (pe32p ? 112 : 96); // first data directory = export table
            uint importRva = BitConverter.ToUInt32(b, dirOff + 8);
            if (importRva == 0) return null;
            var secs = new List<(uint va, uint vsize, uint raw, uint rsize)>();
            // Example: for a section with va 0x1000 and raw 0x400, rva 0x1234 maps to 0x634. An
            // RVA in no section gives -1, which ends the loops that use it.
            long Off(uint rva)
            {
                foreach (var (va, vsize, raw, rsize) in secs)
                    if (rva >= va && rva < va + Math.Max(vsize, rsize)) return rva - va + raw;
                return -1;
            }
            int secOff = optOff + optSize;
            for (int i = 0; i < sectionCount; i++)
            {
                // Each section header is 40 bytes, with virtual size at +8, virtual address at
                // +12, raw size at +16 and raw pointer at +20.
                int p = secOff + i * 40;
                secs.Add((BitConverter.ToUInt32(b, p + 12), BitConverter.ToUInt32(b, p + 8),
                          BitConverter.ToUInt32(b, p + 20), BitConverter.ToUInt32(b, p + 16)));
            }
            var entries = new List<string>();
            long off = Off(importRva);
            // Import descriptors are 20 bytes each; the caps of 512 descriptors and 4096 thunks
            // bound the loops on malformed files.
            for (int n = 0; off >= 0 && off + 20 <= b.Length && n < 512; n++, off += 20)
            {
                uint oft = BitConverter.ToUInt32(b, (int)off), nameRva = BitConverter.ToUInt32(b, (int)off + 12),
                     firstThunk = BitConverter.ToUInt32(b, (int)off + 16);
                if (nameRva == 0) break;
                string dll = Name(b, Off(nameRva)).ToLowerInvariant();
                foreach (var ext in new[] { ".dll", ".ocx", ".sys" }) if (dll.EndsWith(ext)) { dll = dll[..^4]; break; }
                // OriginalFirstThunk is preferred; FirstThunk is used when it is zero.
                long t = Off(oft != 0 ? oft : firstThunk);
                for (int i = 0; t >= 0 && t + (pe32p ? 8 : 4) <= b.Length && i < 4096; i++)
                {
                    ulong thunk = pe32p ? BitConverter.ToUInt64(b, (int)t) : BitConverter.ToUInt32(b, (int)t);
                    if (thunk == 0) break;
                    // A set top bit marks an import by ordinal, e.g. 0x80000010 gives "ord16".
                    // Otherwise the value is the RVA of a hint/name entry, whose name starts 2
                    // bytes after the hint.
                    string fn = (pe32p ? (thunk & 0x8000000000000000) != 0 : (thunk & 0x80000000) != 0)
                        ? "ord" + (thunk & 0xFFFF) : Name(b, Off((uint)(thunk & 0x7FFFFFFF)) is >= 0 and var h ? h + 2 : -1);
                    entries.Add(dll + "." + fn.ToLowerInvariant());
                    t += pe32p ? 8 : 4;
                }
            }
            if (entries.Count == 0) return null;
            var data = Encoding.ASCII.GetBytes(string.Join(",", entries));
            return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
        }
        catch { return null; }
    }

    private static string Name(byte[] b, long o)
    {
        // An offset outside the buffer gives "", so the entry becomes "dll."; a name with no
        // terminating NUL runs to the end of the buffer.
        if (o < 0 || o >= b.Length) return "";
        int end = Array.IndexOf(b, (byte)0, (int)o);
        return Encoding.Latin1.GetString(b, (int)o, (end < 0 ? b.Length : end) - (int)o);
    }
}
