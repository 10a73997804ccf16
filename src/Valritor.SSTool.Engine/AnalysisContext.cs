using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.SSTool.Engine;

/// <summary>
/// Shared, query-able view of the package. Created once per analysis; rules take it.
/// Pure: no I/O, no clock — but rules understand "in instance" relative to `gameStart`.
/// </summary>
public sealed class AnalysisContext
{
    private readonly Dictionary<string, FileFacts> _files;

    public ScanPackage Package { get; }
    public DateTime BootUtc => Package.Machine.BootTimeUtc;

    /// <summary>Earliest Minecraft process start — the boundary of the current game instance.</summary>
    public DateTime? GameStartUtc { get; }
    public IReadOnlySet<string> KnownMods { get; }
    public List<Finding> Findings { get; } = new();

    public AnalysisContext(ScanPackage pkg, IReadOnlySet<string>? knownMods = null)
    {
        Package = pkg;
        KnownMods = knownMods ?? new HashSet<string>();
        // GameStartUtc stays null when no Minecraft process was captured, and every in-instance
        // test then fails.
        GameStartUtc = pkg.Minecraft.Processes.Count > 0
            ? pkg.Minecraft.Processes.Min(p => p.StartUtc)
            : null;
        // Paths are keyed case-insensitively, so two entries differing only in case collapse and
        // the first one in package order wins.
        _files = pkg.Files.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    public Scope ScopeOf(DateTime? t)
    {
        if (t == null) return Scope.Unknown;
        // The game-start check runs first, so a time after game start counts as InInstance even
        // when it is also after boot.
        if (GameStartUtc != null && t >= GameStartUtc) return Scope.InInstance;
        // With no Minecraft process, a time can only be BootInstance or BeforeBoot.
        return t >= BootUtc ? Scope.BootInstance : Scope.BeforeBoot;
    }

    /// <summary>Inside the current game instance or since the PC started.</summary>
    public bool SinceBoot(DateTime? t) => ScopeOf(t) is Scope.InInstance or Scope.BootInstance;

    /// <summary>
    /// Lookup is case-insensitive. A null path or an unknown path returns null.
    /// </summary>
    public FileFacts? File(string? path) => path != null && _files.TryGetValue(path, out var f) ? f : null;

    public void Add(Finding f) => Findings.Add(f);
}
