using System.Globalization;
using System.Text;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Deleted;

/// <summary>
/// I programmi avviati da Explorer secondo il Program Compatibility Assistant (Windows 11):
/// PcaAppLaunchDic.txt, una riga "percorso|aaaa-mm-gg hh:mm:ss.fff" (UTC) per programma.
/// </summary>
public sealed class PcaModule : IScanModule
{
    public string Name => "Deleted files";

    public void Collect(ScanContext ctx)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "appcompat", "pca", "PcaAppLaunchDic.txt");
        try
        {
            if (!File.Exists(file)) return;
            byte[] raw;
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream()) { fs.CopyTo(ms); raw = ms.ToArray(); }
            // Il file può essere in UTF-16 o in UTF-8: un secondo byte nullo indica UTF-16.
            var text = (raw.Length > 1 && raw[1] == 0 ? Encoding.Unicode : Encoding.UTF8).GetString(raw).TrimStart('\uFEFF');
            foreach (var line in text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var bar = line.LastIndexOf('|');
                if (bar <= 0 || !DateTime.TryParse(line[(bar + 1)..], CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time)) continue;
                var path = line[..bar];
                var exists = File.Exists(path);
                ctx.Package.Pca.Add(new PcaEntry { Path = path, TimeUtc = time, FileExists = exists });
                if (exists && time >= ctx.BootTimeUtc) ctx.InterestingFiles.Add(path);
            }
        }
        catch (Exception ex) { ctx.Error(Name, "PCA: " + ex.Message); }
    }
}
