/*
 * Reads the Minecraft part of the package and adds findings. It gives a warning when no game
 * process was captured, then for each process one finding per javaagent, unusual JVM flag and
 * loaded module, then one per executable in the game folder and per Weave mod. Every loaded module
 * gets a finding, and the overlay list only lowers its severity to Info. Scope is InInstance for
 * process items and comes from the creation time for files on disk.
 */
using System.IO;
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.SSTool.Engine.Rules;

public sealed class MinecraftRules : IRuleSet
{
    /// <summary>
    /// Each keyword matches as a substring of the lower-cased file name or at the start of a path
    /// segment. So "obs-" catches names containing that prefix, and "steam" catches any module
    /// under a folder whose name starts with "steam".
    /// </summary>
    private static readonly string[] KnownOverlays =
        ["medal", "discord", "nvidia", "nvspcap", "overwolf", "obs-", "graphics-hook", "gameoverlayrenderer", "rtsshooks", "steam"];

    public void Evaluate(AnalysisContext ctx)
    {
        var m = ctx.Package.Minecraft;

        // With no process, the loops over processes below add nothing, so this warning is then the
        // only process-related Minecraft finding.
        if (m.Processes.Count == 0)
            ctx.Add(new Finding
            {
                Id = "MC_NOT_RUNNING",
                Category = "Minecraft",
                Severity = Severity.Warning,
                Scope = Scope.System,
                Title = "Minecraft non era in esecuzione durante la scan",
                Why = "Senza il gioco aperto javaagent, DLL e memoria non si possono controllare.",
                Verify = "Controlla in Prefetch quando è stato chiuso javaw.exe e applica il regolamento sulle uscite.",
            });

        foreach (var p in m.Processes)
        {
            // ctx.File may return no record. Only a record saying the file no longer exists adds
            // the detail text; otherwise Detail stays null.
            foreach (var ja in p.JavaAgents)
                ctx.Add(new Finding
                {
                    Id = "MC_JAVAAGENT",
                    Category = "Minecraft",
                    Severity = Severity.Suspicious,
                    Scope = Scope.InInstance,
                    TimeUtc = p.StartUtc,
                    Path = ja,
                    Title = "Javaagent caricato in Minecraft",
                    Detail = ctx.File(ja) is { Exists: false } ? "Il file non esiste più su disco" : null,
                    Why = "Un javaagent entra nel gioco all'avvio e può modificarne il codice: è il meccanismo di Weave, ma anche di molti cheat.",
                    Verify = "Hash su VirusTotal e contenuto del jar; per Weave, controlla %USERPROFILE%\\.weave\\mods.",
                });

            // Each flag string becomes its own finding, with the flag text as detail and no path.
            foreach (var f in p.OtherJvmFlags)
                ctx.Add(new Finding
                {
                    Id = "MC_JVM_FLAG",
                    Category = "Minecraft",
                    Severity = Severity.Suspicious,
                    Scope = Scope.InInstance,
                    TimeUtc = p.StartUtc,
                    Title = "Parametro della JVM insolito",
                    Detail = f,
                    Why = "-Xbootclasspath, -agentpath e -agentlib caricano codice dentro Java; i launcher normali non li usano.",
                    Verify = "Apri i file indicati (decompiler per i jar, firma e hash per le DLL).",
                });

            foreach (var dll in p.LoadedModules)
            {
                // Lower-casing the name lets it match the lower-case keywords. Norm does the same
                // for the full path, and the leading backslash limits the path test to the start
                // of a folder or file name.
                var name = Heuristics.FileName(dll).ToLowerInvariant();
                var overlay = KnownOverlays.Any(k => name.Contains(k) || Heuristics.Norm(dll).Contains("\\" + k));
                // Null when ctx.File has no record for the DLL, which the severity below treats
                // the same as unsigned.
                var signed = ctx.File(dll)?.Signed;
                // Overlays are Info. An unknown DLL is Warning only when known to be signed;
                // when unsigned or unknown it is Suspicious.
                ctx.Add(new Finding
                {
                    Id = overlay ? "MC_DLL_OVERLAY" : "MC_DLL_UNKNOWN",
                    Category = "Minecraft",
                    Severity = overlay ? Severity.Info : signed == true ? Severity.Warning : Severity.Suspicious,
                    Scope = Scope.InInstance,
                    Path = dll,
                    Title = overlay ? $"Overlay di registrazione in Minecraft: {Heuristics.FileName(dll)}"
                                    : $"DLL non riconosciuta in Minecraft: {Heuristics.FileName(dll)}",
                    Why = overlay ? null : "Una DLL fuori da Windows e da Java dentro il gioco può essere un overlay legittimo o un cheat iniettato.",
                    Verify = overlay ? null : "Firma digitale, hash su VirusTotal, quando è comparsa nel journal (JournalTrace).",
                });
            }
        }

        // Any .dll, in any case, is Suspicious; every other file here, .exe or script, is
        // Critical. Time and scope come from the file's creation time, which is null when ctx.File
        // has no record.
        foreach (var exe in m.GameDirExecutables)
        {
            var f = ctx.File(exe);
            var isDll = exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            ctx.Add(new Finding
            {
                Id = "MC_DIR_EXECUTABLE",
                Category = "Minecraft",
                Severity = isDll ? Severity.Suspicious : Severity.Critical,
                Scope = ctx.ScopeOf(f?.CreatedUtc),
                TimeUtc = f?.CreatedUtc,
                Path = exe,
                Title = $"{(isDll ? "DLL" : "Eseguibile o script")} nella cartella del gioco: {Heuristics.FileName(exe)}",
                Why = "Minecraft non ha bisogno di .exe o script nella sua cartella. Nomi come JavaUpdate.exe servono a mimetizzare autoclicker e loader.",
                Verify = "Prefetch e BAM per l'esecuzione; firma, hash e stringhe del file (MeowImportsChecker).",
            });
        }

        // One Warning per Weave mod, scoped by its creation time.
        foreach (var mod in m.WeaveMods)
            ctx.Add(new Finding
            {
                Id = "MC_WEAVE_MOD",
                Category = "Minecraft",
                Severity = Severity.Warning,
                Scope = ctx.ScopeOf(mod.CreatedUtc),
                TimeUtc = mod.CreatedUtc,
                Path = mod.Path,
                Title = $"Mod Weave: {Heuristics.FileName(mod.Path)}",
                Why = "Weave carica ogni jar di questa cartella dentro il gioco. Se non è di Valritor, è il posto ideale per un cheat.",
                Verify = "Confronta con le mod ufficiali di Valritor; apri il jar con un decompiler (Recaf).",
            });
    }
}
