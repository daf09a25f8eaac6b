namespace SolbeZa.Models;

/// <summary>
/// Identifies each navigable tab/section in the app.
/// </summary>
public enum TabIdentifier
{
    Notifications,
    Messages,
    Calls,
    Apps,
    Transfers,
    Photos,
    P2P,
    Help,
    Settings,
    Qr
}
