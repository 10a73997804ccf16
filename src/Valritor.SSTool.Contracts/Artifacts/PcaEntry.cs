namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// One program launch recorded by the Program Compatibility Assistant.
/// </summary>
public sealed class PcaEntry
{
    public string   Path       { get; set; } = "";
    public DateTime TimeUtc    { get; set; }
    /// <summary>
    /// False when the file no longer exists at the recorded path.
    /// </summary>
    public bool     FileExists { get; set; }
}
