namespace SolbeZa.Core.WebSocket;

public enum WebSocketServerType
{
    Main,
    Sync,
    Photos,
    Files
}
