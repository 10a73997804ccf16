/*
 * Holds two independent native helpers. DeviceToDos rewrites NT device paths into drive-letter
 * paths using a map built once from QueryDosDevice. IsSigned asks WinVerifyTrust about a signature
 * embedded in the file, and if that does not return 0 it tries IsCatalogSigned. That method hashes
 * the file, finds a system catalog holding the hash and verifies the file against that catalog.
 * Structures that WinVerifyTrust receives by pointer are copied into unmanaged memory and freed in
 * finally blocks.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Valritor.Analyzer.Core.Native;

/// <summary>P/Invoke Win32 per QueryDosDevice e WinVerifyTrust.</summary>
internal static class NativeMethods
{
    // QueryDosDeviceW: \Device\HarddiskVolumeX\... → C:\...
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(string lpDeviceName, char[] lpTargetPath, uint ucchMax);

    /// <summary>
    /// The map is built on the first device path and never rebuilt, so drives attached later are
    /// not translated.
    /// </summary>
    private static Dictionary<string, string>? _devices;

    public static string DeviceToDos(string path)
    {
        // Paths that are not device paths are returned unchanged, and the map is not built for
        // them.
        if (!path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return path;
        if (_devices == null)
        {
            _devices = new(StringComparer.OrdinalIgnoreCase);
            foreach (var d in DriveInfo.GetDrives())
            {
                // "C:\" becomes "C:", because QueryDosDevice expects a device name without a
                // trailing backslash.
                var letter = d.Name.TrimEnd('\\');
                var buf = new char[1024];
                // The buffer may hold several null-terminated targets, and only the first is kept
                // as the key, for example "\Device\HarddiskVolume3" mapped to "C:".
                if (QueryDosDevice(letter, buf, (uint)buf.Length) > 0)
                    _devices[new string(buf).Split('\0')[0]] = letter;
            }
        }
        // Requiring a backslash after the device name keeps HarddiskVolume1 from matching a
        // HarddiskVolume10 path. For example, "\Device\HarddiskVolume3\Windows\a.exe" becomes
        // "C:\Windows\a.exe".
        foreach (var (dev, dos) in _devices)
            if (path.StartsWith(dev + @"\", StringComparison.OrdinalIgnoreCase))
                return dos + path[dev.Length..];
        return path;
    }

    // WinVerifyTrust: verifica firma catalogata/embedded
    private static readonly Guid WintrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustFileInfo
    {
        /// <summary>
        /// The size comes from the marshalled layout, so field order and types here must match the
        /// native structure.
        /// </summary>
        public uint cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>();
        public string pcwszFilePath;
        public IntPtr hFile = IntPtr.Zero;
        public IntPtr pgKnownSubject = IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    private sealed class WinTrustData
    {
        public uint cbStruct = (uint)Marshal.SizeOf<WinTrustData>();
        public IntPtr pPolicyCallbackData = IntPtr.Zero;
        public IntPtr pSIPClientData = IntPtr.Zero;
        public uint dwUIChoice = 2; // WTD_UI_NONE
        public uint fdwRevocationChecks = 0;
        public uint dwUnionChoice = 1; // WTD_CHOICE_FILE
        public IntPtr pFile;
        public uint dwStateAction = 0;
        public IntPtr hWVTStateData = IntPtr.Zero;
        public IntPtr pwszURLReference = IntPtr.Zero;
        public uint dwProvFlags = 0x00001000; // WTD_REVOCATION_CHECK_NONE
        public uint dwUIContext = 0;
        public IntPtr pSignatureSettings = IntPtr.Zero;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

    // Cataloghi di sistema: i file di Windows sono firmati nei .cat, non nel file stesso.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustCatalogInfo
    {
        public uint cbStruct = (uint)Marshal.SizeOf<WinTrustCatalogInfo>();
        public uint dwCatalogVersion = 0;
        public string? pcwszCatalogFilePath;
        public string? pcwszMemberTag;
        public string? pcwszMemberFilePath;
        public IntPtr hMemberFile = IntPtr.Zero;
        public IntPtr pbCalculatedFileHash = IntPtr.Zero;
        public uint cbCalculatedFileHash = 0;
        public IntPtr pcCatalogContext = IntPtr.Zero;
        /// <summary>
        /// This is set to the context acquired in IsCatalogSigned, which stays open until after the
        /// verification call.
        /// </summary>
        public IntPtr hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CatalogInfo
    {
        public uint cbStruct;
        /// <summary>
        /// The catalog path is marshalled inline as a fixed 260-character buffer, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem, string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, SafeFileHandle hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

    [DllImport("wintrust.dll")]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CatalogInfo psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

    /// <summary>Ritorna null se impossibile verificare. true = signed; false = unsigned/invalid/expired.</summary>
    public static bool? IsSigned(string path)
    {
        try
        {
            var fi = new WinTrustFileInfo { pcwszFilePath = path };
            // WinTrustData carries only the address of the file info, so the structure is copied
            // into memory that stays fixed during the call.
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(fi, ptr, false);
                var data = new WinTrustData { pFile = ptr };
                // The call receives the same WinTrustData defaults used below, except for the
                // union choice and pointer.
                var ret = WinVerifyTrust(new IntPtr(-1),
                    WintrustActionGenericVerifyV2, data);
                // Any nonzero HRESULT, including "no signature", falls back to the system catalogs
                // and maps to false when no catalog signs the file; null is reserved for
                // exceptions thrown here.
                return ret == 0 || IsCatalogSigned(path); // 0 = S_OK, firma valida
            }
            finally
            {
                // DestroyStructure releases the native copy of pcwszFilePath and must run before
                // FreeHGlobal frees the block that points to it.
                Marshal.DestroyStructure<WinTrustFileInfo>(ptr);
                Marshal.FreeHGlobal(ptr);
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Firma da catalogo: cerca l'hash SHA-256 del file nei cataloghi di sistema e verifica con
    /// WinVerifyTrust il catalogo che lo contiene.
    /// </summary>
    private static bool IsCatalogSigned(string path)
    {
        // A failure to get a SHA-256 catalog context counts as unsigned (false), not as unknown.
        if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)) return false;
        var catalog = IntPtr.Zero;
        var ptr = IntPtr.Zero;
        try
        {
            // size goes in as the buffer capacity and comes back as the real hash length, for
            // example 32 bytes for SHA-256; later steps use only that many bytes.
            var hash = new byte[64];
            var size = (uint)hash.Length;
            // Broad sharing lets files that are open elsewhere still be hashed. If opening fails,
            // the exception reaches IsSigned's catch, which returns null.
            using (var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                if (!CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, hash, 0)) return false;
            // Passing IntPtr.Zero as the previous context returns only the first catalog that
            // lists the hash, and only that catalog is checked.
            catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, IntPtr.Zero);
            var info = new CatalogInfo { cbStruct = (uint)Marshal.SizeOf<CatalogInfo>() };
            if (catalog == IntPtr.Zero || !CryptCATCatalogInfoFromContext(catalog, ref info, 0)) return false;
            var member = new WinTrustCatalogInfo
            {
                pcwszCatalogFilePath = info.wszCatalogFile,
                // The catalog lists its members by the upper-case hex of their hash.
                pcwszMemberTag = Convert.ToHexString(hash, 0, (int)size),
                pcwszMemberFilePath = path,
                hCatAdmin = admin,
            };
            // ptr is declared outside the try so that the finally block can free it on every
            // return path.
            ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustCatalogInfo>());
            Marshal.StructureToPtr(member, ptr, false);
            // pFile is the union's pointer; 2 = WTD_CHOICE_CATALOG.
            return WinVerifyTrust(new IntPtr(-1), WintrustActionGenericVerifyV2, new WinTrustData { dwUnionChoice = 2, pFile = ptr }) == 0;
        }
        finally
        {
            if (ptr != IntPtr.Zero)
            {
                Marshal.DestroyStructure<WinTrustCatalogInfo>(ptr);
                Marshal.FreeHGlobal(ptr);
            }
            // The catalog context is released before the admin context it came from.
            if (catalog != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
            CryptCATAdminReleaseContext(admin, 0);
        }
    }
}
