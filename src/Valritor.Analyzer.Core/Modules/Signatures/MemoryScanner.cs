using System.Runtime.InteropServices;

namespace Valritor.Analyzer.Core.Modules.Signatures;

/// <summary>
/// Access to the memory of the javaw.exe process that is running Minecraft: the string
/// of a mod cleaned from disk, a known client's class name, or a private region carrying
/// executable code, which an injected library (native or java) must have.
/// </summary>
public static class MemoryScanner
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualQueryEx(Microsoft.Win32.SafeHandles.SafeProcessHandle h, IntPtr address, out MemoryBasicInformation info, IntPtr length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(Microsoft.Win32.SafeHandles.SafeProcessHandle h, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);

    /// <summary>
    /// Both rights are needed: query for VirtualQueryEx, VM read for ReadProcessMemory.
    /// </summary>
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint MEM_COMMIT = 0x1000;
    private const uint MEM_PRIVATE = 0x20000;
    private const uint PAGE_GUARD = 0x100;
    private const uint PAGE_NOACCESS = 0x01;
    /// <summary>
    /// Covers the execute, execute-read, execute-read-write and execute-write-copy bits.
    /// </summary>
    private const uint EXEC_MASK = 0xF0; // PAGE_EXECUTE_*
    /// <summary>
    /// Regions above 64 MB are skipped for signature matching but still checked for a PE header.
    /// </summary>
    private const long MaxRegion = 64L << 20;
    /// <summary>
    /// Signature reading stops after 2 GB in total; the region walk and header checks continue
    /// until the time budget.
    /// </summary>
    private const long MaxTotal = 2L << 30;
    // A running client easily holds gigabytes of private memory; a partial sweep
    // is better than an open-ended read.
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(40);

    /// <summary>
    /// error is set when the process cannot be opened or the time budget ran out; the hits found so
    /// far are still returned.
    /// </summary>
    public static List<string> Scan(int pid, out string? error)
    {
        error = null;
        var hits = new List<string>();
        using var h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
        if (h.IsInvalid)
        {
            error = $"memoria di PID {pid} non leggibile ({Marshal.GetLastWin32Error()})";
            return hits;
        }
        var sigs = Signatures.Instance;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long total = 0;
        var addr = IntPtr.Zero;
        int mbiSize = Marshal.SizeOf<MemoryBasicInformation>();
        // One page is enough for the DOS header and a PE header whose offset lies inside it.
        byte[] head = new byte[4096];
        byte[]? buf = null;
        while (sw.Elapsed < Budget && VirtualQueryEx(h, addr, out var mbi, mbiSize) != IntPtr.Zero)
        {
            long size = mbi.RegionSize.ToInt64();
            // A zero region size would make the walk stall on the same address.
            if (size <= 0) break;
            if (mbi.State == MEM_COMMIT && mbi.Type == MEM_PRIVATE && (mbi.Protect & PAGE_GUARD) == 0 && (mbi.Protect & 0xFF) != PAGE_NOACCESS)
            {
                // A private header at the base of an executable region with no backing
                // file: the shape a manually mapped library leaves behind.
                if ((mbi.Protect & EXEC_MASK) != 0 || mbi.BaseAddress == mbi.AllocationBase)
                {
                    // At least 0x200 bytes must be read before the header fields are trusted.
                    if (ReadProcessMemory(h, mbi.BaseAddress, head, head.Length, out var got) && got.ToInt64() >= 0x200
                        && head[0] == 'M' && head[1] == 'Z')
                    {
                        int lfanew = BitConverter.ToInt32(head, 0x3c);
                        // The bound keeps all four "PE\0\0" bytes inside the 4096-byte header
                        // buffer.
                        if (lfanew > 0 && lfanew < head.Length - 4 && head[lfanew] == 'P' && head[lfanew + 1] == 'E' && head[lfanew + 2] == 0 && head[lfanew + 3] == 0)
                            hits.Add($"manualmap:0x{mbi.BaseAddress.ToInt64():X} ({size / 1024} KB, protezione 0x{mbi.Protect:X})");
                    }
                }
                if (size <= MaxRegion && total < MaxTotal)
                {
                    // The buffer only grows, at least 1 MB, so it is reused across smaller
                    // regions.
                    if (buf == null || buf.Length < size) buf = new byte[Math.Max(size, 1 << 20)];
                    if (ReadProcessMemory(h, mbi.BaseAddress, buf, (IntPtr)size, out var read) && read.ToInt64() > 0)
                    {
                        total += read.ToInt64();
                        // Loader/mod/client signatures only—the generic hack strings
                        // match unrelated launcher and dependency data.
                        foreach (var s in sigs.Match(sigs.Memory, buf.AsSpan(0, (int)read.ToInt64())))
                            if (!hits.Contains("sig:" + s)) hits.Add("sig:" + s);
                    }
                }
            }
            // Advance past this region; a non-increasing address ends the walk to avoid looping
            // forever.
            long next = mbi.BaseAddress.ToInt64() + size;
            if (next <= addr.ToInt64()) break;
            addr = (IntPtr)next;
        }
        if (sw.Elapsed >= Budget) error = $"memoria di PID {pid}: lettura interrotta per tempo";
        return hits;
    }

    /// <summary>
    /// Field order and widths must match the native MEMORY_BASIC_INFORMATION; PartitionId fills the
    /// slot that padding would take.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public IntPtr BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public IntPtr RegionSize;
        public uint State, Protect, Type;
    }
}
