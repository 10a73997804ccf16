/*
 * Runs the whole Analyzer over hand-built ScanPackages and checks the report it returns: finding
 * order, summary, timeline, manual checks, active account, whitelist marks, cheat-hash matches and
 * HTML output. Package supplies a baseline scan three hours after Boot with a non-empty Prefetch
 * folder. Busy adds triggers for several rule areas. Rules writes a throwaway rules folder.
 * RuleTests reuses these helpers through a static import.
 */
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;
using Valritor.SSTool.Engine;
using Valritor.SSTool.Engine.Reports;

namespace Valritor.SSTool.Engine.Tests;

public sealed class AnalyzerTests
{
    /// <summary>
    /// Every time in these tests is an offset from this boot, so each scope depends only on the
    /// offset.
    /// </summary>
    internal static readonly DateTime Boot = new(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>A rules folder as the staff's server keeps it, with the given files.</summary>
    internal static string Rules(string whitelist = "[]", string hashes = "{}")
    {
        // Writes whitelist/test.json and cheats/hashes.json under a fresh temp folder. The
        // defaults are an empty list and an empty object.
        var dir = Path.Combine(Path.GetTempPath(), "valritor-rules-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "whitelist"));
        Directory.CreateDirectory(Path.Combine(dir, "cheats"));
        File.WriteAllText(Path.Combine(dir, "whitelist", "test.json"), whitelist);
        File.WriteAllText(Path.Combine(dir, "cheats", "hashes.json"), hashes);
        return dir;
    }

    internal static ScanPackage Package()
    {
        var pkg = new ScanPackage { Pin = "AB12CD34", StartedUtc = Boot.AddHours(3), FinishedUtc = Boot.AddHours(3).AddMinutes(2) };
        pkg.Machine.BootTimeUtc = Boot;
        // With 120 files the Prefetch folder does not count as empty. A count of zero gives a
        // critical finding, as RuleTests shows.
        pkg.PrefetchFolder = new PrefetchFolderState { Exists = true, FileCount = 120 };
        return pkg;
    }

    private static ScanPackage Busy()
    {
        var pkg = Package();
        // The game starts one hour after boot, with a javaagent and the argument --username Steve.
        pkg.Minecraft.Processes.Add(new JavaProcessInfo
        {
            Pid = 42, ExecutablePath = @"C:\Java\bin\javaw.exe", StartUtc = Boot.AddHours(1),
            CommandLine = @"javaw.exe -javaagent:C:\x\agent.jar net.minecraft.client.main.Main --username Steve --version 1.8.9",
            JavaAgents = [@"C:\x\agent.jar"],
        });
        pkg.Services.Add(new ServiceState { Name = "SysMain", State = "Stopped", StartMode = "Auto" });
        // Run 30 minutes after boot, before the game started, and the file no longer exists.
        pkg.Bam.Add(new BamEntry { Path = @"C:\Users\p\Downloads\a3f9c0d1e2.exe", LastRunUtc = Boot.AddMinutes(30), FileExists = false });
        pkg.Accounts.Minecraft.Add(new GameAccount { Name = "Steve", Sources = ["Minecraft Launcher"] });
        pkg.Accounts.Minecraft.Add(new GameAccount { Name = "Alex", Sources = ["Lunar Client"] });
        // Markup in an error message, so the report test can check that it is encoded.
        pkg.Errors.Add("Bypass: <script>alert(1)</script>");
        return pkg;
    }

    [Fact]
    public void Analysis_sorts_findings_and_draws_summary_timeline_checks_and_account_from_them()
    {
        var r = new Analyzer(Rules()).Analyze(Busy());

        // Rule order puts Minecraft first; the sort puts severity, then scope, first.
        Assert.Equal(["EXE_DELETED_AFTER_RUN", "SYS_SERVICE_STOPPED", "MC_JAVAAGENT", "ACC_MC_ALTS"], r.Findings.Select(f => f.Id));
        Assert.Equal(new Scoring.Summary(2, 1, 1, 0, 0), r.Summary);
        // The BAM run at Boot+30 minutes falls between boot and the game start at Boot+1 hour. The
        // scan point comes last.
        Assert.Equal(["boot", "finding", "game", "finding", "scan"], r.Timeline.Select(e => e.Kind));
        Assert.Equal(["EXE_DELETED_AFTER_RUN", "SYS_SERVICE_STOPPED", "MC_JAVAAGENT"], r.ManualChecks.Take(3).Select(c => c.From));
        // Eight checks in all. The first three come from the top three findings, in their order.
        Assert.Equal(8, r.ManualChecks.Count);
        // The active account is the one named by --username in the game's command line. Alex, the
        // other account, feeds the alts finding.
        Assert.Equal("Steve", r.ActiveAccount);
        Assert.Contains("Alex", r.Findings.Single(f => f.Id == "ACC_MC_ALTS").Detail);
        Assert.Equal("AB12CD34", r.Pin);
    }

    [Fact]
    public void Whitelist_marks_findings_by_path_regex_or_hash_and_keeps_them_last()
    {
        var pkg = Package();
        foreach (var name in new[] { "Update.exe", "b7e1f00d99.exe", "Zq81kLm0Pw.exe" })
            pkg.Bam.Add(new BamEntry { Path = @"C:\Users\p\AppData\Local\Temp\" + name, LastRunUtc = Boot.AddMinutes(5) });
        // Rule A's regex is written for backslashes, while this path uses forward slashes.
        pkg.Bam[0].Path = "C:/Users/p/AppData/Local/Discord/app-1.0.9/Update.exe";
        // The file records its hash as AA11, while rule B gives it in lower case.
        pkg.Files.Add(new FileFacts { Path = pkg.Bam[1].Path, Exists = false, Sha256 = "AA11" });
        // Rule C's regex matches the third path, but only for OTHER_ID, so findings on that path
        // should stay unmarked.
        var wl = """
            [ { "id": "A", "pathRegex": "\\\\Discord\\\\app-[0-9.]+\\\\", "findingIds": ["EXE_DELETED_AFTER_RUN"], "reason": "Updater di Discord" },
              { "id": "B", "sha256": "aa11", "reason": "Noto allo staff" },
              { "id": "C", "pathRegex": "Zq81", "findingIds": ["OTHER_ID"], "reason": "mai" } ]
            """;

        var r = new Analyzer(Rules(wl)).Analyze(pkg);

        var byPath = r.Findings.Where(f => f.Path == pkg.Bam[0].Path).ToList();
        Assert.All(byPath, f => Assert.Equal("Updater di Discord", f.WhitelistReason));
        Assert.All(r.Findings.Where(f => f.Path == pkg.Bam[1].Path), f => Assert.Equal("Noto allo staff", f.WhitelistReason));
        Assert.All(r.Findings.Where(f => f.Path == pkg.Bam[2].Path), f => Assert.False(f.Whitelisted));
        Assert.Equal(r.Findings.Count(f => f.Whitelisted), r.Summary.Whitelisted);
        Assert.True(r.Summary.Whitelisted >= 2);
        // Once the first whitelisted finding appears, every later one is whitelisted too, because
        // marked findings sort last.
        Assert.True(r.Findings.SkipWhile(f => !f.Whitelisted).All(f => f.Whitelisted));
    }

    [Fact]
    public void Cheat_hash_in_rules_gives_a_critical_finding_for_the_file()
    {
        var pkg = Package();
        pkg.Files.Add(new FileFacts { Path = @"C:\Users\p\Desktop\clicker.exe", Exists = true, Sha256 = "ABCDEF", Origin = "Desktop", ModifiedUtc = Boot.AddMinutes(10) });
        // The rules list the hash in lower case, while the file records it in upper case.
        var hashes = """{ "cheats": [ { "name": "Clicker X", "sha256": "abcdef" } ], "imphash": [], "certs": [] }""";

        var r = new Analyzer(Rules(hashes: hashes)).Analyze(pkg);

        var f = Assert.Single(r.Findings, f => f.Id == "CHEAT_HASH");
        Assert.Equal(Severity.Critical, f.Severity);
        Assert.Equal(@"C:\Users\p\Desktop\clicker.exe", f.Path);
        Assert.Contains("Clicker X", f.Title);
        // The file was modified ten minutes after boot with no game running, so the finding falls
        // in BootInstance.
        Assert.Equal(Scope.BootInstance, f.Scope);
    }

    [Fact]
    public void Report_shows_findings_accounts_and_errors_encoded()
    {
        var pkg = Busy();
        var html = HtmlReport.Build(pkg, new Analyzer(Rules()).Analyze(pkg));

        Assert.Contains("Eseguito in questo avvio e poi cancellato: a3f9c0d1e2.exe", html);
        Assert.Contains("Servizio SysMain fermo", html);
        // Steve gets the in-game chip because he is the active account.
        Assert.Contains("<b>Steve</b></a> <span class=\"chip brand\">in gioco</span>", html);
        Assert.Contains("<b>Alex</b>", html);
        Assert.Contains("Non letti dal Collector", html);
        Assert.Contains("Bypass: &lt;script&gt;alert(1)&lt;/script&gt;", html);
        // The error text appears HTML-encoded, and no raw script tag reaches the page.
        Assert.DoesNotContain("<script>", html);
    }
}
