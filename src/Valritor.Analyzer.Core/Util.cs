using Microsoft.Win32;
using System.Security.Cryptography;

namespace Valritor.Analyzer.Core;

/// <summary>Helper di registro, enumerazione file e hash.</summary>
internal static class Util
{
    /// <summary>Legge un valore dal registro, oppure null se mancante.</summary>
    public static object? Reg(RegistryHive hive, string key, string name)
    {
        try
        {
            // The 64-bit view is forced so a 32-bit process is not redirected to the WOW6432Node
            // copy of SOFTWARE keys.
            using var bk = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var k = bk.OpenSubKey(key);
            // Missing key, missing value and any exception all collapse to null.
            return k?.GetValue(name);
        }
        catch { return null; }
    }

    /// <summary>Assicura che null/int/long siano gestiti correttamente.</summary>
    public static int? RegInt(RegistryHive hive, string key, string name) =>
        Reg(hive, key, name) switch { int i => i, long l => (int)l, _ => null };

    /// <summary>Espande le variabili d'ambiente nel percorso.</summary>
    public static string Env(string p) => Environment.ExpandEnvironmentVariables(p);

    /// <summary>Enumerazione depth-limitata, evita reparse point e ignora errori di accesso.</summary>
    public static IEnumerable<FileInfo> SafeFiles(string root, int maxDepth, Func<DirectoryInfo, bool>? skipDir = null)
    {
        if (!Directory.Exists(root)) yield break;
        var stack = new Stack<(DirectoryInfo d, int depth)>();
        stack.Push((new DirectoryInfo(root), 0));
        while (stack.Count > 0)
        {
            var (dir, depth) = stack.Pop();
            FileInfo[] files;
            DirectoryInfo[] subs;
            // An unreadable directory is skipped whole; at maxDepth only files are listed, so
            // depth 0 means the root alone.
            try { files = dir.GetFiles(); subs = depth < maxDepth ? dir.GetDirectories() : Array.Empty<DirectoryInfo>(); }
            catch { continue; }

            foreach (var f in files) yield return f;
            foreach (var s in subs)
            {
                // Junctions and symlinks are not followed, which prevents cycles and double
                // counting of the same tree.
                if ((s.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (skipDir?.Invoke(s) == true) continue;
                stack.Push((s, depth + 1));
            }
        }
    }

    /// <summary>Hash del file; null per errori (file bloccato, accesso negato, disco).</summary>
    public static string? Hash(string path, HashAlgorithmName alg)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Any algorithm other than SHA1 silently falls back to SHA256.
            var bytes = alg == HashAlgorithmName.SHA1
                ? SHA1.HashData(fs)
                : SHA256.HashData(fs);
            // Lowercase hex, e.g. SHA256 gives 64 characters.
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
        catch { return null; }
    }

    /// <summary>DateTime sempre in UTC.</summary>
    public static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime();
}
