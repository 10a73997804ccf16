/*
 * Machine security settings. Every member is nullable, so a value that was never determined stays
 * null instead of reading as false or zero.
 */
namespace Valritor.SSTool.Contracts.Artifacts;

public sealed class SecurityState
{
    public bool? SecureBoot                { get; set; }
    public bool? HvciEnabledInRegistry     { get; set; }
    public bool? HvciRunning               { get; set; }
    public bool? VulnerableDriverBlocklist { get; set; }
    public bool? UacEnabled                { get; set; }
    public int?  ConsentPromptBehaviorAdmin { get; set; }
    public int?  EnablePrefetcher          { get; set; }
}
