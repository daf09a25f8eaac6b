// Stands in for the Android phone and its companion app, which this repository does not hold: it
// opens the LAN link from the pairing deeplink, or P2P through the backend and signaling, and
// answers the PC program's messages from its data folder (the files tree is a working copy).
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SIPSorcery.Net;
using SolbeZa.Core;
using SolbeZa.Core.Crypto;
using SolbeZa.Core.P2P;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;

namespace SolbeZa.StubPhone;

public sealed class Phone : IAsyncDisposable
{
    const string Root = "/storage/emulated/0";
    static readonly string[] Channels = ["main", "sync", "photos", "files"];
    readonly JsonNode _db;
    readonly List<SmsConversation> _convs;
    readonly List<AppNotification> _notifs;
    readonly JsonObject _apps;
    readonly ClientWebSocket?[] _ws = new ClientWebSocket?[Channels.Length];
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly Dictionary<string, (string Path, MemoryStream Data)> _uploads = new();
    readonly Dictionary<string, byte[]?[]> _chunks = new();
    readonly Ed25519PrivateKeyParameters _signKey = new(new SecureRandom());
    Task _tail = Task.CompletedTask;
    byte[] _key = [], _sk = [];
    ClientWebSocket? _sig;
    RTCPeerConnection? _pc;
    RTCDataChannel[] _dc = [];
    int _peer;

    public string AndroidId { get; }
    public bool HasPremium { get; set; }
    /// <summary>The working copy of the files tree: what the phone shows as /storage/emulated/0.</summary>
    public string FilesRoot { get; }
    public bool IsP2PConnected { get; private set; }
    /// <summary>Raised for every message the PC sends: (type, data).</summary>
    public event Action<string, JsonElement?>? OnMessage;

    public Phone(string? dataFolder = null)
    {
        dataFolder ??= Path.Combine(AppContext.BaseDirectory, "data");
        _db = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "phone.json")))!;
        _convs = _db["conversations"].Deserialize<List<SmsConversation>>()!;
        _notifs = _db["notifications"].Deserialize<List<AppNotification>>()!;
        _apps = _db["apps"]!.AsObject();
        AndroidId = (string)_db["device"]!["androidId"]!;
        FilesRoot = Directory.CreateTempSubdirectory("stubphone-").FullName;
        var files = Path.Combine(dataFolder, "files");
        foreach (var f in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(FilesRoot, Path.GetRelativePath(files, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
    }

    public async Task ConnectLanAsync(string deeplink)
    {
        var uri = new Uri(deeplink);
        var q = HttpUtility.ParseQueryString(uri.Query);
        _key = Convert.FromBase64String(q["key"]!.Replace(' ', '+'));
        for (var i = 0; i < Channels.Length; i++)
        {
            var ws = _ws[i] = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://{uri.Host}:{q[Channels[i] + "Port"]}/?androidId={Uri.EscapeDataString(AndroidId)}"), default);
            _ = Loop(ws, b => { if (CryptoUtil.DecryptMessage(Encoding.UTF8.GetString(b), _key) is { } json) Receive(json); return Task.CompletedTask; });
            if (i == 0) await Hello();
        }
    }

    public async Task ConnectP2PAsync(string apiBaseUrl, string signalingBaseUrl, string email, string password)
    {
        using var http = new HttpClient();
        var r = await http.PostAsJsonAsync($"{apiBaseUrl}/auth/register", new { email, password });
        if (!r.IsSuccessStatusCode)
            r = (await http.PostAsync($"{apiBaseUrl}/auth/login", new FormUrlEncodedContent([new("username", email), new("password", password)]))).EnsureSuccessStatusCode();
        var token = (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        r = (await http.PostAsJsonAsync($"{apiBaseUrl}/devices/link", new { platform = "android", display_name = _db["device"]!["name"],
            public_key = Convert.ToHexStringLower(_signKey.GeneratePublicKey().GetEncoded()) })).EnsureSuccessStatusCode();
        var id = (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("device_id").GetInt32();
        _sig = new ClientWebSocket();
        await _sig.ConnectAsync(new Uri($"{signalingBaseUrl}/api/signaling/ws/{id}?token={Uri.EscapeDataString(token)}&protocol_version=1"), default);
        _ = Loop(_sig, b => Signal(JsonSerializer.Deserialize<SignalingIncoming>(b)!));
    }

    /// <summary>Sends "type {json}" (or "type" alone, with null data) to the PC as it is.</summary>
    public Task SendLineAsync(string line)
    {
        var i = (line = line.Trim()).IndexOf(' ');
        JsonElement? data = i < 0 ? null : JsonSerializer.Deserialize<JsonElement>(line[i..]);
        var type = i < 0 ? line : line[..i];
        // What the phone announces becomes part of what it holds.
        if (type == "notification" && data?.Deserialize<AppNotification>() is { } n) _notifs.Add(n);
        if (type == "newSms" && data?.Deserialize<SmsMessage>() is { } m) _convs.Find(c => c.Id == m.ThreadId)?.Messages.Add(m);
        return Send(type, data);
    }

    public ValueTask DisposeAsync()
    {
        Close();
        _sig?.Dispose();
        try { Directory.Delete(FilesRoot, true); } catch (IOException) { }
        return default;
    }

    void Close()
    {
        IsP2PConnected = false;
        _pc?.close();
        foreach (var ws in _ws) ws?.Dispose();
    }

    static void Log(string s) => Console.WriteLine($"[Phone] {(s.Length > 200 ? s[..200] + "…" : s)}");

    async Task Loop(ClientWebSocket ws, Func<byte[], Task> on)
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, default);
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage || r.MessageType == WebSocketMessageType.Close) continue;
            try { await on(message.ToArray()); }
            catch (Exception e) { Log($"{e.GetType().Name}: {e.Message}"); }
            message.SetLength(0);
        }
    }

    /// <summary>A message from the PC: P2P pieces are put together, then it is handled in arrival order.</summary>
    void Receive(string json)
    {
        var m = JsonSerializer.Deserialize<JsonElement>(json);
        lock (_chunks)
        {
            if (m.TryGetProperty("chunked", out _))
            {
                var id = m.GetProperty("transfer_id").GetString()!;
                if (!_chunks.TryGetValue(id, out var parts)) _chunks[id] = parts = new byte[]?[m.GetProperty("total").GetInt32()];
                parts[m.GetProperty("seq").GetInt32()] = m.GetProperty("data").GetBytesFromBase64();
                if (parts.Contains(null)) return;
                _chunks.Remove(id);
                Receive(Encoding.UTF8.GetString(parts.SelectMany(p => p!).ToArray()));
                return;
            }
            var type = m.GetProperty("type").GetString()!;
            JsonElement? data = m.TryGetProperty("data", out var d) && d.ValueKind != JsonValueKind.Null ? d : null;
            Log($"<- {type} {data?.GetRawText()}");
            OnMessage?.Invoke(type, data);
            _tail = _tail.ContinueWith(_ => Handle(type, data ?? default)).Unwrap();
        }
    }

    async Task Send(string type, object? data)
    {
        var json = JsonSerializer.Serialize(new WsMessage { Type = type, Data = data });
        var channel = (int)WebSocketMessageRouter.RouteForMessageType(type);
        await _gate.WaitAsync();
        try
        {
            if (_ws[channel] == null)
            {
                if (!IsP2PConnected) throw new InvalidOperationException("No link to the PC is open");
                var bytes = Encoding.UTF8.GetBytes(json);
                if (bytes.Length <= 48 * 1024)
                    _dc[channel].send(P2PKeyManager.EncryptP2P(bytes, _sk));
                else
                {
                    // The serializer escapes all but ASCII, so every piece is whole UTF-8.
                    var id = Guid.NewGuid().ToString("N");
                    var pieces = bytes.Chunk(24 * 1024).ToArray();
                    for (var i = 0; i < pieces.Length; i++)
                        _dc[channel].send(P2PKeyManager.EncryptP2P(JsonSerializer.SerializeToUtf8Bytes(new
                        {
                            __p2pChunk = true, id, index = i, total = pieces.Length, payload = Convert.ToBase64String(pieces[i]),
                        }), _sk));
                }
            }
            else
                await _ws[channel]!.SendAsync(Encoding.UTF8.GetBytes(CryptoUtil.EncryptMessage(json, _key)!), WebSocketMessageType.Text, true, default);
        }
        finally { _gate.Release(); }
    }

    async Task Hello()
    {
        var device = _db["device"].Deserialize<Device>()!;
        device.HasPremium = HasPremium;
        await Send("device", device);
        await Send("status", _db["status"]);
        foreach (var n in _notifs.ToList()) await Send("notification", n);
    }

    async Task Signal(SignalingIncoming m)
    {
        var p = m.Payload ?? default;
        string S(string name) => p.GetProperty(name).GetString()!;
        switch (m.Type)
        {
            case "key_exchange":
                _peer = m.SourceDeviceId!.Value;
                var keys = P2PKeyManager.GenerateSessionKeyPair();
                _sk = P2PKeyManager.DeriveSessionKey(keys.Ecdh, Convert.FromHexString(S("session_public_key")));
                var signer = new Ed25519Signer();
                signer.Init(true, _signKey);
                signer.BlockUpdate(keys.PublicKeyDer, 0, keys.PublicKeyDer.Length);
                _pc?.close();
                var pc = _pc = new RTCPeerConnection();
                _dc = new RTCDataChannel[Channels.Length];
                for (var i = 0; i < Channels.Length; i++)
                {
                    var dc = _dc[i] = await pc.createDataChannel(Channels[i], new RTCDataChannelInit { negotiated = true, id = (ushort)i });
                    dc.onmessage += (_, _, b) =>
                    {
                        try { Receive(Encoding.UTF8.GetString(P2PKeyManager.DecryptP2P(b, _sk))); }
                        catch (Exception e) { Log($"{e.GetType().Name}: {e.Message}"); }
                    };
                }
                _dc[0].onopen += () => _ = Hello();
                pc.onconnectionstatechange += s => { if (pc == _pc) IsP2PConnected = s == RTCPeerConnectionState.connected; };
                await SignalSend("key_exchange_response", new { session_public_key = keys.PublicKeyHex, signature = Convert.ToHexStringLower(signer.GenerateSignature()) });
                break;
            case "offer":
                _pc!.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = S("sdp") });
                var answer = _pc.createAnswer();
                await _pc.setLocalDescription(answer);
                await SignalSend("answer", new { sdp = answer.sdp });
                break;
            case "ice_candidate":
                _pc?.addIceCandidate(new RTCIceCandidateInit { candidate = S("candidate") });
                break;
            case "disconnect":
                _pc?.close();
                break;
        }
    }

    Task SignalSend(string type, object payload) => _sig!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(
        new SignalingOutgoing { Type = type, TargetDeviceId = _peer, Payload = payload, Timestamp = DateTime.UtcNow.ToString("o") }), WebSocketMessageType.Text, true, default);

    /// <summary>A phone path (under /storage/emulated/0, or relative to it) in the working copy.</summary>
    string Local(string? path)
    {
        path ??= "";
        var local = Path.GetFullPath(Path.Join(FilesRoot, path.StartsWith(Root) ? path[Root.Length..] : path));
        return local.StartsWith(FilesRoot) ? local : throw new IOException($"{path} is outside the storage");
    }

    string PhonePath(string local) => Path.GetRelativePath(FilesRoot, local).Replace('\\', '/') is var rel && rel == "." ? Root : $"{Root}/{rel}";

    static FileInfo[] Photos(string dir) => Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles().OrderBy(f => f.Name).ToArray() : [];

    static string Version(FileInfo[] photos) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", photos.Select(f => $"{f.Name}:{f.Length}")))))[..16];

    static long Ms(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeMilliseconds();

    SmsMessage AddSms(SmsConversation c, string address, string? body)
    {
        var m = new SmsMessage { Id = Guid.NewGuid().ToString("N"), ThreadId = c.Id, Address = address, ContactName = c.ContactName, Body = body ?? "", Timestamp = Ms(DateTime.UtcNow), IsRead = true };
        c.Messages.Add(m);
        c.Timestamp = m.Timestamp;
        return m;
    }

    async Task Transfer(string file)
    {
        var bytes = await File.ReadAllBytesAsync(file);
        var id = Guid.NewGuid().ToString("N");
        var name = Path.GetFileName(file);
        var checksum = Convert.ToHexStringLower(SHA256.HashData(bytes));
        await Send("fileTransferInit", new { id, name, size = bytes.Length, checksum });
        var index = 0;
        foreach (var chunk in bytes.Chunk(32 * 1024))
            await Send("fileChunk", new { id, index = index++, chunk = Convert.ToBase64String(chunk) });
        await Send("fileTransferComplete", new { id, name, size = bytes.Length, checksum });
    }

    async Task Handle(string type, JsonElement d)
    {
        string? S(string name) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(name, out var v) ? v.ToString() : null;
        Task Done() => Send("fileOperationResponse", new { success = true, message = $"{type} done" });
        try
        {
            switch (type)
            {
                case "requestCallHistory": await Send("callHistory", new { calls = _db["calls"] }); break;
                case "requestSmsHistory": await Send("smsHistory", new { conversations = _convs }); break;
                case "requestAppIcons": await Send("appIcons", new { apps = _apps }); break;
                case "sendSms":
                {
                    var address = S("address") ?? "";
                    var c = _convs.Find(c => c.Id == S("threadId")) ?? _convs.Find(c => c.Participants.Contains(address));
                    if (c == null) _convs.Add(c = new SmsConversation { Id = Guid.NewGuid().ToString("N"), Participants = [address] });
                    var m = AddSms(c, address, S("body"));
                    // newSms first: it turns the PC's pending copy into the sent one (after smsSent it would be added again).
                    await Send("newSms", m);
                    await Send("smsSent", new { success = true, address });
                    break;
                }
                case "markSmsRead":
                {
                    foreach (var c in _convs.Where(c => c.Id == S("threadId")))
                    {
                        foreach (var m in c.Messages) m.IsRead = true;
                        c.UnreadCount = 0;
                    }
                    await Send("smsReadConfirmation", new { threadId = S("threadId") });
                    break;
                }
                case "dismissNotification":
                    _notifs.RemoveAll(n => n.Nid == S("nid") || n.SystemKey != null && n.SystemKey == S("key"));
                    break;
                case "notificationAction":
                {
                    var n = _notifs.Find(n => n.Nid == S("nid") || n.SystemKey != null && n.SystemKey == S("key"));
                    var action = n?.Actions.Find(a => string.Equals(a.Name, S("action"), StringComparison.OrdinalIgnoreCase));
                    var reply = action?.Type == "reply";
                    if (action != null && !reply) _notifs.Remove(n!);
                    await Send("notificationActionResponse", new
                    {
                        id = S("nid"), action = S("action"), success = action != null,
                        message = n == null ? "Unknown notification" : action == null ? "Unknown action" : reply ? "Reply sent" : "Done",
                    });
                    // A reply goes into the conversation that the notification came from, if one matches.
                    var c = reply ? _convs.Find(c => c.ContactName == n!.Title || c.Participants.Contains(n!.Title)) : null;
                    if (c != null) await Send("newSms", AddSms(c, c.Participants.FirstOrDefault() ?? "", S("reply")));
                    break;
                }
                case "toggleAppNotif":
                {
                    var app = _apps[S("packageName") ?? ""];
                    var on = S("state") == "true";
                    if (app != null) app["listening"] = on;
                    await Send("toggleAppNotifResponse", new { package = S("packageName"), success = app != null, newState = on, message = app == null ? "Unknown app" : "" });
                    break;
                }
                case "requestAlbums":
                    await Send("albumsList", new
                    {
                        albums = Directory.GetDirectories(Local("DCIM")).Select(dir =>
                        {
                            var photos = Photos(dir);
                            return new PhotoAlbum { Id = Path.GetFileName(dir), Name = Path.GetFileName(dir), Version = Version(photos), DisplayCount = photos.Length };
                        }).ToList(),
                    });
                    break;
                case "requestAlbumPhotos":
                {
                    var albumId = S("albumId");
                    var photos = Photos(Local($"DCIM/{albumId}"));
                    var version = Version(photos);
                    if (S("clientVersion") == version)
                    {
                        await Send("albumPhotosUnchanged", new { albumId, version });
                        break;
                    }
                    var chunks = photos.Chunk(50).ToArray();
                    var chunkId = Guid.NewGuid().ToString("N");
                    await Send("albumPhotosListStart", new { albumId, chunkId, totalChunks = chunks.Length });
                    for (var i = 0; i < chunks.Length; i++)
                        await Send("albumPhotosListChunk", new
                        {
                            albumId, chunkId, chunkIndex = i,
                            photos = chunks[i].Select(f => new PhotoItem
                            {
                                Id = f.Name, Name = f.Name, Path = PhonePath(f.FullName), Size = f.Length, AlbumId = albumId,
                                MimeType = "image/" + f.Extension.TrimStart('.').ToLowerInvariant().Replace("jpg", "jpeg"), DateAdded = Ms(f.LastWriteTimeUtc),
                            }),
                        });
                    await Send("albumPhotosListComplete", new { albumId, chunkId, version });
                    break;
                }
                case "requestThumbnails":
                {
                    var dir = Local($"DCIM/{S("albumId")}");
                    await Send("thumbnailsList", new
                    {
                        albumId = S("albumId"),
                        thumbnails = d.GetProperty("photoIds").EnumerateArray().Select(id => Path.Combine(dir, Path.GetFileName(id.ToString())))
                            .Where(File.Exists).Select(f => new { id = Path.GetFileName(f), thumbnail = Convert.ToBase64String(File.ReadAllBytes(f)) }).ToList(),
                    });
                    break;
                }
                case "requestFullPhoto":
                    await Transfer(Directory.GetFiles(Local("DCIM"), Path.GetFileName(S("photoId")!), SearchOption.AllDirectories).First());
                    break;
                case "requestStorageList":
                    await Send("storageList", new { volumes = new[] { new StorageVolume { Name = "Internal storage", Path = Root } } });
                    break;
                case "requestFileList":
                {
                    var dir = Local(S("path") ?? S("directory"));
                    var path = PhonePath(dir);
                    await Send("fileList", new
                    {
                        path,
                        files = new DirectoryInfo(dir).GetFileSystemInfos().Select(f => new FileItem
                        {
                            Name = f.Name, Path = $"{path}/{f.Name}", IsDirectory = f is DirectoryInfo, Size = (f as FileInfo)?.Length ?? 0, LastModified = Ms(f.LastWriteTimeUtc),
                        }).ToList(),
                    });
                    break;
                }
                case "downloadFile": await Transfer(Local(S("path"))); break;
                case "createFolder": Directory.CreateDirectory(Local(S("path"))); await Done(); break;
                case "deleteFile":
                {
                    var path = Local(S("path"));
                    if (File.Exists(path)) File.Delete(path);
                    else Directory.Delete(path, true);
                    await Done();
                    break;
                }
                case "renameFile":
                {
                    var (from, to) = (Local(S("oldPath")), Local(S("newPath")));
                    if (File.Exists(from)) File.Move(from, to);
                    else Directory.Move(from, to);
                    await Done();
                    break;
                }
                case "fileTransferInit": _uploads[S("id")!] = (Local(S("path")), new MemoryStream()); break;
                case "fileChunk": _uploads[S("id")!].Data.Write(Convert.FromBase64String(S("chunk")!)); break;
                case "fileTransferComplete":
                {
                    _uploads.Remove(S("id")!, out var upload);
                    var bytes = upload.Data.ToArray();
                    if (bytes.Length != d.GetProperty("size").GetInt64() || Convert.ToHexStringLower(SHA256.HashData(bytes)) != S("checksum")?.ToLowerInvariant())
                        throw new IOException($"{S("name")} arrived damaged (size or checksum mismatch)");
                    await File.WriteAllBytesAsync(upload.Path, bytes);
                    await Done();
                    break;
                }
                case "clipboardUpdate": case "macInfo": break; // logged as they arrive
                case "disconnectRequest": Close(); break;
                default: Log($"{type} is not known here; ignored"); break;
            }
        }
        catch (Exception e)
        {
            Log($"{type} failed: {e.Message}");
            if (WebSocketMessageRouter.RouteForMessageType(type) == WebSocketServerType.Files)
                await Send("fileOperationResponse", new { success = false, message = e.Message });
        }
    }
}
