/*
 * One PowerShell event's text. Part and Parts both default to 1, so an event that is not split
 * reads as part 1 of 1.
 */
namespace Valritor.SSTool.Contracts.Artifacts;

public sealed class PowerShellEvent
{
    public int EventId { get; set; }
    public string Text { get; set; } = "";
    public int Part { get; set; } = 1;
    public int Parts { get; set; } = 1;
    public DateTime TimeUtc { get; set; }
    public string? ScriptBlockId { get; set; }
    public string? ScriptPath    { get; set; }
}
