/*
 * Runs a fixed list of scan modules against one fresh ScanContext per Run call, so every module
 * writes into the same ScanPackage. The package is stamped with the pin, collector version and
 * start time before the first module runs and with the finish time after the last. An exception
 * escaping a module is added to the package's errors instead of ending the scan, so a package is
 * returned whatever the modules do.
 */
using Valritor.Analyzer.Core.Modules.Bypass;
using Valritor.Analyzer.Core.Modules.Deleted;
using Valritor.Analyzer.Core.Modules.Execution;
using Valritor.Analyzer.Core.Modules.Files;
using Valritor.Analyzer.Core.Modules.Macros;
using Valritor.Analyzer.Core.Modules.Minecraft;
using Valritor.Analyzer.Core.Modules.Accounts;
using Valritor.Analyzer.Core.Modules.SystemInfo;
using Valritor.SSTool.Contracts;

namespace Valritor.Analyzer.Core;

/// <summary>Esegue i moduli di scansione e assembla il pacchetto finale.</summary>
public sealed class ScanRunner
{
    public const string Version = "1.0.0";

    public IReadOnlyList<IScanModule> Modules => _modules;

    /// <summary>
    /// Array order sets the order in which modules run and are reported; SystemModule and
    /// EnvironmentModule both report the name "System".
    /// </summary>
    private readonly IScanModule[] _modules =
    {
        new MinecraftModule(), new AccountsModule(),
        new SystemModule(), new EnvironmentModule(),
        new PrefetchModule(), new BamModule(), new UserAssistModule(), new PowerShellModule(),
        new EventLogModule(), new MacroModule(),
        new RecycleBinModule(), new PcaModule(), new UsnModule(), new FilesModule(), new DeepScanModule(),
    };

    /// <summary>Esegue la scansione completa; opzionale callback di avanzamento `progress(actual, total, phaseLabel)`.</summary>
    public ScanPackage Run(string pin, Action<int, int, string>? progress = null)
    {
        var ctx = new ScanContext();
        ctx.Package.Pin = pin;
        ctx.Package.CollectorVersion = Version;
        ctx.Package.StartedUtc = DateTime.UtcNow;

        for (var i = 0; i < _modules.Length; i++)
        {
            var m = _modules[i];
            // Progress is reported before each module runs. With the 15 modules listed, the first
            // call is (0, 15, name) and the last is (14, 15, name).
            progress?.Invoke(i, _modules.Length, m.Name);
            try
            {
                m.Collect(ctx);
            }
            catch (Exception ex)
            {
                // Errors are recorded as "name: message"; any partial data the module had already
                // written stays in the package.
                ctx.Error(m.Name, ex);
            }
        }

        // A closing (15, 15, "Done") call lets the caller show completion.
        progress?.Invoke(_modules.Length, _modules.Length, "Done");
        ctx.Package.FinishedUtc = DateTime.UtcNow;
        return ctx.Package;
    }
}
