namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// State of the NTFS Update Sequence Number journal for the volume.
/// </summary>
public sealed class UsnState
{
    /// <summary>
    /// Defaults to the C drive; other volumes must be set explicitly.
    /// </summary>
    public string Volume { get; set; } = "C:";

    /// <summary>True when the journal could be read.</summary>
    public bool Read { get; set; }

    public long MaximumSize { get; set; }
    /// <summary>
    /// Null when the journal could not be read or held no records.
    /// </summary>
    public DateTime? OldestRecordUtc { get; set; }

    public List<UsnEntry> Entries { get; set; } = new();
}
