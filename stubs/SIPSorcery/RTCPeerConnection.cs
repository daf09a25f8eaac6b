// Stand-in for the WebRTC stack of the SIPSorcery package (namespace SIPSorcery.Net), which no
// registry here serves. It holds only the members that P2PSessionManager calls, and it links two
// peers on this machine: the offer names a TCP port that the offering side listens on at
// 127.0.0.1, the answering side connects to it in setLocalDescription, and the negotiated data
// channels travel over that one connection as frames [channel id: 2 bytes][length: 4 bytes][data].
// It gathers one host candidate on 127.0.0.1 and never contacts a STUN or TURN server.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }
public enum RTCIceTransportPolicy { all, relay }
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
public enum RTCIceConnectionState { @new, checking, connected, disconnected, failed, closed }
public enum RTCIceGatheringState { @new, gathering, complete }
/// <summary>
/// Only the binary kind exists here, and every message is raised with it; SIPSorcery's enum also
/// has other kinds, such as the string one.
/// </summary>
public enum DataChannelPayloadProtocols { WebRTC_Binary = 53 }

public class RTCIceServer
{
    public string urls = "";
    public string? username;
    public string? credential;
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers = new();
    public RTCIceTransportPolicy iceTransportPolicy = RTCIceTransportPolicy.all;
    public IPAddress? X_BindAddress;
}

public class RTCDataChannelInit
{
    public bool? ordered;
    public bool? negotiated;
    public ushort? id;
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp = "";
}

public class RTCIceCandidateInit
{
    public string candidate = "";
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

public class RTCIceCandidate
{
    public string candidate = "";
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

public class RTCDataChannel
{
    private readonly RTCPeerConnection _owner;

    internal RTCDataChannel(RTCPeerConnection owner, string label, ushort id)
        => (_owner, this.label, this.id) = (owner, label, id);

    public string label { get; }
    public ushort id { get; }

    public event Action? onopen;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(byte[] data) => _owner.SendFrame(id, data);

    internal void RaiseOpen() => onopen?.Invoke();
    internal void RaiseMessage(byte[] data) => onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_Binary, data);
}

public class RTCPeerConnection
{
    private readonly Dictionary<ushort, RTCDataChannel> _channels = new();
    private readonly object _sendLock = new();
    private TcpListener? _listener;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private int _remotePort;
    private bool _closed;

    /// <summary>
    /// The configuration is ignored here: ICE servers, the relay-only policy and the bind address
    /// have no effect, whereas SIPSorcery uses them when it gathers candidates.
    /// </summary>
    public RTCPeerConnection(RTCConfiguration? configuration = null) { }

    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action? onsignalingstatechange;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var id = init?.id ?? (ushort)_channels.Count;
        var channel = new RTCDataChannel(this, label, id);
        _channels[id] = channel;
        return Task.FromResult(channel);
    }

    /// <summary>Starts listening on a loopback port, which the offer names.</summary>
    public RTCSessionDescriptionInit createOffer(object? options = null)
    {
        if (_listener == null)
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _ = AcceptAsync(_listener);
        }

        return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = BuildSdp(((IPEndPoint)_listener.LocalEndpoint).Port) };
    }

    public RTCSessionDescriptionInit createAnswer(object? options = null)
        => new() { type = RTCSdpType.answer, sdp = BuildSdp(9) };

    public void setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (description.type == RTCSdpType.offer)
            _remotePort = ParsePort(description.sdp);
        onsignalingstatechange?.Invoke();
    }

    /// <summary>Gathers the host candidate; the answering side then connects to the offer's port.</summary>
    public async Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        onsignalingstatechange?.Invoke();
        if (description.type == RTCSdpType.answer && _client == null && _remotePort > 0)
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, _remotePort);
            _ = Task.Run(() => Attach(client));
        }

        var port = _listener != null ? ((IPEndPoint)_listener.LocalEndpoint).Port : _remotePort;
        _ = Task.Run(() =>
        {
            onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
            onicecandidate?.Invoke(new RTCIceCandidate { candidate = $"candidate:1 1 tcp 2130706431 127.0.0.1 {port} typ host", sdpMid = "0" });
            onicecandidate?.Invoke(null);
            onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
        });
    }

    /// <summary>The only candidate is the loopback host one that the description already names.</summary>
    public void addIceCandidate(RTCIceCandidateInit candidate) { }

    /// <summary>The loopback connection has no paths to renegotiate.</summary>
    public void restartIce() { }

    public void close()
    {
        if (_closed) return;
        _closed = true;
        _listener?.Stop();
        _client?.Close();
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
    }

    internal void SendFrame(ushort channelId, byte[] data)
    {
        var header = new byte[6];
        BinaryPrimitives.WriteUInt16BigEndian(header, channelId);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(2), data.Length);
        lock (_sendLock)
        {
            var stream = _stream ?? throw new InvalidOperationException("The data channel is not open.");
            stream.Write(header);
            stream.Write(data);
        }
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        try { Attach(await listener.AcceptTcpClientAsync()); }
        catch (Exception) when (_closed) { }
    }

    private async Task Attach(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
        foreach (var channel in _channels.Values)
            channel.RaiseOpen();

        var header = new byte[6];
        try
        {
            while (true)
            {
                await _stream.ReadExactlyAsync(header);
                var data = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(2))];
                await _stream.ReadExactlyAsync(data);
                if (_channels.TryGetValue(BinaryPrimitives.ReadUInt16BigEndian(header), out var channel))
                    channel.RaiseMessage(data);
            }
        }
        catch (Exception) when (!_closed)
        {
            onconnectionstatechange?.Invoke(RTCPeerConnectionState.disconnected);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The description holds only a port and a loopback address, with no ICE credentials or DTLS
    /// fingerprint, which SIPSorcery's descriptions carry and check.
    /// </summary>
    private static string BuildSdp(int port) =>
        $"v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=application {port} TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 127.0.0.1\r\n";

    private static int ParsePort(string sdp)
    {
        var line = sdp.Split("\r\n").FirstOrDefault(l => l.StartsWith("m=application ", StringComparison.Ordinal));
        return line != null && int.TryParse(line.Split(' ')[1], out var port) ? port : 0;
    }
}
