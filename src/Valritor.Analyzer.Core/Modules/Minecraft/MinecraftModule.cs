/*
 * Finds running Java processes whose command line points at Minecraft or a known launcher and
 * fills `ctx.Package.Minecraft` with what each one reveals. For each process it records agents and
 * unusual JVM flags, modules loaded from outside Windows and the Java install, and memory
 * signature hits from `MemoryScanner`. Every game directory named by `--gameDir` is then added to
 * the default `.minecraft`. Each of those directories is walked for scripts and executables, and
 * for jars in its `mods` folder. Paths worth a closer look are also pushed into
 * `ctx.InterestingFiles`, which other modules share.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using Valritor.Analyzer.Core.Modules.Signatures;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Minecraft;

/// <summary>
/// Minecraft process and its mods. The java command line carries <c>--gameDir</c> and
/// <c>--version</c>: using those instead of a hardcoded .minecraft also covers a client
/// that runs from its own game directory.
/// </summary>
public sealed class MinecraftModule : IScanModule
{
    public string Name => "Minecraft";
    /// <summary>
    /// Entries must stay lower-case, because each file's extension is lower-cased before the
    /// lookup.
    /// </summary>
    private static readonly string[] ScriptOrExe = { ".exe", ".bat", ".cmd", ".ps1", ".vbs", ".ahk", ".py", ".pyw", ".scr", ".com", ".dll" };
    /// <summary>
    /// Folder names handed to the walk's directory test; the set's comparer makes the match
    /// case-insensitive.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    { "assets", "runtime", "logs", "screenshots", "saves", "resourcepacks", "shaderpacks", "natives", "bin", "crash-reports", "versions", "libraries" };

    public void Collect(ScanContext ctx)
    {
        var info = ctx.Package.Minecraft;
        // The set is case-insensitive, so a `--gameDir` naming the default folder in different
        // case is walked only once.
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Util.Env(@"%APPDATA%\.minecraft")
        };
        foreach (var java in FindJava(ctx))
        {
            var args = SplitArgs(java.CommandLine);
            java.GameDir = ArgValue(args, "--gameDir");
            // Without `--version`, a literal "1.8.9" anywhere in the command line, such as inside
            // a jar path, is taken as the version.
            java.Version = ArgValue(args, "--version")
                        ?? (java.CommandLine.Contains("1.8.9") ? "1.8.9" : null);
            // Best effort: the process may have exited since the WMI query, and the exception then
            // leaves `WindowTitle` unset.
            try { using var proc = Process.GetProcessById(java.Pid); java.WindowTitle = proc.MainWindowTitle; }
            catch { }
            foreach (var a in args)
            {
                if (a.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase))
                {
                    // SplitArgs has already removed quotes, so `-javaagent:C:\a b\x.jar=opt` gives
                    // `val` = `C:\a b\x.jar=opt`, and the cut at the first '=' keeps `C:\a
                    // b\x.jar`.
                    var val = a["-javaagent:".Length..];
                    int eq = val.IndexOf('=');
                    var path = (eq >= 0 ? val[..eq] : val).Trim('"');
                    java.JavaAgents.Add(path);
                    ctx.InterestingFiles.Add(path);
                }
                else if (a.StartsWith("-Xbootclasspath", StringComparison.OrdinalIgnoreCase) ||
                         a.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase) ||
                         a.StartsWith("-agentlib:", StringComparison.OrdinalIgnoreCase) ||
                         a.Contains("DisableAttachMechanism", StringComparison.OrdinalIgnoreCase))
                    java.OtherJvmFlags.Add(a);
            }
            java.LoadedModules.AddRange(ForeignModules(ctx, java));
            foreach (var m in java.LoadedModules)
                ctx.InterestingFiles.Add(m);
            try
            {
                // A note, such as an unopenable process or a run over the time budget, can arrive
                // alongside partial hits; the hits are kept and the note is logged.
                java.MemoryDetections.AddRange(MemoryScanner.Scan(java.Pid, out var note));
                if (note != null) ctx.Error("Minecraft", note);
            }
            catch (Exception ex) { ctx.Error("Minecraft", $"memoria PID {java.Pid}: {ex.Message}"); }
            // The directory is collected here so the walk below covers every running client's
            // folder, not just the default one.
            if (java.GameDir != null) dirs.Add(java.GameDir);
            info.Processes.Add(java);
        }
        foreach (var dir in dirs)
        {
            foreach (var f in Util.SafeFiles(dir, 6, d => SkipDirs.Contains(d.Name)))
                if (ScriptOrExe.Contains(f.Extension.ToLowerInvariant()))
                {
                    info.GameDirExecutables.Add(f.FullName);
                    ctx.InterestingFiles.Add(f.FullName);
                }
            // Mods are searched one level below each directory's `mods` folder; Weave mods, which
            // are per user rather than per process, are searched two levels deep.
            info.Mods.AddRange(Jars(Path.Combine(dir, "mods"), 1));
        }
        info.WeaveMods.AddRange(Jars(Util.Env(@"%USERPROFILE%\.weave\mods"), 2));
    }

    /// <summary>
    /// A failing WMI query is logged, and whatever processes were gathered before the failure are
    /// still returned.
    /// </summary>
    private static List<JavaProcessInfo> FindJava(ScanContext ctx)
    {
        var list = new List<JavaProcessInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, ExecutablePath, CommandLine, CreationDate FROM Win32_Process WHERE Name='javaw.exe' OR Name='java.exe'");
            foreach (ManagementObject mo in searcher.Get())
            {
                // A null command line becomes empty, so it fails the keyword filter below and the
                // process is skipped.
                var cmd = mo["CommandLine"] as string ?? "";
                var low = cmd.ToLowerInvariant();
                if (!low.Contains("minecraft") && !low.Contains("--gamedir") && !low.Contains("lunar") && !low.Contains("badlion") && !low.Contains("moonsworth")) continue;
                list.Add(new JavaProcessInfo
                {
                    Pid = Convert.ToInt32(mo["ProcessId"]),
                    ExecutablePath = mo["ExecutablePath"] as string ?? "",
                    CommandLine = cmd,
                    StartUtc = mo["CreationDate"] is string cd ? ManagementDateTimeConverter.ToDateTime(cd).ToUniversalTime() : DateTime.UtcNow
                });
            }
        }
        catch (Exception ex) { ctx.Error("Minecraft", ex); }
        return list;
    }

    /// <summary>
    /// Paths of the modules loaded from outside Windows, the Java install and the
    /// native libraries the game unpacks.
    /// </summary>
    private static IEnumerable<string> ForeignModules(ScanContext ctx, JavaProcessInfo p)
    {
        var found = new List<string>();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
        // The grandparent of the Java executable is the Java install, e.g. `C:\jdk\bin\javaw.exe`
        // gives `c:\jdk`; an empty path gives "".
        var gameRoot = (Path.GetDirectoryName(Path.GetDirectoryName(p.ExecutablePath) ?? "") ?? "").ToLowerInvariant();
        try
        {
            using var proc = Process.GetProcessById(p.Pid);
            foreach (ProcessModule m in proc.Modules)
            {
                var f = m.FileName.ToLowerInvariant();
                if (f.StartsWith(windows)) continue;
                // The length check stops an empty or drive-root value such as `c:\` from excluding
                // every module.
                if (gameRoot.Length > 3 && f.StartsWith(gameRoot)) continue;
                // Native libraries the game unpacks at run time are recognised by these path
                // fragments.
                if (f.Contains("lwjgl") || f.Contains("\\natives") || f.Contains("\\jna")) continue;
                found.Add(m.FileName);
            }
        }
        catch (Exception ex) { ctx.Error("Minecraft", $"moduli PID {p.Pid}: {ex.Message}"); }
        // If enumerating modules throws partway, the modules found before the error are still
        // returned.
        return found;
    }

    /// <summary>
    /// The query is lazy, so hashing and `JarScanner.Scan` run for each jar only when the caller
    /// enumerates the result.
    /// </summary>
    private static IEnumerable<ModFile> Jars(string dir, int depth)
        => Util.SafeFiles(dir, depth, null).Where(f => f.Extension.Equals(".jar", StringComparison.OrdinalIgnoreCase))
           .Select(f => new ModFile
           {
               Path = f.FullName, Size = f.Length, CreatedUtc = f.CreationTimeUtc, ModifiedUtc = f.LastWriteTimeUtc,
               Sha1 = Util.Hash(f.FullName, HashAlgorithmName.SHA1),
               Detections = JarScanner.Scan(f.FullName)
           });

    private static string? ArgValue(List<string> args, string name)
    {
        int i = args.FindIndex(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Returns the token after the first case-insensitive match, even if that token is another
        // flag; a flag that is absent or last gives null.
        return i < 0 || i + 1 >= args.Count ? null : args[i + 1];
    }

    /// <summary>
    /// Command line as the JVM receives it once CreateProcess splits it: a quoted
    /// argument keeps its spaces, the quotes themselves do not travel.
    /// </summary>
    private static List<string> SplitArgs(string cmd)
    {
        // Example: `java -Dx="a b" --gameDir "C:\My Dir"` gives [`java`, `-Dx=a b`, `--gameDir`,
        // `C:\My Dir`]. An empty `""` adds no token, because only a non-empty buffer is flushed.
        var list = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        foreach (var c in cmd)
        {
            if (c == '"') { quoted = !quoted; continue; }
            if (char.IsWhiteSpace(c) && !quoted) { if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); } continue; }
            cur.Append(c);
        }
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }
}
