/*
 * Renders a scan package and its analysis result into one self-contained HTML page in Italian.
 * Build appends to a single StringBuilder in document order. It writes the head and inline style,
 * a facts panel and severity counters, and the findings list with grouped allowlist and context
 * sections. A side column follows with manual checks, accounts, timeline and collector errors. The
 * local helpers Fact and Count write into the same builder, so they only produce valid markup
 * between the matching opening and closing tags. Text taken from the scan passes through E for
 * HTML encoding, while labels and CSS classes come from the severity and scope switches.
 */
using System.Net;
using System.Text;
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;
using Valritor.SSTool.Engine.Scoring;
using Valritor.SSTool.Engine.Timeline;

namespace Valritor.SSTool.Engine.Reports;

/// <summary>
/// Il report in HTML. Deduplicato, con perché e come verificare.
/// </summary>
public static class HtmlReport
{
    /// <summary>
    /// Encodes any text coming from the scan before it is placed in markup; null becomes an empty
    /// string.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Converts a UTC time to the local zone of the machine generating the report and keeps only
    /// the time of day; null yields an empty string, so the time is simply omitted.
    /// </summary>
    private static string T(DateTime? t) => t?.ToLocalTime().ToString("HH:mm:ss") ?? "";
    /// <summary>
    /// Day/month/year plus hours and minutes; null yields an em dash so fact cells are never blank.
    /// </summary>
    private static string D(DateTime? t) => t?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "—";

    /// <summary>
    /// Italian label per severity; Info and any value not listed fall to the default branch.
    /// </summary>
    private static string SevLabel(Severity s) => s switch
    {
        Severity.Critical   => "Critico",
        Severity.Suspicious => "Sospetto",
        Severity.Warning    => "Da guardare",
        _                   => "Info",
    };

    /// <summary>
    /// Class names match the .crit/.susp/.warn/.info rules in the style block; the timeline also
    /// reuses them to colour its dots.
    /// </summary>
    private static string SevClass(Severity s) => s switch
    {
        Severity.Critical   => "crit",
        Severity.Suspicious => "susp",
        Severity.Warning    => "warn",
        _                   => "info",
    };

    /// <summary>
    /// Says when a finding happened relative to the game instance and the PC boot; unlisted scopes
    /// read as an unknown time.
    /// </summary>
    private static string ScopeLabel(Scope s) => s switch
    {
        Scope.InInstance   => "in istanza",
        Scope.BootInstance => "in questo avvio",
        Scope.BeforeBoot   => "prima dell'avvio",
        Scope.System       => "configurazione",
        _                  => "orario sconosciuto",
    };

    /// <summary>
    /// Identifies the client from the first game process's command line only; any further processes
    /// are not inspected. The command line is lowercased so every substring test ignores case.
    /// </summary>
    private static string Client(ScanPackage p)
    {
        // With no process there is no command line to inspect, so the label says the game is not
        // running.
        if (p.Minecraft.Processes.Count == 0) return "Minecraft non in esecuzione";
        var cmd = p.Minecraft.Processes[0].CommandLine.ToLowerInvariant();
        // Order matters: Valritor runs on Lunar, so its markers are tested before the generic "lunar"
        // check, and NeoForge before Forge's package names.
        var c = cmd.Contains(@"\valritor\") || cmd.Contains("weave-loader") ? "Lunar + Valritor"
              : cmd.Contains("lunar") || cmd.Contains("moonsworth") ? "Lunar Client"
              : cmd.Contains("badlion") ? "Badlion"
              : cmd.Contains("feather") || cmd.Contains("dawn") ? "Feather/Dawn"
              : cmd.Contains("neoforge") ? "NeoForge"
              : cmd.Contains("net.fabricmc") ? "Fabric"
              : cmd.Contains("net.minecraftforge") || cmd.Contains("cpw.mods") ? "Forge" : "Vanilla/sconosciuto";
        // A known version is appended after a space; otherwise the client label stands alone.
        var v = p.Minecraft.Processes[0].Version;
        return v is null ? c : c + " " + v;
    }

    /// <summary>
    /// Produces the whole document as one string. Each element opened by one Append is closed by a
    /// later one, so moving a block must keep the tags balanced.
    /// </summary>
    public static string Build(ScanPackage pkg, AnalysisResult r)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"it\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        sb.Append("<title>Scan ").Append(E(r.Pin)).Append(" · Valritor SSTool</title>\n");
        // Fonts come from Google Fonts; the CSS font stacks fall back to local fonts if that
        // request fails.
        sb.Append("<link href=\"https://fonts.googleapis.com/css2?family=Outfit:wght@300;400;500;600;700;800&family=JetBrains+Mono:wght@400;500&display=swap\" rel=\"stylesheet\">\n");
        // Verbatim string: doubled quotes emit single quotes, e.g. content:"" for the
        // pseudo-elements. The block ends by opening the wrap div that the footer closes.
        sb.Append(@"<style>
:root{color-scheme:dark;--bg:#120e15;--panel:#18131c;--card:#1c1721;--line:#2b2431;--ink:#efebf4;--quiet:#9b93a7;--brand:#9b8cff;--brandSoft:#241e38;--red:#f0646f;--redSoft:#36191f;--amber:#f2b84b;--amberSoft:#33281a;--grey:#9b93a7;--greySoft:#241f29;--green:#3ecf6e;--greenSoft:#17301f}
*{box-sizing:border-box;min-width:0}
body{margin:0;background:var(--bg);color:var(--ink);font:15px/1.5 Outfit,""Segoe UI"",sans-serif}
.wrap{max-width:1240px;margin:0 auto;padding:28px max(3vw,16px) 48px;display:grid;gap:18px}
h1,h2,h3{margin:0;letter-spacing:-.01em;line-height:1.15}
h1{font-size:28px}h2{font-size:17px;margin-bottom:12px}
.mono{font-family:""JetBrains Mono"",Consolas,monospace;font-size:12.5px;overflow-wrap:anywhere}
.top{display:flex;flex-wrap:wrap;gap:10px 16px;align-items:center}
.top .sub{color:var(--quiet);font-size:14px}
.chip{display:inline-flex;align-items:center;gap:6px;padding:3px 10px;border-radius:999px;font-size:12.5px;font-weight:600;white-space:nowrap}
.chip::before{content:"""";width:6px;height:6px;border-radius:50%;background:currentColor}
.crit{background:var(--redSoft);color:var(--red)}.susp{background:var(--amberSoft);color:var(--amber)}.warn{background:var(--greySoft);color:var(--grey)}.info{background:var(--greySoft);color:var(--quiet)}.ok{background:var(--greenSoft);color:var(--green)}.brand{background:var(--brandSoft);color:#b3a8ff}
.head{display:grid;grid-template-columns:minmax(0,1.4fr) minmax(0,1fr);gap:18px}
.facts{display:grid;grid-template-columns:repeat(auto-fit,minmax(170px,1fr));gap:12px 18px;font-size:14px;background:var(--card);border:1px solid var(--line);border-radius:14px;padding:16px 18px}
.facts span{display:block;color:var(--quiet);font-size:12.5px}
.counts{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:8px}
.count{border-radius:14px;padding:14px;display:grid;gap:2px;align-content:center}
.count b{font-size:32px;font-weight:800;line-height:1}
.count span{font-size:12.5px;font-weight:600}
.cols{display:grid;grid-template-columns:minmax(0,1.65fr) minmax(0,1fr);gap:18px;align-items:start}
.card{background:var(--card);border:1px solid var(--line);border-radius:14px;padding:18px}
details.f{border-top:1px solid var(--line)}
details.f:first-of-type{border-top:0}
details.f summary{list-style:none;display:grid;grid-template-columns:auto minmax(0,1fr) auto;gap:10px;align-items:center;padding:12px 2px;cursor:pointer}
details.f summary::-webkit-details-marker{display:none}
details.f .t{font-weight:600;font-size:14.5px}
details.f .s{color:var(--quiet);font-size:12.5px;white-space:nowrap}
details.f .more{padding:0 2px 14px;display:grid;gap:8px;font-size:14px}
.more b{font-weight:600}
.flags{display:flex;gap:6px;flex-wrap:wrap}
.wl summary{cursor:pointer;color:var(--quiet);font-size:14px;padding:12px 2px}
.wl ul{margin:0;padding:0 0 4px 18px;color:var(--quiet);font-size:13.5px;display:grid;gap:4px}
.tl{list-style:none;margin:0;padding:0}
.tl li{display:grid;grid-template-columns:64px 14px minmax(0,1fr);gap:10px;align-items:start;padding-bottom:12px;position:relative}
.tl li::after{content:"""";position:absolute;left:80px;top:16px;bottom:-2px;width:2px;background:var(--line)}
.tl li:last-child::after{display:none}
.tl time{font:500 13px ""JetBrains Mono"",Consolas,monospace;text-align:right}
.tl i{width:14px;height:14px;border-radius:50%;margin-top:3px;background:var(--grey);position:relative;z-index:1}
.tl i.k-boot,.tl i.k-game,.tl i.k-scan{background:var(--brand)}
.tl i.crit{background:var(--red)}.tl i.susp{background:var(--amber)}
.tl li span{font-size:14px}
.err{color:var(--quiet);font-size:13.5px;margin:0;padding-left:18px}
.empty{color:var(--quiet);font-size:14px;margin:0}
.foot{color:var(--quiet);font-size:12.5px}
@media(max-width:900px){.head,.cols{grid-template-columns:minmax(0,1fr)}.counts{grid-template-columns:repeat(2,minmax(0,1fr))}}
</style></head><body><div class=""wrap"">");

        // Null when no game process was found; the facts below reach it through null-conditional
        // access.
        var mc = pkg.Minecraft.Processes.FirstOrDefault();
        sb.Append($"<div class=\"top\"><h1>Scan <span class=\"mono\" style=\"font-size:24px\">{E(r.Pin)}</span></h1><span class=\"chip brand\">In attesa di verdetto</span><span class=\"sub\">Il report non decide: ogni indizio va confermato con un secondo artefatto.</span></div>");

        sb.Append("<div class=\"head\"><div class=\"facts\">");
        // Trim drops the stray space when either OS field is empty.
        Fact("Sistema", (pkg.Machine.OsName + " " + pkg.Machine.OsBuild).Trim());
        Fact("Client", Client(pkg));
        Fact("Finestra", mc?.WindowTitle is { Length: > 0 } wt ? wt : "—");
        Fact("Avvio del PC", D(pkg.Machine.BootTimeUtc) + (pkg.Machine.FastBoot ? " (Fast Boot)" : ""));
        Fact("Minecraft avviato", D(mc?.StartUtc));
        // Duration is formatted to whole seconds, e.g. 83.6 s shows as 84 s.
        Fact("Scan", $"{D(pkg.StartedUtc)} · {(pkg.FinishedUtc - pkg.StartedUtc).TotalSeconds:0} s");
        Fact("Windows installato", D(pkg.Machine.InstallDateUtc));
        Fact("Cestino", $"{pkg.RecycleBin.Count} elementi · modificato {D(pkg.Machine.RecycleBinLastChangeUtc)}");
        // When the journal was not read, the oldest date and the event count are left out.
        Fact("USN Journal", pkg.Usn.Read ? $"dal {D(pkg.Usn.OldestRecordUtc)} · {pkg.Usn.Entries.Count} eventi letti" : "non letto");
        sb.Append("</div><div class=\"counts\">");
        // The counters reuse the severity colour classes; ok is the green class used for
        // allowlisted entries.
        Count("crit", r.Summary.Critical, "Critici");
        Count("susp", r.Summary.Suspicious, "Sospetti");
        Count("warn", r.Summary.Warning, "Da guardare");
        Count("ok", r.Summary.Whitelisted, "Ignorati perché noti");
        sb.Append("</div></div>");

        sb.Append("<div class=\"cols\"><div class=\"card\"><h2>Indizi, in ordine di peso</h2>");
        // Allowlisted and Info findings are excluded here and listed separately below. The order
        // is whatever r.Findings holds, since nothing here sorts it.
        var shown = r.Findings.Where(f => !f.Whitelisted && f.Severity > Severity.Info).ToList();
        if (shown.Count == 0) sb.Append("<p class=\"empty\">Nessun indizio. Restano i controlli manuali.</p>");

        bool first = true;
        foreach (var f in shown)
        {
            // Only the first shown finding can start expanded, and only when it ranks at least
            // Suspicious in enum order; if the first is a Warning, every entry starts collapsed.
            sb.Append($"<details class=\"f\"{(first && f.Severity >= Severity.Suspicious ? " open" : "")}><summary><span class=\"chip {SevClass(f.Severity)}\">{SevLabel(f.Severity)}</span><span class=\"t\">{E(f.Title)}</span><span class=\"s\">{ScopeLabel(f.Scope)}{(f.TimeUtc is null ? "" : " · " + T(f.TimeUtc))}</span></summary><div class=\"more\">");

            if (f.Path is not null)
                sb.Append($"<div class=\"mono\">{E(f.Path)}</div>");

            var flags = new List<string>();
            // Signed is tri-state: null means no signature result, and then neither chip is added.
            if (f.Signed == false) flags.Add("<span class=\"chip crit\">Non firmato</span>");
            if (f.Signed == true) flags.Add("<span class=\"chip ok\">Firmato</span>");
            // Links the hash to its VirusTotal file page.
            if (f.Sha256 is not null)
                flags.Add("<a class=\"chip brand\" style=\"text-decoration:none\" href=\"https://www.virustotal.com/gui/file/" + E(f.Sha256) + "\">VirusTotal</a>");
            // Category and Id are always present, so every entry shows at least this chip.
            flags.Add($"<span class=\"chip info\">{E(f.Category)} · {E(f.Id)}</span>");
            sb.Append($"<div class=\"flags\">{string.Join("", flags)}</div>");
            if (f.Detail is not null) sb.Append($"<div class=\"mono\" style=\"color:var(--quiet)\">{E(f.Detail)}</div>");
            if (f.Why is not null) sb.Append($"<div><b>Perché conta.</b> {E(f.Why)}</div>");
            if (f.Verify is not null) sb.Append($"<div><b>Come verificare.</b> {E(f.Verify)}</div>");

            sb.Append("</div></details>");
            // Cleared after the first entry so no later finding can open by default.
            first = false;
        }

        // deduplica le osservazioni dell'allowlist per motivo
        var wl = r.Findings.Where(f => f.Whitelisted).GroupBy(f => f.WhitelistReason).ToList();
        // Findings sharing a WhitelistReason collapse into one line with a count, e.g. five with
        // the same reason show as 5 × reason. The header total comes from the summary, not from
        // this grouping.
        if (wl.Count > 0)
        {
            sb.Append($"<details class=\"wl\"><summary>Ignorati perché noti ({r.Summary.Whitelisted})</summary><ul>");
            foreach (var g in wl)
                sb.Append($"<li>{g.Count()} × {E(g.Key)}</li>");
            sb.Append("</ul></details>");
        }

        // Non-allowlisted Info findings go into a collapsed context list showing the title and
        // optional detail.
        var info = r.Findings.Where(f => !f.Whitelisted && f.Severity == Severity.Info).ToList();
        if (info.Count > 0)
        {
            sb.Append($"<details class=\"wl\"><summary>Contesto ({info.Count})</summary><ul>");
            foreach (var f in info)
                sb.Append($"<li>{E(f.Title)}{(f.Detail is null ? "" : " — " + E(f.Detail))}</li>");
            sb.Append("</ul></details>");
        }

        // Closes only the findings card; the cols grid stays open for the side column.
        sb.Append("</div>");

        // Manual checks are listed in the order the analysis result supplies them.
        sb.Append("<div style=\"display:grid;gap:18px\"><div class=\"card\"><h2>Cosa controllare in AnyDesk</h2><ol class=\"err\" style=\"color:var(--ink);display:grid;gap:8px\">");
        foreach (var c in r.ManualChecks)
            sb.Append($"<li><b>{E(c.Title)}</b><br><span style=\"color:var(--quiet)\">{E(c.How)}</span></li>");
        sb.Append("</ol></div>");

        // Gli account: chi ha giocato sul PC e chi è attivo adesso.
        var acc = r.Accounts;
        // The accounts card appears only when at least one account of either kind exists.
        if (acc.Minecraft.Count + acc.Discord.Count > 0)
        {
            sb.Append("<div class=\"card\"><h2>Account trovati</h2><ul class=\"err\" style=\"color:var(--ink);display:grid;gap:6px\">");
            // Each name links to its NameMC profile. The in-game badge marks the name equal to
            // ActiveAccount, ignoring case.
            foreach (var m in acc.Minecraft)
                sb.Append($"<li><a href=\"https://namemc.com/profile/{E(m.Name)}\" style=\"color:var(--ink)\"><b>{E(m.Name)}</b></a>" +
                          (string.Equals(m.Name, r.ActiveAccount, StringComparison.OrdinalIgnoreCase) ? " <span class=\"chip brand\">in gioco</span>" : "") +
                          $"<br><span style=\"color:var(--quiet);font-size:13px\">Minecraft · {E(string.Join(", ", m.Sources))}" +
                          (m.LastSeenUtc is null ? "" : " · ultimo uso " + D(m.LastSeenUtc)) +
                          "</span></li>");
            // Shows the Id in place of the username when no username is known.
            foreach (var d in acc.Discord)
                sb.Append($"<li><a href=\"https://discord.com/users/{E(d.Id)}\" style=\"color:var(--ink)\"><b>{E(d.Username ?? d.Id)}</b></a><br><span style=\"color:var(--quiet);font-size:13px\">Discord · ID {E(d.Id)}</span></li>");
            sb.Append("</ul></div>");
        }

        sb.Append("<div class=\"card\"><h2>Timeline</h2><ol class=\"tl\">");
        foreach (var e in r.Timeline)
        {
            // Entries with a severity take its colour class. Others get k- plus Kind: boot, game
            // and scan use the brand colour, and any other kind stays grey.
            var cls = e.Severity is { } s ? SevClass(s) : "k-" + e.Kind;
            sb.Append($"<li><time>{T(e.TimeUtc)}</time><i class=\"{cls}\"></i><span>{E(e.Text)}</span></li>");
        }
        sb.Append("</ol></div>");

        if (r.CollectorErrors.Count > 0)
        {
            // Each collector error becomes one list item, marking data the report could not
            // include.
            sb.Append("<div class=\"card\"><h2>Non letti dal Collector</h2><p class=\"empty\" style=\"margin-bottom:8px\">Questi punti vanno controllati a mano.</p><ul class=\"err\">");
            foreach (var e in r.CollectorErrors) sb.Append($"<li>{E(e)}</li>");
            sb.Append("</ul></div>");
        }

        // Closes the side column and then the cols grid.
        sb.Append("</div></div>");
        // The generation time uses the local clock at render time; the closing div ends the wrap
        // opened after the style block.
        sb.Append($"<p class=\"foot\">Valritor SSTool · Collector {E(pkg.CollectorVersion)} · report generato {DateTime.Now:dd/MM/yyyy HH:mm}</p></div></body></html>");
        return sb.ToString();

        // Local functions capture sb and append in place at the point of call; both key and value
        // are encoded.
        void Fact(string k, string v) => sb.Append($"<div><span>{E(k)}</span>{E(v)}</div>");
        // Label and class are not encoded, since every call passes a fixed string from this
        // method.
        void Count(string cls, int n, string label) => sb.Append($"<div class=\"count {cls}\"><b>{n}</b><span>{label}</span></div>");
    }
}
