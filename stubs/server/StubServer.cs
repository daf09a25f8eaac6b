// Stand-in for the backend REST API and signaling server: accounts, JWT-shaped tokens, devices,
// signing keys, ICE servers and the signaling WebSocket, all in memory, on loopback only.
using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolbeZa.StubServer;

public static class StubServer
{
    internal record Creds(string? email, string? password);
    internal record Link(string? platform, string? display_name, string? public_key, string? device_model, string? os_version,
        string? device_manufacturer, string? region, string? language, int? known_device_id);
    internal record SigningKey(string? public_signature_key, int? revision, string? app_version);
    internal record Rename(string? display_name);
    sealed class Device(int id, string owner, Link info) { public int Id = id; public string Owner = owner; public Link Info = info; public string? SigningKey; }
    sealed class Peer(WebSocket ws) { public WebSocket Ws = ws; public SemaphoreSlim Gate = new(1, 1); }

    public static WebApplication Build(string url)
    {
        if (!new Uri(url).IsLoopback) throw new ArgumentException("The stand-in listens on loopback only", nameof(url));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.UseWebSockets();

        var gate = new object();
        var secret = RandomNumberGenerator.GetBytes(32);
        var users = new Dictionary<string, string>();
        var tokens = new Dictionary<string, (string Email, long Exp)>();
        var devices = new Dictionary<int, Device>();
        var online = new Dictionary<int, Peer>();

        string Issue(string email)
        {
            var exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
            var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { sub = email, exp }));
            var token = $"{head}.{body}.{Base64Url.EncodeToString(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes($"{head}.{body}")))}";
            lock (gate) tokens[token] = (email, exp);
            return token;
        }
        string? Account(string? token)
        {
            lock (gate)
                return token != null && tokens.TryGetValue(token, out var t) && t.Exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? t.Email : null;
        }
        string? Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? Account(h[7..]) : null;
        List<(Device, Peer)> OnlineOthers(string owner, int except) =>
            online.Where(o => o.Key != except && devices[o.Key].Owner == owner).Select(o => (devices[o.Key], o.Value)).ToList();
        IResult OnDevice(HttpRequest r, int id, Action<Device> act)
        {
            if (Bearer(r) is not { } who) return Error(401, "Invalid or expired token");
            lock (gate)
            {
                if (!devices.TryGetValue(id, out var d) || d.Owner != who) return Error(404, "Device not found");
                act(d);
            }
            return Results.Json(new { });
        }

        var api = app.MapGroup("/api");
        api.MapPost("/auth/register", (Creds c) =>
        {
            if (string.IsNullOrWhiteSpace(c.email) || string.IsNullOrEmpty(c.password)) return Error(400, "Email and password are required");
            var email = c.email.Trim().ToLowerInvariant();
            lock (gate)
            {
                if (users.ContainsKey(email)) return Error(400, "Email already registered");
                users[email] = c.password;
            }
            Log($"registered {email}");
            return Results.Json(new { access_token = Issue(email) });
        });
        api.MapPost("/auth/login", async (HttpRequest r) =>
        {
            var form = r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
            var email = form["username"].ToString().Trim().ToLowerInvariant();
            lock (gate)
                if (!users.TryGetValue(email, out var pw) || pw != form["password"]) return Error(401, "Invalid email or password");
            Log($"login {email}");
            return Results.Json(new { access_token = Issue(email) });
        });
        api.MapPost("/auth/google/refresh", () => Error(401, "Google sign-in is not available on this stand-in"));
        api.MapPost("/devices/link", (HttpRequest r, Link b) =>
        {
            if (Bearer(r) is not { } who) return Error(401, "Invalid or expired token");
            Device d;
            lock (gate)
            {
                d = (b.known_device_id is int k && devices.TryGetValue(k, out var known) && known.Owner == who ? known : null)
                    ?? devices.Values.FirstOrDefault(x => x.Owner == who && !string.IsNullOrEmpty(b.public_key) && x.Info.public_key == b.public_key)
                    ?? new Device(devices.Count + 1, who, b);
                d.Info = b;
                devices[d.Id] = d;
            }
            Log($"linked device {d.Id} ({b.platform}, {b.display_name}) to {who}");
            return Results.Json(new { device_id = d.Id });
        });
        api.MapPost("/devices/{id:int}/p2p/signing-key", (HttpRequest r, int id, SigningKey b) => OnDevice(r, id, d => d.SigningKey = b.public_signature_key));
        api.MapPatch("/devices/{id:int}", (HttpRequest r, int id, Rename b) => OnDevice(r, id, d => d.Info = d.Info with { display_name = b.display_name ?? d.Info.display_name }));
        api.MapGet("/signaling/ice-servers", (string? token) => Account(token) is null
            ? Error(401, "Invalid or expired token")
            : Results.Json(new { ice_servers = Array.Empty<object>(), expires_at = DateTime.UtcNow.AddHours(1).ToString("o"), ice_policy = "all", transport_profile = "default" }));

        api.Map("/signaling/ws/{deviceId:int}", async (HttpContext ctx, int deviceId, string? token) =>
        {
            var who = Account(token);
            Device? me;
            lock (gate) me = who != null && devices.TryGetValue(deviceId, out var d) && d.Owner == who ? d : null;
            if (me is null) return Error(401, "Invalid token or device");
            if (!ctx.WebSockets.IsWebSocketRequest) return Error(400, "WebSocket upgrade expected");
            var peer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
            Peer? old;
            List<(Device, Peer)> others;
            lock (gate)
            {
                online.TryGetValue(deviceId, out old);
                online[deviceId] = peer;
                others = OnlineOthers(who!, deviceId);
            }
            old?.Ws.Abort();
            Log($"device {deviceId} online ({others.Count} other device(s) of {who} online)");
            await Send(peer, new { type = "devices_online", payload = new { devices = others.Select(o => new { device_id = o.Item1.Id, display_name = o.Item1.Info.display_name, platform = o.Item1.Info.platform }) } });
            foreach (var (_, p) in others)
                await Send(p, new { type = "device_status", payload = new { device_id = deviceId, online = true, display_name = me.Info.display_name, platform = me.Info.platform } });
            try
            {
                var buffer = new byte[16384];
                var message = new MemoryStream();
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
                while (true)
                {
                    var res = await peer.Ws.ReceiveAsync(buffer.AsMemory(), stop.Token);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, res.Count);
                    if (!res.EndOfMessage) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(message.ToArray());
                        var m = doc.RootElement;
                        var type = m.TryGetProperty("type", out var t) ? t.GetString() : null;
                        if (type == "ping")
                            await Send(peer, new { type = "pong" });
                        else if (m.TryGetProperty("target_device_id", out var tg) && tg.ValueKind == JsonValueKind.Number && tg.TryGetInt32(out var target))
                        {
                            Peer? to;
                            lock (gate) to = devices.TryGetValue(target, out var td) && td.Owner == who && online.TryGetValue(target, out var tp) ? tp : null;
                            Log($"{type} {deviceId} -> {target}{(to is null ? " (offline)" : "")}");
                            if (to != null)
                                await Send(to, new { type, source_device_id = deviceId, payload = m.TryGetProperty("payload", out var pl) ? pl : (JsonElement?)null });
                            else // source_device_id names the offline target: P2PSessionManager drops messages without one.
                                await Send(peer, new { type = "error", source_device_id = target, payload = new { code = "TARGET_OFFLINE", target_device_id = target, message = $"Device {target} is offline" } });
                        }
                    }
                    catch (JsonException) { Log($"device {deviceId} sent a message that is not JSON"); }
                    message.SetLength(0);
                }
                await peer.Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
            }
            catch (Exception ex) { Log($"device {deviceId}: {ex.Message}"); } // aborted, replaced or reset
            finally
            {
                lock (gate)
                    others = online.TryGetValue(deviceId, out var cur) && cur == peer && online.Remove(deviceId) ? OnlineOthers(who!, deviceId) : [];
                Log($"device {deviceId} disconnected");
                foreach (var (_, p) in others)
                    await Send(p, new { type = "device_status", payload = new { device_id = deviceId, online = false, display_name = me.Info.display_name, platform = me.Info.platform } });
            }
            return Results.Empty;
        });
        return app;
    }

    static IResult Error(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    static async Task Send(Peer peer, object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await peer.Gate.WaitAsync();
        try { await peer.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
        catch { } // a closed, aborted or replaced socket: its own handler settles presence
        finally { peer.Gate.Release(); }
    }

    static void Log(string message) => Console.WriteLine($"[StubServer] {message}");
}
