/*
 * Turns each recorded mouse-software macro into one finding, raised from Info to Suspicious when
 * it carries a note or changed since boot.
 */
using Valritor.SSTool.Contracts;

namespace Valritor.SSTool.Engine.Rules;

public sealed class MacroRules : IRuleSet
{
    public void Evaluate(AnalysisContext ctx)
    {
        foreach (var m in ctx.Package.Macros)
        {
            // Only a change since boot sets the "modified" title and the Why and Verify texts. A
            // note alone raises the id and severity but keeps the "installed" title.
            var recent = ctx.SinceBoot(m.LastChangeUtc);
            ctx.Add(new Finding
            {
                Id = m.Note is not null || recent ? "MAC_CHANGED" : "MAC_PRESENT",
                Category = "Macro",
                Severity = m.Note is not null || recent ? Severity.Suspicious : Severity.Info,
                Scope = ctx.ScopeOf(m.LastChangeUtc),
                TimeUtc = m.LastChangeUtc,
                Path = m.Path,
                Title = recent ? $"Configurazione {m.Vendor} modificata in questo avvio" : $"Software mouse installato: {m.Vendor}",
                Detail = m.Note,
                Why = recent ? "Una macro creata o cambiata vicino al controllo può essere un clicker hardware." : null,
                Verify = recent ? "Apri il software del mouse e guarda cosa fa la macro attiva." : null,
            });
        }
    }
}
