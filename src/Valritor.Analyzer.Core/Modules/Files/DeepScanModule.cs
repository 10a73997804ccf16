using System.Security.Cryptography;
using Valritor.Analyzer.Core.Modules.Signatures;
using Valritor.Analyzer.Core.Native;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Files;

/// <summary>
/// Scansione profonda del disco. Percorre in larghezza il profilo utente e i dischi fissi. Salta
/// le cartelle che non possono portare artefatti: Windows, cache, dipendenze di sviluppo, le
/// librerie dei giochi e i runtime di Minecraft. Ogni eseguibile, script o .jar scritto o creato
/// negli ultimi trenta giorni passa all'esame firme. Per i file sospetti si ricavano anche gli
/// hash. La scansione si ferma 118 secondi dopo l'inizio del pacchetto.
/// </summary>
public sealed class DeepScanModule : IScanModule
{
    public string Name => "Deep scan";

    /// <summary>Durata massima della scansione, contata dall'inizio del pacchetto.</summary>
    private static readonly TimeSpan Target = TimeSpan.FromSeconds(118);

    /// <summary>Tetto dei file riportati nel pacchetto: i candidati possono essere migliaia.</summary>
    private const int MaxReported = 1500;

    /// <summary>Cartelle che non possono contenere artefatti e che da sole occuperebbero gran parte
    /// del tempo: Windows stesso, le cache, le dipendenze di sviluppo, le librerie dei giochi e i
    /// runtime di Minecraft.</summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "$Recycle.Bin", "System Volume Information", "WinSxS",
        "node_modules", ".git", ".gradle", ".m2", ".nuget", "Packages", "WindowsApps",
        "Microsoft", "INetCache", "Code Cache", "GPUCache", "Cache", "Caches", "cache2",
        "ShaderCache", "Steam", "steamapps", "Epic Games", "Riot Games",
        "assets", "libraries", "versions", "jre", "java-runtime-gamma", "runtime"
    };

    public void Collect(ScanContext ctx)
    {
        // The deadline counts from the package start, not from this module, so time spent by
        // earlier modules shortens this scan.
        DateTime limit = ctx.Package.StartedUtc + Target;
        DateTime since = DateTime.UtcNow.AddDays(-30);
        // Seeded with paths already in the package and this process's own executable, so no file
        // is reported twice and the tool never inspects itself.
        HashSet<string> have = new(ctx.Package.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase) { Environment.ProcessPath ?? "" };
        int reported = 0;

        // Radici: prima il profilo utente, poi ogni disco fisso.
        List<string> roots = [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)];
        foreach (DriveInfo d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            roots.Add(d.RootDirectory.FullName);
        }

        // Breadth-first across all roots: shallow folders are visited before deep ones, so when
        // the deadline hits, the deepest folders are the ones left out.
        Queue<(string dir, int depth)> queue = new(roots.Select(r => (r, 0)));
        HashSet<string> walked = new(StringComparer.OrdinalIgnoreCase);

        while (queue.Count > 0 && DateTime.UtcNow < limit)
        {
            (string dir, int depth) = queue.Dequeue();
            // The user profile also lies under a drive root; this set stops it being walked a
            // second time.
            if (!walked.Add(dir)) continue;

            DirectoryInfo d;
            try { d = new DirectoryInfo(dir);
                // Sotto le radici non si seguono i reparse point: porterebbero fuori dal volume o in cartelle già visitate.
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0 && depth > 0) continue;
            }
            catch { continue; }

            try
            {
                foreach (FileInfo fi in d.EnumerateFiles())
                {
                    // Checked per file as well, because a single folder can hold thousands of
                    // files.
                    if (DateTime.UtcNow >= limit) break;
                    string ext = fi.Extension.ToLowerInvariant();
                    bool jar = ext == ".jar";
                    if (!jar && !FilesModule.Pe.Contains(ext) && !FilesModule.Script.Contains(ext)) continue;
                    // Kept if either time is recent: a copied file can keep an old write time but
                    // gets a new creation time.
                    if (fi.LastWriteTimeUtc < since && fi.CreationTimeUtc < since) continue;
                    // Over 80 MiB (83,886,080 bytes) is skipped. have.Add marks the path before
                    // inspection, so a file that then fails is not retried.
                    if (fi.Length > FilesModule.MaxRead || !have.Add(fi.FullName)) continue;

                    FileFacts facts = new() { Path = fi.FullName, Exists = true, Size = fi.Length, CreatedUtc = fi.CreationTimeUtc, ModifiedUtc = fi.LastWriteTimeUtc, Origin = "Scansione profonda" };
                    try
                    {
                        FilesModule.Inspect(fi, ext, facts);
                        // Si riportano soltanto i file con rilevamenti, i .jar e gli eseguibili veri e propri.
                        bool suspicious = facts.Detections.Count > 0 || jar
                            || ext is ".exe" or ".msi" or ".scr";
                        // Past MaxReported, files are still inspected but no longer hashed or
                        // added to the package.
                        if (!suspicious || reported >= MaxReported) continue;

                        facts.Sha256 = Util.Hash(fi.FullName, HashAlgorithmName.SHA256);
                        facts.Sha1 = Util.Hash(fi.FullName, HashAlgorithmName.SHA1);
                        if (ext is ".exe" or ".msi") FilesModule.Signer(fi.FullName, facts);
                        ctx.Package.Files.Add(facts);
                        reported++;
                    }
                    catch { /* il file può essere chiuso d'esclusiva da un'applicazione in corso */ }
                }

                // Folders at depth 12 are read for files, but their subfolders are not queued.
                if (depth < 12)
                {
                    foreach (DirectoryInfo sub in d.EnumerateDirectories())
                    {
                        // Le cartelle dei client Minecraft si visitano anche se iniziano con il punto.
                        bool keep = !SkipDirs.Contains(sub.Name) && !sub.Name.StartsWith('.')
                            || sub.Name is ".minecraft" or ".lunarclient" or ".weave" or ".feather";
                        if (keep) queue.Enqueue((sub.FullName, depth + 1));
                    }
                }
            }
            catch { /* cartella protetta o inaccessibile */ }
        }
    }
}
