/*
 * Holds the detection database and the byte matching all scanners use. `Instance` loads it on
 * first access from the first embedded resource whose name ends in `signatures.json.gz`,
 * gunzipping it and reading property names case-insensitively. Any failure leaves an empty
 * database, so every match then finds nothing. `Match` checks groups of patterns through
 * `Contains`, which caches each pattern's byte forms. `JarScanner` calls with `wide: false`,
 * searching UTF-8 only; `MemoryScanner` also searches UTF-16LE.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valritor.Analyzer.Core.Modules.Signatures;

/// <summary>
/// Knowledge base embedded as a gzip-compressed JSON resource: everything the scan
/// identifies. Editing the database never touches code.
/// </summary>
public sealed class Signatures
{
    /// <summary>
    /// A group matches when every `All` pattern is present and at least `Min` of its `Any` patterns
    /// are; an empty list imposes no condition.
    /// </summary>
    public sealed class Group
    {
        public string Name { get; set; } = "";
        public string[]? All { get; set; }
        public string[]? Any { get; set; }
        /// <summary>
        /// Values below 1 are treated as 1 when a group is matched.
        /// </summary>
        public int Min { get; set; } = 1;
    }

    public List<Group> JarClients { get; set; } = new();
    public List<string> JarStrong { get; set; } = new();
    public Dictionary<string, string[]> JarObfuscators { get; set; } = new();
    public List<Group> Pe { get; set; } = new();
    public List<Group> Script { get; set; } = new();
    public List<Group> Memory { get; set; } = new();
    public List<string> Domains { get; set; } = new();
    public List<Artifact> Artifacts { get; set; } = new();

    public sealed class Artifact
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
    }

    private static Signatures? _instance;
    public static Signatures Instance => _instance ??= Load();

    private static Signatures Load()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // `First` throws when no such resource exists, and the catch below turns that into an
            // empty database.
            var resource = asm.GetManifestResourceNames().First(n => n.EndsWith("signatures.json.gz", StringComparison.OrdinalIgnoreCase));
            using var s = asm.GetManifestResourceStream(resource)!;
            using var gz = new GZipStream(s, CompressionMode.Decompress);
            return JsonSerializer.Deserialize<Signatures>(gz, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new Signatures();
        }
        catch { return new Signatures(); }
    }

    /// <summary>
    /// Keyed by the pattern text, so each pattern is encoded only once across all scans.
    /// </summary>
    private readonly Dictionary<string, (byte[] ansi, byte[] wide)> _cache = new();

    // A pattern written `hex:DEADBEEF` matches its raw bytes, the same in both forms.
    private (byte[] ansi, byte[] wide) Bytes(string s)
    {
        if (!_cache.TryGetValue(s, out var v))
        {
            // Example: `hex:4D5A` becomes the two bytes 4D 5A, used for both the narrow and the
            // wide search.
            if (s.StartsWith("hex:", StringComparison.Ordinal))
            {
                var raw = Convert.FromHexString(s[4..]);
                v = (raw, raw);
            }
            else v = (Encoding.UTF8.GetBytes(s), Encoding.Unicode.GetBytes(s));
            _cache[s] = v;
        }
        return v;
    }

    public bool Contains(ReadOnlySpan<byte> blob, string s, bool wide = true)
    {
        var (ansi, uni) = Bytes(s);
        return blob.IndexOf(ansi) >= 0 || (wide && blob.IndexOf(uni) >= 0);
    }

    public List<string> Match(IEnumerable<Group> groups, ReadOnlySpan<byte> blob, bool wide = true)
    {
        var hits = new List<string>();
        foreach (var g in groups)
        {
            // A group with neither list never matches, rather than matching everything.
            if (g.All == null && g.Any == null) continue;
            bool ok = true;
            if (g.All is { Length: > 0 })
                foreach (var t in g.All)
                    if (!Contains(blob, t, wide)) { ok = false; break; }
            if (ok && g.Any is { Length: > 0 })
            {
                int n = 0;
                foreach (var t in g.Any)
                    if (Contains(blob, t, wide) && ++n >= Math.Max(1, g.Min)) break;
                ok = n >= Math.Max(1, g.Min);
            }
            // Group names are deduplicated, so two groups sharing a name report once.
            if (ok && !hits.Contains(g.Name)) hits.Add(g.Name);
        }
        return hits;
    }
}
