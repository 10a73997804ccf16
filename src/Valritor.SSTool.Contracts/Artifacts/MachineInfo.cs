/*
 * Plain data record for the host: operating system name and build, install and boot times, time
 * zone, fast-boot flag and when the Recycle Bin last changed.
 */
namespace Valritor.SSTool.Contracts.Artifacts;

public sealed class MachineInfo
{
    public string    OsName           { get; set; } = "";
    public string    OsBuild          { get; set; } = "";
    public DateTime? InstallDateUtc   { get; set; }
    public DateTime  BootTimeUtc      { get; set; }
    public string    TimeZone         { get; set; } = "";
    public bool      FastBoot         { get; set; }
    public DateTime? RecycleBinLastChangeUtc { get; set; }
}
