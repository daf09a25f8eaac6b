namespace SolbeZa.Core.P2P;

public enum P2PConnectionSubType
{
    Unknown,
    Direct,
    Relay
}

public enum P2PSessionState { Idle, Connecting, KeyExchange, Negotiating, Connected, Disconnected, Failed }

public enum SignalingState { Disconnected, Connecting, Connected, Reconnecting, Failed }
