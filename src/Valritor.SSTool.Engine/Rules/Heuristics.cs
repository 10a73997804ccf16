/*
 * Name-based checks shared by the rule sets: a table of tool names worth flagging, a test for
 * random-looking file names, and helpers that treat paths as Windows paths on any host system.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Valritor.SSTool.Engine.Rules;

internal static class Heuristics
{
    /// <summary>
    /// Keys are file names without extension, and the comparer makes lookups case-insensitive, so
    /// "AutoHotkey64" and "autohotkey64" hit the same entry.
    /// </summary>
    private static readonly Dictionary<string, string> RiskyTools = new(StringComparer.OrdinalIgnoreCase)
    {
        ["autohotkey"] = "AutoHotkey: automatizza click e tasti",
        ["autohotkey64"] = "AutoHotkey: automatizza click e tasti",
        ["autohotkeyu64"] = "AutoHotkey: automatizza click e tasti",
        ["autohotkey32"] = "AutoHotkey: automatizza click e tasti",
        ["python"] = "Python: può lanciare autoclicker, loader o pulizie",
        ["pythonw"] = "Python senza finestra: può lanciare autoclicker, loader o pulizie",
        ["py"] = "Launcher di Python",
        ["systeminformer"] = "System Informer: può sospendere thread, scaricare moduli e driver (bypass)",
        ["processhacker"] = "Process Hacker: può sospendere thread, scaricare moduli e driver (bypass)",
        ["cheatengine-x86_64"] = "Cheat Engine",
        ["cheatengine-x86_64-sse4-avx2"] = "Cheat Engine",
        ["cheatengine"] = "Cheat Engine",
        ["xenos"] = "Injector di DLL",
        ["xenos64"] = "Injector di DLL",
        ["extreme injector"] = "Injector di DLL",
        ["kdmapper"] = "Mapper di driver kernel",
    };

    public static string? Risky(string fileOrExe)
    {
        // For "C:\Tools\AutoHotkey64.exe", FileName gives "AutoHotkey64.exe", the extension is
        // then dropped, and "AutoHotkey64" is looked up; an unlisted name returns null.
        var name = Path.GetFileNameWithoutExtension(FileName(fileOrExe));
        return RiskyTools.TryGetValue(name, out var h) ? h : null;
    }

    public static bool RandomLooking(string fileName)
    {
        var n = Path.GetFileNameWithoutExtension(FileName(fileName));
        // First case: eight or more hex digits only, such as "3fa9c01b".
        if (Regex.IsMatch(n, @"^[0-9a-fA-F]{8,}$")) return true;
        // Second case: ten or more letters and digits that include a digit, an upper-case and a
        // lower-case letter, such as "aB3dE5gH9k"; "JavaUpdate" fails for lack of a digit.
        return Regex.IsMatch(n, @"^[A-Za-z0-9]{10,}$")
               && n.Any(char.IsDigit) && n.Any(char.IsUpper) && n.Any(char.IsLower);
    }

    public static string Norm(string p) => p.Replace('/', '\\').ToLowerInvariant();

    /// <summary>
    /// The name after the last backslash or slash. Package paths are Windows paths, which
    /// System.IO.Path does not split on other systems.
    /// </summary>
    public static string FileName(string p) => p[(p.LastIndexOfAny(['\\', '/']) + 1)..];

    public static bool IsScriptOrExe(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // A path without an extension gives an empty string and so false.
        return ext is ".exe" or ".bat" or ".cmd" or ".ps1" or ".vbs" or ".ahk" or ".pyw" or ".scr" or ".com" or ".py";
    }
}
