/*
 * Starts the stub server once per test run, points SettingsStore at it, and registers a fresh
 * account whose token AuthService keeps as the PC's session. GetAsync gives every caller the same
 * startup task through a Lazy, so concurrent tests share one server and one account.
 * LinkDeviceAsync adds devices under that account, and WaitUntil is the polling helper the tests
 * use for asynchronous effects.
 */
using System.Net.Http.Json;
using SolbeZa.Core;
using SolbeZa.Core.Auth;

namespace SolbeZa.Tests;

/// <summary>stubs/server on a loopback port, the settings pointed at it, and one account whose session the PC keeps.</summary>
public static class TestBackend
{
    public sealed record Backend(string ApiBaseUrl, string SignalingBaseUrl, string Email, string Password, string Token);

    /// <summary>
    /// Lazy's default thread-safe mode runs StartAsync at most once; a failed start stays cached as
    /// a faulted task.
    /// </summary>
    private static readonly Lazy<Task<Backend>> Started = new(StartAsync);

    public static Task<Backend> GetAsync() => Started.Value;

    /// <summary>Links a device of the test account as the given platform and returns its id.</summary>
    public static async Task<int> LinkDeviceAsync(string platform, string name)
    {
        var backend = await GetAsync();
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", backend.Token);
        var response = await http.PostAsJsonAsync($"{backend.ApiBaseUrl}/devices/link",
            new { platform, display_name = name, public_key = Guid.NewGuid().ToString("N") });
        return (await response.Content.ReadFromJsonAsync<SolbeZa.Core.P2P.LinkDeviceResponse>())!.DeviceId;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        // Checks the condition, then the deadline, every 50 ms; a timeout fails the test through
        // Assert instead of returning.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < deadline, "timed out");
    }

    private static async Task<Backend> StartAsync()
    {
        // Port 0 lets the OS choose a free port, and the bound address is read back from Urls.
        var app = StubServer.StubServer.Build("http://127.0.0.1:0");
        await app.StartAsync();
        var url = app.Urls.First();
        var email = $"pc-{Guid.NewGuid():N}@example.com";
        SettingsStore.Set("apiBaseUrl", $"{url}/api");
        SettingsStore.Set("signalingBaseUrl", "ws" + url[4..]);

        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync($"{url}/api/auth/register", new { email, password = "secret" });
        var token = (await response.Content.ReadFromJsonAsync<TokenResponse>())!.AccessToken;
        // Storing the session lets PC-side clients use this account without logging in.
        await AuthService.SaveGoogleSessionAsync(token, email);
        return new Backend($"{url}/api", "ws" + url[4..], email, "secret", token);
    }
}
