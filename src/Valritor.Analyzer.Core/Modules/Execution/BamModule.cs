/*
 * Reads the BAM registry keys under the 64-bit HKLM view and adds one BamEntry for each
 * device-path value under each user subkey. Its last-run time comes from the value's first eight
 * bytes. Entries whose file still exists and ran since boot are also queued in
 * ctx.InterestingFiles. Any exception ends the scan and is reported through ctx.Error.
 */
using Microsoft.Win32;
using Valritor.Analyzer.Core.Native;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Execution;

/// <summary>Esecuzioni ricavate dalle chiavi BAM, con l'orario di ultima esecuzione.</summary>
public sealed class BamModule : IScanModule
{
    public string Name => "Executions";

    public void Collect(ScanContext ctx)
    {
        try
        {
            // The State\UserSettings location is tried first, then UserSettings directly under
            // bam.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? settings = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings")
                                          ?? hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\bam\UserSettings");
            if (settings is null) { ctx.Error(Name, "chiave BAM non trovata"); return; }

            foreach (string sid in settings.GetSubKeyNames())
            {
                using RegistryKey? user = settings.OpenSubKey(sid);
                if (user is null) continue;
                foreach (string value in user.GetValueNames())
                {
                    if (!value.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) continue;
                    // ToInt64 needs eight bytes, so a value that isn't binary or is shorter is
                    // skipped.
                    if (user.GetValue(value) is not byte[] blob || blob.Length < 8) continue;

                    string dos = NativeMethods.DeviceToDos(value);
                    bool exists = File.Exists(dos);
                    ctx.Package.Bam.Add(new BamEntry
                    {
                        Sid = sid,
                        Path = dos,
                        LastRunUtc = DateTime.FromFileTimeUtc(BitConverter.ToInt64(blob, 0)),
                        FileExists = exists
                    });

                    // Only files run at or after ctx.BootTimeUtc go on to the file analysis.
                    if (exists && DateTime.FromFileTimeUtc(BitConverter.ToInt64(blob, 0)) >= ctx.BootTimeUtc)
                        ctx.InterestingFiles.Add(dos);
                }
            }
        }
        catch (Exception ex) { ctx.Error(Name, "BAM: " + ex.Message); }
    }
}
