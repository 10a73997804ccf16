namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// A known cheat's trace: a file or folder on disk, or a domain in the DNS cache.
/// </summary>
public sealed class TraceHit
{
    /// <summary>
    /// "File" or "DNS".
    /// </summary>
    public string    Kind    { get; set; } = "";
    public string    Name    { get; set; } = "";
    /// <summary>
    /// The path for a file trace, an explanation for a DNS one.
    /// </summary>
    public string?   Detail  { get; set; }
    /// <summary>
    /// Null for DNS entries, which carry no time.
    /// </summary>
    public DateTime? TimeUtc { get; set; }
}
