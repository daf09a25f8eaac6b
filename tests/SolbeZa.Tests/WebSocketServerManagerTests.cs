/*
 * Acts as a phone over raw ClientWebSockets on the manager's fixed main and sync ports, sending
 * and reading frames encrypted with CryptoUtil and the manager's symmetric key. The single test
 * waits for the sync channel to bind and shows that a frame under a wrong key is not delivered
 * while a correctly keyed one is. It then checks that an outgoing request arrives on sync, closes
 * both sockets, and waits for the disconnect events. The handlers are removed in finally because
 * the manager is shared with other tests.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SolbeZa.Core.Crypto;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;

namespace SolbeZa.Tests;

public class WebSocketServerManagerTests
{
    /// <summary>
    /// Upper bound for each wait; a missing event fails the test through WaitAsync's timeout.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task PhoneChannelsCarryEncryptedMessagesBothWays()
    {
        var manager = WebSocketServerManager.Instance;
        manager.Start();
        var key = Convert.FromBase64String(manager.SymmetricKeyBase64);
        var androidId = "phone-" + Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // thread that raises the manager's event.
        var received = new TaskCompletionSource<(string Type, JsonElement? Data, string? Key)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var syncBound = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var lastPhoneLeft = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string, JsonElement?, string?> onMessage = (type, data, deviceKey) => received.TrySetResult((type, data, deviceKey));
        Action<WebSocketServerType, string> onBound = (server, deviceKey) => { if (server == WebSocketServerType.Sync && deviceKey == androidId) syncBound.TrySetResult(); };
        Action<string> onDisconnected = deviceKey => { if (deviceKey == androidId) disconnected.TrySetResult(); };
        Action<bool> onConnectionChanged = connected => { if (!connected) lastPhoneLeft.TrySetResult(); };
        manager.OnMessageReceived += onMessage;
        manager.OnDeviceChannelBound += onBound;
        manager.OnDeviceDisconnected += onDisconnected;
        manager.OnConnectionChanged += onConnectionChanged;
        try
        {
            // The androidId query parameter ties both sockets to one device.
            using var main = await ConnectAsync(6996, androidId);
            using var sync = await ConnectAsync(6997, androidId);
            // Waiting for the bind means the later request has a sync socket to reach.
            await syncBound.Task.WaitAsync(Wait);

            // Encrypted with a freshly generated key the manager does not hold. received keeps
            // only the first message, so the device assertions fail if this frame gets through.
            await SendAsync(main, "status", null, Convert.FromBase64String(CryptoUtil.GenerateSymmetricKey()));
            await SendAsync(main, "device", new { androidId, name = "Pixel" }, key);
            var (type, data, deviceKey) = await received.Task.WaitAsync(Wait);
            Assert.Equal("device", type);
            Assert.Equal("Pixel", data!.Value.GetProperty("name").GetString());
            Assert.Equal(androidId, deviceKey);

            // Sent with no device key. The router puts requestSmsHistory on the sync channel, so
            // it is read from the sync socket.
            await manager.SendMessage("requestSmsHistory", null);
            var message = JsonSerializer.Deserialize<WsMessage>(CryptoUtil.DecryptMessage(await ReceiveAsync(sync), key)!)!;
            Assert.Equal("requestSmsHistory", message.Type);

            await main.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await sync.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            // Closing both sockets should raise the device's disconnect and then
            // OnConnectionChanged with false.
            await disconnected.Task.WaitAsync(Wait);
            await lastPhoneLeft.Task.WaitAsync(Wait);
        }
        finally
        {
            manager.OnMessageReceived -= onMessage;
            manager.OnDeviceChannelBound -= onBound;
            manager.OnDeviceDisconnected -= onDisconnected;
            manager.OnConnectionChanged -= onConnectionChanged;
        }
    }

    private static async Task<ClientWebSocket> ConnectAsync(int port, string androidId)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/?androidId={androidId}"), CancellationToken.None);
        return socket;
    }

    private static Task SendAsync(ClientWebSocket socket, string type, object? data, byte[] key)
    {
        var frame = CryptoUtil.EncryptMessage(JsonSerializer.Serialize(new WsMessage { Type = type, Data = data }), key)!;
        return socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private static async Task<string> ReceiveAsync(ClientWebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        // Assumes one receive holds the whole frame; WaitAsync bounds the read to Wait.
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(Wait);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }
}
