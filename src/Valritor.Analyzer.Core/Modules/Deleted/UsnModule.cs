/*
 * Reads the NTFS change journal of the volume named in ctx.Package.Usn and fills that object with
 * the journal's maximum size, the time of its oldest record and a capped list of deletions and
 * renames made since boot. Collect first queries the journal for its id and USN range. It then
 * pages through records in 64 KiB chunks, starting at the first USN and stopping at the next-USN
 * value seen at query time. Each kept record's parent folder is turned into a full path by PathOf,
 * cached per parent reference. Failures are reported through ctx.Error under the stage name.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Deleted;

/// <summary>
/// USN Journal di C:: dimensione, record più vecchio e, dall'avvio del PC, cancellazioni e
/// rinomine con il percorso completo. Serve l'amministratore.
/// </summary>
public sealed class UsnModule : IScanModule
{
    public string Name => "Deleted files";

    private const uint FSCTL_QUERY_USN_JOURNAL = 0x000900f4;
    private const uint FSCTL_READ_USN_JOURNAL = 0x000900bb;
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_SHARE_ALL = 0x7;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint USN_REASON_FILE_DELETE = 0x00000200;
    private const uint USN_REASON_RENAME_OLD_NAME = 0x00001000;
    private const uint USN_REASON_RENAME_NEW_NAME = 0x00002000;
    private const uint USN_REASON_CLOSE = 0x80000000;
    /// <summary>Tetto dei record riportati: un journal può contenerne milioni.</summary>
    private const int MaxEntries = 50_000;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error put the Win32 code into the error messages after
    /// a failed call.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle OpenFileById(SafeFileHandle volume, byte[] fileId, uint access, uint share, IntPtr security, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder path, uint size, uint flags);

    public void Collect(ScanContext ctx)
    {
        var usn = ctx.Package.Usn;
        try
        {
            using var volume = CreateFile(@"\\.\" + usn.Volume, GENERIC_READ, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (volume.IsInvalid) { ctx.Error(Name, $"volume {usn.Volume} non apribile ({Marshal.GetLastWin32Error()})"); return; }

            // USN_JOURNAL_DATA_V0: id, FirstUsn, NextUsn, LowestValidUsn, MaxUsn, MaximumSize, AllocationDelta.
            var journal = new byte[56];
            // Only the 56-byte output is needed; the query takes no input.
            if (!DeviceIoControl(volume, FSCTL_QUERY_USN_JOURNAL, null, 0, journal, journal.Length, out _, IntPtr.Zero))
            { ctx.Error(Name, $"journal di {usn.Volume} non leggibile ({Marshal.GetLastWin32Error()})"); return; }
            // Id at 0, NextUsn at 16 and MaximumSize at 40; FirstUsn at 8 becomes the starting USN
            // of the read below.
            var id = BitConverter.ToUInt64(journal, 0);
            var next = BitConverter.ToInt64(journal, 16);
            usn.MaximumSize = BitConverter.ToInt64(journal, 40);

            // Maps a parent reference to its folder path; a null result is stored too, so a folder
            // that no longer exists is looked up only once.
            var parents = new Dictionary<ulong, string?>();
            // READ_USN_JOURNAL_DATA_V0: StartUsn, ReasonMask, ReturnOnlyOnClose, Timeout, BytesToWaitFor, UsnJournalID.
            var read = new byte[40];
            BitConverter.TryWriteBytes(read.AsSpan(0), BitConverter.ToInt64(journal, 8));
            // A reason mask with every bit set returns records of all reasons, and the loop does
            // the filtering. ReturnOnlyOnClose, Timeout and BytesToWaitFor stay zero.
            BitConverter.TryWriteBytes(read.AsSpan(8), uint.MaxValue);
            BitConverter.TryWriteBytes(read.AsSpan(32), id);
            var buf = new byte[1 << 16];
            // More than 8 bytes means at least one record follows the resume USN; exactly 8 means
            // nothing is left to read.
            while (DeviceIoControl(volume, FSCTL_READ_USN_JOURNAL, read, read.Length, buf, buf.Length, out var got, IntPtr.Zero) && got > 8)
            {
                // I primi 8 byte sono l'USN da cui riprendere; seguono i record USN_RECORD_V2.
                for (int off = 8; off + 60 <= got;)
                {
                    var length = BitConverter.ToInt32(buf, off);
                    // A zero or negative length would leave off unchanged, so the rest of the
                    // chunk is dropped instead of looping forever.
                    if (length <= 0) break;
                    var time = DateTime.FromFileTimeUtc(BitConverter.ToInt64(buf, off + 32));
                    // Set from the first record read, before any boot-time filter, so it holds the
                    // oldest record still in the journal.
                    usn.OldestRecordUtc ??= time;
                    var reason = BitConverter.ToUInt32(buf, off + 40);
                    // Ogni modifica scrive più record, con i motivi che si sommano: si tiene la
                    // cancellazione alla chiusura, il vecchio nome e il nuovo nome prima della chiusura.
                    var action = (reason & USN_REASON_FILE_DELETE) != 0 ? ((reason & USN_REASON_CLOSE) != 0 ? "Delete" : null)
                               : (reason & USN_REASON_RENAME_OLD_NAME) != 0 ? "RenameOld"
                               : (reason & USN_REASON_RENAME_NEW_NAME) != 0 && (reason & USN_REASON_CLOSE) == 0 ? "RenameNew" : null;
                    // With reason 0x80000200 (delete plus close), action is Delete; delete alone
                    // gives null; new name plus close gives null. Records past MaxEntries are
                    // still walked so off and the resume USN keep advancing.
                    if (action != null && time >= ctx.BootTimeUtc && usn.Entries.Count < MaxEntries)
                    {
                        // The name is UTF-16 at the record-relative offset stored at 58, with its
                        // length in bytes at 56.
                        var name = Encoding.Unicode.GetString(buf, off + BitConverter.ToUInt16(buf, off + 58), BitConverter.ToUInt16(buf, off + 56));
                        var parent = BitConverter.ToUInt64(buf, off + 16);
                        if (!parents.TryGetValue(parent, out var dir)) parents[parent] = dir = PathOf(volume, parent);
                        // When the parent folder can't be resolved, only the bare file name is
                        // stored.
                        usn.Entries.Add(new UsnEntry { Action = action, TimeUtc = time, Path = dir is null ? name : Path.Combine(dir, name) });
                    }
                    off += length;
                }
                var resume = BitConverter.ToInt64(buf, 0);
                // Stopping at the NextUsn from the query keeps the read bounded while new records
                // keep arriving.
                if (resume >= next) break;
                BitConverter.TryWriteBytes(read.AsSpan(0), resume);
            }
            // Set once paging ends, even when it ended because a later control call failed.
            usn.Read = true;
        }
        catch (Exception ex) { ctx.Error(Name, "USN Journal: " + ex.Message); }
    }

    /// <summary>Percorso della cartella con quel numero di riferimento, null se non esiste più.</summary>
    private static string? PathOf(SafeFileHandle volume, ulong reference)
    {
        // FILE_ID_DESCRIPTOR: dimensione, tipo (0 = FileIdType), id a 64 bit in un'unione di 16 byte.
        var descriptor = new byte[24];
        // Size 24 at offset 0; the type field at 4 stays zero from the new array, which selects a
        // 64-bit file id.
        BitConverter.TryWriteBytes(descriptor.AsSpan(0), 24);
        BitConverter.TryWriteBytes(descriptor.AsSpan(8), reference);
        // No access rights are requested; FILE_FLAG_BACKUP_SEMANTICS lets the handle open a
        // directory.
        using var h = OpenFileById(volume, descriptor, 0, FILE_SHARE_ALL, IntPtr.Zero, FILE_FLAG_BACKUP_SEMANTICS);
        if (h.IsInvalid) return null;
        var sb = new StringBuilder(1024);
        var n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
        // A result at or above the capacity is the length a longer path would need, so such a path
        // is dropped as null.
        if (n == 0 || n >= sb.Capacity) return null;
        // Il risultato ha la forma \\?\C:\cartella.
        var path = sb.ToString();
        return path.StartsWith(@"\\?\") ? path[4..] : path;
    }
}
