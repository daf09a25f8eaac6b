/*
 * Checks that RouteForMessageType sends sample message types to their server channels, and that an
 * unknown type falls back to Main.
 */
using SolbeZa.Core.WebSocket;

namespace SolbeZa.Tests;

public class WebSocketMessageRouterTests
{
    [Theory]
    [InlineData("notificationAction", WebSocketServerType.Main)]
    [InlineData("requestSmsHistory", WebSocketServerType.Sync)]
    [InlineData("requestAlbumPhotos", WebSocketServerType.Photos)]
    [InlineData("downloadFile", WebSocketServerType.Files)]
    [InlineData("aTypeNobodyKnows", WebSocketServerType.Main)]
    public void EachTypeGoesToItsChannel(string type, WebSocketServerType expected)
        => Assert.Equal(expected, WebSocketMessageRouter.RouteForMessageType(type));
}
