/*
 * Coordinates encrypted peer-to-peer sessions between this device and mobile devices. A signaling
 * client handles presence and relays messages, and WebRTC peer connections carry the data. A
 * session moves Idle, KeyExchange, Negotiating, Connected: the initiator sends a signed ephemeral
 * public key, the responder derives a session key and answers with its own, and the initiator then
 * derives the same key and sends the WebRTC offer. Per-device state lives in a concurrent
 * connection map, beside pending key pairs and cancellable disconnect and reconnect timers touched
 * by signaling callbacks, WebRTC handlers and background tasks. EnableAsync must run before
 * connecting; DisableAsync tears everything down.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Text.Json;
using SolbeZa.Core.Auth;
using SolbeZa.Core.Util;
using SolbeZa.Core.WebSocket;
using SIPSorcery.Net;
using static SolbeZa.Core.P2P.P2PKeyManager;

namespace SolbeZa.Core.P2P;

public sealed class P2PSessionManager : INotifyPropertyChanged
{
    /// <summary>
    /// Single shared instance; the constructor is private, so every caller sees the same signaling
    /// client and connection map.
    /// </summary>
    public static readonly P2PSessionManager Instance = new();

    /// <summary>
    /// Its property changes, messages and presence events are wired up in the constructor and drive
    /// most of the session logic here.
    /// </summary>
    private readonly SignalingClient _signaling = new();
    /// <summary>
    /// One entry per remote device, created lazily by EnsureConnection (including through
    /// UpdateState) and removed by CloseConnection or DisableAsync; a missing entry reads as Idle.
    /// </summary>
    private readonly ConcurrentDictionary<int, P2PConnection> _connections = new();
    /// <summary>
    /// Holds this side's ephemeral key pair while an initiated key exchange waits for its response;
    /// whoever removes an entry disposes its ECDH instance.
    /// </summary>
    private readonly ConcurrentDictionary<int, P256.SessionKeyPair> _pendingKeys = new();
    /// <summary>
    /// At most one token source per device for the grace-period cleanup after a WebRTC disconnect;
    /// cancelling removes and disposes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _disconnectTimers = new();
    /// <summary>
    /// At most one token source per device for a pending auto-reconnect; ConnectToAsync, incoming
    /// key exchanges and a successful connection cancel it.
    /// </summary>
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _reconnectTimers = new();
    /// <summary>
    /// This device's own id, set by EnableAsync; it is excluded from eligibility and from
    /// auto-reconnect.
    /// </summary>
    private int _deviceId;
    private string _token = "";
    private bool _isEnabled;
    private SignalingState _signalingState = SignalingState.Disconnected;
    /// <summary>
    /// ICE server list fetched from the backend and reused across peer connections until shortly
    /// before _iceServersExpireAt; DisableAsync resets all three cache fields.
    /// </summary>
    private List<RTCIceServer> _cachedIceServers = new();
    private string? _cachedIcePolicy;
    /// <summary>
    /// Starts at MinValue so the cache check fails and the first connection fetches from the
    /// backend.
    /// </summary>
    private DateTime _iceServersExpireAt = DateTime.MinValue;

    /// <summary>
    /// Matched after NormalizePlatform; signaling from a device on one of these platforms is
    /// refused and any existing connection to it is closed.
    /// </summary>
    private static readonly HashSet<string> DesktopPlatforms = new(StringComparer.OrdinalIgnoreCase)
    {
        "windows",
        "macos",
        "linux",
    };

    /// <summary>
    /// Only devices reporting one of these platforms are eligible; a device with no or an
    /// unrecognised platform is neither mobile nor desktop, so it is not connected to, but its
    /// signaling is not rejected either.
    /// </summary>
    private static readonly HashSet<string> MobilePlatforms = new(StringComparer.OrdinalIgnoreCase)
    {
        "android",
        "ios",
    };

    public bool IsEnabled
    {
        get => _isEnabled;
        private set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
    }

    public SignalingState SignalingState
    {
        get => _signalingState;
        private set { _signalingState = value; OnPropertyChanged(nameof(SignalingState)); }
    }

    /// <summary>
    /// Recomputed on each read from the signaling client's set, keeping only eligible devices, so
    /// devices without a known mobile platform never appear here.
    /// </summary>
    public IReadOnlySet<int> OnlineDevices => _signaling.OnlineDevices
        .Where(IsRemoteDeviceEligible)
        .ToHashSet();
    public IReadOnlyDictionary<int, string> DeviceNames => _signaling.DeviceNames;
    public IReadOnlyDictionary<int, string> DevicePlatforms => _signaling.DevicePlatforms;
    public IReadOnlyDictionary<int, P2PConnection> Connections => _connections;

    /// <summary>
    /// Position in this array is the negotiated stream id of each channel, so reordering or
    /// inserting labels changes which id a label maps to.
    /// </summary>
    private static readonly string[] ChannelLabels = ["main", "sync", "photos", "files"];
    /// <summary>
    /// How long a WebRTC disconnected state may last before the connection is closed and a
    /// reconnect scheduled.
    /// </summary>
    private static readonly TimeSpan DisconnectGracePeriod = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Default reconnect delay, used after a grace-period close or a closed peer connection.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Longer delay used after a failed connection whose ICE restart was refused or threw.
    /// </summary>
    private static readonly TimeSpan FailedReconnectDelay = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Cached ICE servers are treated as expired this long before the backend's expiry; with an
    /// expiry ten minutes out, the cache is reused for eight and a half minutes.
    /// </summary>
    private static readonly TimeSpan IceServerRefreshLeadTime = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Payloads up to 49,152 bytes go out as one encrypted message; anything larger is chunked by
    /// SendData.
    /// </summary>
    private const int ChunkSize = 48 * 1024;
    /// <summary>
    /// With a value of 1, a connection gets one ICE restart; the counter resets only when the peer
    /// connection reaches connected.
    /// </summary>
    private const int MaxIceRestartAttempts = 1;
    private enum IceCandidateType { Unknown, Host, Srflx, Relay }

    /// <summary>Data received from a remote peer: (deviceId, channel, plaintext)</summary>
    public Action<int, string, byte[]>? OnDataReceived;

    /// <summary>Connection state changed: (deviceId, state)</summary>
    public Action<int, P2PSessionState>? OnConnectionStateChanged;

    /// <summary>Data channel opened: (deviceId, channelLabel)</summary>
    public Action<int, string>? OnDataChannelOpened;

    /// <summary>
    /// Translates signaling client events into this manager's property notifications and session
    /// actions.
    /// </summary>
    private P2PSessionManager()
    {
        _signaling.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SignalingClient.State))
            {
                // Mirrors the client's state so bindings and ShouldAutoReconnect read the same
                // value; OnlineDevices is re-raised as well, since the online set is read from the
                // client.
                SignalingState = _signaling.State;
                Log($"Signaling state changed to {SignalingState}");
                OnPropertyChanged(nameof(OnlineDevices));
            }

            if (e.PropertyName == nameof(SignalingClient.OnlineDevices))
                OnPropertyChanged(nameof(OnlineDevices));
            if (e.PropertyName == nameof(SignalingClient.DeviceNames))
                OnPropertyChanged(nameof(DeviceNames));
            // Platform info can arrive after a connection exists, so connections to devices now
            // known as desktop are closed before listeners are told.
            if (e.PropertyName == nameof(SignalingClient.DevicePlatforms))
            {
                DisconnectIneligibleConnections();
                OnPropertyChanged(nameof(DevicePlatforms));
                OnPropertyChanged(nameof(OnlineDevices));
            }
        };

        _signaling.OnMessage += HandleSignalingMessage;
        _signaling.OnDevicePresence += (id, online) =>
        {
            OnPropertyChanged(nameof(OnlineDevices));

            // Only sessions still being set up are reset when the peer goes offline; a Connected
            // session is left for the WebRTC state handlers and the disconnect grace timer to
            // resolve.
            if (!online)
            {
                var state = GetConnectionState(id);
                if (state is P2PSessionState.KeyExchange or P2PSessionState.Negotiating)
                {
                    Log($"Resetting in-flight session for device {id} after offline presence in state {state}");
                    CloseConnection(id, scheduleReconnect: false);
                }
                return;
            }

            // Auto-connects 500 ms after the peer comes online, off the event thread; a failure
            // such as the device no longer being eligible is only logged.
            if (online && IsEnabled && IsRemoteDeviceEligible(id))
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500);
                    try { await ConnectToAsync(id); }
                    catch (Exception ex) { Log($"Auto-connect to {id} failed: {ex.Message}"); }
                });
        };
    }

    // --- Lifecycle ---

    public async Task EnableAsync(int deviceId, string token)
    {
        // The token is stored before signing-key registration so a refreshed token can replace it;
        // a failed registration is retried once with a refreshed token, and if that also fails or
        // no token comes back, enabling continues anyway.
        _deviceId = deviceId;
        _token = token;
        Log($"Enable requested for device {_deviceId}");

        // Register current Ed25519 public key with backend (idempotent, always refresh on startup)
        try
        {
            await AuthService.Instance.RegisterSigningKeyAsync(deviceId, token);
        }
        catch (Exception ex)
        {
            Log("RegisterSigningKey failed, attempting token refresh: " + ex.Message);

            var refreshed = await AuthService.Instance.RefreshTokenIfNeededAsync();
            if (refreshed != null)
            {
                _token = refreshed;
                try
                {
                    await AuthService.Instance.RegisterSigningKeyAsync(deviceId, refreshed);
                }
                catch (Exception retryEx)
                {
                    Log("RegisterSigningKey failed after token refresh: " + retryEx.Message);
                }
            }
        }

        // Set before signaling connects so that presence events arriving right away pass the
        // IsEnabled check for auto-connect.
        IsEnabled = true;
        Log($"P2P enabled");
        _signaling.ConnectAsync(deviceId, _token);

        // The display-name update runs in the background and uses _token as it stands after any
        // refresh; its failure does not affect P2P.
        _ = Task.Run(async () =>
        {
            try
            {
                var meta = DeviceMetadataProvider.GetCurrent();
                await AuthService.Instance.UpdateDeviceDisplayNameAsync(deviceId, _token, meta.DeviceName);
            }
            catch (Exception ex) { Log("UpdateDeviceDisplayName failed: " + ex.Message); }
        });

        // Persists the enabled flag in settings; DisableAsync writes the opposite value.
        SettingsStore.Set("p2pEnabled", "true");
    }

    public async Task DisableAsync()
    {
        Log("Disable requested");
        await _signaling.DisconnectAsync();
        // Timers are cancelled before connections close so no pending reconnect or grace-period
        // close runs against a connection being torn down; each close passes scheduleReconnect
        // false.
        CancelAllDisconnectTimers();
        CancelAllReconnectTimers();
        foreach (var deviceId in _connections.Keys.ToList())
            CloseConnection(deviceId, scheduleReconnect: false);
        // CloseConnection already removes entries; the Clear also drops any entry added meanwhile,
        // for example by a state update from another thread.
        _connections.Clear();
        // Dropping the ICE cache means the next enable fetches servers again.
        _cachedIceServers = new();
        _cachedIcePolicy = null;
        _iceServersExpireAt = DateTime.MinValue;
        IsEnabled = false;
        SettingsStore.Set("p2pEnabled", "false");
    }

    public async Task ConnectToAsync(int targetDeviceId)
    {
        // Throws rather than returning when disabled or when the target is not an eligible mobile
        // device, so callers such as the auto-connect tasks log the reason.
        if (!IsEnabled) throw new InvalidOperationException("P2P not enabled");
        if (!IsRemoteDeviceEligible(targetDeviceId))
            throw new InvalidOperationException("Desktop P2P is allowed only with mobile devices.");

        var state = GetConnectionState(targetDeviceId);
        // An in-flight or established session is left alone; Idle, Disconnected and any other
        // state start a fresh key exchange.
        if (state is P2PSessionState.Connected or P2PSessionState.Negotiating or P2PSessionState.KeyExchange)
        {
            Log($"ConnectTo skipped for target={targetDeviceId}, currentState={state}");
            return;
        }

        // A new attempt supersedes pending timers so a grace-period close or a scheduled reconnect
        // cannot interfere with it.
        CancelDisconnectTimer(targetDeviceId);
        CancelReconnectTimer(targetDeviceId);
        Log($"ConnectTo requested for target={targetDeviceId}");

        // A fresh ECDH key pair per attempt; a key left from an earlier unanswered attempt is
        // disposed before being replaced, so only the newest attempt's response can derive a key.
        var keyPair = P2PKeyManager.GenerateSessionKeyPair();
        if (_pendingKeys.TryRemove(targetDeviceId, out var stalePair))
            stalePair.Ecdh.Dispose();
        _pendingKeys[targetDeviceId] = new P256.SessionKeyPair(keyPair.Ecdh, keyPair.PublicKeyDer, keyPair.PublicKeyHex);

        // The DER public key is signed through P2PKeyManager.Instance and both key and signature
        // travel as lowercase hex; the state is set to KeyExchange first so GetConnectionState
        // reports the attempt as in flight.
        var signature = P2PKeyManager.Instance.Sign(keyPair.PublicKeyDer);
        UpdateState(targetDeviceId, P2PSessionState.KeyExchange);
        _signaling.SendKeyExchange(targetDeviceId, keyPair.PublicKeyHex,
            Convert.ToHexString(signature).ToLowerInvariant());
        Log($"KeyExchange sent to target={targetDeviceId}");
    }

    /// <summary>
    /// Cancels any pending reconnect, tells the peer, and closes without scheduling a new one, so
    /// the session stays down until ConnectToAsync or a new incoming key exchange.
    /// </summary>
    public void DisconnectFrom(int deviceId)
    {
        CancelReconnectTimer(deviceId);
        _signaling.Send("disconnect", deviceId);
        CloseConnection(deviceId, scheduleReconnect: false);
    }

    public P2PSessionState GetConnectionState(int deviceId)
    {
        return _connections.TryGetValue(deviceId, out var conn) ? conn.State : P2PSessionState.Idle;
    }

    /// <summary>
    /// Enumeration is retried up to three times if it throws InvalidOperationException, as .NET
    /// collections do when modified mid-enumeration; after three failures an empty list is returned
    /// instead of throwing.
    /// </summary>
    public IReadOnlyList<int> GetOnlineDeviceIdsSnapshot()
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                return _signaling.OnlineDevices
                    .Where(IsRemoteDeviceEligible)
                    .ToList();
            }
            catch (InvalidOperationException ex)
            {
                Log($"OnlineDevices snapshot retry {attempt + 1}: {ex.Message}");
            }
        }

        return Array.Empty<int>();
    }

    /// <summary>
    /// Same retry pattern as the online snapshot; the result is a copy, so later changes to the map
    /// do not affect it.
    /// </summary>
    public IReadOnlyList<P2PConnection> GetConnectionsSnapshot()
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                return _connections.Values
                    .Where(c => c is not null)
                    .ToList();
            }
            catch (InvalidOperationException ex)
            {
                Log($"Connections snapshot retry {attempt + 1}: {ex.Message}");
            }
        }

        return Array.Empty<P2PConnection>();
    }

    /// <summary>Returns "P2P direct", "P2P relay", or "None" for a device.</summary>
    public string GetConnectionType(int deviceId)
    {
        // Any subtype other than Direct or Relay, such as one not yet set by a local candidate,
        // yields plain "P2P".
        if (!_connections.TryGetValue(deviceId, out var conn))
            return "None";
        return conn.SubType switch
        {
            P2PConnectionSubType.Direct => "P2P direct",
            P2PConnectionSubType.Relay => "P2P relay",
            _ => "P2P",
        };
    }

    // --- Signaling Handling ---

    private void HandleSignalingMessage(SignalingIncoming msg)
    {
        // Messages lacking a type or a source device are dropped; unknown types fall through the
        // switch and are ignored.
        if (msg.Type == null || msg.SourceDeviceId == null) return;
        var from = msg.SourceDeviceId.Value;

        // Anything except a disconnect from a device known as desktop is refused and answered with
        // a disconnect; devices with no known platform pass this check.
        if (msg.Type != "disconnect" && IsKnownDesktopDevice(from))
        {
            Log($"Rejected signaling {msg.Type} from ineligible desktop device {from}");
            _signaling.Send("disconnect", from);
            CloseConnection(from, scheduleReconnect: false);
            return;
        }

        switch (msg.Type)
        {
            case "error":
                HandleSignalingError(msg.Payload);
                break;
            case "key_exchange":
                // An incoming key exchange or response supersedes a scheduled reconnect to the
                // same device.
                CancelReconnectTimer(from);
                Log($"KeyExchange received from {from}");
                HandleKeyExchange(from, msg.Payload);
                break;
            case "key_exchange_response":
                CancelReconnectTimer(from);
                Log($"KeyExchangeResponse received from {from}");
                HandleKeyExchangeResponse(from, msg.Payload);
                break;
            case "offer":
                Log($"Offer received from {from}");
                HandleOffer(from, msg.Payload);
                break;
            case "answer":
                Log($"Answer received from {from}");
                HandleAnswer(from, msg.Payload);
                break;
            case "ice_candidate":
                Log($"IceCandidate received from {from}");
                HandleIceCandidate(from, msg.Payload);
                break;
            case "disconnect":
                Log($"Disconnect received from {from}");
                CloseConnection(from, scheduleReconnect: false);
                break;
        }
    }

    private void HandleSignalingError(JsonElement? payload)
    {
        // Only TARGET_OFFLINE errors are acted on; other codes, or a payload without a code, are
        // ignored.
        if (payload == null) return;
        if (!payload.Value.TryGetProperty("code", out var code)) return;
        if (!string.Equals(code.GetString(), "TARGET_OFFLINE", StringComparison.OrdinalIgnoreCase))
            return;

        var targetDeviceId = TryResolveTargetOfflineDeviceId(payload.Value);
        if (targetDeviceId == null) return;

        var state = GetConnectionState(targetDeviceId.Value);
        // As with offline presence, only in-flight sessions are reset, and no reconnect is
        // scheduled.
        if (state is P2PSessionState.KeyExchange or P2PSessionState.Negotiating)
        {
            Log($"Resetting in-flight session for device {targetDeviceId.Value} after signaling error TARGET_OFFLINE in state {state}");
            CloseConnection(targetDeviceId.Value, scheduleReconnect: false);
        }
    }

    /// <summary>
    /// Resolves which device an offline error refers to, trying three sources in order and
    /// returning null when none is conclusive.
    /// </summary>
    private int? TryResolveTargetOfflineDeviceId(JsonElement payload)
    {
        // An explicit numeric target_device_id wins; a string value in that field is not accepted
        // here.
        if (payload.TryGetProperty("target_device_id", out var targetProp) &&
            targetProp.ValueKind == JsonValueKind.Number)
        {
            return targetProp.GetInt32();
        }

        if (payload.TryGetProperty("message", out var message))
        {
            var text = message.GetString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Every digit in the text is joined in order, so "device 42 is offline" gives 42;
                // text with no digits or too many to fit an int fails TryParse and falls through.
                var digits = new string(text.Where(char.IsDigit).ToArray());
                if (int.TryParse(digits, out var parsedId))
                    return parsedId;
            }
        }

        // As a last resort the error is attributed to the only in-flight session; Take(2) is
        // enough to tell one from several, and with zero, two or more the result is null.
        var pendingTargets = _connections
            .Where(entry => entry.Value.State is P2PSessionState.KeyExchange or P2PSessionState.Negotiating)
            .Select(entry => entry.Key)
            .Take(2)
            .ToArray();

        return pendingTargets.Length == 1 ? pendingTargets[0] : null;
    }

    private void HandleKeyExchange(int from, JsonElement? payload)
    {
        // Responder side: a payload without session_public_key is dropped before any state
        // changes.
        if (payload == null) return;
        if (!payload.Value.TryGetProperty("session_public_key", out var pubKeyProp)) return;
        var remotePubKeyHex = pubKeyProp.GetString() ?? "";

        // An incoming exchange takes priority: a session already in progress or connected,
        // including one this side just initiated, is closed without reconnect and rebuilt as
        // responder.
        var existingState = GetConnectionState(from);
        if (existingState is P2PSessionState.KeyExchange or P2PSessionState.Negotiating or P2PSessionState.Connected)
        {
            Log($"Restarting session for {from} due to incoming key exchange, currentState={existingState}");
            CloseConnection(from, scheduleReconnect: false);
        }

        if (payload.Value.TryGetProperty("signature", out var sigProp))
        {
            _ = Convert.FromHexString(sigProp.GetString() ?? "");
            _ = Convert.FromHexString(remotePubKeyHex);
        }

        // Generate OUR key (fresh ephemeral)
        var ourKeys = P2PKeyManager.GenerateSessionKeyPair();
        // The remote key arrives as hex of its DER encoding; the shared key is derived with a
        // fresh local key pair whose ECDH object is disposed right after, since only its public
        // bytes are needed later.
        var remotePubKeyDer = Convert.FromHexString(remotePubKeyHex);
        var sessionKey = DeriveSessionKey(ourKeys.Ecdh, remotePubKeyDer);
        ourKeys.Ecdh.Dispose();

        // The entry may just have been removed by CloseConnection above, so a new one is created
        // and the key stored before the state update announces it.
        var conn = EnsureConnection(from);
        conn.SessionKey = sessionKey;
        UpdateState(from, P2PSessionState.KeyExchange);

        // Send our signed public key
        var signature = P2PKeyManager.Instance.Sign(ourKeys.PublicKeyDer);
        // The response carries this side's public key so the initiator can derive the same session
        // key.
        _signaling.Send("key_exchange_response", from, new
        {
            session_public_key = ourKeys.PublicKeyHex,
            signature = Convert.ToHexString(signature).ToLowerInvariant(),
        });
        Log($"KeyExchangeResponse sent to {from}");

        // Peer initiated → we set up WebRTC as responder
        _ = CreatePeerConnectionAsync(from, isInitiator: false);
    }

    private void HandleKeyExchangeResponse(int from, JsonElement? payload)
    {
        // Initiator side; a response is ignored unless a pending key pair exists for that sender,
        // as left by ConnectToAsync and not yet consumed or replaced.
        if (payload == null) return;
        if (!payload.Value.TryGetProperty("session_public_key", out var pubKeyProp)) return;
        var remotePubKeyHex = pubKeyProp.GetString() ?? "";

        // Derive shared secret using OUR pending key + remote's
        if (!_pendingKeys.TryGetValue(from, out var pendingKeyPair) || pendingKeyPair == null) return;
        // The pending pair is consumed, removed and its ECDH disposed once the key is derived, so
        // a duplicate response for the same attempt is ignored.
        var remotePubKeyDer = Convert.FromHexString(remotePubKeyHex);
        var sessionKey = DeriveSessionKey(pendingKeyPair.Ecdh, remotePubKeyDer);
        _pendingKeys.TryRemove(from, out _);
        pendingKeyPair.Ecdh.Dispose();

        // The state stays as ConnectToAsync left it; CreatePeerConnectionAsync moves it to
        // Negotiating before sending the offer.
        var conn = EnsureConnection(from);
        conn.SessionKey = sessionKey;
        Log($"Session key established for {from} from key exchange response");

        // Peer sent response → we initiate WebRTC as initiator
        _ = CreatePeerConnectionAsync(from, isInitiator: true);
    }

    // --- WebRTC ---

    private async Task CreatePeerConnectionAsync(int targetId, bool isInitiator)
    {
        // Builds a new peer connection for a device whose session key is already set; isInitiator
        // decides whether this side creates the offer or waits for one in HandleOffer.
        UpdateState(targetId, P2PSessionState.Negotiating);
        Log($"Creating peer connection for {targetId}, initiator={isInitiator}");

        // ICE Deduplicieren: Neue Peer-Connection = alle Kandidaten müssen neu gesendet werden.
        _signaling.ResetIceDedupForDevice(targetId, "starting new peer connection");

        // Fetch ICE servers from backend
        var iceServers = new List<RTCIceServer>
        {
            new() { urls = "stun:stun.l.google.com:19302" },
            new() { urls = "stun:stun1.l.google.com:19302" },
        };
        // The two public STUN servers above are the fallback, kept if the cache is stale and the
        // fetch fails or returns null.
        string? icePolicy = null;
        try
        {
            // Cache reuse requires a non-empty list and the current time before the expiry minus
            // the lead time.
            if (_cachedIceServers.Count > 0 && DateTime.UtcNow < (_iceServersExpireAt - IceServerRefreshLeadTime))
            {
                iceServers = _cachedIceServers;
                icePolicy = _cachedIcePolicy;
                Log($"Using cached ICE servers ({iceServers.Count}) for {targetId}, policy={icePolicy ?? "none"}");
            }
            else
            {
                var iceResponse = await AuthService.Instance.GetIceServersAsync(_token);
                if (iceResponse != null)
                {
                    // A successful response replaces the fallback entirely, and the new list
                    // itself becomes the cache, shared by later configurations.
                    iceServers.Clear();
                    foreach (var srv in iceResponse.IceServers)
                    {
                        var server = new RTCIceServer { urls = srv.Urls };
                        if (srv.Username != null) server.username = srv.Username;
                        if (srv.Credential != null) server.credential = srv.Credential;
                        iceServers.Add(server);
                    }
                    icePolicy = iceResponse.IcePolicy;
                    _cachedIceServers = iceServers;
                    _cachedIcePolicy = icePolicy;
                    // Expiry is parsed as round-trip text; if it does not parse, the old expiry
                    // stays, so with the initial MinValue the cache is never reused and every
                    // connection fetches again.
                    if (DateTime.TryParse(iceResponse.ExpiresAt, null, DateTimeStyles.RoundtripKind, out var expiresAt))
                    {
                        _iceServersExpireAt = expiresAt.ToUniversalTime();
                    }
                    Log($"Loaded {iceServers.Count} ICE servers from backend for {targetId}, policy={icePolicy ?? "none"}, expires={iceResponse.ExpiresAt}");
                    Log($"ICE servers detail for {targetId}: {string.Join(" | ", iceServers.Select(DescribeIceServer))}");
                }
            }
        }
        catch (Exception ex)
        {
            // Any fetch error leaves the fallback STUN list and no policy, so the connection still
            // proceeds.
            Log($"ICE server fetch failed for {targetId}: {ex.Message}");
        }

        var config = new RTCConfiguration
        {
            iceServers = iceServers,
        };

        // Backend policy relay_only restricts ICE to relay candidates; any other or missing policy
        // uses the library default.
        if (string.Equals(icePolicy, "relay_only", StringComparison.OrdinalIgnoreCase))
        {
            config.iceTransportPolicy = RTCIceTransportPolicy.relay;
        }

        // When a local IP is known and parses, ICE is bound to that address.
        var localIp = WebSocketServerManager.GetLocalIPAddress();
        if (localIp != null && IPAddress.TryParse(localIp, out var bindAddress))
        {
            config.X_BindAddress = bindAddress;
            Log($"ICE bind address for {targetId}: {localIp}");
        }
        var pc = new RTCPeerConnection(config);

        // The new connection is installed before the old one is closed, so close events raised by
        // the old one fail IsCurrentPeerConnection and are ignored instead of tearing down the new
        // session.
        var conn = EnsureConnection(targetId);
        var oldPc = conn.PeerConnection;
        conn.PeerConnection = pc;
        conn.DataChannels.Clear();

        try { oldPc?.close(); }
        catch (Exception ex) { Log($"Failed to close previous peer connection for {targetId}: {ex.Message}"); }

        // Wire delegates — onopen/onmessage are on RTCDataChannel, not RTCPeerConnection
        // Both sides create the same 4 channels — order matches
        for (ushort idx = 0; idx < ChannelLabels.Length; idx++)
        {
            // Channels are pre-negotiated with fixed ids rather than announced in-band, so both
            // peers must create the same labels at the same ids; only photos is unordered.
            var label = ChannelLabels[idx];
            var dc = await pc.createDataChannel(label, new RTCDataChannelInit
            {
                ordered = label != "photos", // photos = unordered chunks for throughput
                negotiated = true,
                id = idx
            });
            WireDataChannel(dc, targetId, label);
            conn.DataChannels[label] = dc;
        }


        // Each handler first checks that pc is still the device's current connection, so late
        // events from a replaced or closed connection are dropped.
        pc.onicecandidate += (candidate) =>
        {
            if (!IsCurrentPeerConnection(targetId, pc))
                return;

            if (candidate != null)
            {
                Log($"Local ICE candidate for {targetId}: {DescribeIceCandidate(candidate.candidate, candidate.sdpMid, candidate.sdpMLineIndex)}");
                Log($"Local ICE candidate raw for {targetId}: [{candidate.candidate}]");
                if (_connections.TryGetValue(targetId, out var c))
                {
                    // Subtype is inferred from local candidates only: a relay candidate marks the
                    // connection Relay for good, while host or srflx set Direct only if it is not
                    // already Relay.
                    var type = ExtractIceCandidateType(candidate.candidate);
                    if (type == IceCandidateType.Relay)
                        c.SubType = P2PConnectionSubType.Relay;
                    else if (type == IceCandidateType.Host || type == IceCandidateType.Srflx)
                        if (c.SubType != P2PConnectionSubType.Relay)
                            c.SubType = P2PConnectionSubType.Direct;
                }
                // A missing sdpMid is sent as "0"; a null candidate marks the end of gathering and
                // is not forwarded.
                _signaling.SendIceCandidate(targetId, candidate.candidate,
                    candidate.sdpMid ?? "0", candidate.sdpMLineIndex);
            }
            else
            {
                Log($"Local ICE candidate gathering completed for {targetId}");
            }
        };

        pc.onsignalingstatechange += () =>
        {
            if (!IsCurrentPeerConnection(targetId, pc))
                return;
            Log($"Signaling state changed for {targetId}");
        };
        pc.onicegatheringstatechange += (state) =>
        {
            if (!IsCurrentPeerConnection(targetId, pc))
                return;
            Log($"ICE gathering state {targetId}: {state}");
        };

        pc.oniceconnectionstatechange += (state) =>
        {
            if (!IsCurrentPeerConnection(targetId, pc))
                return;

            Log($"ICE connection state {targetId}: {state}");
        };

        pc.onconnectionstatechange += (state) =>
        {
            if (!IsCurrentPeerConnection(targetId, pc))
            {
                Log($"Ignoring state {state} from stale peer connection for {targetId}");
                return;
            }

            Log($"PC state {targetId}: {state}");
            switch (state)
            {
                // Reaching connected refills the ICE restart budget and clears any timers, so a
                // later failure can try one restart again.
                case RTCPeerConnectionState.connected:
                    conn.IceRestartInProgress = false;
                    conn.IceRestartAttempts = 0;
                    CancelDisconnectTimer(targetId);
                    CancelReconnectTimer(targetId);
                    UpdateState(targetId, P2PSessionState.Connected);
                    break;
                // A failure first tries an ICE restart; only when that is refused is the
                // connection closed with the longer reconnect delay.
                case RTCPeerConnectionState.failed:
                    if (!TryRestartIce(targetId, pc))
                        CloseConnection(targetId, scheduleReconnect: true, reconnectDelay: FailedReconnectDelay);
                    break;
                // A disconnected state can recover by itself, so the connection is kept for the
                // grace period and closed only if it has not returned to Connected by then.
                case RTCPeerConnectionState.disconnected:
                    UpdateState(targetId, P2PSessionState.Disconnected);
                    ScheduleDisconnectTimer(targetId);
                    break;
                // A closed peer connection is removed and reconnected after the default delay.
                case RTCPeerConnectionState.closed:
                    CloseConnection(targetId);
                    break;
            }
        };

        // Only the initiator offers; the responder answers in HandleOffer.
        if (isInitiator)
        {
            var offer = pc.createOffer();
            await pc.setLocalDescription(offer);
            _signaling.SendOffer(targetId, offer.sdp);
            Log($"Offer sent to {targetId}");
        }
    }

    private void HandleOffer(int from, JsonElement? payload)
    {
        if (payload == null) return;
        if (!payload.Value.TryGetProperty("sdp", out var sdpProp)) return;
        var sdp = sdpProp.GetString() ?? "";

        // ConnectTo might not have created PC yet - retry after short delay
        if (!_connections.TryGetValue(from, out var conn) || conn.PeerConnection == null)
        {
            // When the offer races ahead of peer connection creation while the session is
            // Negotiating, it is retried every 100 ms; with no entry, conn is null, the comparison
            // is true and the offer is dropped.
            if (conn?.State != P2PSessionState.Negotiating) return; // no peer connection is being created
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                HandleOffer(from, payload);
            });
            return;
        }

        // A further offer on an existing connection, such as an ICE restart from the peer, resets
        // candidate dedup so local candidates are sent again.
        var pc = conn.PeerConnection;
        _signaling.ResetIceDedupForDevice(from, "incoming renegotiation offer");
        pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp });
        Log($"Remote offer applied for {from}, sdpLength={sdp.Length}");

        // An empty string is sent if the library produces an answer without SDP.
        var answer = pc.createAnswer();
        pc.setLocalDescription(answer);
        Log($"Local answer created for {from}, sdpLength={answer.sdp?.Length ?? 0}");
        _signaling.SendAnswer(from, answer.sdp ?? string.Empty);
        Log($"Answer sent to {from}");
    }

    private void HandleAnswer(int from, JsonElement? payload)
    {
        if (payload == null) return;
        if (!payload.Value.TryGetProperty("sdp", out var sdpProp)) return;
        var sdp = sdpProp.GetString() ?? "";

        // An answer for a device with no peer connection is dropped; applying one also ends any
        // ICE restart in progress, as it completes that restart's offer and answer.
        if (_connections.TryGetValue(from, out var conn) && conn.PeerConnection != null)
        {
            conn.PeerConnection.setRemoteDescription(new RTCSessionDescriptionInit
            {
                type = RTCSdpType.answer, sdp = sdp
            });
            conn.IceRestartInProgress = false;
            Log($"Remote answer applied for {from}, sdpLength={sdp.Length}");
        }
    }

    /// <summary>
    /// Returns true when a restart is running or has just been started, telling the failed-state
    /// handler not to close; false sends it straight to close-and-reconnect.
    /// </summary>
    private bool TryRestartIce(int deviceId, RTCPeerConnection peerConnection)
    {
        // A failure event from a peer connection that has since been replaced is not restarted.
        if (!_connections.TryGetValue(deviceId, out var conn) || conn.PeerConnection != peerConnection)
            return false;

        if (conn.IceRestartInProgress)
        {
            Log($"ICE restart already in progress for {deviceId}, waiting for result");
            return true;
        }

        if (conn.IceRestartAttempts >= MaxIceRestartAttempts)
        {
            Log($"ICE restart budget exhausted for {deviceId}");
            return false;
        }

        // Counter and flag are set and the state returns to Negotiating before the offer is built,
        // so a second failure event waits instead of starting another restart.
        conn.IceRestartAttempts++;
        conn.IceRestartInProgress = true;
        UpdateState(deviceId, P2PSessionState.Negotiating);
        Log($"Attempting ICE restart for {deviceId} (attempt {conn.IceRestartAttempts}/{MaxIceRestartAttempts})");

        _signaling.ResetIceDedupForDevice(deviceId, "starting ICE restart");

        // The restart offer is built on a background task and skipped if the connection was
        // replaced meanwhile; if anything throws, the flag is cleared for that same connection and
        // the session closes with the failed-state reconnect delay.
        _ = Task.Run(() =>
        {
            try
            {
                if (!IsCurrentPeerConnection(deviceId, peerConnection))
                    return;

                peerConnection.restartIce();
                var offer = peerConnection.createOffer(null);
                peerConnection.setLocalDescription(offer);
                _signaling.SendOffer(deviceId, offer.sdp);
                Log($"ICE restart offer sent to {deviceId}");
            }
            catch (Exception ex)
            {
                if (_connections.TryGetValue(deviceId, out var current) && current.PeerConnection == peerConnection)
                    current.IceRestartInProgress = false;
                Log($"ICE restart failed for {deviceId}: {ex.Message}");
                CloseConnection(deviceId, scheduleReconnect: true, reconnectDelay: FailedReconnectDelay);
            }
        });

        return true;
    }

    private void HandleIceCandidate(int from, JsonElement? payload)
    {
        if (payload == null) return;
        if (!payload.Value.TryGetProperty("candidate", out var candidateProp)) return;
        var candidate = candidateProp.GetString() ?? "";

        // Both camelCase and snake_case field names are accepted for the mid and line index; a
        // missing line index is applied as 0.
        string? sdpMid = null;
        int? sdpMLineIndex = null;
        if (payload.Value.TryGetProperty("sdpMid", out var midProp) ||
            payload.Value.TryGetProperty("sdp_mid", out midProp))
            sdpMid = midProp.GetString();
        if (payload.Value.TryGetProperty("sdpMLineIndex", out var mlineProp) ||
            payload.Value.TryGetProperty("sdp_mline_index", out mlineProp))
            sdpMLineIndex = mlineProp.GetInt32();

        // Candidates for a device with no peer connection yet are dropped rather than queued; a
        // candidate the library rejects is only logged.
        if (_connections.TryGetValue(from, out var conn) && conn.PeerConnection != null)
        {
            try
            {
                Log($"Applying remote ICE candidate for {from}: {DescribeIceCandidate(candidate, sdpMid, sdpMLineIndex)}");
                Log($"Remote ICE candidate raw for {from}: [{candidate}]");
                conn.PeerConnection.addIceCandidate(new RTCIceCandidateInit
                {
                    candidate = candidate,
                    sdpMid = sdpMid,
                    sdpMLineIndex = (ushort)(sdpMLineIndex ?? 0),
                });
                Log($"Remote ICE candidate applied for {from}");
            }
            catch (Exception ex)
            {
                Log($"Failed to apply remote ICE candidate for {from}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Reads the word after " typ " in an SDP candidate line, so "candidate:1 1 udp ... typ srflx
    /// raddr ..." yields Srflx; no marker, blank input or an unlisted type yields Unknown.
    /// </summary>
    private static IceCandidateType ExtractIceCandidateType(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return IceCandidateType.Unknown;

        var marker = " typ ";
        var markerIndex = candidate.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
            return IceCandidateType.Unknown;

        var startIndex = markerIndex + marker.Length;
        // With no following space, the type runs to the end of the string.
        var endIndex = candidate.IndexOf(' ', startIndex);
        var type = (endIndex > startIndex ? candidate[startIndex..endIndex] : candidate[startIndex..]).ToLowerInvariant();

        return type switch
        {
            "host" => IceCandidateType.Host,
            "srflx" => IceCandidateType.Srflx,
            "relay" => IceCandidateType.Relay,
            _ => IceCandidateType.Unknown,
        };
    }

    /// <summary>
    /// Same parsing as ExtractIceCandidateType but keeps the raw type text for logging and reports
    /// "&lt;null&gt;" for a missing mid or line index.
    /// </summary>
    private static string DescribeIceCandidate(string? candidate, string? sdpMid, int? sdpMLineIndex)
    {
        var type = "unknown";
        if (!string.IsNullOrWhiteSpace(candidate))
        {
            var marker = " typ ";
            var index = candidate.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                var start = index + marker.Length;
                var end = candidate.IndexOf(' ', start);
                type = end > start ? candidate[start..end] : candidate[start..];
            }
        }

        return $"type={type}, mid={sdpMid ?? "<null>"}, mline={sdpMLineIndex?.ToString() ?? "<null>"}, length={candidate?.Length ?? 0}";
    }

    /// <summary>
    /// Logs only whether credentials are present, never their values.
    /// </summary>
    private static string DescribeIceServer(RTCIceServer server)
    {
        var hasCredentials = !string.IsNullOrWhiteSpace(server.username) || !string.IsNullOrWhiteSpace(server.credential);
        return $"{server.urls}(creds={hasCredentials})";
    }

    // --- Data Channel Handling ---

    private void WireDataChannel(RTCDataChannel dc, int targetId, string label)
    {
        // Opening is announced only for the channel currently registered under this label, so
        // listeners never hear from channels of a replaced connection.
        dc.onopen += () =>
        {
            if (!IsCurrentDataChannel(targetId, label, dc))
                return;
            Log($"DataChannel '{label}' opened for device {targetId}");
            OnDataChannelOpened?.Invoke(targetId, label);
        };

        // Messages arriving before the session key is set are dropped; each message is decrypted
        // alone, so chunks sent by SendData reach OnDataReceived as decrypted JSON chunk objects,
        // not reassembled.
        dc.onmessage += (_, _, data) =>
        {
            if (!IsCurrentDataChannel(targetId, label, dc))
                return;
            if (!_connections.TryGetValue(targetId, out var conn) || conn.SessionKey == null) return;
            try
            {
                var plaintext = P2PKeyManager.DecryptP2P(data, conn.SessionKey);
                OnDataReceived?.Invoke(targetId, label, plaintext);
            }
            catch (Exception ex)
            {
                Log($"Decrypt error (device={targetId} ch={label}): {ex.Message}");
            }
        };
    }

    public void SendData(int targetId, string channel, byte[] plaintext)
    {
        // Sending is skipped without error unless the device is Connected, has a session key and
        // the named channel exists.
        if (!_connections.TryGetValue(targetId, out var conn) || conn.State != P2PSessionState.Connected
            || conn.SessionKey == null) return;
        if (!conn.DataChannels.TryGetValue(channel, out var dc)) return;

        // A payload of exactly 49,152 bytes still goes as a single message.
        if (plaintext.Length <= ChunkSize)
        {
            var encrypted = P2PKeyManager.EncryptP2P(plaintext, conn.SessionKey);
            dc.send(encrypted);
        }
        else
        {
            // For 100,000 bytes, ceil(100000 / 49152) = 3 chunks of 49,152, 49,152 and 1,696
            // bytes, sharing one transfer_id with seq 0, 1, 2 and total 3.
            var transferId = Guid.NewGuid().ToString();
            var totalChunks = (int)Math.Ceiling(plaintext.Length / (double)ChunkSize);

            int seq = 0;
            for (int offset = 0; offset < plaintext.Length; offset += ChunkSize)
            {
                var chunkData = plaintext[offset..Math.Min(offset + ChunkSize, plaintext.Length)];
                // Each chunk is Base64 inside JSON and then encrypted separately, so each message
                // on the wire is larger than the chunk size.
                var chunkPayload = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    chunked = true,
                    transfer_id = transferId,
                    seq = seq,
                    total = totalChunks,
                    data = Convert.ToBase64String(chunkData),
                });
                var encrypted = P2PKeyManager.EncryptP2P(chunkPayload, conn.SessionKey);
                dc.send(encrypted);
                seq++;
            }
        }
    }

    // --- Connection Management ---

    private P2PConnection EnsureConnection(int deviceId)
    {
        // Creates an Idle entry if none exists; GetOrAdd makes concurrent callers end up with the
        // same stored instance.
        return _connections.GetOrAdd(deviceId, id => new P2PConnection { DeviceId = id, State = P2PSessionState.Idle });
    }

    /// <summary>
    /// Reference comparison with the stored connection; false once the entry is removed or its
    /// connection replaced.
    /// </summary>
    private bool IsCurrentPeerConnection(int deviceId, RTCPeerConnection peerConnection)
    {
        return _connections.TryGetValue(deviceId, out var conn) && conn.PeerConnection == peerConnection;
    }

    /// <summary>
    /// Requires the same channel object under the label and a live peer connection, so channels
    /// from a connection being closed count as stale.
    /// </summary>
    private bool IsCurrentDataChannel(int deviceId, string label, RTCDataChannel dataChannel)
    {
        return _connections.TryGetValue(deviceId, out var conn) &&
               conn.DataChannels.TryGetValue(label, out var current) &&
               current == dataChannel &&
               conn.PeerConnection != null;
    }

    /// <summary>
    /// Removing the entry first makes every event still raised by the closed peer connection stale;
    /// listeners get Disconnected, and GetConnectionState reports Idle from then on.
    /// </summary>
    private void CloseConnection(int deviceId, bool scheduleReconnect = true, TimeSpan? reconnectDelay = null)
    {
        CancelDisconnectTimer(deviceId);
        // A device without an entry is left alone, with no notification and no reconnect.
        if (!_connections.TryRemove(deviceId, out var conn)) return;
        if (conn.PeerConnection != null) conn.PeerConnection.close();
        conn.PeerConnection = null;
        OnConnectionStateChanged?.Invoke(deviceId, P2PSessionState.Disconnected);
        OnPropertyChanged(nameof(Connections));
        Log($"Connection closed for device {deviceId}");

        // Reconnect is the default, so callers that want the session to stay down must pass
        // scheduleReconnect false.
        if (scheduleReconnect)
            ScheduleReconnect(deviceId, reconnectDelay);
    }

    private void ScheduleDisconnectTimer(int deviceId)
    {
        // A new disconnect event restarts the grace period rather than adding a second timer.
        CancelDisconnectTimer(deviceId);

        var cts = new CancellationTokenSource();
        _disconnectTimers[deviceId] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                Log($"Scheduling disconnect cleanup for device {deviceId} in {DisconnectGracePeriod.TotalSeconds:0}s");
                await Task.Delay(DisconnectGracePeriod, cts.Token);

                // When the delay ends the entry may be gone or Connected again; only a session
                // still not Connected is closed, which also schedules the default reconnect.
                if (!_connections.TryGetValue(deviceId, out var conn))
                    return;

                if (conn.State == P2PSessionState.Connected)
                {
                    Log($"Disconnect cleanup skipped for device {deviceId}, connection recovered");
                    return;
                }

                Log($"Disconnect grace period elapsed for device {deviceId}, closing connection");
                CloseConnection(deviceId);
            }
            catch (OperationCanceledException)
            {
                Log($"Disconnect cleanup canceled for device {deviceId}");
            }
            finally
            {
                // Removes the entry only if it still maps to this token source, so a newer timer
                // for the same device stays registered.
                _disconnectTimers.TryRemove(KeyValuePair.Create(deviceId, cts));
                cts.Dispose();
            }
        });
    }

    private void CancelDisconnectTimer(int deviceId)
    {
        if (_disconnectTimers.TryRemove(deviceId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private void CancelAllDisconnectTimers()
    {
        // Works on a copy of the keys taken at this moment.
        foreach (var deviceId in _disconnectTimers.Keys.ToList())
            CancelDisconnectTimer(deviceId);
    }

    private void ScheduleReconnect(int deviceId, TimeSpan? delayOverride = null)
    {
        // Checked before scheduling and again after the delay, since P2P may be disabled or
        // signaling may drop while waiting.
        if (!ShouldAutoReconnect(deviceId))
        {
            Log($"Auto-reconnect skipped for device {deviceId}: enabled={IsEnabled}, signaling={SignalingState}");
            return;
        }

        CancelReconnectTimer(deviceId);

        var cts = new CancellationTokenSource();
        _reconnectTimers[deviceId] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                // Two seconds by default; closes after a failed connection pass ten.
                var delay = delayOverride ?? ReconnectDelay;
                Log($"Scheduling auto-reconnect for device {deviceId} in {delay.TotalSeconds:0}s");
                await Task.Delay(delay, cts.Token);

                if (!ShouldAutoReconnect(deviceId))
                {
                    Log($"Auto-reconnect canceled for device {deviceId}: conditions changed");
                    return;
                }

                // ConnectToAsync can still skip or throw, for example if the device stopped being
                // eligible; a throw is logged and ends this attempt without scheduling another.
                await ConnectToAsync(deviceId);
            }
            catch (OperationCanceledException)
            {
                Log($"Auto-reconnect canceled for device {deviceId}");
            }
            catch (Exception ex)
            {
                Log($"Auto-reconnect failed for device {deviceId}: {ex.Message}");
            }
            finally
            {
                _reconnectTimers.TryRemove(KeyValuePair.Create(deviceId, cts));
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Reconnecting needs P2P enabled, a target other than this device and signaling connected;
    /// eligibility is checked later by ConnectToAsync.
    /// </summary>
    private bool ShouldAutoReconnect(int deviceId)
    {
        return IsEnabled &&
               deviceId != _deviceId &&
               SignalingState == SignalingState.Connected;
    }

    private void CancelReconnectTimer(int deviceId)
    {
        if (_reconnectTimers.TryRemove(deviceId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private void CancelAllReconnectTimers()
    {
        foreach (var deviceId in _reconnectTimers.Keys.ToList())
            CancelReconnectTimer(deviceId);
    }

    public bool IsRemoteDeviceEligible(int targetDeviceId)
    {
        // Eligible means another device whose reported platform normalizes to android or ios; a
        // device with no reported platform is not eligible.
        return targetDeviceId != _deviceId && IsKnownMobileDevice(targetDeviceId);
    }

    private static string NormalizePlatform(string? platform)
    {
        // Null becomes empty and surrounding spaces are trimmed, so " iOS " still matches the
        // platform sets.
        return (platform ?? string.Empty).Trim().ToLowerInvariant();
    }

    private string? GetRemotePlatform(int targetDeviceId)
    {
        return DevicePlatforms.TryGetValue(targetDeviceId, out var platform) ? platform : null;
    }

    private bool IsKnownMobileDevice(int targetDeviceId)
    {
        return MobilePlatforms.Contains(NormalizePlatform(GetRemotePlatform(targetDeviceId)));
    }

    private bool IsKnownDesktopDevice(int targetDeviceId)
    {
        return DesktopPlatforms.Contains(NormalizePlatform(GetRemotePlatform(targetDeviceId)));
    }

    private void DisconnectIneligibleConnections()
    {
        // Only connections to devices known as desktop are closed and told to disconnect; devices
        // with unknown platforms keep theirs.
        foreach (var deviceId in _connections.Keys.Where(IsKnownDesktopDevice).ToList())
        {
            Log($"Closing ineligible desktop P2P connection for device {deviceId}");
            _signaling.Send("disconnect", deviceId);
            CloseConnection(deviceId, scheduleReconnect: false);
        }
    }

    private void UpdateState(int deviceId, P2PSessionState state)
    {
        // Creates the entry if missing, so a state update after CloseConnection brings the device
        // back into the map; LastActivity is stamped with each change.
        var conn = EnsureConnection(deviceId);
        conn.State = state;
        conn.LastActivity = DateTime.UtcNow;
        OnConnectionStateChanged?.Invoke(deviceId, state);
        OnPropertyChanged(nameof(Connections));
        Log($"Session state for device {deviceId} -> {state}");
    }

    // --- Key Exchange Helpers ---

    private sealed class P256
    {
        /// <summary>
        /// Bundles an ECDH instance with its public key as DER bytes and hex; the code that removes
        /// it from _pendingKeys disposes Ecdh.
        /// </summary>
        public sealed class SessionKeyPair
        {
            public System.Security.Cryptography.ECDiffieHellman Ecdh { get; }
            public byte[] PublicKeyDer { get; }
            public string PublicKeyHex { get; }

            public SessionKeyPair(System.Security.Cryptography.ECDiffieHellman ecdh, byte[] pubDer, string pubHex)
            {
                Ecdh = ecdh;
                PublicKeyDer = pubDer;
                PublicKeyHex = pubHex;
            }
        }
    }

    // --- Helpers ---

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no argument, CallerMemberName supplies the calling member's name.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Writes through System.Diagnostics.Trace with a [P2P] prefix, so where output appears depends
    /// on the configured trace listeners.
    /// </summary>
    private static void Log(string message) => System.Diagnostics.Trace.WriteLine($"[P2P] {message}");
}
