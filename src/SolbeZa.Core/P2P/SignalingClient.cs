/*
 * Keeps one WebSocket connection to a signaling server for a given device, sends typed JSON
 * messages to other devices, and tracks which peer devices are online. ConnectAsync and
 * DisconnectAsync bump a generation counter. Each connect attempt, heartbeat timer and receive
 * loop captures the generation and an attempt id, and stops acting once newer ones exist, so a
 * superseded socket cannot change shared state. Failed connections go to TryReconnectAsync with
 * exponential backoff, or to a forced token refresh when the error text looks like an
 * authorization failure. Outgoing ICE candidates are deduplicated by fingerprint and drained at a
 * fixed pace through Send, whose socket writes run one at a time behind a semaphore. Incoming
 * presence messages update the online set, names and platforms; an offline report takes effect
 * only after a short debounce that a later online or direct message cancels.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SolbeZa.Core.Auth;

namespace SolbeZa.Core.P2P;

/// <summary>
/// WebSocket client for signaling.
/// </summary>
public sealed class SignalingClient : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Read from settings on every access, so a changed setting applies at the next connect
    /// attempt; the fixed URL is used only when the setting is absent.
    /// </summary>
    private static string SignalingBaseUrl => SettingsStore.Get("signalingBaseUrl") ?? "wss://signaling.example";
    /// <summary>
    /// Used both as the delay before the first ping and as the interval between pings.
    /// </summary>
    private const int HeartbeatSec = 25;
    /// <summary>
    /// Pause between two ICE sends in the drain loop; at 20 ms, a full queue of 120 candidates
    /// takes about 2.4 seconds to empty.
    /// </summary>
    private const int OutgoingIceSendIntervalMs = 20;
    /// <summary>
    /// Milliseconds, compared against Environment.TickCount64: for 10 s after a candidate is sent,
    /// the same candidate to the same device is skipped.
    /// </summary>
    private const long OutgoingIceDedupTtlMs = 10_000;
    /// <summary>
    /// When the queue holds this many, the oldest candidates are dropped to make room for a new
    /// one.
    /// </summary>
    private const int MaxPendingIceMessages = 120;
    private SignalingState _state = SignalingState.Disconnected;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// May be replaced by a newer token from the session store or a refresh inside
    /// ResolveCurrentAuthTokenAsync.
    /// </summary>
    private string _authToken = "";
    private int _deviceId;
    private int _reconnectAttempts;
    /// <summary>
    /// Incremented by every ConnectAsync and DisconnectAsync; async work that captured an older
    /// value returns without touching state.
    /// </summary>
    private int _connectGeneration;
    /// <summary>
    /// Incremented by every DoConnectAsync, reconnects included, so within one generation only the
    /// newest socket's heartbeat and receive loop act.
    /// </summary>
    private int _connectAttemptId;
    /// <summary>
    /// Incremented by connect, disconnect and every scheduled reconnect; a delayed reconnect goes
    /// ahead only if no later request replaced it.
    /// </summary>
    private int _reconnectRequestId;
    /// <summary>
    /// Guards the three ICE collections together with _iceDrainTask and _iceDrainCts.
    /// </summary>
    private readonly object _outgoingIceLock = new();
    /// <summary>
    /// FIFO of candidates not yet sent; _pendingIceFingerprints mirrors its fingerprints for quick
    /// lookup, so both are always changed together.
    /// </summary>
    private readonly LinkedList<PendingIceMessage> _pendingIceMessages = new();
    private readonly HashSet<string> _pendingIceFingerprints = new();
    /// <summary>
    /// Fingerprint mapped to the TickCount64 value at which it was sent.
    /// </summary>
    private readonly Dictionary<string, long> _recentIceFingerprints = new();
    private System.Threading.CancellationTokenSource? _iceDrainCts;
    private Task? _iceDrainTask;
    private System.Threading.Timer? _heartbeatTimer;
    /// <summary>
    /// Set whenever a pong message arrives.
    /// </summary>
    private DateTime _lastPong = DateTime.UtcNow;
    /// <summary>
    /// Lets only one SendAsync run on the socket at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendSemaphore = new(1, 1);
    /// <summary>
    /// A token expiring within this margin is treated as already expired and gets refreshed.
    /// </summary>
    private static readonly TimeSpan TokenRefreshSkew = TimeSpan.FromMinutes(1);

    public SignalingState State
    {
        get => _state;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        private set { _state = value; OnPropertyChanged(nameof(State)); }
    }

    private readonly object _presenceLock = new();
    /// <summary>
    /// Replaced as a whole by ParseDevicesOnline and by the offline debounce, changed in place by
    /// online updates; writes happen under _presenceLock.
    /// </summary>
    private HashSet<int> _onlineDevices = new();
    public IReadOnlySet<int> OnlineDevices => _onlineDevices;

    /// <summary>
    /// Entries are only added or overwritten, so names of devices that go offline remain.
    /// </summary>
    private ConcurrentDictionary<int, string> _deviceNames = new();
    public IReadOnlyDictionary<int, string> DeviceNames => _deviceNames;

    /// <summary>
    /// Platform of each known device, as reported by the signaling server.
    /// </summary>
    private ConcurrentDictionary<int, string> _devicePlatforms = new();
    public IReadOnlyDictionary<int, string> DevicePlatforms => _devicePlatforms;

    public event Action<SignalingIncoming>? OnMessage;
    /// <summary>
    /// Carries a device id and an online flag; raised for status messages, newly listed devices,
    /// presence inferred from direct messages and after an offline debounce.
    /// </summary>
    public event Action<int, bool>? OnDevicePresence;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// At most one pending offline debounce per device; its source is cancelled when the device
    /// shows up again.
    /// </summary>
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _offlineDebounceTimers = new();

    /// <summary>
    /// Starts the connect in the background and returns at once, so the returned task says nothing
    /// about success; State reports progress. The incremented generation makes any earlier connect,
    /// reconnect or receive loop drop its results.
    /// </summary>
    public Task ConnectAsync(int deviceId, string token)
    {
        _deviceId = deviceId;
        _authToken = token;
        _reconnectAttempts = 0;
        ClearPendingIceMessages("new signaling connect request");
        Log($"Connect requested for device {_deviceId}");
        var generation = Interlocked.Increment(ref _connectGeneration);
        // Also invalidates a reconnect that is still waiting out its delay.
        Interlocked.Increment(ref _reconnectRequestId);
        _ = DoConnectAsync(generation);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The generation bump comes first so that the receive loop, once cancelled, does not schedule
    /// a reconnect. The close handshake happens only when the socket is open; the online set is
    /// cleared, while names and platforms are kept.
    /// </summary>
    public async Task DisconnectAsync()
    {
        Log("Disconnect requested");
        Interlocked.Increment(ref _connectGeneration);
        Interlocked.Increment(ref _reconnectRequestId);
        StopHeartbeat();
        ClearPendingIceMessages("disconnect");
        // Stops the receive loop and any connect in progress; the close below uses no token.
        _cts?.Cancel();
        if (_ws?.State == WebSocketState.Open)
        {
            await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        }
        State = SignalingState.Disconnected;
        CancelAllOfflineDebounceTimers();
        lock (_presenceLock)
        {
            _onlineDevices.Clear();
        }
        OnPropertyChanged(nameof(OnlineDevices));
    }

    /// <summary>
    /// Fire and forget: the message is dropped silently unless the socket is open. Serialization
    /// runs on the caller's thread with a UTC round-trip timestamp; the write is queued in
    /// SendSerializedAsync, which checks the socket again.
    /// </summary>
    public void Send(string type, int? targetDeviceId = null, object? payload = null)
    {
        if (_ws?.State != WebSocketState.Open) return;
        var msg = new SignalingOutgoing
        {
            Type = type,
            TargetDeviceId = targetDeviceId,
            Payload = payload,
            Timestamp = DateTime.UtcNow.ToString("o"),
        };
        var json = JsonSerializer.Serialize(msg);
        var bytes = Encoding.UTF8.GetBytes(json);
        // Not awaited; send failures are logged inside SendSerializedAsync.
        _ = SendSerializedAsync(type, bytes);
    }

    public void SendKeyExchange(int targetId, string sessionPublicKeyHex, string signatureHex)
    {
        Send("key_exchange", targetId, new
        {
            session_public_key = sessionPublicKeyHex,
            session_signature = signatureHex,
            platform = 1,
        });
    }

    public void SendOffer(int targetId, string sdp)
    {
        Send("offer", targetId, new { sdp });
    }

    public void SendAnswer(int targetId, string sdp)
    {
        Send("answer", targetId, new { sdp });
    }

    /// <summary>
    /// Goes through the queue instead of Send, so duplicates are skipped and sends are paced.
    /// </summary>
    public void SendIceCandidate(int targetId, string candidate, string? sdpMid, int? sdpMLineIndex)
    {
        EnqueueIceCandidate(targetId, candidate, sdpMid, sdpMLineIndex);
    }

    /// <summary>
    /// Drops queued and recently sent candidates for one device, so the same candidates can be sent
    /// to it again.
    /// </summary>
    public void ResetIceDedupForDevice(int targetDeviceId, string reason)
    {
        lock (_outgoingIceLock)
        {
            // The trailing "|" keeps device 1 from matching device 12: "12|..." does not start
            // with "1|".
            var prefix = $"{targetDeviceId}|";
            var removedPending = 0;
            for (var node = _pendingIceMessages.First; node != null;)
            {
                // Taken before removal, because Remove detaches the node from the list.
                var next = node.Next;
                if (node.Value.Fingerprint.StartsWith(prefix, StringComparison.Ordinal))
                {
                    _pendingIceFingerprints.Remove(node.Value.Fingerprint);
                    _pendingIceMessages.Remove(node);
                    removedPending++;
                }

                node = next;
            }

            // Keys are copied with ToList first, since the dictionary cannot change while it is
            // being enumerated.
            var removedRecentKeys = _recentIceFingerprints.Keys
                .Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                .ToList();
            foreach (var key in removedRecentKeys)
            {
                _recentIceFingerprints.Remove(key);
            }

            if (removedPending > 0 || removedRecentKeys.Count > 0)
            {
                Log($"Reset ICE dedup state for device {targetDeviceId}: {reason}, " +
                    $"pending={removedPending}, recent={removedRecentKeys.Count}");
            }
        }
    }

    /// <summary>
    /// One connect attempt: it resolves a token, opens the socket, then installs it as current with
    /// a heartbeat and a receive loop, unless a newer connect or disconnect came in meanwhile.
    /// Failures lead to a backoff reconnect, a token-refresh retry, or the Failed state.
    /// </summary>
    private async Task DoConnectAsync(int generation)
    {
        // A newer ConnectAsync or DisconnectAsync ran while this call waited.
        if (generation != Volatile.Read(ref _connectGeneration))
        {
            return;
        }

        ClearPendingIceMessages("starting signaling connect attempt");
        State = SignalingState.Connecting;

        // A later attempt in the same generation makes this one stale.
        var attemptId = Interlocked.Increment(ref _connectAttemptId);
        // The new source is published before the old one is cancelled, so the old receive loop
        // sees cancellation and exits without scheduling a reconnect.
        var previousCts = _cts;
        var cts = new CancellationTokenSource();
        _cts = cts;
        previousCts?.Cancel();
        previousCts?.Dispose();
        var ct = cts.Token;
        ClientWebSocket? socket = null;

        try
        {
            // May load a newer token from the session store or refresh it.
            var authToken = await ResolveCurrentAuthTokenAsync();
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new InvalidOperationException("Missing auth token for signaling");
            }

            socket = new ClientWebSocket();
            // The token travels escaped in the query string; the log line below masks it.
            var builder = new UriBuilder($"{SignalingBaseUrl}/api/signaling/ws/{_deviceId}")
            {
                Query = $"token={Uri.EscapeDataString(authToken)}&protocol_version=1"
            };
            var uri = builder.Uri;
            Log($"Connecting to {uri.Scheme}://{uri.Host}{uri.AbsolutePath}?token=***&protocol_version=1");
            await socket.ConnectAsync(uri, ct);

            // Checked again after the await: if a newer connect, disconnect or attempt began
            // during the handshake, this socket is discarded and no state changes.
            if (generation != Volatile.Read(ref _connectGeneration) || attemptId != Volatile.Read(ref _connectAttemptId) || ct.IsCancellationRequested)
            {
                socket.Dispose();
                return;
            }

            // The old socket is disposed only after the swap; a disposal error is only logged, so
            // the new connection stays in place.
            var previousSocket = _ws;
            _ws = socket;
            try
            {
                previousSocket?.Dispose();
            }
            catch (Exception ex)
            {
                Log($"Failed to dispose previous WebSocket: {ex.Message}");
            }
            State = SignalingState.Connected;
            _reconnectAttempts = 0;
            Log("WebSocket connected");

            // Both capture this socket and these ids, so they stop on their own once superseded.
            StartHeartbeat(socket, generation, attemptId);
            _ = ReceiveLoopAsync(socket, ct, generation, attemptId);
            return;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || generation != Volatile.Read(ref _connectGeneration))
        {
            // The socket is disposed only if it was not installed as current.
            if (socket != _ws) socket?.Dispose();
            Log("Connect canceled");
            return;
        }
        catch (Exception ex)
        {
            if (socket != _ws) socket?.Dispose();
            if (generation != Volatile.Read(ref _connectGeneration))
            {
                return;
            }

            Log($"Connect failed: {ex.GetType().Name}: {ex.Message}");
            if (ex.InnerException != null) Log($"Inner exception: {ex.InnerException.Message}");
            // For auth-like errors the token is refreshed by force; an immediate retry follows
            // only when this yields a non-blank token that differs from the current one, otherwise
            // State becomes Failed and no retry is scheduled.
            if (!ct.IsCancellationRequested && LooksLikeAuthFailure(ex))
            {
                var previousToken = _authToken;
                var refreshedToken = await ResolveCurrentAuthTokenAsync(forceRefresh: true);
                if (!string.IsNullOrWhiteSpace(refreshedToken) && !string.Equals(refreshedToken, previousToken, StringComparison.Ordinal))
                {
                    Log("Retrying signaling connect with refreshed auth token");
                    await TryReconnectAsync(generation, immediate: true);
                }
                else
                {
                    State = SignalingState.Failed;
                    Log("Signaling authorization failed and token refresh is unavailable. Re-authentication required.");
                }
            }
            else
            {
                // Other errors retry with exponential backoff.
                await TryReconnectAsync(generation);
            }
        }
    }

    /// <summary>
    /// Reads whole messages from one socket until a close frame, cancellation or an error, then
    /// schedules a reconnect only if this socket is still the current one.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct, int generation, int attemptId)
    {
        // 64 KiB buffer reused for every read; larger messages take several reads joined in the
        // builder.
        var buffer = new byte[64 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var sb = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A close frame ends both loops; any partial text is discarded.
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) break;
                HandleMessage(sb.ToString());
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log($"Receive error: {ex.Message}");
        }

        // Loops ended by a newer connect, a disconnect or cancellation exit quietly; only the
        // current socket's loop triggers a reconnect.
        if (!ct.IsCancellationRequested &&
            generation == Volatile.Read(ref _connectGeneration) &&
            attemptId == Volatile.Read(ref _connectAttemptId) &&
            ReferenceEquals(socket, _ws))
        {
            State = SignalingState.Disconnected;
            Log("Receive loop closed WebSocket, scheduling reconnect");
            StopHeartbeat();
            await TryReconnectAsync(generation);
        }
    }

    /// <summary>
    /// Invalid JSON or a null result is ignored. pong, devices_online and device_status are handled
    /// here and never reach OnMessage; error and all other types are forwarded, and other types
    /// also mark their sender online.
    /// </summary>
    private void HandleMessage(string json)
    {
        SignalingIncoming? msg;
        try
        {
            msg = JsonSerializer.Deserialize<SignalingIncoming>(json);
        }
        catch { return; }
        if (msg is null) return;

        switch (msg.Type)
        {
            case "pong":
                _lastPong = DateTime.UtcNow;
                Log("Pong received");
                break;
            case "devices_online":
                if (msg.Payload is not null)
                    ParseDevicesOnline(msg.Payload.Value);
                break;
            case "device_status":
                if (msg.Payload is not null)
                {
                    // A device_id in the payload overrides the sender id; 0 or less means the
                    // message is ignored. A missing "online" property counts as offline.
                    var deviceId = msg.SourceDeviceId ?? 0;
                    if (msg.Payload.Value.TryGetProperty("device_id", out var idProp))
                        deviceId = idProp.GetInt32();
                    if (deviceId > 0)
                    {
                        var online = false;
                        if (msg.Payload.Value.TryGetProperty("online", out var onProp))
                            online = onProp.GetBoolean();
                        Log($"Device status: device={deviceId} online={online}");
                        UpdateDevicePresence(deviceId, online, msg.Payload.Value);
                        OnDevicePresence?.Invoke(deviceId, online);
                    }
                }
                break;
            case "error":
                Log($"Signaling error received: source={msg.SourceDeviceId} payload={FormatPayload(msg.Payload)} raw={json}");
                OnMessage?.Invoke(msg);
                break;
            default:
                Log($"Incoming message type={msg.Type} source={msg.SourceDeviceId}");
                EnsureOnlineFromDirectMessage(msg);
                OnMessage?.Invoke(msg);
                break;
        }
    }

    private void ParseDevicesOnline(JsonElement payload)
    {
        // The device list may come either as the payload itself or under a
        // "devices" key.
        var root = payload;
        if (payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("devices", out var devicesNode))
        {
            root = devicesNode;
        }

        // Built from scratch and swapped in, so devices missing from the list go offline without
        // an OnDevicePresence false event. Example: old {2,3}, new {3,4} raises only (4, true).
        var newOnline = new HashSet<int>();
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in root.EnumerateArray())
            {
                var id = 0;
                string? name = null;
                string? platform = null;

                if (el.ValueKind == JsonValueKind.Object)
                {
                    // device_id wins over id, and display_name over name; elements that are
                    // neither objects nor numbers keep id 0 and are skipped.
                    if (el.TryGetProperty("device_id", out var idEl)) id = idEl.GetInt32();
                    else if (el.TryGetProperty("id", out var idEl2)) id = idEl2.GetInt32();
                    if (el.TryGetProperty("display_name", out var nameEl)) name = nameEl.GetString();
                    else if (el.TryGetProperty("name", out var nameEl2)) name = nameEl2.GetString();
                    if (el.TryGetProperty("platform", out var platEl)) platform = platEl.GetString();
                }
                else if (el.ValueKind == JsonValueKind.Number)
                {
                    id = el.GetInt32();
                }

                // The own device and non-positive ids are left out; a name is stored only when not
                // blank.
                if (id > 0 && id != _deviceId)
                {
                    newOnline.Add(id);
                    if (!string.IsNullOrWhiteSpace(name))
                        _deviceNames[id] = name!;
                    if (!string.IsNullOrEmpty(platform))
                        _devicePlatforms[id] = platform!;
                }
            }
        }

        HashSet<int> oldOnline;
        // The swap happens under the lock; the old set is kept for the diff below.
        lock (_presenceLock)
        {
            oldOnline = _onlineDevices;
            _onlineDevices = newOnline;
        }
        Log($"DevicesOnline received: count={_onlineDevices.Count}, payload={payload.GetRawText()}");
        OnPropertyChanged(nameof(OnlineDevices));
        OnPropertyChanged(nameof(DeviceNames));
        OnPropertyChanged(nameof(DevicePlatforms));

        // Notify about presence changes for newly discovered devices.
        foreach (var id in newOnline.Except(oldOnline))
        {
            OnDevicePresence?.Invoke(id, true);
        }
    }

    /// <summary>
    /// An online report cancels any pending offline debounce and applies at once. An offline report
    /// is only scheduled and raises no PropertyChanged here, although HandleMessage has already
    /// raised OnDevicePresence for it.
    /// </summary>
    private void UpdateDevicePresence(int deviceId, bool online, JsonElement payload)
    {
        if (online)
        {
            CancelOfflineDebounceTimer(deviceId);
            lock (_presenceLock)
            {
                _onlineDevices.Add(deviceId);
            }
            if (payload.TryGetProperty("display_name", out var nameEl))
            {
                var name = nameEl.GetString();
                if (!string.IsNullOrWhiteSpace(name))
                    _deviceNames[deviceId] = name;
            }

            if (payload.TryGetProperty("platform", out var platEl))
            {
                var platform = platEl.GetString();
                if (!string.IsNullOrEmpty(platform))
                    _devicePlatforms[deviceId] = platform;
            }
        }
        else
        {
            ScheduleOfflineDebounce(deviceId, payload);
            return;
        }

        Log($"Presence updated: device={deviceId} online={online}");
        OnPropertyChanged(nameof(OnlineDevices));
        OnPropertyChanged(nameof(DeviceNames));
        OnPropertyChanged(nameof(DevicePlatforms));
    }

    /// <summary>
    /// Replaces any earlier timer. The callback runs on the thread pool and sends a ping only while
    /// this socket and these ids are still current.
    /// </summary>
    private void StartHeartbeat(ClientWebSocket socket, int generation, int attemptId)
    {
        _heartbeatTimer?.Dispose();
        Log("Heartbeat started");
        _heartbeatTimer = new System.Threading.Timer(_ =>
        {
            if (generation != Volatile.Read(ref _connectGeneration) ||
                attemptId != Volatile.Read(ref _connectAttemptId) ||
                !ReferenceEquals(socket, _ws) ||
                socket.State != WebSocketState.Open)
            {
                return;
            }

            if (_ws?.State == WebSocketState.Open)
                Send("ping");
        }, null, TimeSpan.FromSeconds(HeartbeatSec), TimeSpan.FromSeconds(HeartbeatSec));
    }

    private void StopHeartbeat()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
        Log("Heartbeat stopped");
    }

    /// <summary>
    /// Backoff waits 2^attempt seconds, capped at 60: attempt 1 waits 2 s, 5 waits 32 s, 6 and
    /// later wait 60 s. An immediate retry resets the count to 0 and does not wait. After the wait,
    /// a newer request, connect or disconnect cancels this reconnect.
    /// </summary>
    private async Task TryReconnectAsync(int generation, bool immediate = false)
    {
        if (generation != Volatile.Read(ref _connectGeneration))
        {
            return;
        }

        // Queued candidates belong to the lost session and are dropped.
        ClearPendingIceMessages("signaling reconnect");
        var reconnectRequestId = Interlocked.Increment(ref _reconnectRequestId);

        _reconnectAttempts = immediate ? 0 : _reconnectAttempts + 1;
        State = SignalingState.Reconnecting;

        var delay = immediate ? 0 : Math.Min(Math.Pow(2, _reconnectAttempts), 60);
        Log($"Reconnecting in {delay:F0}s (attempt {_reconnectAttempts})");
        if (delay > 0)
        {
            await Task.Delay(TimeSpan.FromSeconds(delay));
        }

        if (generation != Volatile.Read(ref _connectGeneration) ||
            reconnectRequestId != Volatile.Read(ref _reconnectRequestId))
        {
            return;
        }

        await DoConnectAsync(generation);
    }

    /// <summary>
    /// A non-blank token from the session store wins over the cached one; it is then refreshed when
    /// forced or near expiry, and a blank refresh result keeps the current token. Returns null for
    /// a blank token.
    /// </summary>
    private async Task<string?> ResolveCurrentAuthTokenAsync(bool forceRefresh = false)
    {
        var (storedToken, _, _) = AuthService.Instance.LoadSession();
        if (!string.IsNullOrWhiteSpace(storedToken) &&
            !string.Equals(storedToken, _authToken, StringComparison.Ordinal))
        {
            _authToken = storedToken;
            Log("Loaded latest auth token from session store");
        }

        if (forceRefresh || IsTokenExpiredOrNearExpiry(_authToken))
        {
            var refreshed = await AuthService.Instance.RefreshTokenIfNeededAsync();
            if (!string.IsNullOrWhiteSpace(refreshed))
            {
                _authToken = refreshed;
                Log("Auth token refreshed for signaling");
            }
        }

        return string.IsNullOrWhiteSpace(_authToken) ? null : _authToken;
    }

    /// <summary>
    /// Searches ToString, which includes the exception type, messages, inner exceptions and stack
    /// trace. It also matches the "Missing auth token" error thrown in DoConnectAsync, so a blank
    /// token leads to a forced refresh.
    /// </summary>
    private static bool LooksLikeAuthFailure(Exception ex)
    {
        var text = ex.ToString();
        return text.Contains("401", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("403", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("forbidden", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("missing auth token", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("invalid token", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("token expired", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("expired token", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Without a readable exp, a blank token counts as expired and a non-blank opaque token as
    /// valid. A token expiring in 30 s counts as expired; one expiring in 90 s does not.
    /// </summary>
    private static bool IsTokenExpiredOrNearExpiry(string? token)
    {
        var exp = TryReadJwtExp(token);
        if (exp == null)
        {
            return string.IsNullOrWhiteSpace(token);
        }

        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(exp.Value);
        return expiresAt <= DateTimeOffset.UtcNow.Add(TokenRefreshSkew);
    }

    /// <summary>
    /// Reads exp from the second dot-separated segment, the JWT payload, without checking any
    /// signature; any decode or parse error, or a non-integer exp, yields null.
    /// </summary>
    private static long? TryReadJwtExp(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var parts = token.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            var payload = NormalizeBase64(parts[1]);
            var bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.TryGetProperty("exp", out var expEl) &&
                expEl.TryGetInt64(out var exp))
            {
                return exp;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Turns base64url into standard base64 and pads to a multiple of 4: a length of 10 gets two
    /// '='. A length with remainder 1 gets three and fails to decode, which TryReadJwtExp catches.
    /// </summary>
    private static string NormalizeBase64(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        var mod = normalized.Length % 4;
        if (mod > 0)
        {
            normalized = normalized.PadRight(normalized.Length + (4 - mod), '=');
        }

        return normalized;
    }

    /// <summary>
    /// Candidates arriving while signaling is not connected are logged and discarded, not kept for
    /// later. Expired fingerprints are pruned first, so they no longer block a resend.
    /// </summary>
    private void EnqueueIceCandidate(int targetDeviceId, string candidate, string? sdpMid, int? sdpMLineIndex)
    {
        var isSignalingConnected = State == SignalingState.Connected && _ws?.State == WebSocketState.Open;
        if (!isSignalingConnected)
        {
            Log($"Cannot enqueue ICE candidate for device {targetDeviceId}: signaling is not connected");
            return;
        }

        var fingerprint = BuildIceFingerprint(targetDeviceId, candidate, sdpMid, sdpMLineIndex);
        lock (_outgoingIceLock)
        {
            // Duplicates are checked against both the queued and the recently sent fingerprints.
            PruneRecentIceFingerprintsLocked();
            if (_pendingIceFingerprints.Contains(fingerprint) || _recentIceFingerprints.ContainsKey(fingerprint))
            {
                Log($"Skipping duplicate ICE candidate for device {targetDeviceId}");
                return;
            }

            // Drops from the front until there is room for one more, keeping the newest
            // candidates.
            while (_pendingIceMessages.Count >= MaxPendingIceMessages)
            {
                var oldest = _pendingIceMessages.First;
                if (oldest == null)
                {
                    break;
                }

                _pendingIceMessages.RemoveFirst();
                _pendingIceFingerprints.Remove(oldest.Value.Fingerprint);
                Log($"Dropping oldest pending ICE candidate for device {oldest.Value.TargetDeviceId}: queue is full");
            }

            _pendingIceMessages.AddLast(new PendingIceMessage(targetDeviceId, candidate, sdpMid, sdpMLineIndex, fingerprint));
            _pendingIceFingerprints.Add(fingerprint);
        }

        // Called outside the lock; the drain takes the lock itself.
        EnsureIceDrainRunning();
    }

    /// <summary>
    /// Keeps at most one drain loop: it starts a new one only when none is registered or the
    /// registered one has finished, replacing its cancellation source.
    /// </summary>
    private void EnsureIceDrainRunning()
    {
        CancellationTokenSource? drainCts = null;
        lock (_outgoingIceLock)
        {
            if (_iceDrainTask is { IsCompleted: false })
            {
                return;
            }

            _iceDrainCts?.Cancel();
            _iceDrainCts?.Dispose();
            _iceDrainCts = new CancellationTokenSource();
            drainCts = _iceDrainCts;
            // The source is captured locally, so the loop keeps this token even if the field
            // changes later.
            _iceDrainTask = Task.Run(() => DrainIceQueueAsync(drainCts.Token));
        }
    }

    /// <summary>
    /// Takes one candidate under the lock, sends it outside the lock, records its send time and
    /// waits 20 ms. When the queue is empty it unregisters itself, so the next enqueue starts a
    /// fresh drain. If signaling dropped, the candidate goes back to the front and the loop ends.
    /// </summary>
    private async Task DrainIceQueueAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                PendingIceMessage message;
                lock (_outgoingIceLock)
                {
                    PruneRecentIceFingerprintsLocked();
                    if (_pendingIceMessages.First == null)
                    {
                        // Let the next candidate start a new drain; this task is not completed yet.
                        _iceDrainTask = null;
                        return;
                    }

                    message = _pendingIceMessages.First.Value;
                    _pendingIceMessages.RemoveFirst();
                    _pendingIceFingerprints.Remove(message.Fingerprint);
                }

                // The candidate is restored with its fingerprint, keeping the queue and the set in
                // step.
                if (State != SignalingState.Connected || _ws?.State != WebSocketState.Open)
                {
                    lock (_outgoingIceLock)
                    {
                        _pendingIceMessages.AddFirst(message);
                        _pendingIceFingerprints.Add(message.Fingerprint);
                    }
                    return;
                }

                Send("ice_candidate", message.TargetDeviceId, new
                {
                    candidate = message.Candidate,
                    sdp_mid = message.SdpMid,
                    sdp_mline_index = message.SdpMLineIndex,
                });
                lock (_outgoingIceLock)
                {
                    // Send does not wait for delivery, so this marks the queued write time.
                    _recentIceFingerprints[message.Fingerprint] = Environment.TickCount64;
                }
                await Task.Delay(OutgoingIceSendIntervalMs, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cleans up only when no drain is registered or the registered one has finished; a
            // registered task still running, including this one before it completes, keeps its
            // source.
            lock (_outgoingIceLock)
            {
                if (_iceDrainTask?.IsCompleted ?? true)
                {
                    _iceDrainTask = null;
                    _iceDrainCts?.Dispose();
                    _iceDrainCts = null;
                }
            }
        }
    }

    /// <summary>
    /// Runs on connect, every attempt, reconnect and disconnect, so candidates never carry over
    /// between connections; clearing the recent set also allows the same candidates to be sent
    /// again afterwards.
    /// </summary>
    private void ClearPendingIceMessages(string reason)
    {
        lock (_outgoingIceLock)
        {
            if (_pendingIceMessages.Count > 0 || _pendingIceFingerprints.Count > 0 || _recentIceFingerprints.Count > 0)
            {
                Log($"Dropping pending ICE candidates: {reason}");
            }
            _pendingIceMessages.Clear();
            _pendingIceFingerprints.Clear();
            _recentIceFingerprints.Clear();
            _iceDrainCts?.Cancel();
            _iceDrainCts?.Dispose();
            _iceDrainCts = null;
            _iceDrainTask = null;
        }
    }

    /// <summary>
    /// Example: device 7, mid "0", index 0 gives "7|&lt;candidate&gt;|0|0". A null mid becomes
    /// empty and a null index becomes 0, so null and 0 count as the same index.
    /// </summary>
    private static string BuildIceFingerprint(int targetDeviceId, string candidate, string? sdpMid, int? sdpMLineIndex)
        => $"{targetDeviceId}|{candidate}|{sdpMid ?? string.Empty}|{sdpMLineIndex ?? 0}";

    /// <summary>
    /// Caller must hold _outgoingIceLock. Entries older than 10 s are removed: sent at tick 5000,
    /// an entry survives at 15000 and goes at 15001.
    /// </summary>
    private void PruneRecentIceFingerprintsLocked(long? now = null)
    {
        var current = now ?? Environment.TickCount64;
        foreach (var key in _recentIceFingerprints
                     .Where(entry => current - entry.Value > OutgoingIceDedupTtlMs)
                     .Select(entry => entry.Key)
                     .ToList())
        {
            _recentIceFingerprints.Remove(key);
        }
    }

    /// <summary>
    /// The heartbeat stops before the disconnect, so no ping is queued during the close.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        StopHeartbeat();
        await DisconnectAsync();
        _sendSemaphore.Dispose();
        _ws?.Dispose();
        _cts?.Dispose();
    }

    /// <summary>
    /// The semaphore keeps socket writes one at a time. The socket is read again inside, so a swap
    /// after Send is respected, and a closed socket drops the message. Each message goes out as a
    /// single text frame; errors are logged, not rethrown, since callers do not await.
    /// </summary>
    private async Task SendSerializedAsync(string type, byte[] bytes)
    {
        await _sendSemaphore.WaitAsync();
        try
        {
            var socket = _ws;
            if (socket is null || socket.State != WebSocketState.Open)
            {
                return;
            }

            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, default);
        }
        catch (Exception ex)
        {
            Log($"Send failed for {type}: {ex.Message}");
        }
        finally
        {
            _sendSemaphore.Release();
        }
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Writes to Trace listeners with a fixed prefix.
    /// </summary>
    private static void Log(string message)
    {
        Trace.WriteLine($"[Signaling] {message}");
    }

    private static string FormatPayload(JsonElement? payload)
    {
        return payload.HasValue ? payload.Value.GetRawText() : "<null>";
    }

    /// <summary>
    /// Any forwarded message from another device counts as proof it is online: a pending offline
    /// debounce is cancelled, and names and platforms from the payload are stored. Notifications go
    /// out only when the device was newly added.
    /// </summary>
    private void EnsureOnlineFromDirectMessage(SignalingIncoming msg)
    {
        if (msg.SourceDeviceId is not int sourceId || sourceId <= 0 || sourceId == _deviceId)
        {
            return;
        }

        CancelOfflineDebounceTimer(sourceId);
        bool added;
        lock (_presenceLock)
        {
            added = _onlineDevices.Add(sourceId);
        }
        if (msg.Payload is { ValueKind: JsonValueKind.Object } payload)
        {
            if (payload.TryGetProperty("display_name", out var nameEl))
            {
                var name = nameEl.GetString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _deviceNames[sourceId] = name;
                }
            }

            if (payload.TryGetProperty("platform", out var platEl))
            {
                var platform = platEl.GetString();
                if (!string.IsNullOrWhiteSpace(platform))
                {
                    _devicePlatforms[sourceId] = platform;
                }
            }
        }

        if (!added)
        {
            return;
        }

        Log($"Presence inferred from direct message: device={sourceId} type={msg.Type}");
        OnPropertyChanged(nameof(OnlineDevices));
        OnPropertyChanged(nameof(DeviceNames));
        OnPropertyChanged(nameof(DevicePlatforms));
        OnDevicePresence?.Invoke(sourceId, true);
    }

    /// <summary>
    /// Replaces any pending debounce for the device. After 2.5 s the device is removed, name and
    /// platform are updated from the payload and events fire; an online status or direct message
    /// arriving first cancels this.
    /// </summary>
    private void ScheduleOfflineDebounce(int deviceId, JsonElement payload)
    {
        CancelOfflineDebounceTimer(deviceId);
        var cts = new CancellationTokenSource();
        _offlineDebounceTimers[deviceId] = cts;
        Log($"Device offline received, debouncing for device={deviceId}");

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(2500), cts.Token);
                // Removes the entry only if it still holds this source, so a newer debounce for
                // the same device stays registered.
                _offlineDebounceTimers.TryRemove(KeyValuePair.Create(deviceId, cts));

                lock (_presenceLock)
                {
                    // A new set, so that a reader going through the old one is not disturbed.
                    _onlineDevices = new HashSet<int>(_onlineDevices.Where(id => id != deviceId));
                }
                if (payload.TryGetProperty("display_name", out var nameEl))
                {
                    var name = nameEl.GetString();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        _deviceNames[deviceId] = name;
                    }
                }
                if (payload.TryGetProperty("platform", out var platEl))
                {
                    var platform = platEl.GetString();
                    if (!string.IsNullOrWhiteSpace(platform))
                    {
                        _devicePlatforms[deviceId] = platform;
                    }
                }

                Log($"Presence updated: device={deviceId} online=false after debounce");
                OnPropertyChanged(nameof(OnlineDevices));
                OnPropertyChanged(nameof(DeviceNames));
                OnPropertyChanged(nameof(DevicePlatforms));
                OnDevicePresence?.Invoke(deviceId, false);
            }
            catch (OperationCanceledException)
            {
                Log($"Offline debounce canceled for device={deviceId}");
            }
            finally
            {
                _offlineDebounceTimers.TryRemove(KeyValuePair.Create(deviceId, cts));
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Removing the entry first means the debounce task's own pair-based removal finds nothing.
    /// </summary>
    private void CancelOfflineDebounceTimer(int deviceId)
    {
        if (_offlineDebounceTimers.TryRemove(deviceId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private void CancelAllOfflineDebounceTimers()
    {
        foreach (var deviceId in _offlineDebounceTimers.Keys.ToList())
        {
            CancelOfflineDebounceTimer(deviceId);
        }
    }

    /// <summary>
    /// Stores the fingerprint so the pending set can be updated when the message leaves the queue.
    /// </summary>
    private sealed record PendingIceMessage(
        int TargetDeviceId,
        string Candidate,
        string? SdpMid,
        int? SdpMLineIndex,
        string Fingerprint);
}
