/*
 * Builds account findings for a scan. It reads the in-game username from a running Minecraft
 * process's command line, then reports every other Minecraft account found on the machine as a
 * warning. It adds an info finding when more than one Discord account is present. ActiveAccount is
 * public and static, so other code can reuse the same username lookup.
 */
using System.Text.RegularExpressions;
using Valritor.SSTool.Contracts;

namespace Valritor.SSTool.Engine.Rules;

public sealed class AccountRules : IRuleSet
{
    public void Evaluate(AnalysisContext ctx)
    {
        var accounts = ctx.Package.Accounts;
        var active = ActiveAccount(ctx.Package);

        // Names are compared ignoring case. When no active account is found, active is null and
        // never equals a non-null name, so every Minecraft account counts as another one.
        var others = accounts.Minecraft.Where(a => !string.Equals(a.Name, active, StringComparison.OrdinalIgnoreCase)).ToList();
        // Detail shows the first 20 names and adds an ellipsis past 20, so 25 other accounts print
        // 20 names followed by "…".
        if (others.Count > 0)
            ctx.Add(new Finding
            {
                Id = "ACC_MC_ALTS",
                Category = "Account",
                Severity = Severity.Warning,
                Scope = Scope.System,
                Title = $"{others.Count} altri account Minecraft su questo PC" + (active is null ? "" : $" (in gioco: {active})"),
                Detail = string.Join(", ", others.Take(20).Select(a => a.Name)) + (others.Count > 20 ? "…" : ""),
                Why = "Non è un indizio di cheat: serve a controllare se uno di questi account è bannato (ban evasion) o già noto allo staff.",
                Verify = "Cerca i nomi nella lista ban del server e su NameMC; guarda le fonti di ogni account nel pannello."
            });

        // A single Discord account is not reported. Entries without a username show only their Id,
        // and this list stops at 20 with no ellipsis.
        if (accounts.Discord.Count > 1)
            ctx.Add(new Finding
            {
                Id = "ACC_DISCORD_ALTS",
                Category = "Account",
                Severity = Severity.Info,
                Scope = Scope.System,
                Title = $"{accounts.Discord.Count} account Discord su questo PC",
                Detail = string.Join(", ", accounts.Discord.Take(20).Select(a => a.Username is null ? a.Id : $"{a.Username} ({a.Id})"))
            });
    }

    public static string? ActiveAccount(ScanPackage pkg)
    {
        foreach (var p in pkg.Minecraft.Processes)
        {
            // The pattern matches --username, whitespace and an optional quote, then captures 3 to
            // 16 letters, digits or underscores; '--username "Steve_1"' yields Steve_1. The first
            // matching process in collection order wins.
            var m = Regex.Match(p.CommandLine, @"--username\s+""?([A-Za-z0-9_]{3,16})");
            if (m.Success) return m.Groups[1].Value;
        }
        return null;
    }
}
