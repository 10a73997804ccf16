namespace Valritor.SSTool.Engine;

/// <summary>
/// One piece of evidence. Stable <see cref="Id"/> so the whitelist and the report can
/// refer to it.
/// </summary>
public sealed class Finding
{
    /// <summary>
    /// Whitelist FindingIds entries match this value with an exact, case-sensitive comparison.
    /// </summary>
    public required string Id { get; init; }          // "MC-001"
    public required string Category { get; init; }   // Minecraft | System | Execution | Bypass | Macro | Deleted
    public required Severity Severity { get; init; }
    public Scope Scope { get; init; } = Scope.Unknown;
    public required string Title { get; init; }
    public string? Detail { get; init; }
    public string? Path { get; init; }
    /// <summary>
    /// This is only placed on the timeline when it falls since boot and the finding is Warn or
    /// higher.
    /// </summary>
    public DateTime? TimeUtc { get; init; }            // for the timeline; optional
    public string? Why { get; init; }                  // source / rationale shown to the user
    public string? Verify { get; init; }               // how a human can double-check

    // Filled in later by the hashing / signature enrichment stage.
    public string? Sha256 { get; set; }
    public string? Sha1 { get; set; }
    public bool? Signed { get; set; }
    /// <summary>
    /// This is set by Whitelist.Apply. A whitelisted finding stays in the list.
    /// </summary>
    public bool Whitelisted { get; set; }
    public string? WhitelistReason { get; set; }
}
