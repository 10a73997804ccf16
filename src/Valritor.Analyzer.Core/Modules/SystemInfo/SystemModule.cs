/*
 * Fills the machine, services, security and policies sections of ctx.Package, running four steps
 * in a fixed order from Collect. Registry reads go through Util.Reg and Util.RegInt, which yield
 * null for a missing key or value or a failed read, so absent settings become null or default
 * fields instead of exceptions. WMI and file-system work sits in try blocks that report through
 * ctx.Error under "System" and let the later steps continue.
 */
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.SystemInfo;

/// <summary>
/// Stato macchina: sistema operativo, servizi e driver chiave, SecureBoot, HVCI (VBS), UAC,
/// criteri DisallowRun e AutoRun del Command Processor.
/// </summary>
public sealed class SystemModule : IScanModule
{
    public string Name => "System";

    /// <summary>
    /// Each name listed here that WMI does not return is still reported, with State "Missing".
    /// </summary>
    private static readonly string[] Services = { "SysMain", "PcaSvc", "DPS", "DiagTrack", "EventLog", "Appinfo", "BFE", "DusmSvc", "SSDPSRV" };
    private static readonly string[] Drivers = { "bam", "FileInfo" };

    public void Collect(ScanContext ctx)
    {
        Machine(ctx);
        ServicesState(ctx);
        Security(ctx);
        Policies(ctx);
    }

    private static void Machine(ScanContext ctx)
    {
        var m = ctx.Package.Machine;
        // When ProductName is missing or not a string, the runtime's OS description is used
        // instead.
        m.OsName = Util.Reg(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") as string
                   ?? System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        m.OsBuild = Util.Reg(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") as string ?? "";

        // InstallDate holds seconds since the Unix epoch, but RegInt returns it as a signed int.
        // The uint cast restores large values, so -1 becomes 4294967295 rather than a date before
        // 1970.
        if (Util.RegInt(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate") is { } inst)
            m.InstallDateUtc = DateTimeOffset.FromUnixTimeSeconds((uint)inst).UtcDateTime;

        m.BootTimeUtc = ctx.BootTimeUtc;
        // FastBoot is true only when the value is exactly 1; a missing value gives false, not
        // null.
        m.FastBoot = Util.RegInt(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled") == 1;
        m.TimeZone = TimeZoneInfo.Local.Id;

        try
        {
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            // This builds a path such as C:\$Recycle.Bin\<user SID>. If no SID is available, the
            // path is the bin's root folder.
            var rb = new DirectoryInfo(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "$Recycle.Bin", sid ?? ""));
            // RecycleBinLastChangeUtc is left unset when the folder does not exist.
            if (rb.Exists) m.RecycleBinLastChangeUtc = rb.LastWriteTimeUtc;
        }
        catch (Exception ex) { ctx.Error("System", "cestino: " + ex.Message); }
    }

    private static void ServicesState(ScanContext ctx)
    {
        Query(ctx, "Win32_Service", Services, driver: false);
        Query(ctx, "Win32_SystemDriver", Drivers, driver: true);
    }

    private static void Query(ScanContext ctx, string cls, string[] names, bool driver)
    {
        try
        {
            // The WQL filter is built from the fixed name arrays; for example, Drivers gives
            // "Name='bam' OR Name='FileInfo'".
            var filter = string.Join(" OR ", names.Select(n => $"Name='{n}'"));
            // ProcessId is selected only for services, because only services are looked up as
            // running processes below.
            var extra = driver ? "Name, State, StartMode" : "Name, State, StartMode, ProcessId";
            using var q = new ManagementObjectSearcher($"SELECT {extra} FROM {cls} WHERE {filter}");
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementObject mo in q.Get())
            {
                var s = new ServiceState
                {
                    Name = mo["Name"] as string ?? "",
                    State = mo["State"] as string ?? "",
                    StartMode = mo["StartMode"] as string ?? "",
                    IsDriver = driver,
                };
                // A stopped service reports ProcessId 0 and is skipped, so it gets no start time.
                if (!driver && mo["ProcessId"] is uint pid && pid > 0)
                {
                    try { s.ProcessStartUtc = System.Diagnostics.Process.GetProcessById((int)pid).StartTime.ToUniversalTime(); }
                    catch { /* già uscito tra query e GetProcessById */ }
                }
                // The set ignores case, so a name WMI returns in different casing is not also
                // added as "Missing".
                found.Add(s.Name);
                ctx.Package.Services.Add(s);
            }
            // Placeholders are added only after the query has fully enumerated; if the query
            // throws, no "Missing" entries are written.
            foreach (var n in names.Where(n => !found.Contains(n)))
                ctx.Package.Services.Add(new ServiceState { Name = n, State = "Missing", IsDriver = driver });
        }
        catch (Exception ex) { ctx.Error("System", $"{cls}: {ex.Message}"); }
    }

    private static void Security(ScanContext ctx)
    {
        var s = ctx.Package.Security;
        // Each flag here is null when the value is absent, true only for 1 and false for any other
        // number; for example, 0 gives false.
        s.SecureBoot = Util.RegInt(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") is { } d ? d == 1 : null;
        s.HvciEnabledInRegistry = Util.RegInt(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled") is { } h ? h == 1 : null;
        s.VulnerableDriverBlocklist = Util.RegInt(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\CI\Config", "VulnerableDriverBlocklistEnable") is { } vb ? vb == 1 : null;
        s.UacEnabled = Util.RegInt(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") is { } u ? u == 1 : null;
        // These two values are stored as raw integers, not as flags.
        s.ConsentPromptBehaviorAdmin = Util.RegInt(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin");
        s.EnablePrefetcher = Util.RegInt(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters", "EnablePrefetcher");

        try
        {
            // HvciRunning becomes true when the SecurityServicesRunning array contains 2. It stays
            // unset when there is no row or the property is not a uint array.
            using var q = new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard", "SELECT SecurityServicesRunning FROM Win32_DeviceGuard");
            foreach (ManagementObject o in q.Get())
                if (o["SecurityServicesRunning"] is uint[] a) s.HvciRunning = a.Contains(2u);
        }
        catch (Exception ex) { ctx.Error("System", "DeviceGuard: " + ex.Message); }
    }

    private static void Policies(ScanContext ctx)
    {
        var p = ctx.Package.Policies;
        try
        {
            // Only the current user's hive is read. Each entry stores the value's data, or the
            // value's name when the data is null.
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun");
            if (k != null) foreach (var v in k.GetValueNames())
                p.DisallowRun.Add(k.GetValue(v)?.ToString() ?? v);
        }
        catch (Exception ex) { ctx.Error("System", "DisallowRun: " + ex.Message); }

        // Both hives are checked, and each non-empty AutoRun is tagged with its hive, for example
        // "LocalMachine: <command>".
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            var a = Util.Reg(hive, @"Software\Microsoft\Command Processor", "AutoRun") as string;
            if (!string.IsNullOrEmpty(a)) p.CommandProcessorAutoRun.Add($"{hive}: {a}");
        }
    }
}
