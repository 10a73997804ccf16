/*
 * Loads known-good entries from every JSON file in a folder and marks matching findings as
 * whitelisted instead of removing them. An entry matches by path regex, SHA-256 or SHA-1, and can
 * be limited to listed finding ids. The first matching entry wins and supplies the reason.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Valritor.SSTool.Engine.Whitelist;

public sealed class WhitelistEntry
{
    public string Id { get; set; } = "";
    public string? PathRegex { get; set; }
    public string? Sha256 { get; set; }
    public string? Sha1 { get; set; }
    public string[]? FindingIds { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>
/// Local known-good list, loaded from rules/whitelist/*.json. Matching any of path/sha256/sha1
/// (and finding id, if given) downgrades a finding to WHITELISTED — kept, not deleted, so the
/// operator can see why it was skipped.
/// </summary>
public sealed class Whitelist
{
    private readonly List<(WhitelistEntry Entry, Regex? Re)> _items = new();
    public int Count => _items.Count;

    public static Whitelist LoadFolder(string dir)
    {
        var w = new Whitelist();
        if (!Directory.Exists(dir)) return w;
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        foreach (var file in Directory.GetFiles(dir, "*.json"))
        {
            // A file holding JSON null yields no entries, while malformed JSON throws and stops
            // the load.
            var entries = JsonSerializer.Deserialize<List<WhitelistEntry>>(File.ReadAllText(file), opts) ?? new();
            foreach (var e in entries)
            {
                // Each regex is built once at load and matches ignoring case. A blank PathRegex
                // turns off path matching for that entry.
                Regex? re = string.IsNullOrWhiteSpace(e.PathRegex)
                    ? null
                    : new Regex(e.PathRegex!, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                w._items.Add((e, re));
            }
        }
        return w;
    }

    public void Apply(IEnumerable<Finding> findings)
    {
        foreach (var f in findings)
        {
            foreach (var (e, re) in _items)
            {
                // When FindingIds is null or empty, the entry applies to every finding.
                if (e.FindingIds?.Length > 0 && !e.FindingIds.Contains(f.Id)) continue;
                // Forward slashes become backslashes before the regex runs, so patterns use
                // Windows separators. A null hash on either side never matches.
                bool match =
                    (re != null && f.Path != null && re.IsMatch(f.Path.Replace('/', '\\'))) ||
                    (e.Sha256 != null && e.Sha256.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) ||
                    (e.Sha1 != null && e.Sha1.Equals(f.Sha1, StringComparison.OrdinalIgnoreCase));
                if (!match) continue;
                f.Whitelisted = true;
                f.WhitelistReason = e.Reason;
                break;
            }
        }
    }
}
