namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// One running java process that belongs to Minecraft, with what was read from its command line,
/// its modules and its memory.
/// </summary>
public sealed class JavaProcessInfo
{
    public int      Pid            { get; set; }
    public string   ExecutablePath { get; set; } = "";
    public string   CommandLine    { get; set; } = "";
    public DateTime StartUtc       { get; set; }
    /// <summary>
    /// Null when the command line carries no --gameDir or --version.
    /// </summary>
    public string?  GameDir        { get; set; }
    public string?  Version        { get; set; }
    public string?  WindowTitle    { get; set; }
    public List<string> JavaAgents     { get; set; } = new();
    public List<string> OtherJvmFlags  { get; set; } = new();
    /// <summary>
    /// Modules loaded from outside Windows and the Java install.
    /// </summary>
    public List<string> LoadedModules  { get; set; } = new();
    /// <summary>
    /// Tagged "sig:" for a signature match and "manualmap:" for a manually mapped image.
    /// </summary>
    public List<string> MemoryDetections { get; set; } = new();
}
