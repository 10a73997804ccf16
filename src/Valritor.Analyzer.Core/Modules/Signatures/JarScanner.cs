using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Valritor.Analyzer.Core.Modules.Signatures;

/// <summary>
/// Java analysis with the same sharing mode as Java itself: running jar files are not
/// locked and can be parsed through FileStream, instead of being marked as unreadable.
/// </summary>
public static class JarScanner
{
    /// <summary>
    /// A class or metadata entry larger than this is not read into the blob at all, not truncated.
    /// </summary>
    private const long MaxEntry = 2L << 20; // 2 MB per class/metadata entry
    /// <summary>
    /// Checked before each copy, so the blob can exceed this by up to one entry; later entries are
    /// then skipped but their names are still recorded.
    /// </summary>
    private const long MaxPerJar = 40L << 20; // guards against an artificially huge archive

    // Obfuscation signals that string matching cannot see: CJK or full-width class
    // names, and stack-frame strings written full-width to defeat content detection.
    private static readonly Regex Fullwidth = new(@"[Ａ-Ｚａ-ｚ]{3,}", RegexOptions.Compiled);
    /// <summary>
    /// Hiragana and katakana ranges; a single such character in a class name counts.
    /// </summary>
    private static readonly Regex Japanese = new(@"[\u3040-\u30ff]", RegexOptions.Compiled);

    /// <summary>
    /// Returns deduplicated hit labels; an unreadable path or I/O failure yields an empty list,
    /// while a file that is not a zip yields one "obf:" hit.
    /// </summary>
    public static List<string> Scan(string path)
    {
        var hits = new List<string>();
        try
        {
            // ReadWrite and Delete sharing let the archive open while another process holds it for
            // writing or deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // All matched entries and the name list are concatenated here so each signature is
            // searched once per jar, not per entry.
            var blob = new MemoryStream();
            var names = new StringBuilder();
            int classes = 0, japanese = 0, numeric = 0, fullwidthNames = 0;
            // Recursion is capped at one level: nested jars are only expanded when depth is 0.
            void Read(ZipArchive zip, int depth)
            {
                foreach (var e in zip.Entries)
                {
                    names.Append(e.FullName).Append('\n');
                    if (e.FullName.EndsWith(".class", StringComparison.OrdinalIgnoreCase))
                    {
                        classes++;
                        var cls = Path.GetFileNameWithoutExtension(e.Name);
                        if (Japanese.IsMatch(cls)) japanese++;
                        // Name is all digits, e.g. "1.class" or "42.class"; an empty name does not
                        // count.
                        if (cls.Length > 0 && cls.All(char.IsDigit)) numeric++;
                        if (Fullwidth.IsMatch(cls)) fullwidthNames++;
                    }
                    if ((e.FullName.EndsWith(".class", StringComparison.OrdinalIgnoreCase)
                         || e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                         || e.FullName.EndsWith("MANIFEST.MF", StringComparison.OrdinalIgnoreCase)
                         || e.FullName.EndsWith(".toml", StringComparison.OrdinalIgnoreCase))
                        && e.Length <= MaxEntry && blob.Length < MaxPerJar)
                    {
                        try
                        {
                            using var es = e.Open();
                            es.CopyTo(blob);
                            // Newline separator keeps the tail of one entry and the head of the
                            // next from forming a false match.
                            blob.WriteByte(10);
                        }
                        catch { }
                        // A matched entry is never also considered as a nested jar, even if its
                        // read failed.
                        continue;
                    }
                    // Only jars under META-INF/jars/ below 30 MB are opened as nested archives.
                    if (depth == 0 && e.FullName.StartsWith("META-INF/jars/", StringComparison.OrdinalIgnoreCase)
                        && e.FullName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && e.Length < (30L << 20))
                    {
                        try
                        {
                            // A mod that embeds another cannot be unzipped from a
                            // non-seekable stream, so the nested archive is buffered first.
                            using var es = e.Open();
                            // Buffered in full, so a nested jar can cost up to 30 MB of memory.
                            var ms = new MemoryStream();
                            es.CopyTo(ms);
                            ms.Position = 0;
                            using var nested = new ZipArchive(ms, ZipArchiveMode.Read);
                            Read(nested, 1);
                        }
                        catch { }
                    }
                }
            }
            Read(archive, 0);
            // Entry names are appended after the contents, so signatures can also match on paths.
            var nameBytes = Encoding.UTF8.GetBytes(names.ToString());
            blob.Write(nameBytes);
            // GetBuffer avoids copying; the span is cut to Length because the buffer may be
            // larger.
            var span = blob.GetBuffer().AsSpan(0, (int)blob.Length);
            var sigs = Signatures.Instance;
            // wide is false because jar content is matched as UTF-8 only, not UTF-16.
            foreach (var c in sigs.Match(sigs.JarClients, span, wide: false))
                hits.Add("client:" + c);
            foreach (var s in sigs.JarStrong)
                if (sigs.Contains(span, s, wide: false))
                    hits.Add("strong:" + s);
            foreach (var (name, needles) in sigs.JarObfuscators)
                foreach (var n in needles)
                {
                    if (sigs.Contains(span, n, wide: false))
                    {
                        hits.Add("obf:" + name);
                        break;
                    }
                }
            // Layout anomalies no signature catches: class names no loader emits,
            // and method stack frames written full-width to confuse content audits.
            if (classes >= 5)
            {
                // With fewer than 5 classes the ratios are too noisy, so no layout hits are
                // raised.
                if (japanese > 0) hits.Add($"obf:nomi di classe giapponesi ({japanese})");
                if (fullwidthNames > 0) hits.Add($"obf:nomi di classe a larghezza piena ({fullwidthNames})");
                // Integer percentage, e.g. 3 numeric of 12 classes gives 25 and a hit; 2 of 12
                // gives 16 and none.
                if (numeric * 100 / classes >= 20)
                    hits.Add($"obf:nomi di classe numerici ({numeric * 100 / classes}%)");
            }
            // Decoding is capped at the first 8,000,000 bytes to bound regex cost.
            var text = Encoding.UTF8.GetString(span.Length > 8_000_000 ? span[..8_000_000] : span);
            // At most three distinct full-width samples are listed in the label.
            var fwSamples = Fullwidth.Matches(text).Select(m => m.Value).Distinct().Take(3).ToList();
            if (fwSamples.Count > 0) hits.Add("obf:stringhe a larghezza piena (" + string.Join(", ", fwSamples) + ")");
        }
        catch (InvalidDataException)
        {
            // Not a zip: JNI-packed loaders and hand-packed archives start with an
            // arbitrary header. Inside Minecraft's folders that itself is a signal.
            hits.Add("obf:archivio non valido o cifrato");
        }
        catch { }
        // Duplicates can arise from the same signature reported by two checks.
        return hits.Distinct().ToList();
    }
}
