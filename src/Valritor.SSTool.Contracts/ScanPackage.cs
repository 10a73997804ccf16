/*
 * Envelope for one complete scan: a schema version, a Pin string, the collector version, start and
 * finish times, one property per artifact kind, and an error list. Each property starts as an
 * empty object or list, so a consumer meets null only if a setter assigns one.
 */
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.SSTool.Contracts;

/// <summary>
/// A complete collection in one envelope. Schema-versioned so
/// client and server can tell when they disagree about shape.
/// </summary>
public sealed class ScanPackage
{
    /// <summary>
    /// New packages take this value through the SchemaVersion initialiser. A reader compares a
    /// package's stored SchemaVersion with it to tell whether both sides agree on the shape.
    /// </summary>
    public const int CurrentSchema = 2;

    public int    SchemaVersion { get; set; } = CurrentSchema;
    public string Pin { get; set; } = "";
    public string CollectorVersion { get; set; } = "";
    public DateTime StartedUtc  { get; set; }
    public DateTime FinishedUtc { get; set; }

    public MachineInfo              Machine      { get; set; } = new();
    public MinecraftInfo            Minecraft    { get; set; } = new();
    public List<ServiceState>       Services      { get; set; } = new();
    public SecurityState            Security     { get; set; } = new();
    public PolicyState              Policies     { get; set; } = new();
    public List<PrefetchEntry>      Prefetch     { get; set; } = new();
    public PrefetchFolderState      PrefetchFolder { get; set; } = new();
    public List<BamEntry>           Bam          { get; set; } = new();
    public List<UserAssistEntry>    UserAssist   { get; set; } = new();
    public List<PowerShellEvent>    PowerShell   { get; set; } = new();
    public List<string>             ConsoleHistoryMatches { get; set; } = new();
    public List<LogEvent>           EventLogs    { get; set; } = new();
    public List<MacroConfig>        Macros       { get; set; } = new();
    public EnvironmentState          Environment  { get; set; } = new();
    public List<RecycleEntry>        RecycleBin   { get; set; } = new();
    public List<PcaEntry>            Pca          { get; set; } = new();
    public UsnState                  Usn          { get; set; } = new();
    public AccountsInfo              Accounts     { get; set; } = new();
    public List<TraceHit>             Traces      { get; set; } = new();
    public List<FileFacts>           Files        { get; set; } = new();

    /// <summary>
    /// Starts empty, like the other lists here, so messages can be appended without a null check.
    /// </summary>
    public List<string>              Errors    { get; set; } = new();
}
