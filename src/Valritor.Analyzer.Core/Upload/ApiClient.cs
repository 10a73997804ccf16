/*
 * Wraps one HttpClient, built with a base URL and a 60-second timeout, for three endpoints keyed
 * by an escaped pin. CheckPinAsync turns the response status into a bool. DeclineAsync and
 * UploadAsync throw on any non-success status, and transport failures or timeouts throw from all
 * three methods.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Valritor.SSTool.Contracts;

namespace Valritor.Analyzer.Core.Upload;

/// <summary>Client HTTPS v1 del server.</summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;

    public ApiClient(string baseUrl)
    {
        // Relative request paths resolve against BaseAddress, so a base URL without a trailing
        // slash loses its last path segment.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(60) };
    }

    public async Task<bool> CheckPinAsync(string pin, CancellationToken ct = default)
    {
        var r = await _http.GetAsync($"api/pins/{Uri.EscapeDataString(pin)}/status", ct);
        // Any non-success status gives false, but network errors and timeouts still throw.
        return r.IsSuccessStatusCode;
    }

    public async Task DeclineAsync(string pin, CancellationToken ct = default)
    {
        var r = await _http.PostAsync($"api/pins/{Uri.EscapeDataString(pin)}/decline", null, ct);
        r.EnsureSuccessStatusCode();
    }

    /// <summary>POST JSON con SHA-256 del contenuto nell'header per la verifica lato server.</summary>
    public async Task UploadAsync(ScanPackage pkg, CancellationToken ct = default)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(pkg);
        // The JSON is serialized once and the same string is both hashed as UTF-8 and sent, so the
        // header always matches the body. The hash is lowercase hex.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        content.Headers.Add("X-Package-Sha256", hash);

        // The target URL comes from the package's own pin.
        var r = await _http.PostAsync($"api/scans/{Uri.EscapeDataString(pkg.Pin)}", content, ct);
        r.EnsureSuccessStatusCode();
    }
}
