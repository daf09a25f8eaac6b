/*
 * Tests SignalingClient against the local stub server, with a raw ClientWebSocket acting as a
 * second device on the same account. InitializeAsync links a PC device and a phone device,
 * connects the peer socket and starts its receive loop before the client connects, then waits
 * until the client lists the peer as online. SendToClientAsync sends frames addressed to the
 * client's id, the way a server would. ReceiveLoopAsync stores everything the server forwards to
 * the peer, and Candidates filters those messages for ICE candidates.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SolbeZa.Core.P2P;

namespace SolbeZa.Tests;

/// <summary>A SignalingClient against stubs/server; a second device of the account sends it what a server would.</summary>
public class SignalingClientTests : IAsyncLifetime
{
    private readonly SignalingClient _client = new();
    private readonly ClientWebSocket _peer = new();
    private readonly ConcurrentQueue<JsonElement> _peerInbox = new();
    private int _clientId;

    public async Task InitializeAsync()
    {
        var backend = await TestBackend.GetAsync();
        _clientId = await TestBackend.LinkDeviceAsync("windows", "Signaling test PC");
        var peerId = await TestBackend.LinkDeviceAsync("android", "Signaling test phone");
        await _peer.ConnectAsync(new Uri($"{backend.SignalingBaseUrl}/api/signaling/ws/{peerId}?token={backend.Token}"), CancellationToken.None);
        // Not awaited; the loop runs until the socket leaves the Open state.
        _ = ReceiveLoopAsync();
        await _client.ConnectAsync(_clientId, backend.Token);
        // From here the peer is the only device online, which the candidate test relies on through
        // Single().
        await TestBackend.WaitUntil(() => _client.OnlineDevices.Contains(peerId));
    }

    public async Task DisposeAsync()
    {
        await _client.DisposeAsync();
        _peer.Abort();
    }

    [Fact]
    public async Task DevicesOnlineIsReadInEachForm()
    {
        await SendToClientAsync("devices_online", new { devices = new[] { new { device_id = 901, display_name = "Tablet", platform = "android" } } });
        // The snake_case object form fills in names and platforms by device id.
        await TestBackend.WaitUntil(() => _client.OnlineDevices.SetEquals([901]));
        Assert.Equal("Tablet", _client.DeviceNames[901]);
        Assert.Equal("android", _client.DevicePlatforms[901]);

        // This form mixes objects carrying id and name with plain numbers. The client's own id is
        // left out, and the result is exactly 902 and 903, so 901 is replaced rather than kept.
        await SendToClientAsync("devices_online", new object[] { new { id = 902, name = "Phone" }, 903, _clientId });
        await TestBackend.WaitUntil(() => _client.OnlineDevices.SetEquals([902, 903]));
        Assert.Equal("Phone", _client.DeviceNames[902]);
    }

    [Fact]
    public async Task TheSameIceCandidateReachesTheServerOnce()
    {
        var peerId = _client.OnlineDevices.Single();
        // The same candidate, mid and index are sent twice; only one copy should reach the peer.
        _client.SendIceCandidate(peerId, "candidate:1 1 udp 1 127.0.0.1 5000 typ host", "0", 0);
        _client.SendIceCandidate(peerId, "candidate:1 1 udp 1 127.0.0.1 5000 typ host", "0", 0);
        _client.SendIceCandidate(peerId, "candidate:2 1 udp 1 127.0.0.1 5001 typ host", "0", 0);

        // Waiting for the later candidate 2 gives a duplicate of candidate 1 time to arrive if it
        // had been sent.
        await TestBackend.WaitUntil(() => Candidates().Contains("candidate:2 1 udp 1 127.0.0.1 5001 typ host"));
        Assert.Single(Candidates(), c => c.StartsWith("candidate:1 "));
    }

    [Fact]
    public async Task AnOfflinePresenceWaitsForItsDebounce()
    {
        var reportedOffline = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before the offline status is sent, so the presence event cannot
        // be missed.
        _client.OnDevicePresence += (id, online) => { if (id == 904 && !online) reportedOffline.TrySetResult(); };
        await SendToClientAsync("device_status", new { device_id = 904, online = true, platform = "android" });
        await TestBackend.WaitUntil(() => _client.OnlineDevices.Contains(904));

        await SendToClientAsync("device_status", new { device_id = 904, online = false });
        await reportedOffline.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The offline event has fired, yet 904 is still listed because removal waits for the
        // debounce; the next wait sees it leave.
        Assert.Contains(904, _client.OnlineDevices);
        await TestBackend.WaitUntil(() => !_client.OnlineDevices.Contains(904));
    }

    private List<string?> Candidates() => _peerInbox
        .Where(m => m.GetProperty("type").GetString() == "ice_candidate")
        .Select(m => m.GetProperty("payload").GetProperty("candidate").GetString())
        .ToList();

    private Task SendToClientAsync(string type, object payload)
    {
        // target_device_id addresses the frame to the client's device for the server to forward.
        var json = JsonSerializer.Serialize(new { type, target_device_id = _clientId, payload });
        return _peer.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private async Task ReceiveLoopAsync()
    {
        // Each message is read in one receive of up to 64 KB. Clone detaches the stored element
        // from the buffer, which the next receive reuses.
        var buffer = new byte[64 * 1024];
        while (_peer.State == WebSocketState.Open)
        {
            var result = await _peer.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Text)
                _peerInbox.Enqueue(JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.Clone());
        }
    }
}
