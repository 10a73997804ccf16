namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// One Windows service or kernel driver as WMI reports it.
/// </summary>
public sealed class ServiceState
{
    public string Name      { get; set; } = "";
    /// <summary>
    /// "Missing" when WMI did not return the service at all.
    /// </summary>
    public string State     { get; set; } = "";
    public string StartMode { get; set; } = "";
    public bool   IsDriver  { get; set; }
    /// <summary>
    /// Null for drivers and for services with no process of their own.
    /// </summary>
    public DateTime? ProcessStartUtc { get; set; }
}
