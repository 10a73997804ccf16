// Stand-in for the staff's server, which is not part of this project: it serves the three calls
// that the collector's ApiClient makes, for the PINs given with --pins, keeping packages in --store.
using System.Collections.Concurrent;
using System.Security.Cryptography;

StaffServer.Create(args).Run();

public static class StaffServer
{
    /// <summary>
    /// --pins: the PINs that staff issued, comma-separated; each stays open until it is declined or
    /// a package is uploaded for it. --store: the folder for the packages, &lt;PIN&gt;.json each.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var open = new ConcurrentDictionary<string, bool>(
            (app.Configuration["pins"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => KeyValuePair.Create(p, true)));
        var store = Directory.CreateDirectory(app.Configuration["store"] ?? "scans").FullName;

        app.MapGet("/api/pins/{pin}/status", (string pin) => open.ContainsKey(pin) ? Results.Ok() : Results.NotFound());

        app.MapPost("/api/pins/{pin}/decline", (string pin) =>
        {
            if (!open.TryRemove(pin, out _)) return Results.NotFound();
            File.AppendAllText(Path.Combine(store, "declined.txt"), $"{pin} {DateTime.UtcNow:o}\n");
            return Results.Ok();
        });

        app.MapPost("/api/scans/{pin}", async (string pin, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var sha = Convert.ToHexString(SHA256.HashData(body.ToArray()));
            if (!sha.Equals(request.Headers["X-Package-Sha256"].ToString(), StringComparison.OrdinalIgnoreCase)) return Results.BadRequest("SHA-256 mismatch");
            if (!open.TryRemove(pin, out _)) return Results.NotFound();
            await File.WriteAllBytesAsync(Path.Combine(store, pin + ".json"), body.ToArray());
            return Results.Ok();
        });

        return app;
    }
}
