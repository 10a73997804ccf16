/*
 * Reads selected Windows event log entries into the scan package. Each fixed query becomes an
 * XPath filter on its event ID, optionally limited to events since boot, and is read newest first.
 * Up to 50 records are read per query. Records lacking the required text are skipped but still
 * count toward the 50. A missing channel is ignored, and other failures are reported per query.
 */
using System.Diagnostics.Eventing.Reader;
using Valritor.Analyzer.Core.Modules.Execution;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Modules.Bypass;

public sealed class EventLogModule : IScanModule
{
    public string Name => "Bypass";

    /// <summary>
    /// SinceBootOnly limits results to events at or after ctx.BootTimeUtc. MustContain filters on
    /// the message text, ignoring case.
    /// </summary>
    private sealed record Query(string Log, int Id, bool SinceBootOnly, string? MustContain = null);

    private static readonly Query[] Queries =
    {
        new("System", 104, false),                         // system log cleared
        new("Security", 1102, false),                      // security log cleared
        new("Application", 3079, false),
        new("System", 1, true, "FileInfo"),
        new("Microsoft-Windows-Ntfs/Operational", 501, true),
        new("Microsoft-Windows-Windows Defender/Operational", 1116, true),
        new("Microsoft-Windows-Windows Defender/Operational", 5001, true),
        new("Microsoft-Windows-Windows Defender/Operational", 5007, true, "Exclusions"),
        new("Security", 4616, true),                       // user/app system time change
    };

    public void Collect(ScanContext ctx)
    {
        foreach (var q in Queries)
        {
            try
            {
                // For ID 104 this yields *[System[(EventID=104)]]. With SinceBootOnly, a
                // TimeCreated clause is added with the boot time in round-trip format.
                var xpath = $"*[System[(EventID={q.Id})" +
                            (q.SinceBootOnly ? $" and TimeCreated[@SystemTime>='{ctx.BootTimeUtc:o}']" : "") + "]]";
                var query = new EventLogQuery(q.Log, PathType.LogName, xpath) { ReverseDirection = true };
                using var r = new EventLogReader(query);
                for (int n = 0; n < 50; n++)
                {
                    using var rec = r.ReadEvent();
                    if (rec == null) break;
                    var msg = PowerShellModule.SafeText(rec);
                    if (q.MustContain != null && !msg.Contains(q.MustContain, StringComparison.OrdinalIgnoreCase)) continue;
                    // Messages longer than 1500 chars are cut to 1500, and a record with no
                    // creation time is stamped with the current time.
                    ctx.Package.EventLogs.Add(new LogEvent
                    {
                        Log = q.Log,
                        Provider = rec.ProviderName ?? "",
                        EventId = q.Id,
                        TimeUtc = Util.Utc(rec.TimeCreated ?? DateTime.UtcNow),
                        Message = msg.Length > 1500 ? msg[..1500] : msg,
                    });
                }
            }
            catch (EventLogNotFoundException) { /* channel absent */ }
            catch (Exception ex) { ctx.Error(Name, $"{q.Log}/{q.Id}: {ex.Message}"); }
        }
    }
}
