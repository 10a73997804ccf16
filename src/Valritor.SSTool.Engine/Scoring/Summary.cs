/*
 * Turns a set of findings into per-severity totals, leaving whitelisted findings out of the
 * severity counts and counting them separately.
 */
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;
using Valritor.SSTool.Engine.Rules;

namespace Valritor.SSTool.Engine.Scoring;

public sealed record Summary(int Critical, int Suspicious, int Warning, int Info, int Whitelisted)
{
    public static Summary From(IEnumerable<Finding> findings)
    {
        // The input is copied once, so the five counts never re-enumerate a lazy source.
        var all = findings.ToList();
        // A whitelisted Critical finding therefore adds only to Whitelisted, never to Critical.
        var actionable = all.Where(f => !f.Whitelisted).ToList();

        return new Summary(
            actionable.Count(f => f.Severity == Severity.Critical),
            actionable.Count(f => f.Severity == Severity.Suspicious),
            actionable.Count(f => f.Severity == Severity.Warning),
            actionable.Count(f => f.Severity == Severity.Info),
            all.Count(f => f.Whitelisted));
    }
}
