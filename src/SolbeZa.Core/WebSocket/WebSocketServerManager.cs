/*
 * Runs the phone's LAN link. Start opens one TCP listener per server type, each accepted
 * connection does its own WebSocket handshake in ServeAsync, and the open channel is registered in
 * _clients under its server type and device key. Incoming text frames are decrypted and parsed in
 * Dispatch and raised as OnMessageReceived. SendMessage serializes, encrypts and queues frames
 * through each channel's Client, which keeps sends in order, and it reaches a device that has no
 * matching channel through P2PSessionManager, with plain JSON. The connection events report when
 * the first channel opens, when a device has lost all its channels and when none remain.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using SolbeZa.Core.Crypto;
using SolbeZa.Core.P2P;
using SolbeZa.Core.Util;
using SolbeZa.Models;

namespace SolbeZa.Core.WebSocket;

/// <summary>Finds the P2P peer that stands for a device key (AppState.TryGetP2PPeerIdForDeviceKey).</summary>
public delegate bool P2PPeerResolver(string? deviceKey, out int peerId);

/// <summary>
/// The LAN link: four WebSocket servers that the phone opens as ws://&lt;ip&gt;:&lt;port&gt;/?androidId=&lt;id&gt;.
/// Every frame, both ways, is a WsMessage encrypted with the symmetric key that the pairing QR carries.
/// </summary>
public sealed class WebSocketServerManager
{
    public static readonly WebSocketServerManager Instance = new();

    private const string KeySettingsKey = "wsSymmetricKey";
    /// <summary>
    /// Each server type has its own fixed port, and a phone opens one socket for each type it uses.
    /// </summary>
    private static readonly Dictionary<WebSocketServerType, int> Ports = new()
    {
        [WebSocketServerType.Main] = 6996,
        [WebSocketServerType.Sync] = 6997,
        [WebSocketServerType.Photos] = 6998,
        [WebSocketServerType.Files] = 6999,
    };

    /// <summary>
    /// Keyed by server and device, so one phone holds at most one channel on each of the four
    /// servers.
    /// </summary>
    private readonly ConcurrentDictionary<(WebSocketServerType Server, string DeviceKey), Client> _clients = new();
    private readonly byte[] _key;

    /// <summary>
    /// Arguments are the message type, its data and the sending device's key; handlers run on the
    /// connection's thread-pool task, not the UI thread.
    /// </summary>
    public event Action<string, JsonElement?, string?>? OnMessageReceived;
    public event Action<WebSocketServerType, string>? OnDeviceChannelBound;
    public event Action<string>? OnDeviceDisconnected;
    public event Action<bool>? OnConnectionChanged;

    /// <summary>Set by AppState: the P2P peer for a device that has no open channel here.</summary>
    public P2PPeerResolver? ResolveP2PPeer { get; set; }

    public bool IsRunning { get; private set; }
    public bool HasActiveConnections => !_clients.IsEmpty;
    public string? LocalIPAddress { get; private set; }
    public string SymmetricKeyBase64 { get; }

    /// <summary>
    /// The key is read from settings, or generated and saved on first run, so it stays the same
    /// across restarts and a phone paired earlier can still decrypt.
    /// </summary>
    private WebSocketServerManager()
    {
        var key = SettingsStore.Get(KeySettingsKey);
        if (string.IsNullOrEmpty(key))
        {
            key = CryptoUtil.GenerateSymmetricKey();
            SettingsStore.Set(KeySettingsKey, key);
        }
        SymmetricKeyBase64 = key;
        _key = Convert.FromBase64String(key);
    }

    public void Start()
    {
        // Start does nothing once running; listener.Start throws if a port is already taken, and
        // the caller has to handle that.
        if (IsRunning) return;
        foreach (var (server, port) in Ports)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _ = AcceptLoopAsync(listener, server);
        }
        // Kept for display and logging; it is null when no interface qualifies.
        LocalIPAddress = GetLocalIPAddress();
        IsRunning = true;
        Trace.WriteLine($"[WebSocket] Servers listening on {LocalIPAddress ?? "all interfaces"}, ports 6996-6999");
    }

    /// <summary>
    /// Sends to the device's channel for this message type (or the named server); a null key sends to
    /// every phone on that channel, and a device with no open channel is reached over P2P.
    /// </summary>
    public Task SendMessage(string type, object? data = null, WebSocketServerType? server = null, string? deviceKey = null)
    {
        // An explicit server wins; otherwise the message type chooses the channel.
        var target = server ?? WebSocketMessageRouter.RouteForMessageType(type);
        var json = JsonSerializer.Serialize(new WsMessage { Type = type, Data = data });
        // A null key broadcasts: every channel on the target server gets its own encrypted copy,
        // and the task completes when all of those sends have finished.
        if (deviceKey == null)
            return Task.WhenAll(_clients.Where(c => c.Key.Server == target).Select(c => c.Value.SendAsync(Encrypt(json))));
        // Only an exact (server, device) match is used. For example, if device "abc" has only Main
        // open and the type routes to Photos, there is no match and the message goes to P2P.
        if (_clients.TryGetValue((target, deviceKey), out var client))
            return client.SendAsync(Encrypt(json));

        var resolver = ResolveP2PPeer;
        // P2P gets the unencrypted JSON on a channel named after the server in lower case (Photos
        // becomes "photos"). With no resolver or no peer, the message is dropped and the call
        // still completes.
        if (resolver != null && resolver(deviceKey, out var peerId))
            P2PSessionManager.Instance.SendData(peerId, target.ToString().ToLowerInvariant(), Encoding.UTF8.GetBytes(json));
        return Task.CompletedTask;
    }

    public void SendMacInfoOverP2P(int peerId)
    {
        // Same envelope as SendMessage, but always on the "main" P2P channel and unencrypted.
        var json = JsonSerializer.Serialize(new WsMessage { Type = "macInfo", Data = P2PDeviceIdentityBuilder.CreateMacInfoPayload() });
        P2PSessionManager.Instance.SendData(peerId, "main", Encoding.UTF8.GetBytes(json));
    }

    /// <summary>This machine's first non-loopback IPv4 address on an interface that is up.</summary>
    public static string? GetLocalIPAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();

    private string Encrypt(string json) => CryptoUtil.EncryptMessage(json, _key) ?? "";

    private async Task AcceptLoopAsync(TcpListener listener, WebSocketServerType server)
    {
        while (true)
        {
            // Each connection is handed to its own task, so a slow or stalled handshake doesn't
            // hold up the next accept.
            var tcp = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(tcp, server));
        }
    }

    private async Task ServeAsync(TcpClient tcp, WebSocketServerType server)
    {
        // Disposes the TCP connection on every exit, including the early returns during the
        // handshake.
        using var _ = tcp;
        var stream = tcp.GetStream();
        System.Net.WebSockets.WebSocket socket;
        string deviceKey;
        byte[] upgrade;
        try
        {
            // The HTTP upgrade: "GET /?androidId=… HTTP/1.1" with its Sec-WebSocket-Key.
            var head = new StringBuilder();
            // Bytes are read one at a time so nothing past the blank line is consumed; whatever
            // follows belongs to the WebSocket that CreateFromStream reads. A closed stream before
            // the blank line ends the connection quietly.
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                var b = stream.ReadByte();
                if (b < 0) return;
                head.Append((char)b);
            }
            var lines = head.ToString().Split("\r\n");
            var wsKey = lines.Select(l => l.Split(':', 2))
                .FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
            if (wsKey == null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            // The accept value is the Base64 SHA-1 of the client's key joined with the fixed GUID
            // that RFC 6455 defines, and the phone checks it before it treats the socket as open.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(wsKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            upgrade = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");

            // The request target, e.g. "/?androidId=abc", is prefixed with a dummy host to form an
            // absolute URI whose query can be parsed. A request line with no target throws
            // IndexOutOfRangeException, which is caught below.
            var query = HttpUtility.ParseQueryString(new Uri("http://phone" + lines[0].Split(' ')[1]).Query);
            // Without androidId, the peer's IP address text becomes the device key.
            deviceKey = query["androidId"] ?? ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.ToString();
            socket = System.Net.WebSockets.WebSocket.CreateFromStream(stream,
                new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or IndexOutOfRangeException)
        {
            return;
        }

        // The channel is registered before the upgrade is answered, so it can be reached as soon as the phone
        // sees it open; what is sent to it meanwhile waits for the answer.
        var upgraded = new TaskCompletionSource();
        var client = new Client(socket, upgraded.Task);
        // Read before registering, so OnConnectionChanged(true) fires only on the change from no
        // channels to one.
        var firstPhone = _clients.IsEmpty;
        // A reconnect from the same device to the same server aborts the older socket, whose loop
        // then ends; the new client replaces it in the map.
        if (_clients.TryGetValue((server, deviceKey), out var previous))
            previous.Socket.Abort();
        _clients[(server, deviceKey)] = client;
        Trace.WriteLine($"[WebSocket] {server} channel opened for {deviceKey}");
        if (firstPhone) OnConnectionChanged?.Invoke(true);
        OnDeviceChannelBound?.Invoke(server, deviceKey);

        try
        {
            // Only after the 101 answer is written is upgraded completed, and sends queued behind
            // it can then go out, so no frame can reach the phone ahead of the handshake answer.
            await stream.WriteAsync(upgrade);
            upgraded.SetResult();
            // Messages longer than the 64 KiB buffer arrive in several reads and are gathered in
            // message until EndOfMessage.
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // GetBuffer with the current length avoids a copy, and SetLength(0) reuses the
                // stream for the next message.
                var frame = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                // Binary messages are assembled but not dispatched.
                if (result.MessageType == WebSocketMessageType.Text)
                    Dispatch(frame, deviceKey);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException)
        {
        }
        finally
        {
            // If the upgrade write failed before SetResult, this releases the queued sends so they
            // fail rather than wait forever.
            upgraded.TrySetResult();
            socket.Dispose();
            // Removes the entry only if it still maps to this client, so a channel replaced by a
            // reconnect doesn't unregister its successor or raise the disconnect events.
            if (_clients.TryRemove(new KeyValuePair<(WebSocketServerType, string), Client>((server, deviceKey), client)))
            {
                Trace.WriteLine($"[WebSocket] {server} channel closed for {deviceKey}");
                // Fires only when the device has no channel on any server; with Main and Sync
                // open, closing Sync raises nothing and closing Main afterwards raises it.
                if (!_clients.Keys.Any(k => k.DeviceKey == deviceKey)) OnDeviceDisconnected?.Invoke(deviceKey);
                if (_clients.IsEmpty) OnConnectionChanged?.Invoke(false);
            }
        }
    }

    private void Dispatch(string frame, string deviceKey)
    {
        // A frame that fails to decrypt or parse, or that has no type, is dropped without a reply.
        var json = CryptoUtil.DecryptMessage(frame, _key);
        if (json == null) return;
        WsMessage? message;
        try { message = JsonSerializer.Deserialize<WsMessage>(json); }
        catch (JsonException) { return; }
        if (message == null || string.IsNullOrEmpty(message.Type)) return;
        // Data reaches handlers as a JsonElement, or null when it is absent or not a JsonElement.
        OnMessageReceived?.Invoke(message.Type, message.Data is JsonElement data ? data : null, deviceKey);
    }

    private sealed class Client(System.Net.WebSockets.WebSocket socket, Task upgraded)
    {
        /// <summary>
        /// The end of this channel's send chain; it starts as the upgrade task, so the first send
        /// waits for the handshake.
        /// </summary>
        private Task _tail = upgraded;

        public System.Net.WebSockets.WebSocket Socket => socket;

        /// <summary>Queues the frame behind this channel's earlier sends, so they go out in order.</summary>
        public Task SendAsync(string frame)
        {
            var bytes = Encoding.UTF8.GetBytes(frame);
            // The lock makes reading and replacing _tail one step, so concurrent callers get a
            // strict order, and a WebSocket allows only one send at a time. The continuation runs
            // even after an earlier send faulted, and Unwrap makes _tail finish when the send
            // itself finishes.
            lock (this)
                return _tail = _tail.ContinueWith(_ => socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None),
                    TaskScheduler.Default).Unwrap();
        }
    }
}
