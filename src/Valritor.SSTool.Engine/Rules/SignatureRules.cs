/*
 * Matches the package against exact signatures: hashes and certificates from CheatHashes, plus
 * detection tags already attached to mods, files and game processes. Each tag's prefix, such as
 * "client:", "strong:", "pe:" or "sig:", says what kind of match it was. Mods and Weave mods are
 * checked first, then process memory, then every file, then disk and DNS traces. Every finding
 * goes through Add, which fixes the category and derives the scope from the time.
 */
using System.IO;
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.SSTool.Engine.Rules;

/// <summary>Corrispondenze esatte con database locali di hash e stringhe di cheat.</summary>
public sealed class SignatureRules : IRuleSet
{
    /// <summary>
    /// Supplied by the constructor and only read here. With an empty set, the hash, certificate and
    /// imphash checks never match, and only the detection tags produce findings.
    /// </summary>
    private readonly CheatHashes _hashes;

    public SignatureRules(CheatHashes hashes) => _hashes = hashes;

    public void Evaluate(AnalysisContext ctx)
    {
        var pkg = ctx.Package;

        // Both mod lists are walked in one loop, and the flag only changes the label passed on:
        // "Mod Weave" instead of "Mod".
        foreach (var (mod, weave) in pkg.Minecraft.Mods.Select(m => (m, false)).Concat(pkg.Minecraft.WeaveMods.Select(m => (m, true))))
        {
            var name = Heuristics.FileName(mod.Path);
            // The known-mod list is compared in lower case, so the SHA-1 is lower-cased first; a
            // mod without a SHA-1 is never known.
            var known = mod.Sha1 is not null && ctx.KnownMods.Contains(mod.Sha1.ToLowerInvariant());
            // Only SHA-1 is available for mods, so SHA-256 is passed as null. A hash match is
            // final: it gives a Critical finding and the jar tags are not examined.
            var byHash = _hashes.ByHash(null, mod.Sha1);
            if (byHash is not null)
                Add(ctx, "CHEAT_HASH", Severity.Critical, mod.Path, mod.ModifiedUtc,
                    $"Mod con l'hash di un cheat noto: {byHash}", name,
                    "L'hash del file corrisponde esattamente a un cheat già analizzato.",
                    "Confronta l'hash su VirusTotal; apri il jar con Recaf.");
            else
                JarFindings(ctx, mod.Path, mod.ModifiedUtc, mod.Detections, known, weave ? "Mod Weave" : "Mod");
        }

        foreach (var p in pkg.Minecraft.Processes)
        {
            // Slicing removes the prefix, which is four characters for "sig:" and ten for
            // "manualmap:", so "sig:Foo" becomes "Foo".
            var sigs = p.MemoryDetections.Where(d => d.StartsWith("sig:")).Select(d => d[4..]).ToList();
            var maps = p.MemoryDetections.Where(d => d.StartsWith("manualmap:")).Select(d => d[10..]).ToList();
            var who = Heuristics.FileName(p.ExecutablePath);
            if (sigs.Count > 0)
                Add(ctx, "MEM_CHEAT_SIGNATURE", Severity.Critical, null, p.StartUtc,
                    $"Cheat nella memoria di {who}: {string.Join(", ", sigs)}",
                    maps.Count > 0 ? "Moduli mappati a mano: " + string.Join(", ", maps) : null,
                    "Le stringhe del cheat sono nella memoria del gioco adesso: il cheat è caricato (o si sta cancellando).",
                    "System Informer → javaw → Memory: cerca le stringhe; non chiudere il gioco prima di controllare.");
            // A manual map alone is Suspicious. With a memory signature in the same process it is
            // Critical, and the map list then also appears in the signature finding's detail.
            if (maps.Count > 0)
                Add(ctx, "MEM_MANUAL_MAP", sigs.Count > 0 ? Severity.Critical : Severity.Suspicious, null, p.StartUtc,
                    $"Modulo mappato a mano nella memoria di {who} ({maps.Count})",
                    string.Join("\n", maps),
                    "Un eseguibile completo (MZ/PE) in memoria privata, fuori dalla lista dei moduli: è come si iniettano i cheat senza lasciare traccia. Pochi programmi legittimi (alcuni overlay/DRM) fanno lo stesso.",
                    "System Informer → javaw → Memory: regioni Private eseguibili con header MZ; dumpa la regione e controllala.");
        }

        foreach (var f in pkg.Files)
        {
            var name = Heuristics.FileName(f.Path);
            // An origin of "Esecuzione" or none adds nothing. Any other origin O is appended to
            // titles as " (O)".
            var where = f.Origin is null or "Esecuzione" ? "" : $" ({f.Origin})";

            // The checks below run in order, and each of the first three ends the file's
            // processing with continue: known hash, then signing certificate, then a "pe:" tag. So
            // a file matching both hash and certificate yields only the hash finding.
            var byHash = _hashes.ByHash(f.Sha256, f.Sha1);
            if (byHash is not null)
            {
                Add(ctx, "CHEAT_HASH", Severity.Critical, f.Path, f.ModifiedUtc, $"Cheat noto trovato{where}: {byHash}", name,
                    "L'hash del file corrisponde esattamente a un cheat già analizzato.",
                    "Hash su VirusTotal; se è nel Cestino ripristinalo e controllalo.");
                continue;
            }

            var bySigner = _hashes.ByCert(f.SignerThumbprint, f.SignerSerial, f.Signer);
            if (bySigner is not null)
            {
                Add(ctx, "CHEAT_CERT", Severity.Critical, f.Path, f.ModifiedUtc,
                    $"Firmato con il certificato di un cheat ({bySigner}){where}: {name}",
                    $"{f.Signer} · {f.SignerThumbprint}",
                    "I venditori di cheat riusano lo stesso certificato di firma: qui la firma valida non è una garanzia, è la prova.",
                    "Proprietà del file → Firme digitali; hash su VirusTotal.");
                continue;
            }

            var pe = f.Detections.Where(d => d.StartsWith("pe:")).Select(d => d[3..]).ToList();
            if (pe.Count > 0)
            {
                Add(ctx, "CHEAT_SIGNATURE", Severity.Critical, f.Path, f.ModifiedUtc,
                    $"Firma di cheat in un eseguibile{where}: {string.Join(", ", pe)}", name,
                    "Il file contiene stringhe che si trovano solo in questo cheat (percorsi di build, domini, messaggi del loader).",
                    "Apri il file con Detect It Easy o le stringhe in System Informer; controlla quando è stato eseguito (BAM, Prefetch).");
                continue;
            }

            // The imphash, script-tag and jar checks are independent, so a file that reaches this
            // point can produce all three findings. A null imphash matches nothing.
            var imp = _hashes.ByImphash(f.Imphash);
            if (imp is not null)
                Add(ctx, "CHEAT_IMPHASH", Severity.Suspicious, f.Path, f.ModifiedUtc,
                    $"Eseguibile con le stesse import di {imp}{where}", $"{name} · imphash {f.Imphash}",
                    "Stesso imphash di un cheat noto: spesso è lo stesso programma ricompilato o rinominato.",
                    "Confronta hash e stringhe; VirusTotal.");

            var sc = f.Detections.Where(d => d.StartsWith("script:")).Select(d => d[7..]).ToList();
            if (sc.Count > 0)
                Add(ctx, "CHEAT_SCRIPT", Severity.Suspicious, f.Path, f.ModifiedUtc,
                    $"{string.Join(", ", sc)}{where}: {name}", null,
                    "Lo script cancella journal, Prefetch o cronologie: è il self-destruct dei cheat.",
                    "Leggi lo script e quando è stato eseguito.");

            // Only jars with at least one tag are passed on, and the known flag is computed the
            // same way as for mods.
            if (f.Path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && f.Detections.Count > 0)
                JarFindings(ctx, f.Path, f.ModifiedUtc, f.Detections, f.Sha1 is not null && ctx.KnownMods.Contains(f.Sha1.ToLowerInvariant()), "Jar" + where);
        }

        foreach (var t in pkg.Traces)
        {
            // Every trace kind other than "DNS" is treated as a disk trace, with Detail used both
            // as path and as detail.
            if (t.Kind == "DNS")
                Add(ctx, "CHEAT_DNS", Severity.Suspicious, null, null, $"Il PC ha contattato il sito di un cheat: {t.Name}", t.Detail,
                    "Il dominio è nella cache DNS di Windows: il PC lo ha risolto da poco (sito, launcher o loader).",
                    "ipconfig /displaydns; cronologia del browser; processi con connessioni aperte.");
            else
                Add(ctx, "CHEAT_TRACE", Severity.Suspicious, t.Detail, t.TimeUtc, $"Tracce di {t.Name} sul disco", t.Detail,
                    "Cartelle e file creati da questo cheat restano anche dopo averlo cancellato.",
                    "Apri la cartella e guarda date e contenuto.");
        }
    }

    /// <summary>
    /// Turns a jar's tags into at most one finding. A "client:" tag wins and is reported even for a
    /// known mod. Otherwise known mods stop here, "strong:" tags come next, and "obf:" tags count
    /// only when there are no strong ones.
    /// </summary>
    private static void JarFindings(AnalysisContext ctx, string path, DateTime? time, List<string> det, bool known, string kind)
    {
        var name = Heuristics.FileName(path);
        var clients = det.Where(d => d.StartsWith("client:")).Select(d => d[7..]).ToList();
        var strong = det.Where(d => d.StartsWith("strong:")).Select(d => d[7..]).ToList();
        var weak = det.Where(d => d.StartsWith("obf:")).Select(d => d[4..]).ToList();

        if (clients.Count > 0)
        {
            // The detail lists at most the first 12 strong names.
            Add(ctx, "MC_CHEAT_CLIENT", Severity.Critical, path, time,
                $"{kind} riconosciuta come {string.Join(", ", clients)}: {name}",
                strong.Count > 0 ? "Moduli: " + string.Join(", ", strong.Take(12)) : null,
                "Il jar contiene pacchetti, domini o hash interni di un cheat client noto.",
                "Apri il jar con Recaf: pacchetti e nomi dei moduli.");
            return;
        }

        if (known) return;

        // Three or more strong names make the finding Critical, while one or two give Suspicious;
        // the detail shows at most 15 names.
        if (strong.Count > 0)
            Add(ctx, "MC_CHEAT_STRINGS", strong.Count >= 3 ? Severity.Critical : Severity.Suspicious, path, time,
                $"{kind} con funzioni da cheat: {name}", string.Join(", ", strong.Take(15)),
                "Nomi di moduli da cheat (AutoCrystal, TriggerBot, SelfDestruct…) dentro le classi del jar, che non risulta pubblicato su Modrinth.",
                "Apri il jar con Recaf e cerca le classi indicate; controlla se la mod è davvero quella che dice di essere.");
        else if (weak.Count > 0)
            Add(ctx, "MC_JAR_OBFUSCATED", Severity.Warning, path, time, $"{kind} offuscata e sconosciuta: {name}", string.Join(", ", weak),
                "Offuscatori e nomi di classe illeggibili sono tipici dei cheat; le mod pubbliche di solito non lo fanno.",
                "Verifica la mod su Modrinth/CurseForge e confronta l'hash.");
    }

    /// <summary>
    /// A finding without a time gets Scope.System, and with a time ctx.ScopeOf decides. The
    /// category is always "Cheat".
    /// </summary>
    private static void Add(AnalysisContext ctx, string id, Severity sev, string? path, DateTime? time,
        string title, string? detail, string why, string verify) =>
        ctx.Add(new Finding { Id = id, Category = "Cheat", Severity = sev, Scope = time is null ? Scope.System : ctx.ScopeOf(time), TimeUtc = time, Path = path, Title = title, Detail = detail, Why = why, Verify = verify });
}
