/*
 * Evaluates execution traces from the collected package: Prefetch, BAM, UserAssist, PowerShell
 * events and console-history matches. Evaluate walks each source in turn and adds findings through
 * ctx.Add, sharing nothing but the context. Heuristics.Risky supplies the reason text for known
 * tools, while InputSim and AntiForensic raise PowerShell severity when their words appear in
 * lowercased script text. A separate check compares running game processes with Prefetch entries
 * written around ctx.GameStartUtc, to spot a Prefetch that stopped updating.
 */
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.SSTool.Engine.Rules;

/// <summary>Esecuzioni: Prefetch, BAM, UserAssist, PowerShell.</summary>
public sealed class ExecutionRules : IRuleSet
{
    /// <summary>
    /// These are matched as substrings of lowercased text, so they must stay lowercase. A hit here
    /// decides both Severity and Title.
    /// </summary>
    static readonly string[] InputSim = { "sendinput", "mouse_event", "keybd_event", "getasynckeystate", "postmessage" };
    /// <summary>
    /// Entries are plain substrings, so "prefetch" matches any mention of the word, not only a
    /// deletion.
    /// </summary>
    static readonly string[] AntiForensic = { "clear-eventlog", "wevtutil", "deletejournal", "icacls", "remove-item", "prefetch" };

    public void Evaluate(AnalysisContext ctx)
    {
        var p = ctx.Package;

        // Prefetch: nomi di programmi noti
        foreach (var pf in p.Prefetch.Where(x => ctx.SinceBoot(x.LastWriteUtc)))
        {
            // Risky is checked against the executable name stored in the .pf, not against a full
            // path.
            var risky = Heuristics.Risky(pf.ExecutableName);
            if (risky is null) continue;
            ctx.Add(new Finding
            {
                Id = "EXE_RISKY_TOOL", Category = "Esecuzioni", Severity = Severity.Suspicious,
                Scope = ctx.ScopeOf(pf.LastWriteUtc), TimeUtc = pf.LastWriteUtc,
                Title = $"{pf.ExecutableName} eseguito in questo avvio (Prefetch)",
                Detail = pf.FileName,
                Why = risky,
                Verify = "Indici del .pf (WinPrefetchView): quali script o file ha aperto."
            });
        }

        // Prefetch: avvio del gioco registrato
        if (ctx.GameStartUtc is { } gs && p.Prefetch.Count > 0)
        {
            // Executable names of the game processes are upper-cased and deduplicated, so two
            // javaw.exe processes give one JAVAW.EXE.
            var procNames = p.Minecraft.Processes.Select(x => Heuristics.FileName(x.ExecutablePath).ToUpperInvariant()).Distinct();
            foreach (var exe in procNames)
            {
                // A .pf counts only if it was written no earlier than one minute before game
                // start. A running executable with none yields one finding for that name.
                var pf = p.Prefetch.Where(x => x.ExecutableName.Equals(exe, StringComparison.OrdinalIgnoreCase) && x.LastWriteUtc >= gs.AddMinutes(-1)).ToList();
                if (pf.Count == 0)
                    ctx.Add(new Finding
                    {
                        Id = "EXE_PREFETCH_MISSING_GAME", Category = "Bypass", Severity = Severity.Suspicious,
                        Scope = Scope.InInstance,
                        Title = $"Il Prefetch non ha registrato l'avvio di {exe}",
                        Why = "Il gioco è aperto ma il suo .pf non è stato aggiornato: il Prefetch potrebbe essere bloccato.",
                        Verify = "Thread di SysMain in System Informer, permessi della cartella Prefetch, FileInfo."
                    });
            }
        }

        // BAM
        foreach (var b in p.Bam.Where(x => ctx.SinceBoot(x.LastRunUtc)))
        {
            var name = Heuristics.FileName(b.Path);
            // A run whose file is gone is reported as deleted. Only an existing file is tested for
            // a random name, so a random missing name is raised to Critical here instead of
            // getting a second finding.
            if (!b.FileExists)
            {
                ctx.Add(new Finding
                {
                    Id = "EXE_DELETED_AFTER_RUN", Category = "Esecuzioni",
                    Severity = Heuristics.RandomLooking(name) ? Severity.Critical : Severity.Suspicious,
                    Scope = ctx.ScopeOf(b.LastRunUtc), TimeUtc = b.LastRunUtc, Path = b.Path,
                    Title = $"Eseguito in questo avvio e poi cancellato: {name}",
                    Why = "Un programma che sparisce subito dopo l'uso è lo schema tipico di loader e clicker. Gli updater legittimi (Discord, Medal…) fanno lo stesso: guarda il nome.",
                    Verify = "USN Journal per l'orario di cancellazione (JournalTrace); il nome in DPS e PcaSvc."
                });
            }
            else if (Heuristics.RandomLooking(name))
            {
                ctx.Add(new Finding
                {
                    Id = "EXE_RANDOM_NAME", Category = "Esecuzioni", Severity = Severity.Suspicious,
                    Scope = ctx.ScopeOf(b.LastRunUtc), TimeUtc = b.LastRunUtc, Path = b.Path,
                    Title = $"Eseguibile con nome casuale: {name}",
                    Why = "Nomi casuali sono usati per non farsi trovare per nome.",
                    Verify = "Firma, hash, stringhe del file."
                });
            }

            // The risky check runs for every BAM entry regardless of the branch above, so one
            // entry can yield two findings.
            var risky = Heuristics.Risky(name);
            if (risky is not null)
                ctx.Add(new Finding
                {
                    Id = "EXE_RISKY_TOOL", Category = "Esecuzioni", Severity = Severity.Suspicious,
                    Scope = ctx.ScopeOf(b.LastRunUtc), TimeUtc = b.LastRunUtc, Path = b.Path,
                    Title = $"{name} eseguito in questo avvio (BAM)",
                    Why = risky,
                    Verify = "Cosa ha eseguito: cronologia, Prefetch, script aperti."
                });
        }

        // UserAssist
        foreach (var u in p.UserAssist.Where(x => ctx.SinceBoot(x.LastRunUtc)))
        {
            // Risky gets the full path here, whereas the BAM and PCA checks pass only the file
            // name.
            var risky = Heuristics.Risky(u.Path);
            if (risky is null) continue;
            ctx.Add(new Finding
            {
                Id = "EXE_RISKY_TOOL", Category = "Esecuzioni", Severity = Severity.Suspicious,
                Scope = ctx.ScopeOf(u.LastRunUtc), TimeUtc = u.LastRunUtc, Path = u.Path,
                Title = $"{Heuristics.FileName(u.Path)} avviato da Explorer (UserAssist)",
                Detail = $"Avvii totali: {u.RunCount}",
                Why = risky,
                Verify = "Prefetch e BAM per conferma."
            });
        }

        // PowerShell: eventi e storico
        foreach (var g in p.PowerShell.GroupBy(ps => ps.EventId == 4104 ? (ps.ScriptBlockId ?? ps.Text) : ps.Text))
        {
            // Script blocks (event 4104) are grouped by ScriptBlockId, falling back to text; other
            // events are grouped by text. The earliest event represents its group. PowerShell
            // events are not filtered by boot time, and ctx.ScopeOf labels each one.
            var ev = g.OrderBy(x => x.TimeUtc).First();
            var low = ev.Text.ToLowerInvariant();
            var hits = InputSim.Where(low.Contains).ToList();
            // A system script whose only hits are anti-forensic words is still skipped, because
            // the skip test looks only at input-simulation hits.
            var anti = AntiForensic.Where(low.Contains).ToList();

            // Gli script di Windows e dei programmi installati girano sempre e alzano solo rumore
            if (SystemScript(ev.ScriptPath, low) && hits.Count == 0) continue;

            // The Title prefers input-simulation hits, then cleanup words, then a generic text by
            // event type. Detail prefixes the part count and the repeat count, then truncates the
            // text to 400 characters.
            ctx.Add(new Finding
            {
                Id = ev.EventId == 4104 ? "PS_SCRIPTBLOCK" : "PS_COMMANDLINE",
                Category = "Esecuzioni",
                Severity = hits.Count > 0 || anti.Count > 0 ? Severity.Suspicious : Severity.Warning,
                Scope = ctx.ScopeOf(ev.TimeUtc), TimeUtc = ev.TimeUtc, Path = ev.ScriptPath,
                Title = hits.Count > 0 ? $"PowerShell con simulazione di input ({string.Join(", ", hits)})"
                      : anti.Count > 0 ? $"PowerShell con comandi di pulizia ({string.Join(", ", anti)})"
                      : ev.EventId == 4104 ? "Script PowerShell con codice compilato o codificato" : "Riga di comando PowerShell sospetta",
                Detail = (ev.Parts > 1 ? $"[script in {ev.Parts} parti] " : "")
                         + (g.Count() > 1 ? $"[{g.Count()} volte] " : "")
                         + (ev.Text.Length > 400 ? ev.Text[..400] + "…" : ev.Text),
                Why = hits.Count > 0 ? "SendInput e simili simulano click e tasti: è così che funziona un autoclicker in PowerShell."
                      : "Script compilati o codificati al volo sono usati da loader e pulizie, ma anche da programmi legittimi.",
                Verify = "Leggi lo script completo nell'evento 4104 e la riga di comando nell'evento 400 (PowerShellParser++)."
            });
        }

        // Cronologia: nessun orario
        foreach (var h in p.ConsoleHistoryMatches.Distinct())
            ctx.Add(new Finding
            {
                Id = "PS_HISTORY", Category = "Esecuzioni", Severity = Severity.Warning,
                Scope = Scope.Unknown,
                Title = "Comando sospetto nella cronologia di PowerShell",
                Detail = h,
                Why = "La cronologia non ha orari: anche i comandi dello staff durante lo SS finiscono qui.",
                Verify = "ConsoleHost_history.txt e orario di modifica del file."
            });
    }

    static bool SystemScript(string? path, string text)
    {
        if (path is not null)
        {
            var p = Heuristics.Norm(path);
            // Only paths starting with c:\ match these prefixes; system folders on another drive
            // letter do not.
            if (p.StartsWith("c:\\windows\\") || p.StartsWith("c:\\program files\\") || p.StartsWith("c:\\program files (x86)\\")
                || p.Contains("\\windowspowershell\\modules\\") || p.Contains("\\powershell\\7\\modules\\"))
                return true;
        }
        return text.Contains("__psscriptpolicytest") || text.Contains("# copyright (c) microsoft corporation");
    }
}
