namespace Valritor.SSTool.Contracts.Artifacts;

public sealed class PolicyState
{
    /// <summary>
    /// Programs blocked by the Explorer DisallowRun policy.
    /// </summary>
    public List<string> DisallowRun { get; set; } = new();
    /// <summary>
    /// One "hive: command" entry per hive that sets the Command Processor AutoRun value.
    /// </summary>
    public List<string> CommandProcessorAutoRun { get; set; } = new();
}
