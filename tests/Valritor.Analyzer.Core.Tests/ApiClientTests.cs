/*
 * Runs ApiClient against the StaffServer routes in process. Each test gets a fresh server with two
 * open PINs, its own store folder and a port chosen by the OS, so a PIN closed in one test is open
 * again in the next. Assertions go through the client's PIN check and read the stored package
 * straight from disk.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Valritor.Analyzer.Core.Upload;
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Contracts.Artifacts;

namespace Valritor.Analyzer.Core.Tests;

/// <summary>ApiClient against the staff's server stand-in, started on a free loopback port.</summary>
public sealed class ApiClientTests : IAsyncLifetime
{
    private readonly string _store = Path.Combine(Path.GetTempPath(), "valritor-scans-" + Guid.NewGuid().ToString("N"));
    private WebApplication _server = null!;
    private ApiClient _api = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back from Urls once the
        // server has started.
        _server = StaffServer.Create(["--pins=AB12CD34,EF56GH78", "--store=" + _store, "--urls=http://127.0.0.1:0"]);
        await _server.StartAsync();
        _api = new ApiClient(_server.Urls.First() + "/");
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task An_issued_pin_checks_true_and_an_unknown_one_false()
    {
        Assert.True(await _api.CheckPinAsync("AB12CD34"));
        Assert.False(await _api.CheckPinAsync("ZZZZ9999"));
    }

    [Fact]
    public async Task A_declined_pin_checks_false()
    {
        // Declining removes the PIN from the server's open set, so its status route answers
        // NotFound from then on.
        await _api.DeclineAsync("EF56GH78");

        Assert.False(await _api.CheckPinAsync("EF56GH78"));
        Assert.True(await _api.CheckPinAsync("AB12CD34"));
    }

    [Fact]
    public async Task An_uploaded_package_is_stored_under_its_pin_and_closes_it()
    {
        var pkg = new ScanPackage { Pin = "AB12CD34", CollectorVersion = ScanRunner.Version };
        pkg.Bam.Add(new BamEntry { Path = @"C:\Users\p\Downloads\tool.exe", LastRunUtc = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc) });
        pkg.Accounts.Minecraft.Add(new GameAccount { Name = "SteveTest", Sources = ["Minecraft Launcher"] });

        await _api.UploadAsync(pkg);

        var stored = JsonSerializer.Deserialize<ScanPackage>(File.ReadAllText(Path.Combine(_store, "AB12CD34.json")))!;
        Assert.Equal(("AB12CD34", ScanRunner.Version), (stored.Pin, stored.CollectorVersion));
        Assert.Equal((pkg.Bam[0].Path, pkg.Bam[0].LastRunUtc), (stored.Bam.Single().Path, stored.Bam.Single().LastRunUtc));
        Assert.Equal("SteveTest", stored.Accounts.Minecraft.Single().Name);
        Assert.False(await _api.CheckPinAsync("AB12CD34"));
        // The repeated upload hashes correctly but finds the PIN closed, so the server answers
        // NotFound, which the client is expected to surface as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.UploadAsync(pkg));
    }
}
