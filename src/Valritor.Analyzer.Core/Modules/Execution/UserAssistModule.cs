using Microsoft.Win32;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Execution;

/// <summary>
/// Programmi avviati da Explorer secondo le chiavi UserAssist di ogni utente con il profilo caricato.
/// </summary>
public sealed class UserAssistModule : IScanModule
{
    public string Name => "Executions";

    public void Collect(ScanContext ctx)
    {
        try
        {
            using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            foreach (var sid in users.GetSubKeyNames())
            {
                // Le chiavi SID_Classes sono la parte Classes dello stesso utente.
                if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                using var ua = users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
                if (ua is null) continue;
                foreach (var guid in ua.GetSubKeyNames())
                {
                    using var count = ua.OpenSubKey(guid + @"\Count");
                    if (count is null) continue;
                    foreach (var value in count.GetValueNames())
                        if (count.GetValue(value) is byte[] data && Entry(sid, Rot13(value), data) is { } e)
                        {
                            ctx.Package.UserAssist.Add(e);
                            if (e.LastRunUtc >= ctx.BootTimeUtc && File.Exists(e.Path)) ctx.InterestingFiles.Add(e.Path);
                        }
                }
            }
        }
        catch (Exception ex) { ctx.Error(Name, "UserAssist: " + ex.Message); }
    }

    /// <summary>
    /// Da Windows 7 il dato è di 72 byte: conteggio a 4, FILETIME dell'ultimo avvio a 60. Prima era di
    /// 16 byte: conteggio a 4 (parte da 5), FILETIME a 8.
    /// </summary>
    private static UserAssistEntry? Entry(string sid, string path, byte[] d)
    {
        int count; long ft;
        if (d.Length >= 68) { count = BitConverter.ToInt32(d, 4); ft = BitConverter.ToInt64(d, 60); }
        else if (d.Length >= 16) { count = Math.Max(0, BitConverter.ToInt32(d, 4) - 5); ft = BitConverter.ToInt64(d, 8); }
        else return null;
        return new UserAssistEntry
        {
            Sid = sid, Path = path, RunCount = count,
            LastRunUtc = ft > 0 ? DateTime.FromFileTimeUtc(ft) : null,
        };
    }

    /// <summary>I nomi dei valori UserAssist sono in ROT13, la codifica del formato stesso.</summary>
    private static string Rot13(string s) => string.Concat(s.Select(c =>
        c is >= 'a' and <= 'z' ? (char)('a' + (c - 'a' + 13) % 26) :
        c is >= 'A' and <= 'Z' ? (char)('A' + (c - 'A' + 13) % 26) : c));
}
