namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// One USN journal record of interest.
/// </summary>
public sealed class UsnEntry
{
    /// <summary>
    /// "Delete", "RenameOld" or "RenameNew".
    /// </summary>
    public string   Action  { get; set; } = "";
    public string   Path    { get; set; } = "";
    public DateTime TimeUtc { get; set; }
}
