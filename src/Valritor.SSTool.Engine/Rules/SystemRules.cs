/*
 * Checks a collected system snapshot for stopped or disabled trace-keeping services, weakened
 * security settings, blocking policies, VPN/VM/dual-boot hints and recent install or cleanup,
 * adding a finding to the context for each match. Everything is read from ctx.Package, plus
 * ctx.BootUtc for the restart check. The checks are independent, so one snapshot can yield many
 * findings: one per matching service, DisallowRun entry, AutoRun command or VPN adapter. Most
 * findings go through the private Add helper, so they share category "Sistema" and system scope.
 */
using System.Text.Json;
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.SSTool.Engine.Rules;

/// <summary>
/// Servizi fermi, sicurezza disattivata, ambiente VPN/VM.
/// </summary>
public sealed class SystemRules : IRuleSet
{
    /// <summary>
    /// Watched services, looked up case-insensitively, each with the severity and explanation used
    /// when it is found stopped or disabled; services absent from this table are ignored.
    /// </summary>
    private static readonly Dictionary<string, (Severity Severity, string Why)> Services =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["SysMain"] = (Severity.Critical, "SysMain scrive il Prefetch: se è fermo, i programmi eseguiti non lasciano traccia."),
            ["bam"] = (Severity.Critical, "BAM registra l'ultima esecuzione di ogni programma: fermo vuol dire niente tracce."),
            ["EventLog"] = (Severity.Critical, "Senza il servizio dei registri eventi Windows non registra niente."),
            ["PcaSvc"] = (Severity.Suspicious, "PcaSvc tiene in memoria i programmi avviati: è uno degli artefatti più usati negli SS."),
            ["DPS"] = (Severity.Suspicious, "DPS tiene in memoria gli eseguibili lanciati in questa sessione."),
            ["DiagTrack"] = (Severity.Suspicious, "DiagTrack conserva tracce di esecuzione in memoria."),
            ["Appinfo"] = (Severity.Warning, "AppInfo registra le richieste di permessi di amministratore."),
            ["BFE"] = (Severity.Warning, "Servizio di filtraggio di rete di Windows."),
            ["DusmSvc"] = (Severity.Warning, "Registra l'uso di rete dei programmi."),
            ["SSDPSRV"] = (Severity.Warning, "Servizio di rete spesso fermato dai cleaner."),
            ["FileInfo"] = (Severity.Critical, "Il driver FileInfo serve al Prefetch: scaricarlo è un bypass noto."),
        };

    // servizi che vengono eseguiti dentro svchost: riavviarli li resetta.
    private static readonly string[] Svchost = ["SysMain", "PcaSvc", "DPS", "DiagTrack", "EventLog"];

    public void Evaluate(AnalysisContext ctx)
    {
        var p = ctx.Package;

        // Each service yields at most one finding: either stopped/disabled, or restarted, never
        // both.
        foreach (var s in p.Services)
        {
            if (!Services.TryGetValue(s.Name, out var meta)) continue;
            // Any state other than "Running" counts as down, including paused or pending states.
            var down = !s.State.Equals("Running", StringComparison.OrdinalIgnoreCase);
            var disabled = s.StartMode.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
            // A running but disabled service still matches here, so it never reaches the restart
            // check below.
            if (down || disabled)
            {
                // The title joins the two conditions, e.g. down and disabled gives "Servizio
                // SysMain fermo e disattivato", only disabled gives "Servizio SysMain
                // disattivato".
                ctx.Add(new Finding
                {
                    Id = "SYS_SERVICE_STOPPED", Category = "Sistema", Severity = meta.Severity,
                    Scope = Scope.System,
                    Title = $"Servizio {s.Name} {(down ? "fermo" : "")}{(down && disabled ? " e " : "")}{(disabled ? "disattivato" : "")}",
                    Detail = $"Stato: {s.State}, avvio: {s.StartMode}",
                    Why = meta.Why,
                    Verify = "services.msc o `sc query`; cerca nel registro eventi System (7036/7040) quando è cambiato.",
                });
            }
            else if (Svchost.Contains(s.Name, StringComparer.OrdinalIgnoreCase))
            {
                // l'indizio vero è il riavvio, non lo stato
                if (s.ProcessStartUtc is { } start && start > ctx.BootUtc.AddMinutes(10))
                {
                    // The restart check applies only when ProcessStartUtc is known and is more
                    // than 10 minutes after BootUtc, e.g. boot at 08:00 and process start at 08:25
                    // is flagged, 08:05 is not; unlike the other findings, this one carries a time
                    // and its scope comes from ctx.ScopeOf.
                    ctx.Add(new Finding
                    {
                        Id = "SYS_SERVICE_RESTARTED", Category = "Sistema",
                        Severity = Severity.Suspicious, Scope = ctx.ScopeOf(s.ProcessStartUtc), TimeUtc = s.ProcessStartUtc,
                        Title = $"Servizio {s.Name} riavviato dopo l'avvio del PC",
                        Why = "Fermare e riavviare il servizio cancella le tracce che teneva in memoria.",
                        Verify = "System Informer: orario di avvio del processo svchost del servizio; eventi 7036 nel registro System.",
                    });
                }
            }
        }

        var sec = p.Security;
        // The "is false" patterns below treat a null (unknown) setting as no finding; only an
        // explicit false triggers.
        if (sec.SecureBoot is false)
            Add(ctx, "SYS_SECUREBOOT_OFF", Severity.Warning, "Secure Boot disattivato",
                "Da solo non dimostra niente, ma permette di avviare codice non firmato.",
                "msinfo32 → Stato avvio protetto.");
        // The else-if keeps the HVCI findings exclusive: the live-disable case (registry off,
        // still running) outranks the plain registry-off warning.
        if (sec.HvciEnabledInRegistry is false && sec.HvciRunning == true)
            Add(ctx, "SYS_HVCI_OFF_LIVE", Severity.Critical, "Integrità della memoria (HVCI) spenta senza riavvio",
                "Il registro la dice spenta ma il sistema la usa ancora: è stata disattivata in questa sessione, tipico prima di caricare driver dei cheat.",
                "Sicurezza di Windows → Isolamento core; eventi di sistema intorno all'orario.");
        else if (sec.HvciEnabledInRegistry is false)
            Add(ctx, "SYS_HVCI_OFF", Severity.Warning, "Integrità della memoria (HVCI) disattivata",
                "Con HVCI attivo molti cheat kernel non funzionano.", "Sicurezza di Windows → Isolamento core.");
        if (sec.VulnerableDriverBlocklist is false)
            Add(ctx, "SYS_VDB_OFF", Severity.Suspicious, "Blocklist dei driver vulnerabili disattivata",
                "Serve a caricare driver noti e sfruttabili (BYOVD).", "Da quanto è così e quali driver insoliti sono caricati.");
        // Either condition alone is enough: UAC off, or admin consent behaviour set to 0; a null
        // value matches neither.
        if (sec.UacEnabled is false || sec.ConsentPromptBehaviorAdmin is 0)
            Add(ctx, "SYS_UAC_OFF", Severity.Warning, "Elevazione a amministratore senza conferma",
                "I programmi ottengono i permessi di amministratore senza che compaia la richiesta.",
                "Registro: Policies\\System EnableLUA e ConsentPromptBehaviorAdmin.");
        // Only an exact 0 triggers; any other value, or null, is not reported.
        if (sec.EnablePrefetcher == 0)
            Add(ctx, "SYS_PREFETCH_DISABLED", Severity.Critical, "Prefetch disattivato dal registro",
                "Con EnablePrefetcher a 0 Windows smette di registrare le esecuzioni.",
                "Registro: PrefetchParameters\\EnablePrefetcher; quando è cambiato.");

        // One Critical finding per blocked program name, with the name in the title.
        foreach (var d in p.Policies.DisallowRun)
            Add(ctx, "SYS_DISALLOWRUN", Severity.Critical, $"Programma bloccato da DisallowRun: {d}",
                "Bloccare l'avvio di programmi è un modo per impedire gli strumenti di SS.",
                "Registro: HKCU\\...\\Policies\\Explorer\\DisallowRun.");
        // One finding per AutoRun command, with the command itself in Detail.
        foreach (var c in p.Policies.CommandProcessorAutoRun)
            Add(ctx, "SYS_CMD_AUTORUN", Severity.Suspicious, "AutoRun del prompt dei comandi impostato",
                "Esegue un comando ogni volta che si apre cmd: può alterare i comandi usati nello SS.",
                "Leggi il comando indicato.", detail: c);

        var env = p.Environment;
        // One Warning per VPN adapter, so several adapters give several findings.
        foreach (var v in env.VpnAdapters)
            Add(ctx, "ENV_VPN", Severity.Warning, "VPN o tunnel attivo",
                "Può servire a nascondere l'identità o a evitare un ban.", "Chiedi al giocatore; controlla il programma VPN.", detail: v);
        // All VM hints collapse into one finding, joined with "; " in Detail.
        if (env.VmHints.Count > 0)
            Add(ctx, "ENV_VM", Severity.Suspicious, "Possibile macchina virtuale",
                "Una VM può servire a cambiare identità hardware o a isolare i cheat dal controllo.",
                "msinfo32, Gestione dispositivi.", detail: string.Join("; ", env.VmHints));
        // A single boot loader is normal; two or more raise one finding listing them all.
        if (env.BootLoaders.Count > 1)
            Add(ctx, "ENV_DUALBOOT", Severity.Warning, "Più sistemi operativi installati",
                "Un secondo Windows può essere usato per giocare con i cheat e fare lo SS su quello pulito.",
                "msconfig → Opzioni di avvio; chiedi di vedere l'altro sistema.", detail: string.Join("; ", env.BootLoaders));

        var m = p.Machine;
        // The 7-day window is measured back from the scan start, not from now: a scan started on
        // day 10 flags an install after day 3.
        if (m.InstallDateUtc is { } install && install > p.StartedUtc.AddDays(-7))
            Add(ctx, "CTX_RECENT_INSTALL", Severity.Warning, "Windows installato negli ultimi 7 giorni",
                "Una reinstallazione recente cancella tutte le tracce precedenti.",
                "Chiedi il motivo; controlla la data in systeminfo.", detail: install.ToString("u"));
        // The threshold is 30 minutes before scan start, and any later change also matches.
        if (m.RecycleBinLastChangeUtc is { } rb && rb > p.StartedUtc.AddMinutes(-30))
            Add(ctx, "CTX_RECYCLE_RECENT", Severity.Warning, "Cestino modificato poco prima della scan",
                "Svuotare il cestino prima del controllo è un modo comune di eliminare file.",
                "JournalTrace filtrato su $Recycle.Bin.", detail: rb.ToString("u"));
        // Info-level note with no why or verify text; the detail explains how to read the boot
        // time.
        if (m.FastBoot)
            Add(ctx, "CTX_FASTBOOT", Severity.Info, "Fast Boot attivo", null, null,
                detail: "L'orario di avvio è l'ultimo riavvio completo, non l'ultima accensione.");
    }

    /// <summary>
    /// Builds a system-scoped "Sistema" finding without a time; why and verify may be passed as
    /// null, as the Fast Boot call does.
    /// </summary>
    private static void Add(AnalysisContext ctx, string id, Severity sev, string title, string why, string verify, string? detail = null)
        => ctx.Add(new Finding
        {
            Id = id, Category = "Sistema", Severity = sev, Scope = Scope.System,
            Title = title, Why = why, Verify = verify, Detail = detail,
        });
}
