/*
 * Turns scan evidence of tampering into findings: an empty or missing Prefetch folder, Deny rules
 * on that folder, and event-log entries such as cleared logs, a deleted USN journal, Defender
 * changes, a FileInfo driver unload and a system time change. Each event is mapped by its log name
 * and event id to an id, severity and text. Every event-log entry yields exactly one finding, and
 * ids that match no arm fall through to an Info entry. All findings pass through the private Add
 * helper, which stamps the category "Bypass".
 */
namespace Valritor.SSTool.Engine.Rules;

public sealed class BypassRules : IRuleSet
{
    public void Evaluate(AnalysisContext ctx)
    {
        var pkg = ctx.Package;

        // A missing folder and a folder with zero files produce the same Critical finding, with
        // System scope and no time.
        if (!pkg.PrefetchFolder.Exists || pkg.PrefetchFolder.FileCount == 0)
            Add(ctx, "BYP_PREFETCH_EMPTY", Severity.Critical, Scope.System, default,
              "Cartella Prefetch vuota o mancante",
              "Su un PC normale ci sono decine di .pf: vuota vuol dire cancellata o disattivata.",
              "Journal: cancellazioni in C:\\Windows\\Prefetch.");

        // One Critical finding is added per Deny rule, with the rule as Detail, so three rules
        // give three findings sharing one id.
        foreach (var deny in pkg.PrefetchFolder.DenyRules)
            Add(ctx, "BYP_PREFETCH_DENY", Severity.Critical, Scope.System, default,
              "Permessi negati sulla cartella Prefetch",
              "Una regola Deny impedisce a Windows di scrivere i .pf (bypass con icacls).",
              "icacls C:\\Windows\\Prefetch; SECURITY_CHANGE nel journal.", deny);

        foreach (var evt in pkg.EventLogs)
        {
            // Una cancellazione fatta prima del boot corrente potrebbe essere legittima (aggiornamenti,
            // pulizia al risveglio): la gravità si abbassa e si indica il momento.
            var postBoot = ctx.SinceBoot(evt.TimeUtc);
            // Arms are tried top to bottom, and the first match wins. Arms with a log name require
            // that exact log, while wildcard arms match the id in any log. Only the three clearing
            // or deletion events drop to Warning when they happened before boot; every other arm
            // has a fixed severity.
            var (id, sev, title, why, verify) = (evt.Log, evt.EventId) switch
            {
                ("System", 104)      => ("BYP_LOG_CLEARED", postBoot ? Severity.Critical : Severity.Warning, "Registro eventi cancellato",
                                         "Cancellare i registri elimina le prove di esecuzioni e manomissioni.",
                                         "Quale registro e quando; cosa è stato eseguito poco prima."),
                ("Security", 1102)   => ("BYP_LOG_CLEARED", postBoot ? Severity.Critical : Severity.Warning, "Registro Security cancellato",
                                         "Cancellare i registri elimina le prove di esecuzioni e manomissioni.",
                                         "Quando; cosa è stato eseguito poco prima."),
                ("Application", 3079) => ("BYP_JOURNAL_DELETED", postBoot ? Severity.Critical : Severity.Warning, "USN Journal eliminato",
                                         "Il journal è la cronologia dei file: eliminarlo cancella creazioni, cancellazioni e rinomine.",
                                         "Quando; JournalTrace mostrerà un journal molto corto."),
                (_, 5001)            => ("DEF_RTP_OFF", Severity.Suspicious, "Protezione in tempo reale di Defender disattivata",
                                         "Si spegne spesso per far partire loader e injector.",
                                         "Sicurezza di Windows → Protezione da virus e minacce."),
                (_, 5007)            => ("DEF_EXCLUSION", Severity.Suspicious, "Esclusioni di Defender modificate",
                                         "I cheat aggiungono esclusioni per le loro cartelle.",
                                         "Leggi le cartelle escluse nel messaggio."),
                ("System", 1)        => ("BYP_FILEINFO_UNLOAD", Severity.Critical, "Driver FileInfo scaricato",
                                         "Senza FileInfo il Prefetch non registra le esecuzioni: è un bypass noto.",
                                         "fltmc filters; eventi di Filter Manager."),
                (_, 501)             => ("BYP_NTFS_501", Severity.Warning, "Evento NTFS 501",
                                         "Può indicare operazioni sul journal: normale solo se fatto da SearchIndexer.",
                                         "Leggi il processo indicato nel messaggio."),
                (_, 1116)            => ("DEF_THREAT", Severity.Warning, "Defender ha rilevato una minaccia",
                                         "Loader e injector vengono spesso rilevati da Defender.",
                                         "Cronologia protezione di Windows Defender."),
                (_, 4616)            => ("SYS_TIME_CHANGED", Severity.Warning, "Ora di sistema cambiata",
                                         "Cambiare l'ora falsa gli orari di tutti gli artefatti. La sincronizzazione automatica di Windows fa lo stesso: guarda il processo.",
                                         "Processo indicato nel messaggio."),
                _ => ("LOG_OTHER", Severity.Info, $"Evento {evt.EventId} ({evt.Log})", null, null)
            };

            // Unlike the Prefetch findings, scope here comes from the event time via ScopeOf.
            // Messages longer than 300 characters are cut to their first 300 plus an ellipsis, so
            // a 450-character message keeps 300.
            Add(ctx, id, sev, ctx.ScopeOf(evt.TimeUtc), evt.TimeUtc, title, why, verify,
                evt.Message.Length > 300 ? evt.Message[..300] + "…" : evt.Message);
        }
    }

    /// <summary>
    /// The default passed for time by the folder findings is null for DateTime?, so those findings
    /// carry no timestamp. Detail is optional and stays null when omitted.
    /// </summary>
    private static void Add(AnalysisContext ctx, string id, Severity sev, Scope scope,
        DateTime? time, string title, string why, string verify, string? detail = null) =>
        ctx.Add(new Finding { Id = id, Category = "Bypass", Severity = sev, Scope = scope,
                              TimeUtc = time, Title = title, Why = why, Verify = verify, Detail = detail });
}
