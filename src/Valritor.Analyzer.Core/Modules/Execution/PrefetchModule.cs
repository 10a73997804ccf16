using System.Security.AccessControl;
using System.Security.Principal;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Execution;

/// <summary>La cartella Prefetch: se esiste, quanti .pf contiene, regole Deny sui permessi e un record per file.</summary>
public sealed class PrefetchModule : IScanModule
{
    public string Name => "Executions";

    public void Collect(ScanContext ctx)
    {
        var folder = ctx.Package.PrefetchFolder;
        var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch"));
        try
        {
            folder.Exists = dir.Exists;
            if (!dir.Exists) return;

            // Una regola Deny (icacls /deny) impedisce a Windows di scrivere i .pf.
            try
            {
                foreach (FileSystemAccessRule rule in dir.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount)))
                    if (rule.AccessControlType == AccessControlType.Deny)
                        folder.DenyRules.Add($"{rule.IdentityReference.Value}: {rule.FileSystemRights}");
            }
            catch (Exception ex) { ctx.Error(Name, "permessi Prefetch: " + ex.Message); }

            foreach (var f in dir.EnumerateFiles("*.pf"))
            {
                folder.FileCount++;
                // JAVAW.EXE-1A2B3C4D.pf: il nome dell'eseguibile è tutto ciò che precede l'ultimo '-'.
                var dash = f.Name.LastIndexOf('-');
                ctx.Package.Prefetch.Add(new PrefetchEntry
                {
                    FileName = f.Name,
                    ExecutableName = dash > 0 ? f.Name[..dash] : Path.GetFileNameWithoutExtension(f.Name),
                    CreatedUtc = f.CreationTimeUtc,
                    LastWriteUtc = f.LastWriteTimeUtc,
                });
            }
        }
        catch (Exception ex) { ctx.Error(Name, "Prefetch: " + ex.Message); }
    }
}
