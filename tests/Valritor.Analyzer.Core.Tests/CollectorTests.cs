/*
 * Runs the collector modules against files laid out under a temporary home and checks what each
 * one records in the ScanPackage or the ScanContext. The constructor points HOME, APPDATA and
 * USERPROFILE into that home so that both GetFolderPath and %VAR% expansion land there. Dispose
 * restores the working directory and deletes the home. Helpers write files, build in-memory jars
 * and a minimal LevelDB table. Each test arranges its inputs, runs one module or the whole
 * ScanRunner, then checks the recorded facts, detections and errors.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Snappier;
using Valritor.Analyzer.Core.Modules.Accounts;
using Valritor.Analyzer.Core.Modules.Deleted;
using Valritor.Analyzer.Core.Modules.Execution;
using Valritor.Analyzer.Core.Modules.Files;
using Valritor.Analyzer.Core.Modules.Macros;
using Valritor.Analyzer.Core.Modules.Minecraft;

namespace Valritor.Analyzer.Core.Tests;

/// <summary>
/// The collector on files laid out in a temporary home. The tests change process-wide environment
/// variables, so they stay in this one class, which xunit runs one test at a time.
/// </summary>
public sealed class CollectorTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "valritor-home-" + Guid.NewGuid().ToString("N"));

    public CollectorTests()
    {
        // GetFolderPath follows HOME here: ApplicationData is HOME/.config, Desktop is HOME/Desktop.
        Environment.SetEnvironmentVariable("HOME", _home);
        // If XDG_CONFIG_HOME or XDG_DATA_HOME were set, GetFolderPath would follow them instead of
        // HOME, so both are cleared.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // APPDATA equals HOME/.config, so %APPDATA% expansion and GetFolderPath(ApplicationData)
        // reach the same folder.
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(_home, ".config"));
        Environment.SetEnvironmentVariable("USERPROFILE", Path.Combine(_home, "profile"));
    }

    /// <summary>
    /// Field initializers run before the constructor body. The working directory is saved here so
    /// that Dispose can undo the Prefetch test's change to it.
    /// </summary>
    private readonly string _cwd = Environment.CurrentDirectory;

    public void Dispose()
    {
        Environment.CurrentDirectory = _cwd;
        // Removes everything the test wrote. The GUID in the folder name keeps each test
        // instance's home separate.
        Directory.Delete(_home, recursive: true);
    }

    private string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Paths are relative to the temporary home. Missing parent folders are created, and the full
    /// path is returned so tests can compare it with what the modules report.
    /// </summary>
    private string Write(string relative, byte[] data)
    {
        var path = Path.Combine(_home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// One launcher account with profile SteveTest. Its undashed id is expected back unchanged as
    /// the Uuid.
    /// </summary>
    private void LauncherAccounts() =>
        Write(".config/.minecraft/launcher_accounts.json",
            """{ "accounts": { "a1": { "username": "mail@example.com", "minecraftProfile": { "id": "0123456789abcdef0123456789abcdef", "name": "SteveTest" } } } }""");

    /// <summary>The Corsair folder as MacroModule expands it from macro-paths.json.</summary>
    private string CorsairFolder()
    {
        var dir = Environment.ExpandEnvironmentVariables(@"%APPDATA%\Corsair\CUE");
        Directory.CreateDirectory(dir);
        // The RecMouseClicksEnable flag in this file is what the macro note later names.
        File.WriteAllText(Path.Combine(dir, "config.cuecfg"), "<RecMouseClicksEnable>true</RecMouseClicksEnable>");
        return dir;
    }

    private static byte[] Jar(params (string Name, string Content)[] entries)
    {
        using var ms = new MemoryStream();
        // The archive writes its central directory when disposed, so the inner block closes it
        // before the bytes are read.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, content) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                    w.Write(content);
        return ms.ToArray();
    }

    [Fact]
    public void ScanRunner_runs_every_module_in_order_and_records_failures_in_the_package()
    {
        LauncherAccounts();
        var corsair = CorsairFolder();
        // A class entry named KillAura inside a jar on the Desktop.
        var jar = Write("Desktop/clicker.jar", Jar(("a/KillAura.class", "KillAura")));
        // No known launcher folder holds this file, and it is expected with the deep-scan origin.
        var exe = Write("games/launcher.exe", "MZ");
        var runner = new ScanRunner();
        var stages = new List<string>();

        // The callback receives the zero-based module index, the module count and a stage name.
        var pkg = runner.Run("AB12CD34", (i, total, name) => stages.Add($"{i}/{total} {name}"));

        var n = runner.Modules.Count;
        // With three modules A, B and C the expected list is "0/3 A", "1/3 B", "2/3 C", "3/3
        // Done": one entry per module in list order, then a final Done.
        Assert.Equal(runner.Modules.Select((m, i) => $"{i}/{n} {m.Name}").Append($"{n}/{n} Done"), stages);
        Assert.Equal(("AB12CD34", ScanRunner.Version), (pkg.Pin, pkg.CollectorVersion));
        // Registry, WMI and event log are Windows-only: here they end as recorded errors.
        Assert.Contains(pkg.Errors, e => e.StartsWith("System: "));
        Assert.Contains(pkg.Accounts.Minecraft, a => a.Name == "SteveTest");
        Assert.Contains(pkg.Macros, m => m.Path == corsair);
        var facts = Assert.Single(pkg.Files, f => f.Path == jar);
        // The origin comes from the Desktop folder, and the detection comes from the class name
        // KillAura.
        Assert.Equal(("Desktop", true), (facts.Origin, facts.Detections.Contains("strong:KillAura")));
        Assert.Equal("Scansione profonda", pkg.Files.Single(f => f.Path == exe).Origin);
        Assert.True(pkg.FinishedUtc >= pkg.StartedUtc);
    }

    [Fact]
    public void Minecraft_reports_game_folder_executables_mods_and_weave_mods_with_jar_hits()
    {
        // The game folders as the module expands them from %APPDATA% and %USERPROFILE%.
        var game = Environment.ExpandEnvironmentVariables(@"%APPDATA%\.minecraft");
        var weave = Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\.weave\mods");
        Directory.CreateDirectory(Path.Combine(game, "mods"));
        Directory.CreateDirectory(Path.Combine(game, "versions"));
        Directory.CreateDirectory(weave);
        File.WriteAllText(Path.Combine(game, "JavaUpdate.exe"), "MZ");
        // A DLL under versions must not appear in GameDirExecutables, which is expected to hold
        // only JavaUpdate.exe.
        File.WriteAllText(Path.Combine(game, "versions", "skipped.dll"), "MZ");
        // The package path gives the client detection and the class content gives the strong one,
        // with the client detection listed first.
        File.WriteAllBytes(Path.Combine(game, "mods", "fps.jar"), Jar(("meteordevelopment/meteorclient/Main.class", "AutoCrystal")));
        // A jar holding only an empty class is still expected as the single Weave mod entry.
        File.WriteAllBytes(Path.Combine(weave, "weave.jar"), Jar(("a/A.class", "")));
        var ctx = new ScanContext();

        new MinecraftModule().Collect(ctx);

        var mc = ctx.Package.Minecraft;
        Assert.Equal([Path.Combine(game, "JavaUpdate.exe")], mc.GameDirExecutables);
        Assert.Contains(Path.Combine(game, "JavaUpdate.exe"), ctx.InterestingFiles);
        var mod = Assert.Single(mc.Mods);
        Assert.Equal(["client:Meteor Client", "strong:AutoCrystal"], mod.Detections);
        // Sha1 is the lowercase hex of the jar's bytes.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(mod.Path))).ToLowerInvariant(), mod.Sha1);
        Assert.Equal(Path.Combine(weave, "weave.jar"), Assert.Single(mc.WeaveMods).Path);
        // No running java process can be listed without WMI: that ends as an error, not a process.
        Assert.Empty(mc.Processes);
        Assert.Contains(ctx.Package.Errors, e => e.StartsWith("Minecraft: "));
    }

    [Fact]
    public void Prefetch_and_pca_files_are_read_from_the_windows_folder()
    {
        // Off Windows the Windows folder is empty, so the modules look under the working directory.
        Environment.CurrentDirectory = Directory.CreateDirectory(_home).FullName;
        // Only .pf files count: notes.txt is present, yet FileCount is expected to be 1.
        Write("Prefetch/JAVAW.EXE-1A2B3C4D.pf", "");
        Write("Prefetch/notes.txt", "");
        var live = Write("tools/clicker.exe", "MZ");
        // Lines take the form path|time. The 2099 time falls after any boot. "rotta" has no
        // separator, and it leaves no entry, so two entries remain.
        var lines = $"{live}|2099-01-01 10:00:00.000\r\nC:\\Temp\\gone.exe|2026-12-01 09:30:15.250\r\nrotta\r\n";
        // Encoding.Unicode writes UTF-16LE.
        Write("appcompat/pca/PcaAppLaunchDic.txt", Encoding.Unicode.GetBytes(lines));
        var ctx = new ScanContext();

        new PrefetchModule().Collect(ctx);
        new PcaModule().Collect(ctx);

        Assert.Equal((true, 1), (ctx.Package.PrefetchFolder.Exists, ctx.Package.PrefetchFolder.FileCount));
        var pf = Assert.Single(ctx.Package.Prefetch);
        Assert.Equal(("JAVAW.EXE-1A2B3C4D.pf", "JAVAW.EXE"), (pf.FileName, pf.ExecutableName));
        // Times are read as UTC with milliseconds, and FileExists reflects whether the path is on
        // disk at scan time.
        Assert.Equal([(live, new DateTime(2099, 1, 1, 10, 0, 0, DateTimeKind.Utc), true), (@"C:\Temp\gone.exe", new DateTime(2026, 12, 1, 9, 30, 15, 250, DateTimeKind.Utc), false)],
            ctx.Package.Pca.Select(p => (p.Path, p.TimeUtc, p.FileExists)));
        // Only a launch since boot of a file that still exists goes on to FilesModule.
        Assert.Equal([live], ctx.InterestingFiles);
    }

    [Fact]
    public void Accounts_are_read_from_launcher_files_logs_and_compressed_discord_storage()
    {
        LauncherAccounts();
        // The Lunar id carries dashes. It is expected back as 32 lowercase hex digits without
        // them.
        Write(".lunarclient/settings/game/accounts.json",
            """{ "accounts": { "x": { "minecraftProfile": { "name": "AlexTest", "id": "fedcba98-7654-3210-fedc-ba9876543210" } } } }""");
        // The date in the log's file name, at local midnight converted to UTC, is expected back as
        // LastSeenUtc.
        Write(".config/.minecraft/logs/2026-12-01-1.log", "[12:00:00] [Client thread/INFO]: Setting user: LogUser\n");
        var ldb = Write(".config/discord/Local Storage/leveldb/000005.ldb",
            LevelDbTable("""{"id":"111111111111111111","avatar":null,"username":"sstester"}"""));
        // The record only exists inside the Snappy block, not as plain bytes in the file.
        Assert.DoesNotContain("111111111111111111", Encoding.Latin1.GetString(File.ReadAllBytes(ldb)));
        var ctx = new ScanContext();

        new AccountsModule().Collect(ctx);

        var mc = ctx.Package.Accounts.Minecraft;
        Assert.Equal(("0123456789abcdef0123456789abcdef", "Minecraft Launcher"), (mc.Single(a => a.Name == "SteveTest").Uuid, mc.Single(a => a.Name == "SteveTest").Sources[0]));
        Assert.Equal("fedcba9876543210fedcba9876543210", mc.Single(a => a.Name == "AlexTest").Uuid);
        var log = mc.Single(a => a.Name == "LogUser");
        Assert.Equal(["Log Minecraft"], log.Sources);
        Assert.Equal(new DateTime(2026, 12, 1).ToUniversalTime(), log.LastSeenUtc);
        var discord = Assert.Single(ctx.Package.Accounts.Discord);
        Assert.Equal(("111111111111111111", "sstester", "Discord"), (discord.Id, discord.Username, discord.Sources[0]));
        // Every source here parses, so no module error is recorded.
        Assert.Empty(ctx.Package.Errors);
    }

    /// <summary>A LevelDB table with one Snappy-compressed data block holding the value.</summary>
    private static byte[] LevelDbTable(string value)
    {
        // Builds a table with one Snappy-compressed data block: the data block, a five-byte
        // trailer (type 1, zero checksum), an uncompressed index block with its own trailer, then
        // a 48-byte footer. Each block holds one entry (shared 0, key length, value length, key,
        // value), followed by a restart offset of 0 and a restart count of 1, each four bytes
        // little-endian. Every length is a single byte, which is a valid varint only below 128, so
        // key, value and compressed block must stay under that.
        static byte[] Block(byte[] key, byte[] value) =>
            [0, (byte)key.Length, (byte)value.Length, .. key, .. value, 0, 0, 0, 0, 1, 0, 0, 0];
        var data = Snappy.CompressToArray(Block("k"u8.ToArray(), Encoding.Latin1.GetBytes(value)));
        // The index entry's value is a block handle: offset 0 and the data block's size, each as a
        // varint.
        var index = Block("l"u8.ToArray(), [0, (byte)data.Length]);
        var footer = new byte[48];
        // The footer holds an empty metaindex handle (0, 0), then the index handle. The index
        // starts after the data block and its five-byte trailer, so 70 compressed bytes would put
        // it at offset 75.
        new byte[] { 0, 0, (byte)(data.Length + 5), (byte)index.Length }.CopyTo(footer, 0);
        // Bytes 40 to 47 hold the LevelDB table magic number, little-endian.
        BitConverter.GetBytes(0xdb4775248b80fb57).CopyTo(footer, 40);
        return [.. data, 1, 0, 0, 0, 0, .. index, 0, 0, 0, 0, 0, .. footer];
    }

    [Fact]
    public void Files_records_hashes_imphash_and_signature_and_jar_detections()
    {
        // A .NET assembly imports only mscoree.dll!_CorDllMain; the trailing bytes carry a signature string.
        var pe = Write("tools/tool.dll", [.. File.ReadAllBytes(typeof(ScanRunner).Assembly.Location), .. "vape.gg"u8.ToArray()]);
        var jar = Write("mods/mod.jar", Jar(("net/wurstclient/WurstClient.class", "TriggerBot")));
        var ctx = new ScanContext();
        ctx.InterestingFiles.Add(pe);
        // Both files reach FilesModule only through InterestingFiles here. A file added this way
        // is expected with origin Esecuzione.
        ctx.InterestingFiles.Add(jar);

        new FilesModule().Collect(ctx);

        var f = ctx.Package.Files.Single(x => x.Path == pe);
        var bytes = File.ReadAllBytes(pe);
        Assert.Equal((true, bytes.LongLength, "Esecuzione"), (f.Exists, f.Size, f.Origin));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), f.Sha256);
        Assert.Equal(Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant(), f.Sha1);
        // The imphash is the MD5 of the lowercase import list. Here that list is the single entry
        // "mscoree._cordllmain": the DLL name without its extension, a dot, then the function
        // name.
        Assert.Equal(Convert.ToHexString(MD5.HashData("mscoree._cordllmain"u8)).ToLowerInvariant(), f.Imphash);
        Assert.Equal(["pe:Vape"], f.Detections);
        Assert.Equal(["client:Wurst", "strong:TriggerBot"], ctx.Package.Files.Single(x => x.Path == jar).Detections);
    }

    [Fact]
    public void Macros_report_a_vendor_folder_that_exists()
    {
        var dir = CorsairFolder();
        var ctx = new ScanContext();

        new MacroModule().Collect(ctx);

        var m = Assert.Single(ctx.Package.Macros);
        Assert.Equal(("Corsair iCUE", dir, "config.cuecfg contiene RecMouseClicksEnable"), (m.Vendor, m.Path, m.Note));
        // LastChangeUtc is expected to equal the config file's last write time.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(dir, "config.cuecfg")), m.LastChangeUtc);
    }
}
