namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// A peripheral gaming device configuration profile found on disk.
/// </summary>
public sealed class MacroConfig
{
    public string Vendor { get; set; } = "";
    /// <summary>
    /// The vendor decides the profile format; only its location and write time are kept.
    /// </summary>
    public string Path { get; set; } = "";       // on-disk profile path
    public string? Note { get; set; }
    /// <summary>LastWriteTime of the profile.</summary>
    public DateTime LastChangeUtc { get; set; }
}
