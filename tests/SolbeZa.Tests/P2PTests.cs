/*
 * End-to-end tests of the singleton P2PSessionManager with the signaling server from TestBackend.
 * The first test has a StubPhone Phone sign in over P2P, enables P2P on the PC side with the
 * stored session, waits for a connected session, checks presence and data channels, sends a
 * request the phone must see, then disconnects. The second uses a raw ClientWebSocket as a phone
 * and sends signaling by hand, to check that an offer arriving with no session under way is not
 * answered later. Each test unsubscribes its handlers and disables the manager in finally, since
 * the manager is shared.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SolbeZa.Core.Auth;
using SolbeZa.Core.P2P;
using SolbeZa.StubPhone;
using SIPSorcery.Net;

namespace SolbeZa.Tests;

public class P2PTests
{
    [Fact]
    public async Task PcAndPhoneMeetOverP2PAndPart()
    {
        var backend = await TestBackend.GetAsync();
        var p2p = P2PSessionManager.Instance;
        var opened = new ConcurrentDictionary<string, bool>();
        var received = new ConcurrentQueue<string>();
        // Continuations run asynchronously so completing this from the phone's message callback
        // does not run the test's code inline on that callback.
        var requestSeen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<int, string> onOpened = (_, label) => opened[label] = true;
        Action<int, string, byte[]> onData = (_, _, bytes) => received.Enqueue(Encoding.UTF8.GetString(bytes));
        p2p.OnDataChannelOpened += onOpened;
        p2p.OnDataReceived += onData;
        var phone = new Phone();
        phone.OnMessage += (type, _) => { if (type == "requestSmsHistory") requestSeen.TrySetResult(); };
        try
        {
            await phone.ConnectP2PAsync(backend.ApiBaseUrl, backend.SignalingBaseUrl, backend.Email, backend.Password);
            // Uses the token and device id held in the PC's saved session.
            var (token, deviceId, _) = AuthService.Instance.LoadSession();
            await p2p.EnableAsync(deviceId, token!);

            await TestBackend.WaitUntil(() => p2p.GetConnectionsSnapshot().Any(c => c.State == P2PSessionState.Connected));
            var phoneId = p2p.GetConnectionsSnapshot().First(c => c.State == P2PSessionState.Connected).DeviceId;
            Assert.Equal(SignalingState.Connected, p2p.SignalingState);
            Assert.Contains(phoneId, p2p.OnlineDevices);
            Assert.Equal("android", p2p.DevicePlatforms[phoneId]);
            // The dictionary is keyed by label, so a count of 4 means four differently labelled
            // channels opened.
            await TestBackend.WaitUntil(() => opened.Count == 4);
            // Waits for a message of type "device" from the phone over a data channel.
            await TestBackend.WaitUntil(() => received.Any(json => JsonDocument.Parse(json).RootElement.GetProperty("type").GetString() == "device"));

            p2p.SendData(phoneId, "sync", """{"type":"requestSmsHistory","data":null}"""u8.ToArray());
            await requestSeen.Task.WaitAsync(TimeSpan.FromSeconds(10));

            p2p.DisconnectFrom(phoneId);
            // The PC's state is checked right away, while the phone notices the parting
            // asynchronously.
            Assert.Equal(P2PSessionState.Idle, p2p.GetConnectionState(phoneId));
            await TestBackend.WaitUntil(() => !phone.IsP2PConnected);
        }
        finally
        {
            p2p.OnDataChannelOpened -= onOpened;
            p2p.OnDataReceived -= onData;
            await p2p.DisableAsync();
            await phone.DisposeAsync();
        }
    }

    [Fact]
    public async Task AnOfferWithNoSessionInTheMakingIsDroppedNotAnsweredLater()
    {
        var backend = await TestBackend.GetAsync();
        var p2p = P2PSessionManager.Instance;
        // A second device is linked so the socket below can connect as it with backend.Token.
        var phoneId = await TestBackend.LinkDeviceAsync("android", "Offer test phone");
        using var phone = new ClientWebSocket();
        var inbox = new ConcurrentQueue<string?>();
        // This peer connection only serves to produce a valid SDP offer that belongs to no
        // session.
        var stale = new RTCPeerConnection();
        try
        {
            var (token, deviceId, _) = AuthService.Instance.LoadSession();
            await p2p.EnableAsync(deviceId, token!);
            await phone.ConnectAsync(new Uri($"{backend.SignalingBaseUrl}/api/signaling/ws/{phoneId}?token={backend.Token}"), default);
            // Background reader that records the type of each message; it parses each receive as
            // one whole JSON message.
            _ = Task.Run(async () =>
            {
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var result = await phone.ReceiveAsync(buffer, default);
                    inbox.Enqueue(JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.GetProperty("type").GetString());
                }
            });
            // Signaling starts only once the PC sees this device online.
            await TestBackend.WaitUntil(() => p2p.OnlineDevices.Contains(phoneId));
            // Messages target the PC's device id, so the signaling server relays them to the PC.
            Task Signal(string type, object payload) => phone.SendAsync(JsonSerializer.SerializeToUtf8Bytes(
                new { type, target_device_id = deviceId, payload }), WebSocketMessageType.Text, true, default);

            // An offer left over from an earlier session, then the phone starts a new one as initiator of the key exchange.
            await Signal("offer", new { sdp = stale.createOffer().sdp });
            await Signal("key_exchange", new { session_public_key = P2PKeyManager.GenerateSessionKeyPair().PublicKeyHex });
            // Waits until the PC has replied to the key exchange and built a peer connection for
            // the new session.
            await TestBackend.WaitUntil(() => inbox.Contains("key_exchange_response")
                && p2p.Connections.TryGetValue(phoneId, out var c) && c.PeerConnection != null);
            // The extra half second gives a late answer to the stale offer time to arrive before
            // asserting that none did.
            await Task.Delay(500);
            Assert.DoesNotContain("answer", inbox);
        }
        finally
        {
            stale.close();
            await p2p.DisableAsync();
        }
    }
}
