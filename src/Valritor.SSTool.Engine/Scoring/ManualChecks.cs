/*
 * Builds the operator's manual checklist. It holds up to eight checks taken from the Verify text
 * of non-whitelisted findings rated Suspicious or higher, followed by the fixed general steps.
 */
namespace Valritor.SSTool.Engine.Scoring;

public sealed record ManualCheck(string Title, string How, string? From = null);

/// <summary>
/// "Cosa verificare a mano" — the operator's checklist, drawn from the findings that fired
/// plus the always-useful manual steps (the tool captures no memory or live window state).
/// </summary>
public static class ManualChecks
{
    private static readonly ManualCheck[] Always =
    [
        new("Stringhe in memoria di javaw", "System Informer → javaw.exe → Properties → Memory → Strings: cerca nomi di client e moduli (es. \"reach\", \"velocity\", \"autoclicker\").", null),
        new("Mods e versioni", "Apri la cartella mods/versions del launcher usato: jar senza nome noto o modificati di recente.", null),
        new("Processi e servizi", "System Informer: processi senza firma, servizi fermati (SysMain, PcaSvc, DPS, DiagTrack, EventLog).", null),
        new("File eliminati", "JournalTrace sul disco C: cerca .exe e .jar cancellati vicino all'avvio di Minecraft.", null),
        new("Dispositivi e macro", "Software del mouse/tastiera aperto e macro attive.", null),
    ];

    public static List<ManualCheck> From(IEnumerable<Finding> ordered)
    {
        var list = new List<ManualCheck>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Input order decides which eight checks are kept. Analyzer passes the sorted list, so the
        // most severe unwhitelisted findings win.
        foreach (var f in ordered.Where(f => !f.Whitelisted && f.Severity >= Severity.Suspicious && f.Verify != null))
        {
            // Verify text that repeats, ignoring case, is listed once under the first finding that
            // carried it.
            if (!seen.Add(f.Verify!)) continue;
            list.Add(new ManualCheck(f.Title, f.Verify!, f.Id));
            if (list.Count >= 8) break;
        }
        foreach (var a in Always)
        {
            // This uses the same seen set, so a fixed step whose text equals a finding's Verify
            // text is not added twice.
            if (!seen.Add(a.How)) continue;
            list.Add(a);
        }
        return list;
    }
}
