using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Execution;

/// <summary>
/// PowerShell: blocchi di script (4104), avvii del motore con la riga di comando (400) e la
/// cronologia di PSReadLine. Si tengono solo le voci che meritano uno sguardo.
/// </summary>
public sealed class PowerShellModule : IScanModule
{
    public string Name => "Executions";

    /// <summary>Record letti al massimo per registro, dal più recente.</summary>
    private const int MaxRead = 2000;

    /// <summary>
    /// Codice compilato o codificato, righe di comando sospette, simulazione di input e comandi di
    /// pulizia, in minuscolo.
    /// </summary>
    private static readonly string[] Worth =
    {
        "add-type", "dllimport", "frombase64string", "reflection.assembly", "-encodedcommand", "-enc ",
        "invoke-expression", "iex ", "iex(", "downloadstring", "-windowstyle hidden", "-w hidden",
        "sendinput", "mouse_event", "keybd_event", "getasynckeystate", "postmessage",
        "clear-eventlog", "wevtutil", "deletejournal", "icacls", "remove-item", "prefetch",
    };

    private static readonly Regex HostApplication = new(@"HostApplication=(.*)", RegexOptions.Compiled);

    public void Collect(ScanContext ctx)
    {
        Read(ctx, "Microsoft-Windows-PowerShell/Operational", 4104, rec =>
        {
            // Proprietà di 4104: parte, totale parti, testo, id del blocco, percorso dello script.
            var p = rec.Properties;
            var text = p.Count > 2 ? p[2].Value?.ToString() ?? "" : SafeText(rec);
            if (!WorthALook(text)) return null;
            var path = p.Count > 4 ? p[4].Value?.ToString() : null;
            return new PowerShellEvent
            {
                Text = text,
                Part = p.Count > 1 ? Convert.ToInt32(p[0].Value) : 1,
                Parts = p.Count > 1 ? Convert.ToInt32(p[1].Value) : 1,
                ScriptBlockId = p.Count > 3 ? p[3].Value?.ToString() : null,
                ScriptPath = string.IsNullOrEmpty(path) ? null : path,
            };
        });
        Read(ctx, "Windows PowerShell", 400, rec =>
        {
            var m = HostApplication.Match(SafeText(rec));
            var text = m.Success ? m.Groups[1].Value.Trim() : "";
            return WorthALook(text) ? new PowerShellEvent { Text = text } : null;
        });

        var history = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "PowerShell", "PSReadLine", "ConsoleHost_history.txt");
        try
        {
            if (File.Exists(history))
                foreach (var line in File.ReadLines(history))
                    if (WorthALook(line) && !ctx.Package.ConsoleHistoryMatches.Contains(line))
                        ctx.Package.ConsoleHistoryMatches.Add(line);
        }
        catch (Exception ex) { ctx.Error(Name, "cronologia PowerShell: " + ex.Message); }
    }

    private void Read(ScanContext ctx, string log, int id, Func<EventRecord, PowerShellEvent?> build)
    {
        try
        {
            var query = new EventLogQuery(log, PathType.LogName, $"*[System[(EventID={id})]]") { ReverseDirection = true };
            using var r = new EventLogReader(query);
            for (int n = 0; n < MaxRead; n++)
            {
                using var rec = r.ReadEvent();
                if (rec == null) break;
                if (build(rec) is not { } e) continue;
                e.EventId = id;
                e.TimeUtc = Util.Utc(rec.TimeCreated ?? DateTime.UtcNow);
                ctx.Package.PowerShell.Add(e);
                if (e.ScriptPath != null && e.TimeUtc >= ctx.BootTimeUtc && File.Exists(e.ScriptPath)) ctx.InterestingFiles.Add(e.ScriptPath);
            }
        }
        catch (EventLogNotFoundException) { /* registro assente */ }
        catch (Exception ex) { ctx.Error(Name, $"{log}/{id}: {ex.Message}"); }
    }

    private static bool WorthALook(string text)
    {
        var low = text.ToLowerInvariant();
        return Worth.Any(low.Contains);
    }

    /// <summary>
    /// Il messaggio formattato del record; se il provider non lo sa formattare, i valori delle sue
    /// proprietà separati da spazi.
    /// </summary>
    public static string SafeText(EventRecord rec)
    {
        try
        {
            var msg = rec.FormatDescription();
            if (!string.IsNullOrWhiteSpace(msg)) return msg;
        }
        catch (EventLogException) { /* messaggio del provider non disponibile */ }
        return string.Join(" ", rec.Properties.Select(p => p.Value?.ToString()));
    }
}
