/*
 * Describes the prefetch folder as a whole (existence, file count, deny ACL rules) and, through
 * PrefetchEntry, each prefetch file with its executable name and UTC timestamps.
 */
namespace Valritor.SSTool.Contracts.Artifacts;

public sealed class PrefetchFolderState
{
    public bool             Exists      { get; set; }
    public int              FileCount   { get; set; }
    public List<string>     DenyRules   { get; set; } = new();  // ACL entries with deny access
}

/// <summary>
/// One prefetch file.
/// </summary>
public sealed class PrefetchEntry
{
    public string   FileName        { get; set; } = "";
    public string   ExecutableName  { get; set; } = "";
    public DateTime CreatedUtc      { get; set; }
    public DateTime LastWriteUtc    { get; set; }
}
