/*
 * Turns three sources of deleted-file evidence into findings: Recycle Bin entries, PCA launch
 * records whose file no longer exists, and USN Journal records. Evaluate runs Recycle, Pca and Usn
 * in that order. Each one reads ctx.Package and adds Finding objects through ctx.Add, and nothing
 * is shared between them beyond the context. Severity goes up when a file name contains one of
 * CheatWords or Heuristics.RandomLooking flags it. The USN part also flags a journal that starts
 * after boot, groups deleted Prefetch files, summarizes other deletions, and pairs rename records
 * to catch executables given a new extension.
 */
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.SSTool.Engine.Rules;

/// <summary>File eliminati: tutti e tre i modi diversi con cui l'informazione sopravvive (Cestino, nomi rimasti nel PCA, nomi nell'USN Journal anche dopo la cancellazione).</summary>
public sealed class DeletedRules : IRuleSet
{
    /// <summary>
    /// CheatyName matches these words case-insensitively anywhere in a file name. Short entries
    /// such as "reach" or "ghost" therefore also match longer, unrelated names, and adding a word
    /// widens every check that uses CheatyName.
    /// </summary>
    static readonly string[] CheatWords =
    {
        "clicker", "autoclick", "vape", "doomsday", "slinky", "inject", "ghost", "reach", "velocity",
        "killaura", "aimassist", "cheat", "hack", "bypass", "loader", "destruct", "selfdestruct", "cleaner"
    };

    public void Evaluate(AnalysisContext ctx)
    {
        Recycle(ctx);
        Pca(ctx);
        Usn(ctx);
    }

    static void Recycle(AnalysisContext ctx)
    {
        // Only bin entries whose deletion time passes ctx.SinceBoot are examined; older ones are
        // ignored entirely.
        foreach (var d in ctx.Package.RecycleBin.Where(r => ctx.SinceBoot(r.DeletedUtc)))
        {
            var name = Heuristics.FileName(d.OriginalPath);
            // A name whose extension is not in the Interesting list produces no finding at all,
            // not even at low severity.
            if (!Interesting(name)) continue;
            var cheaty = CheatyName(name);
            // Severity is Suspicious when the name looks cheat-like or random, otherwise Warning.
            // Detail shows the size through Kb and notes when the bin keeps only the record
            // without the content.
            ctx.Add(new Finding
            {
                Id = "DEL_RECYCLE", Category = "File eliminati",
                Severity = cheaty || Heuristics.RandomLooking(name) ? Severity.Suspicious : Severity.Warning,
                Scope = ctx.ScopeOf(d.DeletedUtc), TimeUtc = d.DeletedUtc,
                Path = d.OriginalPath,
                Title = $"Nel Cestino, eliminato in questo avvio: {name}",
                Detail = $"{Kb(d.Size)}{(d.ContentPresent ? "" : " · contenuto già rimosso")}",
                Why = "Eseguibili, jar e script cestinati poco prima del controllo sono il modo più semplice di nascondere un cheat.",
                Verify = "Ripristina o copia il file dal Cestino e controllalo (firma, stringhe, VirusTotal)."
            });
        }
    }

    static void Pca(AnalysisContext ctx)
    {
        // Records since boot are grouped by path, ignoring case, so repeated launches of one
        // program yield a single evaluation per path.
        foreach (var g in ctx.Package.Pca.Where(p => ctx.SinceBoot(p.TimeUtc)).GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase))
        {
            // The newest record of the group decides both the time shown and whether the file
            // still exists.
            var p = g.OrderByDescending(x => x.TimeUtc).First();
            var name = Heuristics.FileName(p.Path);

            // A missing file yields DEL_PCA_MISSING, which is Critical for cheat-like or random
            // names and Suspicious otherwise.
            if (!p.FileExists)
            {
                ctx.Add(new Finding
                {
                    Id = "DEL_PCA_MISSING", Category = "File eliminati",
                    Severity = CheatyName(name) || Heuristics.RandomLooking(name) ? Severity.Critical : Severity.Suspicious,
                    Scope = ctx.ScopeOf(p.TimeUtc), TimeUtc = p.TimeUtc, Path = p.Path,
                    Title = $"Avviato in questo avvio e ora non esiste più: {name} (PCA)",
                    Why = "Il PCA registra i programmi aperti da Explorer: se il file è sparito è stato cancellato o spostato dopo l'uso.",
                    Verify = "USN Journal (JournalTrace) sul nome del file; BAM e Prefetch per conferma."
                });
                // The risky-tool check is skipped for a missing file, so one path never gets both
                // findings.
                continue;
            }

            // Heuristics.Risky returns a reason text or null. The text becomes the Why of an
            // EXE_RISKY_TOOL finding, the same Id that ExecutionRules emits from Prefetch, BAM and
            // UserAssist.
            var risky = Heuristics.Risky(name);
            if (risky is not null)
                ctx.Add(new Finding
                {
                    Id = "EXE_RISKY_TOOL", Category = "Esecuzioni", Severity = Severity.Suspicious,
                    Scope = ctx.ScopeOf(p.TimeUtc), TimeUtc = p.TimeUtc, Path = p.Path,
                    Title = $"{name} avviato in questo avvio (PCA)",
                    Why = risky,
                    Verify = "Cosa ha eseguito: cronologia, Prefetch, script aperti."
                });
        }
    }

    static void Usn(AnalysisContext ctx)
    {
        var u = ctx.Package.Usn;
        // When the journal was not read, none of the USN checks run, including the
        // recreated-journal test.
        if (!u.Read) return;

        // Journal ricreato dopo l'avvio del PC: fsutil usn deletejournal, di solito prima del controllo
        if (u.OldestRecordUtc is { } oldest && oldest > ctx.BootUtc)
            ctx.Add(new Finding
            {
                Id = "BYP_JOURNAL_RECREATED", Category = "Bypass", Severity = Severity.Critical,
                Scope = ctx.ScopeOf(oldest), TimeUtc = oldest,
                Title = "USN Journal ricreato dopo l'avvio del PC",
                Detail = $"Record più vecchio: {oldest:u}",
                Why = "Il journal parte da dopo l'accensione: è stato eliminato (fsutil usn deletejournal) per cancellare la cronologia dei file.",
                Verify = "Evento 3079 in Application; Prefetch di fsutil.exe; cronologia PowerShell e cmd."
            });

        // Prefetch cancellati, raggruppati
        var pf = u.Entries.Where(e => e.Action == "Delete" && e.Path.EndsWith(".pf", StringComparison.OrdinalIgnoreCase)).ToList();
        // pf holds every Delete record ending in .pf. Four deletions give Suspicious and five or
        // more give Critical. The time is the earliest deletion, and Detail lists at most 15 names
        // followed by an ellipsis.
        if (pf.Count > 0)
            ctx.Add(new Finding
            {
                Id = "BYP_PREFETCH_DELETED", Category = "Bypass",
                Severity = pf.Count >= 5 ? Severity.Critical : Severity.Suspicious,
                Scope = ctx.ScopeOf(pf.Min(e => e.TimeUtc)), TimeUtc = pf.Min(e => e.TimeUtc),
                Title = $"{pf.Count} file Prefetch cancellati in questo avvio",
                Detail = string.Join(", ", pf.Take(15).Select(e => Heuristics.FileName(e.Path))) + (pf.Count > 15 ? "…" : ""),
                Why = "Windows elimina da solo i .pf più vecchi solo quando sono più di 1024: cancellazioni a mano servono a togliere le tracce di un programma.",
                Verify = "JournalTrace filtrato su C:\\Windows\\Prefetch; orario rispetto all'avvio di Minecraft."
            });

        // Altri eseguibili cancellati: riassunto (se ce n'è qualcuno che non c'entra, salta fuori nella ricerca manuale)
        var other = new List<UsnEntry>();
        // Each non-Prefetch deletion either gets its own finding or goes to the summary list,
        // unless Noise drops it first.
        foreach (var e in u.Entries.Where(x => x.Action == "Delete" && !x.Path.EndsWith(".pf", StringComparison.OrdinalIgnoreCase)))
        {
            var name = Heuristics.FileName(e.Path);
            // Noise paths are dropped before any classification, so they appear neither in
            // per-file findings nor in the summary.
            if (Noise(e.Path)) continue;
            var cheaty = CheatyName(name) || Heuristics.RandomLooking(name);
            // userOrigin is true when the normalized path passes through Downloads, Desktop or one
            // of the listed game or launcher folders, matched as whole folder names between
            // backslashes.
            var userOrigin = Heuristics.Norm(e.Path).Contains("\\downloads\\") || Heuristics.Norm(e.Path).Contains("\\desktop\\")
                || Heuristics.Norm(e.Path).Contains("\\.minecraft\\") || Heuristics.Norm(e.Path).Contains("\\.lunarclient\\")
                || Heuristics.Norm(e.Path).Contains("\\.weave\\") || Heuristics.Norm(e.Path).Contains("\\modrinthapp\\")
                || Heuristics.Norm(e.Path).Contains("\\curseforge\\") || Heuristics.Norm(e.Path).Contains("\\.feather\\");
            // exeish accepts whatever Heuristics.IsScriptOrExe accepts, plus .jar and .dll names.
            var exeish = Heuristics.IsScriptOrExe(name) || name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

            // A cheat-like or random name is reported wherever it was deleted; any other name must
            // be executable-like and come from a user or game folder. For example, a deleted
            // \Downloads\setup.exe gives Warning, while autoclick.txt anywhere outside Noise gives
            // Suspicious.
            if (cheaty || (userOrigin && exeish))
            {
                ctx.Add(new Finding
                {
                    Id = "DEL_USN_DELETE", Category = "File eliminati",
                    Severity = cheaty ? Severity.Suspicious : Severity.Warning,
                    Scope = ctx.ScopeOf(e.TimeUtc), TimeUtc = e.TimeUtc, Path = e.Path,
                    Title = $"Cancellato in questo avvio: {name}",
                    Why = cheaty
                        ? "Il nome ricorda un cheat o è casuale, e il file è stato cancellato dopo l'avvio del PC."
                        : "Un eseguibile o un jar cancellato da Download, Desktop o dalle cartelle del gioco vicino al controllo va spiegato.",
                    Verify = "JournalTrace: cosa è stato creato ed eseguito prima della cancellazione."
                });
            }
            else
            {
                // Any surviving deletion lands here, whatever its extension.
                other.Add(e);
            }
        }

        // One Info finding covers the whole boot instance. Detail lists the 40 most recent
        // entries, newest first, in local time, and adds an ellipsis line when there are more.
        if (other.Count > 0)
            ctx.Add(new Finding
            {
                Id = "DEL_USN_SUMMARY", Category = "File eliminati", Severity = Severity.Info,
                Scope = Scope.BootInstance,
                Title = $"{other.Count} altri file eseguibili o archivi cancellati dall'avvio",
                Detail = string.Join("\n", other.OrderByDescending(x => x.TimeUtc).Take(40).Select(x => $"{x.TimeUtc.ToLocalTime():HH:mm:ss}  {x.Path}")) + (other.Count > 40 ? "\n…" : ""),
                Why = "Di solito sono installer e aggiornamenti; l'elenco serve se nel controllo manuale trovi un nome che non torna.",
                Verify = "JournalTrace sul disco C:."
            });

        // Rinominati: exe travestito da immagine o doc
        var renaming = u.Entries.Where(e => e.Action == "RenameOld").ToList();
        // Rename records come in old-name and new-name halves, and they are paired purely by time,
        // not by any file identifier.
        var news = u.Entries.Where(e => e.Action == "RenameNew").ToList();
        foreach (var n in news)
        {
            // The partner is the RenameOld record closest in ticks within two seconds. Nothing
            // marks a record as used, so one old record can pair with several new ones.
            var partner = renaming.Where(o => Math.Abs((o.TimeUtc - n.TimeUtc).TotalSeconds) < 2).OrderBy(o => Math.Abs((o.TimeUtc - n.TimeUtc).Ticks)).FirstOrDefault();
            if (partner is null) continue;
            var oldExt = Path.GetExtension(partner.Path);
            var newExt = Path.GetExtension(n.Path);
            // A matching extension is an ordinary rename and is skipped, as is a new path caught
            // by Noise.
            if (oldExt.Equals(newExt, StringComparison.OrdinalIgnoreCase)) continue;
            if (Noise(n.Path)) continue;
            // Only a change away from a script, executable, .jar or .dll is reported. For example,
            // loader.exe renamed to photo.png within a second gives DEL_USN_RENAME_EXT.
            if (Heuristics.IsScriptOrExe(partner.Path) || oldExt.Equals(".jar", StringComparison.OrdinalIgnoreCase) || oldExt.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                ctx.Add(new Finding
                {
                    Id = "DEL_USN_RENAME_EXT", Category = "File eliminati", Severity = Severity.Suspicious,
                    Scope = ctx.ScopeOf(n.TimeUtc), TimeUtc = n.TimeUtc, Path = n.Path,
                    Title = $"Eseguibile rinominato con un'altra estensione: {Heuristics.FileName(partner.Path)} → {Heuristics.FileName(n.Path)}",
                    Why = "Cambiare l'estensione nasconde un programma alle ricerche per .exe o .jar.",
                    Verify = "Apri il file con un editor esadecimale: un eseguibile inizia con MZ, un jar con PK."
                });
        }
    }

    static bool Interesting(string name)
    {
        // The extension is lowercased before comparison, so "A.JAR" matches. A name without an
        // extension gives an empty string and is not interesting.
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".exe" or ".dll" or ".jar" or ".bat" or ".cmd" or ".ps1" or ".pyw" or ".vbs" or ".ahk" or ".zip" or ".rar" or ".sys" or ".lua" or ".py" or ".7z";
    }

    static bool CheatyName(string name) => CheatWords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));

    static bool Noise(string path)
    {
        // The substring tests below are lowercase with backslash separators and use case-sensitive
        // Contains, so they match only what Heuristics.Norm returns in that form.
        var p = Heuristics.Norm(path);
        return p.Contains("\\windows\\softwaredistribution\\") || p.Contains("\\windows\\winsxs\\") || p.Contains("\\windows\\temp\\")
            || p.Contains("\\windows\\servicing\\") || p.Contains("\\programdata\\microsoft\\windows defender\\")
            || p.Contains("\\windows\\installer\\") || p.Contains("\\microsoft\\edgeupdate\\") || p.Contains("\\google\\update\\")
            || p.Contains("\\appdata\\local\\discord\\") || p.Contains("\\nvidia corporation\\")
            || p.Contains("\\$recycle.bin\\") || p.Contains("\\windows\\prefetch\\");
    }

    /// <summary>
    /// Sizes below 1 MiB show in KB with a minimum of 1, so 300 bytes shows "1 KB". Larger sizes
    /// are truncated to whole MB, so 1,572,864 bytes shows "1 MB".
    /// </summary>
    static string Kb(long b) => b < 1024 * 1024 ? $"{Math.Max(1, b / 1024)} KB" : $"{b / 1024 / 1024} MB";
}
