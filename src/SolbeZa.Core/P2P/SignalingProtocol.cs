/*
 * Defines the JSON models for device linking, ICE server lookup and signaling messages, plus an
 * in-memory record of one peer connection. Incoming and outgoing signaling messages are separate
 * types: incoming names a source device and keeps the payload as raw JSON, while outgoing names a
 * target device and carries any payload object and a timestamp string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeZa.Core.P2P;

// --- HTTP response models ---

public class LinkDeviceResponse
{
    [JsonPropertyName("device_id")]
    public int DeviceId { get; set; }
}

public class IceServersResponse
{
    [JsonPropertyName("ice_servers")]
    public List<IceServerInfo> IceServers { get; set; } = new();

    [JsonPropertyName("expires_at")]
    public string ExpiresAt { get; set; } = "";

    [JsonPropertyName("ice_policy")]
    public string? IcePolicy { get; set; }

    [JsonPropertyName("transport_profile")]
    public string? TransportProfile { get; set; }

    public class IceServerInfo
    {
        /// <summary>
        /// A single string, not a list, so only one URL value is read per entry.
        /// </summary>
        [JsonPropertyName("urls")]
        public string Urls { get; set; } = "";

        [JsonPropertyName("username")]
        public string? Username { get; set; }

        [JsonPropertyName("credential")]
        public string? Credential { get; set; }
    }
}

// --- Signaling messages ---

public class SignalingIncoming
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("source_device_id")]
    public int? SourceDeviceId { get; set; }

    /// <summary>
    /// Left as an unparsed JsonElement so the payload can be read once Type is known; null when
    /// absent.
    /// </summary>
    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; set; }
}

public class SignalingOutgoing
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("target_device_id")]
    public int? TargetDeviceId { get; set; }

    /// <summary>
    /// Typed as object, so System.Text.Json serializes it using its runtime type.
    /// </summary>
    [JsonPropertyName("payload")]
    public object? Payload { get; set; }

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";
}

// --- P2PConnection model ---

public class P2PConnection
{
    public int DeviceId { get; set; }
    public byte[]? SessionKey { get; set; }
    public P2PSessionState State { get; set; }
    /// <summary>
    /// Starts at the object's creation time, in UTC.
    /// </summary>
    public DateTime LastActivity { get; set; } = DateTime.UtcNow;
    public string? DeviceName { get; set; }
    public string? DevicePlatform { get; set; }
    public P2PConnectionSubType SubType { get; set; }
    public SIPSorcery.Net.RTCPeerConnection? PeerConnection { get; set; }
    /// <summary>
    /// Concurrent so that several threads can add or read channels by name.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentDictionary<string, SIPSorcery.Net.RTCDataChannel> DataChannels { get; set; } = new();
    public int IceRestartAttempts { get; set; }
    public bool IceRestartInProgress { get; set; }
}
