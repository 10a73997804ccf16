/*
 * Builds a time-ordered list of report events. It holds the PC boot, the earliest Minecraft start
 * if any, each non-whitelisted finding rated Warning or higher with a time since boot, and the
 * scan start.
 */
namespace Valritor.SSTool.Engine.Timeline;

public sealed record TimelineEvent(DateTime TimeUtc, string Kind, string Text, Severity? Severity = null);

public static class TimelineBuilder
{
    public static List<TimelineEvent> Build(AnalysisContext ctx)
    {
        var evs = new List<TimelineEvent> { new(ctx.BootUtc, "boot", "Avvio del PC", null) };
        if (ctx.GameStartUtc is { } gs) evs.Add(new(gs, "game", "Minecraft avviato", null));
        foreach (var f in ctx.Findings.Where(f => f.TimeUtc != null && !f.Whitelisted && f.Severity >= Severity.Warning && ctx.SinceBoot(f.TimeUtc)))
            evs.Add(new(f.TimeUtc!.Value, "finding", f.Title, f.Severity));
        evs.Add(new(ctx.Package.StartedUtc, "scan", "Scan Valritor Analyzer", null));
        return evs.OrderBy(e => e.TimeUtc).ToList();
    }
}
