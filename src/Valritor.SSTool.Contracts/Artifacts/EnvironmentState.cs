namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// Network and machine surroundings: VPN adapters, virtual machine hints, boot loaders.
/// </summary>
public sealed class EnvironmentState
{
    public List<string> VpnAdapters { get; set; } = new();
    public string Manufacturer { get; set; } = "";
    public string Model        { get; set; } = "";
    /// <summary>
    /// Null when the system does not report it.
    /// </summary>
    public bool?  HypervisorPresent { get; set; }
    public List<string> VmHints     { get; set; } = new();
    /// <summary>
    /// One "description → device" entry per OS loader.
    /// </summary>
    public List<string> BootLoaders { get; set; } = new();
}
