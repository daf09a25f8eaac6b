/*
 * Handles account sign-in against an HTTP backend and keeps the resulting session in
 * SettingsStore. Password login and registration post credentials, parse a token response and hand
 * it to SaveSessionAsync. That method stores the token, email and a DPAPI-protected password, then
 * links the device through LinkDeviceAsync. Google sign-ins go through SaveGoogleSessionAsync
 * instead, which stores a refresh token and a blank password. RefreshTokenIfNeededAsync and
 * TryRestoreSessionAsync later re-authenticate from whichever saved credential exists, trying the
 * password first. GetIceServersAsync picks the stored token, refreshes it when its JWT exp is
 * within the skew window, and retries once after a 401 or 403.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text.Json;
using SolbeZa.Core.P2P;
using SolbeZa.Core.Util;

namespace SolbeZa.Core.Auth;

/// <summary>
/// Authentication service.
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// The one shared instance; the private constructor blocks others, and the static session
    /// helpers reach LinkDeviceAsync through it.
    /// </summary>
    public static readonly AuthService Instance = new();

    /// <summary>
    /// One client serves every request, and the 30-second timeout applies to each send; when it
    /// elapses, SendAsync throws instead of returning a response.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Read again on every access, so a changed apiBaseUrl setting affects the next request; the
    /// default is used only when the setting returns null.
    /// </summary>
    internal static string BaseUrl => SettingsStore.Get("apiBaseUrl") ?? "https://sync-service.example/api";
    private const string Platform = "windows";
    private const string GoogleRefreshTokenKey = "authGoogleRefreshToken";
    /// <summary>
    /// A token whose exp falls within this window counts as expired, so a token with 30 seconds
    /// left is refreshed before use.
    /// </summary>
    private static readonly TimeSpan TokenRefreshSkew = TimeSpan.FromMinutes(1);

    private AuthService() { }

    // ── Login ──────────────────────────────────────────────────────────────────

    public async Task<string> LoginAsync(string email, string password)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/auth/login");
        request.Headers.Add("x-app-version", AppVersionInfo.Current);
        request.Headers.Add("x-platform", Platform);

        // The email goes in the username field; escaping stops an '&' or '=' inside a value from
        // splitting fields, so a password "a&b" is sent as "a%26b".
        var body = $"username={Uri.EscapeDataString(email)}&password={Uri.EscapeDataString(password)}";
        request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");

        var response = await _http.SendAsync(request);
        var responseText = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // Prefers the server's detail message and otherwise reports the status code, for
            // example "Login failed: 401".
            var error = ParseError(responseText) ?? $"Login failed: {(int)response.StatusCode}";
            throw new Exception(error);
        }

        // Deserialize returns null only for a JSON null body; malformed JSON throws JsonException,
        // which reaches the caller unchanged.
        var token = JsonSerializer.Deserialize<TokenResponse>(responseText)
                    ?? throw new Exception("Invalid server response");

        // The session is saved and the device link attempted before the token is returned, so
        // callers already see updated settings.
        await SaveSessionAsync(token.AccessToken, email, password);
        return token.AccessToken;
    }

    // ── Register ───────────────────────────────────────────────────────────────

    public async Task<string> RegisterAsync(string email, string password)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/auth/register");
        request.Headers.Add("x-app-version", AppVersionInfo.Current);
        request.Headers.Add("x-platform", Platform);
        // Unlike login, registration sends a JSON body with email and password fields.
        request.Content = JsonContent.Create(new { email, password });

        var response = await _http.SendAsync(request);
        var responseText = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var error = ParseError(responseText) ?? $"Register failed: {(int)response.StatusCode}";
            throw new Exception(error);
        }

        var token = JsonSerializer.Deserialize<TokenResponse>(responseText)
                    ?? throw new Exception("Invalid server response");

        await SaveSessionAsync(token.AccessToken, email, password);
        return token.AccessToken;
    }

    // ── Link device ────────────────────────────────────────────────────────────

    /// <summary>
    /// Register this device with the backend. Returns the device ID.
    /// </summary>
    public async Task<int> LinkDeviceAsync(string token)
    {
        string publicKey;
        // When the key manager throws, a random "windows_"-prefixed GUID is sent in place of a
        // public key so linking can still proceed.
        try { publicKey = P2PKeyManager.Instance.GetSigningPublicKeyHex(); }
        catch { publicKey = $"windows_{Guid.NewGuid()}"; }

        // A stored id above 0 is sent as KnownDeviceId; the unset value 0 is sent as null.
        var existingDeviceId = SettingsStore.GetInt("p2pDeviceId", 0);
        var metadata = DeviceMetadataProvider.GetCurrent();

        var body = new LinkDeviceRequest
        {
            Platform = metadata.Platform,
            DisplayName = metadata.DeviceName,
            PublicKey = publicKey,
            DeviceModel = metadata.DeviceModel,
            OsVersion = metadata.OsVersion,
            DeviceManufacturer = metadata.DeviceManufacturer,
            Region = metadata.Region,
            Language = metadata.Language,
            KnownDeviceId = existingDeviceId > 0 ? existingDeviceId : null
        };

        var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/devices/link");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("x-app-version", AppVersionInfo.Current);
        request.Headers.Add("x-platform", Platform);
        request.Content = JsonContent.Create(body);

        var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();

        // An HTTP error status returns 0 instead of throwing, and callers treat only values above
        // 0 as a linked device; exceptions from SendAsync itself still propagate.
        if (!response.IsSuccessStatusCode) return 0;

        var result = JsonSerializer.Deserialize<LinkDeviceResponse>(text);
        if (result != null)
        {
            // The id is saved here, and SaveSessionAsync and SaveGoogleSessionAsync save it again
            // after a positive result.
            SettingsStore.Set("p2pDeviceId", result.DeviceId);
            return result.DeviceId;
        }
        return 0;
    }

    // ── Register signing key ───────────────────────────────────────────────────

    public async Task RegisterSigningKeyAsync(int deviceId, string token)
    {
        var signingKeyHex = P2PKeyManager.Instance.GetSigningPublicKeyHex();
        // The revision is fixed at 1 on every call.
        var body = new { public_signature_key = signingKeyHex, revision = 1, app_version = AppVersionInfo.Current };

        var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/devices/{deviceId}/p2p/signing-key");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(body);

        var response = await _http.SendAsync(request);
        // A failure status throws with its numeric code; the response body is not read.
        if (!response.IsSuccessStatusCode)
            throw new Exception($"RegisterSigningKey failed: {(int)response.StatusCode}");
    }

    // ── Update device display name ─────────────────────────────────────────────

    public async Task UpdateDeviceDisplayNameAsync(int deviceId, string token, string displayName)
    {
        var body = new { display_name = displayName };
        // PATCH carries only display_name, so other device fields are left out of the request.
        var request = new HttpRequestMessage(HttpMethod.Patch, $"{BaseUrl}/devices/{deviceId}");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(body);

        var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new Exception($"UpdateDeviceDisplayName failed: {(int)response.StatusCode}");
    }

    // ── Session refresh (re-login if credentials are saved) ───────────────────

    public async Task<string?> RefreshTokenIfNeededAsync()
    {
        // Saved password credentials take precedence; if that login fails, null is returned
        // without falling back to the Google refresh token.
        var email = SettingsStore.Get("authEmail");
        var password = LoadSavedPassword();
        if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(password))
        {
            // A successful LoginAsync also re-saves the session and relinks the device.
            try { return await LoginAsync(email, password); }
            catch { return null; }
        }

        var googleRefreshToken = SettingsStore.Get(GoogleRefreshTokenKey);
        if (string.IsNullOrWhiteSpace(googleRefreshToken)) return null;

        try
        {
            // Passing relinkDevice false keeps a token refresh from re-registering the device; a
            // blank returned refresh token leaves the stored one in place.
            var auth = await GoogleOAuthService.RefreshBackendTokenAsync(googleRefreshToken);
            await SaveGoogleSessionAsync(auth.AccessToken, auth.Email, auth.RefreshToken, relinkDevice: false);
            return auth.AccessToken;
        }
        catch
        {
            return null;
        }
    }

    // ── Get ICE servers ────────────────────────────────────────────────────────

    public async Task<IceServersResponse?> GetIceServersAsync(string token)
    {
        // A non-blank stored token is used in preference to the argument.
        var currentToken = await ResolveCurrentAuthTokenAsync(token);
        if (string.IsNullOrWhiteSpace(currentToken)) return null;

        System.Diagnostics.Trace.WriteLine(
            $"[AuthService] Requesting ICE servers: platform=windows client_version={AppVersionInfo.Current} capabilities=ice_policy_v1,turns_443 network_profile=default"
        );

        var response = await _http.GetAsync(BuildIceServersUrl(currentToken));
        System.Diagnostics.Trace.WriteLine($"[AuthService] ICE server response status: {(int)response.StatusCode}");
        // Only 401 and 403 trigger a retry, and only once; other failures fall through to the
        // status check below.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            var refreshedToken = await ResolveCurrentAuthTokenAsync(currentToken, forceRefresh: true);
            // When refresh fails, ResolveCurrentAuthTokenAsync hands back currentToken, so this
            // equality check skips a retry that would repeat the same request.
            if (!string.IsNullOrWhiteSpace(refreshedToken) &&
                !string.Equals(refreshedToken, currentToken, StringComparison.Ordinal))
            {
                System.Diagnostics.Trace.WriteLine("[AuthService] Retrying ICE servers with refreshed auth token");
                response = await _http.GetAsync(BuildIceServersUrl(refreshedToken));
                System.Diagnostics.Trace.WriteLine($"[AuthService] ICE server retry status: {(int)response.StatusCode}");
            }
        }
        // Checks the retry response when one was made, otherwise the original.
        if (!response.IsSuccessStatusCode) return null;

        var text = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<IceServersResponse>(text);
        if (result != null)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[AuthService] ICE servers received: count={result.IceServers.Count} policy={result.IcePolicy ?? "none"} transport_profile={result.TransportProfile ?? "none"} expires={result.ExpiresAt}"
            );
        }
        return result;
    }

    private static string BuildIceServersUrl(string token)
    {
        // Only the token and client version are escaped; the remaining parameters are fixed
        // literals.
        return $"{BaseUrl}/signaling/ice-servers" +
               $"?token={Uri.EscapeDataString(token)}&platform=windows" +
               $"&client_version={Uri.EscapeDataString(AppVersionInfo.Current)}&client_p2p_capabilities=ice_policy_v1,turns_443" +
               $"&network_profile=default";
    }

    private async Task<string?> ResolveCurrentAuthTokenAsync(string fallbackToken, bool forceRefresh = false)
    {
        var (storedToken, _, _) = LoadSession();
        // The fallback is used only when the stored token is blank; a null result means neither
        // source had a token.
        var currentToken = string.IsNullOrWhiteSpace(storedToken) ? fallbackToken : storedToken;
        if (string.IsNullOrWhiteSpace(currentToken)) return null;

        if (!forceRefresh && !IsTokenExpiredOrNearExpiry(currentToken))
        {
            return currentToken;
        }

        System.Diagnostics.Trace.WriteLine(
            forceRefresh
                ? "[AuthService] Refreshing auth token after auth failure"
                : "[AuthService] Refreshing auth token before API request"
        );
        var refreshedToken = await RefreshTokenIfNeededAsync();
        // When refresh fails the old token is returned rather than null, so the caller still
        // attempts its request with it.
        return string.IsNullOrWhiteSpace(refreshedToken) ? currentToken : refreshedToken;
    }

    private static bool IsTokenExpiredOrNearExpiry(string token)
    {
        var exp = TryReadJwtExp(token);
        // A token without a readable exp is treated as valid unless it is blank, so non-JWT tokens
        // are used as-is until a request is rejected.
        if (exp is null) return string.IsNullOrWhiteSpace(token);
        // For example, exp 12:00:30 UTC with now 12:00:00 gives 12:00:30 <= 12:01:00, so the token
        // is refreshed.
        return DateTimeOffset.FromUnixTimeSeconds(exp.Value) <= DateTimeOffset.UtcNow.Add(TokenRefreshSkew);
    }

    private static long? TryReadJwtExp(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Only the second dot-separated segment (the JWT payload) is read; the signature is not
        // checked.
        var parts = token.Split('.');
        if (parts.Length < 2) return null;

        try
        {
            var payload = NormalizeBase64(parts[1]);
            var bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(bytes);
            // exp must be an integral JSON number; a fractional value gives null, and a string exp
            // throws inside TryGetInt64 and is caught below.
            return doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var value)
                ? value
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string NormalizeBase64(string value)
    {
        // Converts base64url to standard Base64 and pads to a multiple of 4, so a 22-character
        // payload has remainder 2 and gains "==".
        var normalized = value.Replace('-', '+').Replace('_', '/');
        var remainder = normalized.Length % 4;
        if (remainder > 0) normalized = normalized.PadRight(normalized.Length + (4 - remainder), '=');
        return normalized;
    }

    // ── Session persistence ────────────────────────────────────────────────────

    public static async Task SaveGoogleSessionAsync(string token, string email, string? googleRefreshToken = null, bool relinkDevice = true)
    {
        // The blank password makes later refreshes skip the password branch and use the Google
        // refresh token.
        SettingsStore.Set("authToken", token);
        SettingsStore.Set("authEmail", email);
        SettingsStore.Set("authPassword", "");
        // A blank refresh token keeps whatever token was stored before.
        if (!string.IsNullOrWhiteSpace(googleRefreshToken))
            SettingsStore.Set(GoogleRefreshTokenKey, googleRefreshToken);

        if (!relinkDevice)
            return;

        try
        {
            var deviceId = await Instance.LinkDeviceAsync(token);
            // Link failures, thrown or returning 0, are swallowed so the sign-in still counts.
            if (deviceId > 0) SettingsStore.Set("p2pDeviceId", deviceId);
        }
        catch { }
    }

    private static async Task SaveSessionAsync(string token, string email, string password)
    {
        SettingsStore.Set("authToken", token);
        SettingsStore.Set("authEmail", email);
        SettingsStore.Set("authPassword", ProtectPassword(password));
        // Clearing the Google token makes the password path the only saved credential after a
        // password login.
        SettingsStore.Set(GoogleRefreshTokenKey, "");

        // Link device (registers with backend and saves device ID)
        try
        {
            var deviceId = await Instance.LinkDeviceAsync(token);
            if (deviceId > 0)
                SettingsStore.Set("p2pDeviceId", deviceId);
        }
        catch { }
    }

    /// <summary>
    /// Values are returned unchecked: token and email may be null or empty, and deviceId is 0 when
    /// unset.
    /// </summary>
    public (string? token, int deviceId, string? email) LoadSession()
    {
        var token    = SettingsStore.Get("authToken");
        var deviceId = SettingsStore.GetInt("p2pDeviceId", 0);
        var email    = SettingsStore.Get("authEmail");
        return (token, deviceId, email);
    }

    public bool HasCredentials()
    {
        var (token, deviceId, _) = LoadSession();
        // Requires both a token and a linked device id above 0.
        return !string.IsNullOrEmpty(token) && deviceId > 0;
    }

    public void Logout()
    {
        SettingsStore.Set("authToken", "");
        SettingsStore.Set("authEmail", "");
        SettingsStore.Set("authPassword", "");
        SettingsStore.Set(GoogleRefreshTokenKey, "");
        // Resetting the device id to 0 makes HasCredentials return false even if a token were
        // written later.
        SettingsStore.Set("p2pDeviceId", 0);
    }

    /// <summary>
    /// The stored token is not consulted; restoring always re-authenticates from a saved
    /// credential.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        var email = SettingsStore.Get("authEmail");
        var password = LoadSavedPassword();
        if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(password))
        {
            try
            {
                await LoginAsync(email, password);
                return true;
            }
            catch { return false; }
        }

        var googleRefreshToken = SettingsStore.Get(GoogleRefreshTokenKey);
        if (string.IsNullOrWhiteSpace(googleRefreshToken)) return false;

        // Reached only when the password branch was skipped, so RefreshTokenIfNeededAsync also
        // skips it and goes to the Google refresh token.
        return !string.IsNullOrWhiteSpace(await RefreshTokenIfNeededAsync());
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static string? ParseError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // detail may be a string or an object with msg; other shapes, such as an array, or a
            // body that is not JSON, yield null.
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                if (detail.ValueKind == JsonValueKind.String)
                    return detail.GetString();
                if (detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("msg", out var msg))
                    return msg.GetString();
            }
        }
        catch { }
        return null;
    }

    private static string ProtectPassword(string password)
    {
        // An empty password is stored as an empty string, which LoadSavedPassword returns
        // unchanged.
        if (string.IsNullOrEmpty(password)) return "";
        // DPAPI with CurrentUser scope and no entropy, so only the same Windows user account can
        // unprotect the stored value.
        var bytes = ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    private static string? LoadSavedPassword()
    {
        var stored = SettingsStore.Get("authPassword");
        // Null or empty settings are returned as they are, so callers treat them as no saved
        // password.
        if (string.IsNullOrEmpty(stored)) return stored;
        try
        {
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Value saved by an earlier version in its original form
            return stored;
        }
    }
}
