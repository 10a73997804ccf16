namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// One Recycle Bin entry.
/// </summary>
public sealed class RecycleEntry
{
    public string Sid            { get; set; } = "";
    public string OriginalPath   { get; set; } = "";
    public DateTime DeletedUtc   { get; set; }
    /// <summary>
    /// Size recorded in the metadata, which may remain after the content is gone.
    /// </summary>
    public long   Size            { get; set; }
    /// <summary>
    /// True when the file itself still sits in $Recycle.Bin, not just
    /// the metadata record describing it.
    /// </summary>
    public bool   ContentPresent { get; set; }
}
