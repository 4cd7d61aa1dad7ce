/*
 * Keeps one station registered with the license server. RunAsync signs in with the key and this
 * machine's MAC address, then calls AliveAsync every 30 seconds until Dispose cancels the shared
 * token. A 401 from the alive call triggers a token refresh; the next tick then uses the new
 * access token. Network, timeout and malformed-JSON failures are recorded in LastError and the
 * loop keeps going, while LicenseRejectedException and cancellation leave RunAsync. Every state
 * change raises Changed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace PrineNia.ApplicationServices;

/// <summary>
/// Signs a station in at the license server, then reports it alive every 30 seconds
/// until Dispose.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private readonly HttpClient http;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The bearer pair, key and MAC start empty and are filled by SignInAsync; AliveAsync and
    /// RefreshAsync depend on them.
    /// </summary>
    private string accessToken = "";
    private string refreshToken = "";
    private string key = "";
    private string mac = "";

    public event Action? Changed;
    public int? MaximumStations { get; private set; }
    public int? CurrentStations { get; private set; }
    public DateTime? StartTime { get; private set; }
    public DateTime? UpdateTime { get; private set; }
    public string? LastError { get; private set; }

    public LicenseClient(HttpClient? client = null)
    {
        // The 15-second timeout is applied only to a client created here; a supplied client keeps
        // its own settings, and its base address is replaced only when it has none.
        http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.BaseAddress ??= new Uri("https://activation-server.example/");
    }

    /// <summary>
    /// Takes the first non-loopback interface with a 6-byte address and writes it as upper-case hex
    /// pairs joined by dashes, e.g. bytes 0x00,0x1A,… give "00-1A-…"; returns "" when no such
    /// interface exists.
    /// </summary>
    public static string GetMacAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => n.GetPhysicalAddress().GetAddressBytes())
        .Where(bytes => bytes.Length == 6)
        .Select(bytes => string.Join("-", bytes.Select(b => b.ToString("X2"))))
        .FirstOrDefault() ?? "";

    public async Task RunAsync(string licenseKey)
    {
        var token = lifetime.Token;
        // A blank key is rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new LicenseRejectedException("No license key");
        try
        {
            await SignInAsync(licenseKey, GetMacAddress(), token);
        }
        catch (Exception ex) when (IsTransient(ex, token))
        {
            // A transient sign-in failure ends RunAsync quietly after recording it; no heartbeat
            // loop starts without a successful sign-in.
            RecordFailure(ex);
            return;
        }
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        // After Dispose cancels the token, the wait throws OperationCanceledException. IsTransient
        // does not match it then, so it leaves RunAsync.
        while (await timer.WaitForNextTickAsync(token))
        {
            try
            {
                await AliveAsync(token);
            }
            catch (Exception ex) when (IsTransient(ex, token))
            {
                RecordFailure(ex);
            }
        }
    }

    /// <summary>
    /// A cancellation while the lifetime token is still live comes from something else, such as the
    /// HttpClient timeout, and counts as transient like network and JSON errors.
    /// </summary>
    private static bool IsTransient(Exception ex, CancellationToken token) =>
        ex is HttpRequestException ||
        ex is JsonException ||
        (ex is OperationCanceledException && !token.IsCancellationRequested);

    private void RecordFailure(Exception ex)
    {
        // Consecutive failures replace rather than stack.
        LastError = ex is JsonException ? "Invalid license server response" : "License server communication failed";
        Changed?.Invoke();
        System.Diagnostics.Trace.TraceWarning(LastError);
    }

    internal async Task SignInAsync(string licenseKey, string macAddress, CancellationToken token)
    {
        // Stored before the request so AliveAsync can resend the same key and MAC later.
        key = licenseKey;
        mac = macAddress;
        using var response = await http.PostAsJsonAsync("api/stations/signin", new { key, mac }, token);
        // 403 is checked first so that it gets its own message; any other status besides 200 is
        // reported with its numeric code.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new LicenseRejectedException("License key is unregistered or the maximum license count was exceeded.");
        Require(response, HttpStatusCode.OK);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var root = body.RootElement;
        if (!root.TryGetProperty("status", out _))
            throw new JsonException();
        // All fields are parsed before any state is written, so a response that lacks tokens or
        // counts leaves the previous tokens and counts untouched.
        var tokens = ReadTokens(root);
        if (!root.TryGetProperty("cur_station", out var current) || !current.TryGetInt32(out var currentStations) ||
            !root.TryGetProperty("max_station", out var max) || !max.TryGetInt32(out var maximumStations))
            throw new JsonException();
        accessToken = tokens.AccessToken;
        refreshToken = tokens.RefreshToken;
        CurrentStations = currentStations;
        MaximumStations = maximumStations;
        StartTime = DateTime.Now;
        LastError = null;
        Changed?.Invoke();
    }

    internal async Task AliveAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/stations/alive");
        // Each heartbeat sends the current access token plus the key and MAC as a JSON body.
        request.Headers.Authorization = new("Bearer", accessToken);
        request.Content = JsonContent.Create(new { key, mac });
        using var response = await http.SendAsync(request, token);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // After a successful refresh the method returns without setting UpdateTime; the next
            // tick retries with the new token. A failed refresh throws and is handled like any
            // other heartbeat failure.
            await RefreshAsync(token);
            return;
        }
        // Only 204 counts as a live heartbeat; any other status throws LicenseRejectedException,
        // which ends RunAsync.
        Require(response, HttpStatusCode.NoContent);
        UpdateTime = DateTime.Now;
        LastError = null;
        Changed?.Invoke();
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync("api/auth/refresh", new { refreshToken }, token);
        Require(response, HttpStatusCode.OK);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // Only a complete refresh changes the stored bearer pair.
        var tokens = ReadTokens(body.RootElement);
        accessToken = tokens.AccessToken;
        refreshToken = tokens.RefreshToken;
    }

    /// <summary>
    /// Both tokens must be present, be JSON strings and be non-blank; otherwise JsonException,
    /// which callers treat as a transient bad response.
    /// </summary>
    private static (string AccessToken, string RefreshToken) ReadTokens(JsonElement root) =>
        root.TryGetProperty("access_token", out var a) && a.ValueKind == JsonValueKind.String &&
        root.TryGetProperty("refresh_token", out var r) && r.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(a.GetString()) && !string.IsNullOrWhiteSpace(r.GetString())
            ? (a.GetString()!, r.GetString()!)
            : throw new JsonException();

    private static void Require(HttpResponseMessage response, HttpStatusCode expected)
    {
        if (response.StatusCode != expected)
            throw new LicenseRejectedException($"Fail to check license key: {(int)response.StatusCode}");
    }

    public void Dispose()
    {
        // Cancelling first stops RunAsync's loop. The HttpClient is disposed even when it was
        // supplied by the caller.
        lifetime.Cancel();
        http.Dispose();
        lifetime.Dispose();
    }
}

public sealed class LicenseRejectedException(string message) : Exception(message);
