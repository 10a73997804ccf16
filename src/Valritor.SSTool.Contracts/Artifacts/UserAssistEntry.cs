namespace Valritor.SSTool.Contracts.Artifacts;

public sealed class UserAssistEntry
{
    public string Sid     { get; set; } = "";     // which user profile's hive it came from
    public string Path    { get; set; } = "";
    /// <summary>
    /// Zero is possible when an entry exists without a recorded count.
    /// </summary>
    public int RunCount { get; set; }
    public DateTime? LastRunUtc { get; set; }
}
