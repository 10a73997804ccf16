/*
 * Runs single rule sets and AnalysisContext over small packages built on AnalyzerTests.Package.
 * Each test checks the ids, severities, titles, scopes and details of the findings, in the order
 * the rules emit them. The scope test pins the boot and game-start boundaries. The rule tests
 * cover loaded Minecraft modules, Bypass event logs and Prefetch state, USN deletions and renames,
 * and service states.
 */
using Valritor.SSTool.Contracts.Artifacts;
using Valritor.SSTool.Engine.Rules;
using static Valritor.SSTool.Engine.Tests.AnalyzerTests;

namespace Valritor.SSTool.Engine.Tests;

public sealed class RuleTests
{
    [Fact]
    public void Scope_follows_game_start_then_boot()
    {
        var pkg = Package();
        var idle = new AnalysisContext(pkg);
        // With no Java process, any time after boot is BootInstance.
        Assert.Equal(Scope.BootInstance, idle.ScopeOf(Boot.AddHours(2)));
        Assert.Equal(Scope.BeforeBoot, idle.ScopeOf(Boot.AddSeconds(-1)));
        Assert.Equal(Scope.Unknown, idle.ScopeOf(null));

        pkg.Minecraft.Processes.Add(new JavaProcessInfo { StartUtc = Boot.AddHours(2) });
        // With two processes, the game start is the earliest start time (Boot+1h), not the first
        // process listed.
        pkg.Minecraft.Processes.Add(new JavaProcessInfo { StartUtc = Boot.AddHours(1) });
        var playing = new AnalysisContext(pkg);
        // The game start itself counts as inside the instance.
        Assert.Equal(Scope.InInstance, playing.ScopeOf(Boot.AddHours(1)));
        Assert.Equal(Scope.BootInstance, playing.ScopeOf(Boot.AddMinutes(59)));
        // The boot moment itself counts as after boot.
        Assert.Equal(Scope.BootInstance, playing.ScopeOf(Boot));
        Assert.False(playing.SinceBoot(Boot.AddDays(-1)));
    }

    [Fact]
    public void Minecraft_ranks_game_dlls_unsigned_or_unknown_above_signed_and_overlays_last()
    {
        var pkg = Package();
        pkg.Minecraft.Processes.Add(new JavaProcessInfo
        {
            StartUtc = Boot.AddHours(1),
            LoadedModules = [@"C:\Tools\inj.dll", @"C:\Tools\signed.dll", @"C:\Tools\unknown.dll", @"C:\Program Files\obs-studio\graphics-hook64.dll"],
        });
        pkg.Files.Add(new FileFacts { Path = @"C:\Tools\inj.dll", Exists = true, Signed = false });
        pkg.Files.Add(new FileFacts { Path = @"C:\Tools\signed.dll", Exists = true, Signed = true });
        var ctx = new AnalysisContext(pkg);

        new MinecraftRules().Evaluate(ctx);

        // One finding per loaded module, in list order: unsigned inj.dll is Suspicious, signed.dll
        // is Warning, unknown.dll with no FileFacts is Suspicious, and the OBS overlay hook is
        // Info.
        Assert.Equal([Severity.Suspicious, Severity.Warning, Severity.Suspicious, Severity.Info], ctx.Findings.Select(f => f.Severity));
    }

    [Fact]
    public void Bypass_maps_events_by_log_and_id_and_lowers_old_clears()
    {
        var pkg = Package();
        // A zero file count and a deny rule each give a critical finding. The deny rule's text
        // becomes the Detail.
        pkg.PrefetchFolder = new PrefetchFolderState { Exists = true, FileCount = 0, DenyRules = ["Everyone Deny Write"] };
        void Ev(string log, int id, DateTime t, string msg = "m") => pkg.EventLogs.Add(new LogEvent { Log = log, EventId = id, TimeUtc = t, Message = msg });
        // Event 104 in System after boot is critical. The same event two days before boot is only
        // a warning, with BeforeBoot scope.
        Ev("System", 104, Boot.AddMinutes(5));
        Ev("System", 104, Boot.AddDays(-2));
        // Event id 1 maps differently by log: in System it is BYP_FILEINFO_UNLOAD, in Application
        // only LOG_OTHER.
        Ev("System", 1, Boot.AddMinutes(6));
        Ev("Application", 1, Boot.AddMinutes(7));
        // A 400-character message is expected back as a 301-character Detail.
        Ev("Microsoft-Windows-Windows Defender/Operational", 5001, Boot.AddMinutes(8), new string('x', 400));
        var ctx = new AnalysisContext(pkg);

        new BypassRules().Evaluate(ctx);

        // The Prefetch findings come first, then one finding per event in the order the events
        // were added.
        Assert.Equal(
            [("BYP_PREFETCH_EMPTY", Severity.Critical), ("BYP_PREFETCH_DENY", Severity.Critical),
             ("BYP_LOG_CLEARED", Severity.Critical), ("BYP_LOG_CLEARED", Severity.Warning),
             ("BYP_FILEINFO_UNLOAD", Severity.Critical), ("LOG_OTHER", Severity.Info), ("DEF_RTP_OFF", Severity.Suspicious)],
            ctx.Findings.Select(f => (f.Id, f.Severity)));
        Assert.Equal(Scope.BeforeBoot, ctx.Findings[3].Scope);
        Assert.Equal("Everyone Deny Write", ctx.Findings[1].Detail);
        Assert.Equal(301, ctx.Findings[6].Detail!.Length);
    }

    [Fact]
    public void Deleted_groups_prefetch_deletions_and_pairs_renames_by_time()
    {
        var pkg = Package();
        // The oldest journal record is twenty minutes after boot, which gives
        // BYP_JOURNAL_RECREATED.
        pkg.Usn = new UsnState { Read = true, OldestRecordUtc = Boot.AddMinutes(20) };
        void U(string action, string path, DateTime t) => pkg.Usn.Entries.Add(new UsnEntry { Action = action, Path = path, TimeUtc = t });
        // The five Prefetch deletions collapse into one critical finding, timed at the earliest of
        // them, Boot+30 minutes.
        for (var i = 0; i < 5; i++) U("Delete", $@"C:\Windows\Prefetch\TOOL{i}.EXE-1234ABCD.pf", Boot.AddMinutes(30 + i));
        // Of these four deletions, two give DEL_USN_DELETE findings, with the Downloads executable
        // at Warning. The Program Files setup.exe is named only in the DEL_USN_SUMMARY detail.
        U("Delete", @"C:\Users\p\Downloads\tool.exe", Boot.AddMinutes(40));
        U("Delete", @"C:\Users\p\AppData\Local\Temp\autoclicker.txt", Boot.AddMinutes(41));
        U("Delete", @"C:\Windows\Temp\ghost.exe", Boot.AddMinutes(42));
        U("Delete", @"C:\Program Files\App\setup.exe", Boot.AddMinutes(43));
        // Executable renamed to an image; its partner is the nearer of two old names.
        U("RenameOld", @"C:\Users\p\Desktop\notes.txt", Boot.AddMinutes(50).AddSeconds(-1.5));
        U("RenameOld", @"C:\Users\p\Desktop\x.exe", Boot.AddMinutes(50).AddSeconds(-0.2));
        // x.exe, 0.2 seconds earlier, is nearer than notes.txt at 1.5 seconds, so the title pairs
        // x.exe → photo.png.
        U("RenameNew", @"C:\Users\p\Desktop\photo.png", Boot.AddMinutes(50));
        // The reverse, and a new name with no partner within two seconds, are not reported.
        U("RenameOld", @"C:\Users\p\Desktop\img.png", Boot.AddMinutes(60));
        U("RenameNew", @"C:\Users\p\Desktop\img.exe", Boot.AddMinutes(60));
        U("RenameNew", @"C:\Users\p\Desktop\late.png", Boot.AddMinutes(70));
        var ctx = new AnalysisContext(pkg);

        new DeletedRules().Evaluate(ctx);

        Assert.Equal(["BYP_JOURNAL_RECREATED", "BYP_PREFETCH_DELETED", "DEL_USN_DELETE", "DEL_USN_DELETE", "DEL_USN_SUMMARY", "DEL_USN_RENAME_EXT"],
            ctx.Findings.Select(f => f.Id));
        var pf = ctx.Findings[1];
        Assert.Equal((Severity.Critical, Boot.AddMinutes(30)), (pf.Severity, pf.TimeUtc));
        Assert.Equal((Severity.Warning, @"C:\Users\p\Downloads\tool.exe"), (ctx.Findings[2].Severity, ctx.Findings[2].Path));
        Assert.Equal(Severity.Suspicious, ctx.Findings[3].Severity);
        Assert.Contains(@"C:\Program Files\App\setup.exe", ctx.Findings[4].Detail);
        Assert.Contains("x.exe → photo.png", ctx.Findings[5].Title);
    }

    [Fact]
    public void System_services_report_stopped_disabled_and_restarted_svchost_services()
    {
        var pkg = Package();
        // SYSMAIN matches despite its upper case, and its process started 30 minutes after boot,
        // so it counts as restarted. EventLog is running but disabled, which ranks critical above
        // the stopped and disabled PcaSvc. DPS started five minutes after boot and gives no
        // finding, and neither do the bam driver and Spooler.
        pkg.Services.AddRange(
        [
            new ServiceState { Name = "SYSMAIN", State = "Running", StartMode = "Auto", ProcessStartUtc = Boot.AddMinutes(30) },
            new ServiceState { Name = "PcaSvc", State = "Stopped", StartMode = "Disabled" },
            new ServiceState { Name = "EventLog", State = "Running", StartMode = "Disabled" },
            new ServiceState { Name = "DPS", State = "Running", StartMode = "Auto", ProcessStartUtc = Boot.AddMinutes(5) },
            new ServiceState { Name = "bam", State = "Running", StartMode = "System", IsDriver = true },
            new ServiceState { Name = "Spooler", State = "Stopped", StartMode = "Disabled" },
        ]);
        var ctx = new AnalysisContext(pkg);

        new SystemRules().Evaluate(ctx);

        Assert.Equal(
            [("SYS_SERVICE_RESTARTED", "Servizio SYSMAIN riavviato dopo l'avvio del PC", Severity.Suspicious),
             ("SYS_SERVICE_STOPPED", "Servizio PcaSvc fermo e disattivato", Severity.Suspicious),
             ("SYS_SERVICE_STOPPED", "Servizio EventLog disattivato", Severity.Critical)],
            ctx.Findings.Select(f => (f.Id, f.Title, f.Severity)));
    }
}
