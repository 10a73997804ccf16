using System.Reflection;
using System.Text.Json;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Macros;

/// <summary>
/// Rintracciamento delle configurazioni macro-mouse. Le cartelle dei software dei produttori sono
/// elencate in macro-paths.json. Per Corsair si segnala se config.cuecfg abilita la registrazione
/// dei clic. La presenza della cartella indica che il software è stato usato su questa utenza.
/// </summary>
public sealed class MacroModule : IScanModule
{
    public string Name => "Macros";

    public void Collect(ScanContext ctx)
    {
        foreach (Entry entry in Load())
        {
            string dir = Util.Env(entry.Path);
            if (!Directory.Exists(dir)) continue;

            // Newest write time among files found by Util.SafeFiles to depth 3; with no files, the
            // folder's own write time is used, so Max never sees an empty sequence.
            DateTime newest = Util.SafeFiles(dir, 3).Select(f => f.LastWriteTimeUtc).DefaultIfEmpty(Directory.GetLastWriteTimeUtc(dir)).Max();

            string? note = null;
            if (entry.Vendor.StartsWith("Corsair"))
            {
                string cfg = Path.Combine(dir, "config.cuecfg");
                // A locked or unreadable config only drops the note; the vendor entry is still
                // reported.
                try { if (File.Exists(cfg) && File.ReadAllText(cfg).Contains("RecMouseClicksEnable")) note = "config.cuecfg contiene RecMouseClicksEnable"; } catch { /* ignorato */ }
            }

            ctx.Package.Macros.Add(new MacroConfig { Vendor = entry.Vendor, Path = dir, LastChangeUtc = newest, Note = note });
        }
    }

    private static IEnumerable<Entry> Load()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        // First throws if no embedded resource ends with macro-paths.json, so the file must be
        // embedded in this assembly.
        string res = asm.GetManifestResourceNames().First(n => n.EndsWith("macro-paths.json"));
        using Stream s = asm.GetManifestResourceStream(res)!;
        // A JSON null deserializes to null and becomes an empty list, so Collect reports nothing.
        return JsonSerializer.Deserialize<List<Entry>>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
    }

    private sealed record Entry(string Vendor, string Path);
}
