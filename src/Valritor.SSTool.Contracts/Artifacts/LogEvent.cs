namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// One Windows event log record.
/// </summary>
public sealed class LogEvent
{
    public string   Log      { get; set; } = "";
    public string   Provider { get; set; } = "";
    public int      EventId  { get; set; }
    public DateTime TimeUtc  { get; set; }
    public string   Message  { get; set; } = "";
}
