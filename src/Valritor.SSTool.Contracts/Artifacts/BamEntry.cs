namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// One Background Activity Moderator entry: an executable path with its
/// most recent run timestamp in UTC.
/// </summary>
public sealed class BamEntry
{
    public string Sid      { get; set; } = "";
    public string Path     { get; set; } = "";
    /// <summary>
    /// Holds only the latest run, so earlier runs of the same path are not represented.
    /// </summary>
    public DateTime LastRunUtc { get; set; }
    /// <summary>
    /// False when the file no longer exists at the recorded path.
    /// </summary>
    public bool FileExists { get; set; }
}
