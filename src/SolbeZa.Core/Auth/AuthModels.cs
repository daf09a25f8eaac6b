using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeZa.Core.Auth;

public enum AuthError
{
    InvalidResponse,
    ServerError,
    NetworkError
}

/// <summary>
/// Only access_token is read; System.Text.Json ignores any other fields in the login or register
/// reply.
/// </summary>
public class TokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";
}

public class LinkDeviceRequest
{
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("public_key")] public string PublicKey { get; set; } = "";
    [JsonPropertyName("device_model")] public string? DeviceModel { get; set; }
    [JsonPropertyName("os_version")] public string? OsVersion { get; set; }
    [JsonPropertyName("device_manufacturer")] public string? DeviceManufacturer { get; set; }
    [JsonPropertyName("region")] public string? Region { get; set; }
    [JsonPropertyName("language")] public string? Language { get; set; }
    /// <summary>
    /// Null unless a positive p2pDeviceId is already saved, so a first link sends no known device.
    /// </summary>
    [JsonPropertyName("known_device_id")] public int? KnownDeviceId { get; set; }
}
