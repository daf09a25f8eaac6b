namespace SolbeZa.Core;

public enum ConnectionType
{
    None = 0,
    Local = 1,
    WebSocket = 1,
    P2P = 2
}
