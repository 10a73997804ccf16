using System.Text;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Deleted;

/// <summary>
/// Il Cestino di ogni disco fisso: per ogni file $I il percorso originale, la dimensione, l'ora di
/// cancellazione e se il contenuto ($R) c'è ancora.
/// </summary>
public sealed class RecycleBinModule : IScanModule
{
    public string Name => "Deleted files";

    public void Collect(ScanContext ctx)
    {
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            var bin = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
            try
            {
                if (!Directory.Exists(bin)) continue;
                foreach (var sid in Directory.EnumerateDirectories(bin))
                    foreach (var info in Directory.EnumerateFiles(sid, "$I*"))
                    {
                        var e = Read(File.ReadAllBytes(info));
                        if (e is null) continue;
                        e.Sid = Path.GetFileName(sid);
                        // $IABC123.exe descrive $RABC123.exe, che può essere anche una cartella.
                        var content = Path.Combine(sid, "$R" + Path.GetFileName(info)[2..]);
                        e.ContentPresent = File.Exists(content) || Directory.Exists(content);
                        ctx.Package.RecycleBin.Add(e);
                    }
            }
            catch (Exception ex) { ctx.Error(Name, $"cestino {drive.Name}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Intestazione di 24 byte: versione, dimensione, FILETIME della cancellazione. La versione 1
    /// (fino a Windows 8.1) porta poi il percorso in 260 caratteri UTF-16; la 2 (Windows 10) la sua
    /// lunghezza in caratteri e il percorso.
    /// </summary>
    private static RecycleEntry? Read(byte[] d)
    {
        if (d.Length < 28) return null;
        var version = BitConverter.ToInt64(d, 0);
        string path;
        if (version == 1) path = Encoding.Unicode.GetString(d, 24, Math.Min(520, d.Length - 24));
        else if (version == 2) path = Encoding.Unicode.GetString(d, 28, Math.Min(BitConverter.ToInt32(d, 24) * 2, d.Length - 28));
        else return null;
        return new RecycleEntry
        {
            OriginalPath = path.TrimEnd('\0').Split('\0')[0],
            Size = BitConverter.ToInt64(d, 8),
            DeletedUtc = DateTime.FromFileTimeUtc(BitConverter.ToInt64(d, 16)),
        };
    }
}
