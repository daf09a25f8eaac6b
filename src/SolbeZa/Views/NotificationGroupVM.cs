using SolbeZa.Core;

namespace SolbeZa.Views;

/// <summary>One app's notifications in NotificationsView's grouped list.</summary>
public sealed class NotificationGroupVM
{
    public string AppName { get; init; } = "";
    public string Package { get; init; } = "";
    public List<AppNotification> Items { get; init; } = new();
    /// <summary>
    /// Copied from NotificationsView's set of expanded packages each time the group is built.
    /// </summary>
    public bool IsExpanded { get; init; }
}
