/*
 * Gathers game account names and chat-client account IDs found on the local machine and stores
 * them in the scan package. Collect clears two dictionaries, then runs its readers in a fixed
 * sequence: JSON launcher files, two username caches, a copied SQLite database, recent log files,
 * and per-client Sentry and local-storage caches. Every reader feeds AddMc or AddDiscord, which
 * merge repeated hits into one record per name or ID and gather the source labels. A failing
 * reader reports through ctx.Error and the remaining readers still run. At the end the merged
 * records are sorted and assigned to the package.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Accounts;

public sealed class AccountsModule : IScanModule
{
    public string Name => "Accounts";

    /// <summary>
    /// The whole string must be 3 to 16 letters, digits or underscores. AddMc drops any name that
    /// fails this, so loose matches from the readers cannot add other text.
    /// </summary>
    private static readonly Regex McName = new(@"^[A-Za-z0-9_]{3,16}$");
    /// <summary>
    /// The captured name uses the same character rule as McName, so every match also passes AddMc.
    /// </summary>
    private static readonly Regex SettingUser = new(@"Setting user: ([A-Za-z0-9_]{3,16})", RegexOptions.Compiled);
    /// <summary>
    /// Takes the first yyyy-MM-dd shaped run in a log file name, which ReadLogs uses as the
    /// sighting date.
    /// </summary>
    private static readonly Regex LogDate = new(@"(\d{4}-\d{2}-\d{2})");

    // Discord cache records (Account Information pane)
    private static readonly Regex DiscordUser = new(
        @"""id"":""(\d{17,20})"",""avatar"":(?:null|""[0-9a-zA-Z_]*""),""username"":""([^""\\]{2,32})""",
        RegexOptions.Compiled);
    // user_id_cache (account switching pane): "user_id_cache":["id",...]
    private static readonly Regex DiscordIdCache = new(
        @"user_id_cache[^\[]{0,40}\[((?:""\d{17,20}"",?)+)\]", RegexOptions.Compiled);
    /// <summary>
    /// Splits the quoted list captured by DiscordIdCache into single IDs.
    /// </summary>
    private static readonly Regex Snowflake = new(@"\d{17,20}");
    // Sentry scope files: "user":{"id":"...","username":"..."}
    private static readonly Regex SentryUser = new(
        @"""user""\s*:\s*\{[^{}]*?""id""\s*:\s*""(\d{17,20})""(?:[^{}]*?""username""\s*:\s*""([^""\\]{2,32})"")?", RegexOptions.Compiled);

    /// <summary>
    /// Keys ignore case, so "Abc" and "ABC" merge into one record that keeps the casing seen first.
    /// </summary>
    private readonly Dictionary<string, GameAccount> _mc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the numeric ID string, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, DiscordAccount> _dc = new();

    /// <summary>
    /// Both dictionaries are instance fields, so clearing them first keeps a second Collect on the
    /// same instance from carrying over earlier results.
    /// </summary>
    public void Collect(ScanContext ctx)
    {
        _mc.Clear(); _dc.Clear();
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // 1) JSON launcher profiles
        foreach (var (path, src) in new[]
        {
            (Path.Combine(appData, ".minecraft", "launcher_accounts.json"), "Minecraft Launcher"),
            (Path.Combine(appData, ".minecraft", "launcher_accounts_microsoft_store.json"), "Minecraft Launcher (Store)"),
            (Path.Combine(appData, ".minecraft", "launcher_profiles.json"), "Minecraft Launcher (vecchio)"),
            (Path.Combine(appData, ".minecraft", "TlauncherProfiles.json"), "TLauncher"),
            (Path.Combine(home, ".lunarclient", "settings", "game", "accounts.json"), "Lunar Client"),
            (Path.Combine(appData, ".feather", "accounts.json"), "Feather"),
            (Path.Combine(appData, "PrismLauncher", "accounts.json"), "Prism Launcher"),
            (Path.Combine(appData, "PolyMC", "accounts.json"), "PolyMC"),
            (Path.Combine(appData, "ATLauncher", "configs", "accounts.json"), "ATLauncher"),
            (Path.Combine(appData, "Badlion Client", "accounts.json"), "Badlion"),
            (Path.Combine(appData, ".minecraft", "essential", "microsoft_accounts.json"), "Essential"),
        })
        {
            ReadJson(ctx, path, src);
        }
        // The user cache goes through the same tree walk, so any entry with a name and a hex uuid
        // is picked up.
        ReadJson(ctx, Path.Combine(appData, ".minecraft", "usercache.json"), "usercache.json");
        // This cache maps uuid to name, the reverse of the launcher files, so it needs its own
        // reader.
        ReadUsernameCache(ctx, Path.Combine(appData, ".minecraft", "usernamecache.json"));

        // 2) Modrinth App SQLite
        foreach (var dir in new[] { "ModrinthApp", "com.modrinth.theseus" })
            ReadModrinth(ctx, Path.Combine(appData, dir, "app.db"));

        // 3) latest.log of every launcher we know
        foreach (var dir in LogDirs(appData, home))
            ReadLogs(ctx, dir);

        // 4) Discord
        foreach (var (folder, label) in new[]
        {
            ("discord", "Discord"), ("discordcanary", "Discord Canary"), ("discordptb", "Discord PTB"),
        })
        {
            // Sentry runs before local storage. AddDiscord keeps the first non-blank username, so
            // a name from the Sentry files wins over one found later in leveldb.
            ReadDiscordSentry(ctx, Path.Combine(appData, folder, "sentry"), label);
            ReadDiscord(ctx, Path.Combine(appData, folder, "Local Storage", "leveldb"), label);
        }

        // Most recently seen accounts come first. Accounts with no date sort last through
        // DateTime.MinValue, and ties are ordered by name.
        ctx.Package.Accounts.Minecraft = _mc.Values
            .OrderByDescending(a => a.LastSeenUtc ?? DateTime.MinValue).ThenBy(a => a.Name).ToList();
        ctx.Package.Accounts.Discord = _dc.Values.OrderBy(a => a.Username).ToList();
    }

    /// <summary>
    /// Merges one sighting into the record for that name. The first uuid of at least 32 chars is
    /// stored without dashes and in lower case, so "AB-CD…" becomes "abcd…", and later uuids never
    /// replace it. Each source is listed once, and LastSeenUtc only moves forward to a later
    /// non-null time.
    /// </summary>
    private void AddMc(string name, string? uuid, string source, DateTime? seen = null)
    {
        if (!McName.IsMatch(name)) return;
        if (!_mc.TryGetValue(name, out var a)) _mc[name] = a = new GameAccount { Name = name };
        if (a.Uuid == null && uuid is { Length: >= 32 }) a.Uuid = uuid.Replace("-", "").ToLowerInvariant();
        if (!a.Sources.Contains(source)) a.Sources.Add(source);
        if (seen != null && (a.LastSeenUtc == null || seen > a.LastSeenUtc)) a.LastSeenUtc = seen;
    }

    /// <summary>
    /// A missing file returns silently. Trailing commas and comments are tolerated, and read or
    /// parse errors are reported under the source label.
    /// </summary>
    private void ReadJson(ScanContext ctx, string path, string source)
    {
        try
        {
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip
            });
            Walk(doc.RootElement, source, 0);
        }
        catch (Exception ex) { ctx.Error(Name, $"{source}: {ex.Message}"); }
    }

    /// <summary>
    /// Visits every object and array down to depth 12, so account entries are found wherever a
    /// launcher nests them; anything deeper is ignored.
    /// </summary>
    private void Walk(JsonElement e, string source, int depth)
    {
        if (depth > 12) return;
        if (e.ValueKind == JsonValueKind.Object)
        {
            // Account entries: {"profile":{"name":...,"id":...}}, {"displayName":...,"uuid":...}, etc.
            var name = Str(e, "name") ?? Str(e, "displayName") ?? Str(e, "playerName");
            // Two patterns are tested on each object independently: a name together with an id or
            // uuid, and a separate username property.
            var uuid = Str(e, "id") ?? Str(e, "uuid");
            // The id must be 32 to 36 hex digits or dashes. An object with a name and some other
            // kind of id adds nothing here.
            if (name != null && uuid != null && Regex.IsMatch(uuid, @"^[0-9a-fA-F-]{32,36}$"))
                AddMc(name, uuid, source);
            var un = Str(e, "username");
            // A username whose uuid or localId is short or missing still adds the name, because
            // AddMc stores the uuid only when it has at least 32 chars.
            if (un != null && McName.IsMatch(un)) AddMc(un, Str(e, "uuid") ?? Str(e, "localId"), source);

            // Recursion continues after an object matched, so profiles nested inside an account
            // entry are collected too.
            foreach (var p in e.EnumerateObject())
                Walk(p.Value, source, depth + 1);
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var x in e.EnumerateArray()) Walk(x, source, depth + 1);
    }

    private void ReadUsernameCache(ScanContext ctx, string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Only a top-level object is read. Each string value is taken as the name and its
            // property key as the uuid.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String)
                    AddMc(p.Value.GetString()!, p.Name, "usernamecache.json");
        }
        catch (Exception ex) { ctx.Error(Name, "usernamecache.json: " + ex.Message); }
    }

    /// <summary>
    /// Returns null when the property is absent or is not a string, which lets callers chain
    /// alternatives with ??.
    /// </summary>
    private static string? Str(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private void ReadModrinth(ScanContext ctx, string db)
    {
        if (!File.Exists(db)) return;
        // Copy first — the app holds the DB open (locked) while running.
        var tmp = Path.Combine(Path.GetTempPath(), "valritor-modrinth-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // Sharing ReadWrite and Delete lets the copy open a database that another process
            // holds open for writing.
            using (var src = new FileStream(db, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = File.Create(tmp))
                src.CopyTo(dst);
            // The WAL copy keeps the temp base name plus the same suffix, so SQLite opening the
            // copy finds it and includes its pages.
            if (File.Exists(db + "-wal")) // data not yet checkpointed into the main file
                using (var src = new FileStream(db + "-wal", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var dst = File.Create(tmp + "-wal"))
                    src.CopyTo(dst);

            // Pooling off, together with ClearAllPools below, means no pooled handle keeps the
            // temp files open when the finally block deletes them.
            using var conn = new SqliteConnection($"Data Source={tmp};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT uuid, username FROM minecraft_users";
            using var r = cmd.ExecuteReader();
            while (r.Read()) AddMc(r.GetString(1), r.GetString(0), "Modrinth App");
        }
        catch (Exception ex) { ctx.Error(Name, "Modrinth App: " + ex.Message); }
        finally
        {
            SqliteConnection.ClearAllPools();
            // SQLite may create a -shm file beside the copy. Each delete is tried separately and
            // its failure is ignored, so one locked file does not stop the others.
            foreach (var f in new[] { tmp, tmp + "-wal", tmp + "-shm" })
                try { File.Delete(f); } catch { }
        }
    }

    private static IEnumerable<string> LogDirs(string appData, string home)
    {
        var dirs = new List<string>
        {
            Path.Combine(appData, ".minecraft", "logs"),
            Path.Combine(home, ".lunarclient", "logs", "game"),
            Path.Combine(home, ".lunarclient", "offline", "multiver", "logs"),
            Path.Combine(appData, ".feather", "logs"),
            Path.Combine(appData, "Badlion Client", "logs"),
        };
        // Launchers with a per-instance folder: each instance has its own logs/.
        foreach (var root in new[]
        {
            Path.Combine(appData, "PrismLauncher", "instances"),
            Path.Combine(appData, "PolyMC", "instances"),
            Path.Combine(appData, "ModrinthApp", "profiles"),
            Path.Combine(appData, "com.modrinth.theseus", "profiles"),
            Path.Combine(home, "curseforge", "minecraft", "Instances"),
            Path.Combine(appData, "ATLauncher", "instances"),
        })
        {
            if (!Directory.Exists(root)) continue; List<string> inst;
            // Takes at most 60 instance folders per root. An enumeration error skips that root
            // only.
            try { inst = Directory.EnumerateDirectories(root).Take(60).ToList(); } catch { continue; }
            foreach (var i in inst)
            {
                // Three layouts are probed per instance because logs sit at different depths.
                // Paths that do not exist are filtered out at the end.
                dirs.Add(Path.Combine(i, "logs"));
                dirs.Add(Path.Combine(i, ".minecraft", "logs"));
                dirs.Add(Path.Combine(i, "minecraft", "logs"));
            }
        }
        // Keeps only existing directories and removes duplicates ignoring case.
        return dirs.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private void ReadLogs(ScanContext ctx, string dir)
    {
        try
        {
            // Takes the 200 newest .log or .log.gz files, each under 30 MiB.
            var files = new DirectoryInfo(dir).EnumerateFiles()
                .Where(f => f.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                         || f.Name.EndsWith(".log.gz", StringComparison.OrdinalIgnoreCase))
                .Where(f => f.Length < 30 * 1024 * 1024)
                .OrderByDescending(f => f.LastWriteTimeUtc).Take(200).ToList();
            var label = Label(dir);
            foreach (var f in files)
            {
                string text;
                try
                {
                    using var raw = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    Stream s = f.Name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? new GZipStream(raw, CompressionMode.Decompress) : raw;
                    using var sr = new StreamReader(s, Encoding.UTF8);
                    // Only the first 256 Ki chars are decoded, since ReadBlock stops when the
                    // buffer is full. Names logged later in a long file are not seen.
                    var buf = new char[256 * 1024];
                    int n = sr.ReadBlock(buf, 0, buf.Length);
                    text = new string(buf, 0, n);
                }
                catch { continue; }
                // Log filename gives the real date of the line
                var dm = LogDate.Match(f.Name);
                // A name such as "xxxx-xx-xx-1.log.gz" with a parsable date gives local midnight
                // of that day converted to UTC. A file with no parsable date falls back to its
                // last write time.
                var seen = new DateTime?(dm.Success && DateTime.TryParse(dm.Groups[1].Value, out var d)
                    ? DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime()
                    : f.LastWriteTimeUtc);
                foreach (Match m in SettingUser.Matches(text))
                    AddMc(m.Groups[1].Value, null, "Log " + label, seen);
            }
        }
        catch (Exception ex) { ctx.Error(Name, "log " + dir + ": " + ex.Message); }
    }

    /// <summary>
    /// The first matching substring wins, so the order of the checks decides the label. Every other
    /// directory, such as the plain logs folder, gets the default.
    /// </summary>
    private static string Label(string dir)
    {
        var d = dir.ToLowerInvariant();
        if (d.Contains(".lunarclient")) return "Lunar";
        if (d.Contains("prismlauncher")) return "Prism";
        if (d.Contains("polymc")) return "PolyMC";
        if (d.Contains("modrinth")) return "Modrinth";
        if (d.Contains("curseforge")) return "CurseForge";
        if (d.Contains(".feather")) return "Feather";
        if (d.Contains("badlion")) return "Badlion";
        if (d.Contains("atlauncher")) return "ATLauncher";
        return "Minecraft";
    }

    private void ReadDiscord(ScanContext ctx, string dir, string label)
    {
        if (!Directory.Exists(dir)) return;
        // The extension comparison is case-sensitive.
        var exts = new[] { ".ldb", ".log" };
        try
        {
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles()
                         .Where(f => exts.Contains(f.Extension) && f.Length < 50 * 1024 * 1024))
            {
                string txt;
                try
                {
                    byte[] raw;
                    using (var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var ms = new MemoryStream()) { fs.CopyTo(ms); raw = ms.ToArray(); }
                    // Latin1 maps each byte to one char, so every raw byte survives as text for
                    // regex matching. For .ldb files the text from LevelDb.DecompressedText is
                    // appended after a newline.
                    txt = Encoding.Latin1.GetString(raw) + "\n" +
                          (f.Extension == ".ldb" ? LevelDb.DecompressedText(raw) : "");
                }
                catch { continue; }

                foreach (Match m in DiscordUser.Matches(txt))
                    AddDiscord(m.Groups[1].Value, Utf8(m.Groups[2].Value), label);
                // IDs from the switching cache carry no username. They get one only if another
                // match supplies it.
                foreach (Match m in DiscordIdCache.Matches(txt))
                    foreach (Match id in Snowflake.Matches(m.Groups[1].Value))
                        AddDiscord(id.Value, null, label);
            }
        }
        catch (Exception ex) { ctx.Error(Name, label + ": " + ex.Message); }
    }

    private void ReadDiscordSentry(ScanContext ctx, string dir, string label)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            // Takes at most 20 JSON files, including subfolders. An unreadable file is skipped.
            foreach (var f in Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories).Take(20))
            {
                string txt;
                try { txt = File.ReadAllText(f); } catch { continue; }
                foreach (Match m in SentryUser.Matches(txt))
                    AddDiscord(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null, label);
            }
        }
        catch (Exception ex) { ctx.Error(Name, label + " sentry: " + ex.Message); }
    }

    /// <summary>
    /// Adds the source to the record for that ID. The username is set once and only from a
    /// non-blank value.
    /// </summary>
    private void AddDiscord(string id, string? username, string source)
    {
        if (!_dc.TryGetValue(id, out var a)) _dc[id] = a = new DiscordAccount { Id = id };
        if (a.Username == null && !string.IsNullOrWhiteSpace(username)) a.Username = username;
        if (!a.Sources.Contains(source)) a.Sources.Add(source);
    }

    /// <summary>
    /// Undoes the Latin1 byte-to-char mapping: the chars are turned back into the original bytes
    /// and decoded as UTF-8, so multi-byte names read from raw cache bytes come out correctly.
    /// </summary>
    private static string Utf8(string latin1) => Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(latin1));
}
