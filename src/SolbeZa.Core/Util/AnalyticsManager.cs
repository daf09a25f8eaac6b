/*
 * Records device connect, disconnect and subscription events as trace lines through one shared
 * instance; the private constructor keeps Instance the only one.
 */
using System.Diagnostics;

namespace SolbeZa.Core.Util;

/// <summary>Usage events, written to the trace log; no analytics service is called.</summary>
public sealed class AnalyticsManager
{
    public static readonly AnalyticsManager Instance = new();

    private AnalyticsManager() { }

    /// <summary>
    /// Values are interpolated as given, so a null name or connection type shows as empty text.
    /// </summary>
    public void LogDeviceConnected(string deviceName, string connectionType)
        => Trace.WriteLine($"[Analytics] device_connected name={deviceName} connection={connectionType}");

    public void LogDeviceDisconnected(string deviceName, string connectionType)
        => Trace.WriteLine($"[Analytics] device_disconnected name={deviceName} connection={connectionType}");

    public void UpdateSubscriptionStatus(bool hasPremium)
        => Trace.WriteLine($"[Analytics] subscription premium={hasPremium}");
}
