/*
 * Collects three groups of environment facts into the package's Environment section: active
 * VPN-like network adapters, virtual-machine hints from WMI, and boot loader entries parsed from
 * bcdedit output. Each group runs in its own try block. A failure in network enumeration, WMI or
 * the bcdedit process is recorded through ctx.Error with its own prefix, and the remaining groups
 * still run. All matching is by substring, so any name containing a listed word counts.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Valritor.SSTool.Contracts;

namespace Valritor.Analyzer.Core.Modules.SystemInfo;

/// <summary>
/// Ambiente: adapter VPN attivi, indizi di macchina virtuale da WMI
/// e voci dei boot loader lette con bcdedit.
/// </summary>
public sealed class EnvironmentModule : IScanModule
{
    /// <summary>
    /// The same label is used by SystemModule, so errors from both modules appear under "System".
    /// </summary>
    public string Name => "System";

    /// <summary>Parole che identificano un adapter VPN o di rete virtuale.</summary>
    private static readonly string[] VpnWords =
    {
        "tap-windows", "tap adapter", "wireguard", "openvpn", "wintun",
        "nordvpn", "nordlynx", "proton", "expressvpn", "surfshark", "mullvad",
        "cyberghost", "windscribe", "hotspot shield", "zerotier", "tailscale",
        "hamachi", "radmin vpn", "cloudflare warp", "softether",
    };

    private static readonly string[] VmWords = { "vmware", "virtualbox", "vbox", "qemu", "kvm", "xen", "parallels", "bochs", "virtual machine" };

    public void Collect(ScanContext ctx)
    {
        var env = ctx.Package.Environment;

        // Adapter VPN attivi.
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are not up are skipped, so adapters that are installed but
                // disconnected are never reported.
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                var id = (n.Name + " " + n.Description).ToLowerInvariant();
                // `id.Contains` is an ordinal, case-sensitive match; it works only because id is
                // lowercased and every word in VpnWords is lowercase. A PPP interface is reported
                // even when no word matches.
                if (VpnWords.Any(id.Contains) || n.NetworkInterfaceType == NetworkInterfaceType.Ppp)
                    env.VpnAdapters.Add($"{n.Name} ({n.Description})");
            }
        }
        catch (Exception ex) { ctx.Error(Name, "rete: " + ex.Message); }

        try
        {
            // If WMI returns several rows, the last one wins. The "" defaults keep the matching
            // loop below from seeing null, and HypervisorPresent stays null when the property is
            // not a bool.
            using (var q = new ManagementObjectSearcher("SELECT Manufacturer, Model, HypervisorPresent FROM Win32_ComputerSystem"))
                foreach (ManagementObject o in q.Get())
                {
                    env.Manufacturer = o["Manufacturer"] as string ?? "";
                    env.Model = o["Model"] as string ?? "";
                    env.HypervisorPresent = o["HypervisorPresent"] as bool?;
                }
            // If Win32_BIOS returns no row, bios stays "" and can produce no hint.
            var bios = "";
            using (var q = new ManagementObjectSearcher("SELECT Manufacturer, SerialNumber, Version FROM Win32_BIOS"))
                foreach (ManagementObject o in q.Get())
                    bios = $"{o["Manufacturer"]} {o["Version"]} {o["SerialNumber"]}";
            // One hint is added per matching word, so the same text can appear more than once. For
            // example, a Model of "VirtualBox" matches both "virtualbox" and "vbox" and yields two
            // identical hints.
            foreach (var (src, s) in new[] { ("produttore", env.Manufacturer), ("modello", env.Model), ("BIOS", bios) })
                foreach (var w in VmWords)
                    if (s.Contains(w, StringComparison.OrdinalIgnoreCase))
                        env.VmHints.Add($"{src}: {s.Trim()}");
        }
        catch (Exception ex) { ctx.Error(Name, "VM: " + ex.Message); }

        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), "/enum osloader /v")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            };
            // Output is read to the end before waiting, which keeps the child from blocking on a
            // full pipe; the 5000 ms wait starts only after the output has closed.
            using var p = Process.Start(psi)!;
            var txt = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            string? desc = null;
            // Splitting on '\n' and then trimming also strips the trailing '\r' of each line.
            foreach (var l in txt.Split('\n').Select(l => l.Trim()))
            {
                // The English and Italian labels are both accepted, and the value is the text
                // after the first space. For example, "description   Windows 10" gives "Windows
                // 10".
                if (l.StartsWith("description", StringComparison.OrdinalIgnoreCase)
                    || l.StartsWith("descrizione", StringComparison.OrdinalIgnoreCase))
                    desc = l[(l.IndexOf(' ') + 1)..].Trim();
                else if (l.StartsWith("osdevice", StringComparison.OrdinalIgnoreCase) && desc is not null)
                {
                    // An osdevice line is paired only with a description seen before it. Resetting
                    // desc means the next entry needs its own description, for example "Windows 10
                    // → partition=C:".
                    env.BootLoaders.Add($"{desc} → {l["osdevice".Length..].Trim()}");
                    desc = null;
                }
            }
        }
        catch (Exception ex) { ctx.Error(Name, "bcdedit: " + ex.Message); }
    }
}
