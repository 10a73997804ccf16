using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Valritor.Analyzer.Core.Modules.Signatures;
using Valritor.Analyzer.Core.Native;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Files;

/// <summary>
/// Ogni file che la catena di artefatti ha fatto emergere, più i file recenti di Download, Desktop,
/// Temp e cestino: per ciascuno dimensione, date, SHA, firma del publisher per i binari, imphash ed
/// esito dell'esame firme. In coda le tracce note su disco e i domini presenti nella cache DNS.
/// </summary>
public sealed class FilesModule : IScanModule
{
    /// <summary>Tetto di candidati per ciascun gruppo, perché l'esame resti nei tempi.</summary>
    private const int MaxExecuted = 400;
    private const int MaxExtra = 200;

    /// <summary>Dimensione oltre cui un file non viene letto per l'esame firme.</summary>
    internal const long MaxRead = 80L * 1024 * 1024;

    /// <summary>Tempo oltre cui i file restanti vengono solo hashati, senza esame firme.</summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(90);

    internal static readonly HashSet<string> Pe = new(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".sys", ".msi", ".scr", ".com" };
    internal static readonly HashSet<string> Script = new(StringComparer.OrdinalIgnoreCase) { ".bat", ".cmd", ".ps1", ".vbs", ".ahk", ".py", ".pyw" };

    public string Name => "Files";

    public void Collect(ScanContext ctx)
    {
        string self = Environment.ProcessPath ?? "";
        var todo = new List<(string path, string origin)>();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { self };
        // Take applies before deduplication, so repeated paths lower the number actually queued
        // below MaxExecuted.
        foreach (string p in ctx.InterestingFiles.Take(MaxExecuted))
        {
            if (!seen.Add(p)) continue;
            todo.Add((p, "Esecuzione"));
        }
        // The cut is recorded as an error so the package shows the list was truncated.
        if (ctx.InterestingFiles.Count > MaxExecuted) ctx.Error(Name, $"{ctx.InterestingFiles.Count - MaxExecuted} file eseguiti non analizzati (limite {MaxExecuted})");

        // File recenti lasciati in Download, Desktop, Temp e nel cestino: eseguibili, script e .jar
        // scritti o creati negli ultimi sessanta giorni.
        var extra = new List<(string path, string origin)>();
        DateTime cutoff = DateTime.UtcNow.AddDays(-60);
        void Folder(string dir, string origin, int depth)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (FileInfo fi in new DirectoryInfo(dir).EnumerateFiles())
                {
                    // MaxExtra caps only Download, Desktop and Temp; the recycle bin fills the
                    // same list up to its own cap of 300.
                    if (extra.Count >= MaxExtra) return;
                    string ext = fi.Extension;
                    // The extension keeps its case here; both sets ignore case, and the .jar test
                    // does too.
                    if (!Pe.Contains(ext) && !Script.Contains(ext) && !ext.Equals(".jar", StringComparison.OrdinalIgnoreCase)) continue;
                    if (fi.LastWriteTimeUtc < cutoff && fi.CreationTimeUtc < cutoff) continue;
                    if (seen.Add(fi.FullName)) extra.Add((fi.FullName, origin));
                }
                if (depth <= 0) return;
                // Only the first 40 subfolders are visited. Download and Desktop go one level
                // down; Temp stays at the top level.
                foreach (DirectoryInfo d in new DirectoryInfo(dir).EnumerateDirectories().Take(40)) Folder(d.FullName, origin, depth - 1);
            }
            catch { /* cartella chiusa o senza accesso */ }
        }
        Folder(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads", "Download", 1);
        Folder(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop", 1);
        Folder(Path.GetTempPath(), "Temp", 0);
        foreach (DriveInfo dr in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            try
            {
                string recycle = Path.Combine(dr.RootDirectory.FullName, "$Recycle.Bin");
                if (!Directory.Exists(recycle)) continue;
                foreach (string sid in Directory.EnumerateDirectories(recycle))
                {
                    // Only $R entries are read; in the recycle bin these hold the deleted file's
                    // contents.
                    foreach (string it in Directory.EnumerateFiles(sid, "$R*"))
                    {
                        string ext = Path.GetExtension(it);
                        if (!Pe.Contains(ext) && !Script.Contains(ext) && !ext.Equals(".jar", StringComparison.OrdinalIgnoreCase)) continue;
                        // seen.Add runs before the cap check, so a file past the cap is still
                        // marked as seen.
                        if (seen.Add(it) && extra.Count < 300) extra.Add((it, "Cestino"));
                    }
                }
            }
            catch { }
        }
        todo.AddRange(extra);

        // Tempo a parte: scaduto il budget, i file successivi vengono hashati ma non esaminati.
        var sw = Stopwatch.StartNew();
        foreach ((string path, string origin) in todo)
        {
            FileInfo fi = new(path);
            FileFacts facts = new() { Path = path, Exists = fi.Exists, Origin = origin };
            try
            {
                if (fi.Exists)
                {
                    facts.Size = fi.Length;
                    facts.CreatedUtc = fi.CreationTimeUtc;
                    facts.ModifiedUtc = fi.LastWriteTimeUtc;
                    // Hashing is skipped at 512 MiB and above (536,870,912 = 512 × 1024 × 1024).
                    if (fi.Length < 536_870_912) { facts.Sha256 = Util.Hash(path, HashAlgorithmName.SHA256); facts.Sha1 = Util.Hash(path, HashAlgorithmName.SHA1); }
                    string ext = fi.Extension.ToLowerInvariant();
                    // The signature check runs even after the budget has expired.
                    if (ext is ".exe" or ".dll" or ".sys" or ".msi")
                    {
                        facts.Signed = NativeMethods.IsSigned(path);
                        Signer(path, facts);
                    }
                    // After 90 seconds, remaining files keep size, dates, hashes and signer but
                    // get no detections.
                    if (sw.Elapsed < Budget) Inspect(fi, ext, facts);
                }
            }
            catch (Exception ex) { ctx.Error(Name, $"{Path.GetFileName(path)}: {ex.Message}"); }
            // The entry is added even when the file is missing or an exception occurred, so Exists
            // = false entries still appear.
            ctx.Package.Files.Add(facts);
        }
        if (sw.Elapsed >= Budget) ctx.Error(Name, "analisi dei file interrotta per tempo: alcuni file sono solo hashati");

        Traces(ctx);
    }

    private void Traces(ScanContext ctx)
    {
        // Tracce note su disco: file o cartelle del catalogo firme, con l'ora dell'ultima scrittura.
        Signatures.Signatures set = Modules.Signatures.Signatures.Instance;
        foreach (Signatures.Signatures.Artifact a in set.Artifacts)
        {
            try
            {
                string path = Environment.ExpandEnvironmentVariables(a.Path);
                // A file is checked before a folder; if neither exists, no trace is added.
                DateTime? time = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : null;
                if (time.HasValue) ctx.Package.Traces.Add(new TraceHit { Kind = "File", Name = a.Name, Detail = path, TimeUtc = time });
            }
            catch { }
        }

        try
        {
            // Domini del catalogo presenti nella cache DNS di Windows.
            ProcessStartInfo psi = new("ipconfig.exe", "/displaydns")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process? p = Process.Start(psi);
            if (p is null) return;
            // Output is read asynchronously before waiting, so a full pipe cannot stall ipconfig
            // and leave WaitForExit hanging.
            Task<string> output = p.StandardOutput.ReadToEndAsync();
            // After 15 seconds the process is killed and no DNS traces are added.
            if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { /* già concluso */ } return; }
            string dns = output.Result.ToLowerInvariant();
            foreach (string domain in set.Domains)
            {
                // Substring match: a catalog domain also matches any longer name that contains it,
                // such as a subdomain.
                if (dns.Contains(domain.ToLowerInvariant()))
                    ctx.Package.Traces.Add(new TraceHit { Kind = "DNS", Name = domain, Detail = "Dominio nella cache DNS di Windows: il PC lo ha contattato da poco (dall'avvio o nelle ultime ore)." });
            }
        }
        catch (Exception ex) { ctx.Error(Name, $"cache DNS: {ex.Message}"); }
    }

    internal static void Signer(string path, FileFacts facts)
    {
        try
        {
            // Throws when the file has no embedded signature; the catch leaves the signer fields
            // unset.
            using var signed = X509Certificate.CreateFromSignedFile(path);
            using var cert = new X509Certificate2(signed);
            facts.Signer = cert.GetNameInfo(X509NameType.SimpleName, false);
            facts.SignerThumbprint = cert.Thumbprint;
            facts.SignerSerial = cert.SerialNumber;
        }
        catch { /* non firmato o catena incompleta offline */ }
    }

    /// <summary>
    /// Verdetto di un singolo file: i .jar passano a JarScanner; gli altri file oltre MaxRead non
    /// vengono letti; PE e contenitori OLE2 si confrontano con le firme PE, gli script con quelle
    /// degli script.
    /// </summary>
    internal static void Inspect(FileInfo fi, string ext, FileFacts facts)
    {
        Signatures.Signatures set = Modules.Signatures.Signatures.Instance;
        // .jar files bypass the MaxRead limit and are handled entirely by JarScanner.
        if (ext == ".jar") { facts.Detections.AddRange(JarScanner.Scan(fi.FullName)); return; }
        if (fi.Length > MaxRead) return;
        byte[] data;
        using (FileStream s = new(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // The whole file is loaded into memory, up to MaxRead.
            data = new byte[s.Length];
            s.ReadExactly(data);
        }
        // 0x4D 0x5A is "MZ", the PE header.
        if (data.Length > 2 && data[0] == 0x4D && data[1] == 0x5A)
        {
            // PE: imphash e firme sull'intero file.
            facts.Imphash = PeTools.Imphash(data);
            foreach (string m in set.Match(set.Pe, data, true)) facts.Detections.Add("pe:" + m);
        }
        else if (data.Length > 8 && data[0] == 0xD0 && data[1] == 0xCF)
        {
            // Contenitore OLE2 (ad esempio .msi): stesse firme dei PE.
            foreach (string m in set.Match(set.Pe, data, true)) facts.Detections.Add("pe:" + m);
        }
        else if (Script.Contains(ext))
        {
            // Files with no PE or OLE2 header and a non-script extension get no detections.
            foreach (string m in set.Match(set.Script, data, true)) facts.Detections.Add("script:" + m);
        }
    }
}
