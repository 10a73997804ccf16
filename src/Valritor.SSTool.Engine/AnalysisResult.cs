/*
 * Holds the output of one analysis run in init-only properties: the sorted findings and their
 * summary, the timeline, collector errors, the operator checklist, account data, the known-mod
 * list passed in and the active account.
 */
using Valritor.SSTool.Contracts.Artifacts;
using Valritor.SSTool.Engine.Scoring;
using Valritor.SSTool.Engine.Timeline;

namespace Valritor.SSTool.Engine;

public sealed class AnalysisResult
{
    public required string Pin { get; init; }
    public required Summary Summary { get; init; }
    public required List<Finding> Findings { get; init; }
    public required List<TimelineEvent> Timeline { get; init; }
    public required List<string> CollectorErrors { get; init; }
    public required List<ManualCheck> ManualChecks { get; init; }
    /// <summary>Minecraft accounts in this user-session, the active one marked.</summary>
    public AccountsInfo Accounts { get; init; } = new();
    public List<string> KnownMods { get; init; } = new();
    public string? ActiveAccount { get; init; }
}
