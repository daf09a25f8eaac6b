using SolbeZa.Core.Auth;

namespace SolbeZa.Core.Util;

/// <summary>How this PC introduces itself to a phone ("macInfo").</summary>
public static class P2PDeviceIdentityBuilder
{
    public static object CreateMacInfoPayload() => new
    {
        version = GetVersion(),
        deviceName = Environment.MachineName,
        userId = GetUserId(),
        platform = "windows"
    };

    public static string GetVersion() => AppVersionInfo.Current;

    /// <summary>The signed-in account, or null.</summary>
    public static string? GetUserId() => AuthService.Instance.LoadSession().email;
}
