namespace Valritor.Analyzer.Core;

using Valritor.SSTool.Contracts;

/// <summary>Contesto condiviso dei moduli di scansione.</summary>
public sealed class ScanContext
{
    public ScanPackage Package { get; } = new();

    /// <summary>
    /// Approximated as now minus uptime in milliseconds; computed once when the context is built,
    /// so every module sees the same boot time even if the scan runs for minutes.
    /// </summary>
    public DateTime BootTimeUtc { get; } = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>Percorsi di file segnalati dai moduli.</summary>
    public HashSet<string> InterestingFiles { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Registra un errore di modulo nel pacchetto.</summary>
    public void Error(string module, Exception ex) => Package.Errors.Add($"{module}: {ex.Message}");

    /// <summary>
    /// Errors are flattened to "module: message" strings; several modules report under the same
    /// name, so the prefix alone does not identify the class.
    /// </summary>
    public void Error(string module, string msg) => Package.Errors.Add($"{module}: {msg}");
}
