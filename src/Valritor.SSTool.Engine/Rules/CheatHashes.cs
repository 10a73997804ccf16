/*
 * Holds three lists of known cheat signatures read from rules/cheats/hashes.json under a rules
 * directory. Lookups by file hash, import hash or signing certificate return the matching entry's
 * Name, or null when nothing matches. Load builds the instance, the lookup methods only read the
 * lists, and every string comparison ignores case.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valritor.SSTool.Engine.Rules;

/// <summary>Hash, imphash e certificati di cheat noti, dal file runtime rules/cheats/hashes.json.</summary>
public sealed class CheatHashes
{
    public List<Entry> Cheats { get; set; } = new();
    public List<Entry> Imphash { get; set; } = new();
    public List<Cert> Certs { get; set; } = new();

    /// <summary>
    /// A null argument is skipped, so passing only a SHA-1 matches on SHA-1 alone; with both null
    /// nothing matches. The first entry in list order wins.
    /// </summary>
    public string? ByHash(string? sha256, string? sha1) =>
        Cheats.FirstOrDefault(c => (sha256 is not null && sha256.Equals(c.Sha256, StringComparison.OrdinalIgnoreCase))
                                || (sha1 is not null && sha1.Equals(c.Sha1, StringComparison.OrdinalIgnoreCase)))?.Name;

    public string? ByImphash(string? imp) =>
        imp is null ? null : Imphash.FirstOrDefault(c => imp.Equals(c.Imphash, StringComparison.OrdinalIgnoreCase))?.Name;

    /// <summary>
    /// A match on any one of thumbprint, serial or subject is enough, and the first matching
    /// certificate entry gives the name.
    /// </summary>
    public string? ByCert(string? thumb, string? serial, string? subject) =>
        Certs.FirstOrDefault(c =>
            (thumb is not null && thumb.Equals(c.Thumbprint, StringComparison.OrdinalIgnoreCase)) ||
            (serial is not null && serial.Equals(c.Serial, StringComparison.OrdinalIgnoreCase)) ||
            (subject is not null && c.Subject is not null && subject.Equals(c.Subject, StringComparison.OrdinalIgnoreCase)))?.Name;

    public static CheatHashes Load(string rulesDir)
    {
        var path = Path.Combine(rulesDir, "cheats", "hashes.json");
        // A missing file, JSON that is the literal null, or any read or parse exception all yield
        // an empty set, so lookups then return null instead of throwing.
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<CheatHashes>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public sealed class Entry
    {
        public string Name { get; set; } = "";
        public string? Sha256 { get; set; }
        public string? Sha1 { get; set; }
        public string? Imphash { get; set; }
    }

    public sealed class Cert
    {
        public string Name { get; set; } = "";
        public string? Thumbprint { get; set; }
        public string? Serial { get; set; }
        public string? Subject { get; set; }
    }
}
