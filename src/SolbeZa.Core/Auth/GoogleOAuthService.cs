/*
 * Trades a stored Google refresh token for a backend session. It posts the token to the backend's
 * Google refresh endpoint and reads access_token, email and refresh_token from the JSON reply. Any
 * non-success status throws with the status code and the response body.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SolbeZa.Core.Auth;

public sealed record GoogleBackendAuth(string AccessToken, string Email, string? RefreshToken);

public static class GoogleOAuthService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Trades a saved Google refresh token for a new backend session; throws when refused.</summary>
    public static async Task<GoogleBackendAuth> RefreshBackendTokenAsync(string refreshToken)
    {
        var response = await _http.PostAsync($"{AuthService.BaseUrl}/auth/google/refresh",
            JsonContent.Create(new { refresh_token = refreshToken }));
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new Exception($"Google session refresh failed: {(int)response.StatusCode} {text}");

        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // A reply without an email gives an empty string. A reply without refresh_token keeps the
        // caller's token, so there is still a token for the next refresh. A null access_token
        // throws.
        return new GoogleBackendAuth(
            root.GetProperty("access_token").GetString() ?? throw new Exception("Invalid server response"),
            root.TryGetProperty("email", out var email) ? email.GetString() ?? "" : "",
            root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : refreshToken);
    }
}
