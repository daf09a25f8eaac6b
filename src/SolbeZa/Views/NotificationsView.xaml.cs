using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolbeZa.Core;
using SolbeZa.Models;

namespace SolbeZa.Views;

/// <summary>
/// Notification list view — flat (chronological) OR grouped by app (collapsible,
/// MIUI-style "Dumb Bells (N)"). The flat ItemsControl is bound via XAML; the
/// grouped one is built imperatively from AppState.Notifications each time it's
/// shown so collapse state can persist independently of item refetches.
/// </summary>
public partial class NotificationsView : UserControl
{
    /// <summary>
    /// False means the flat list is showing. While false, RefreshGroupedAsync does no grouping at
    /// all.
    /// </summary>
    private bool _groupedMode;
    private INotifyCollectionChanged? _observedNotifications;
    /// <summary>
    /// Package names of the groups the user has expanded. They live here because every group VM is
    /// rebuilt from scratch on each refresh.
    /// </summary>
    private readonly HashSet<string> _expandedGroups = new();
    /// <summary>
    /// Source of the newest grouping pass. A pass only publishes its result while its own source is
    /// still the current one.
    /// </summary>
    private CancellationTokenSource? _groupingCts;

    public NotificationsView()
    {
        InitializeComponent();
        AppState.Instance.PropertyChanged += OnAppStateChanged;
        // Hooks whatever collection AppState holds at construction, so arrivals are observed
        // before any AppState change fires.
        RebindNotificationsCollection();
    }

    // When the active device or its notification collection changes, rebind.
    private void OnAppStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either change is treated as possibly putting a different collection behind
        // Notifications. The view rebinds before it regroups.
        if (e.PropertyName is nameof(AppState.Notifications) or nameof(AppState.ActiveDeviceKey))
        {
            RebindNotificationsCollection();
            _ = RefreshGroupedAsync();
        }
    }

    private void RebindNotificationsCollection()
    {
        // Unhook the old collection first, so a replaced collection no longer triggers refreshes.
        if (_observedNotifications != null)
            _observedNotifications.CollectionChanged -= OnNotificationsChanged;

        _observedNotifications = AppState.Instance.Notifications;
        _observedNotifications.CollectionChanged += OnNotificationsChanged;
    }

    private void OnNotificationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // RefreshGroupedAsync does its grouping work in a background Task.Run, so
        // this handler returns immediately.
        _ = RefreshGroupedAsync();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
        => AppState.Instance.ClearNotifications();

    private void OnDismissClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is AppNotification notif)
            AppState.Instance.DismissNotification(notif);
    }

    private void OnActionClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not NotificationAction action) return;
        // The notification comes from the nearest ancestor whose DataContext is one. A button
        // outside a notification template does nothing.
        var notif = FindParentDataContext<AppNotification>(btn);
        if (notif == null) return;

        // A reply action only toggles the inline reply box. The action itself runs later from
        // SendReply with the typed text.
        if (action.Type == "reply")
        {
            notif.ActiveReplyAction = action;
            notif.IsReplying = !notif.IsReplying;
            notif.LastActionError = string.Empty;
            return;
        }

        AppState.Instance.ExecuteNotificationAction(notif, action);
    }

    private void OnReplySendClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is AppNotification notif)
            SendReply(notif);
    }

    private void OnReplyKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if ((sender as TextBox)?.Tag is AppNotification notif)
            SendReply(notif);
        // Enter is consumed even when the Tag holds no notification, so the TextBox never receives
        // it.
        e.Handled = true;
    }

    private static void SendReply(AppNotification notif)
    {
        var message = notif.ReplyText.Trim();
        // Text that is empty or only whitespace sends nothing. Nothing is sent either until a
        // reply action has been chosen.
        if (string.IsNullOrEmpty(message) || notif.ActiveReplyAction == null) return;
        AppState.Instance.ExecuteNotificationAction(notif, notif.ActiveReplyAction, message);
    }

    // Right-click menu on a notification — "Mute app temporarily" or "Mute app
    // permanently". The clicked item's DataContext is the AppNotification; the
    // ContextMenu's MenuItem parent is in the visual tree.
    private void OnNotificationContextMenuAction(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        var notif = mi.DataContext as AppNotification;
        // The MenuItem itself sits inside the ContextMenu; if its DataContext
        // didn't get set, fall back to walking the logical tree via Parent.
        if (notif == null && mi.Parent is ContextMenu cm)
            notif = (cm.PlacementTarget as FrameworkElement)?.DataContext as AppNotification;
        if (notif == null) return;

        // A missing or unrecognised Tag does nothing.
        switch (mi.Tag as string)
        {
            case "mute-temporary":
                AppState.Instance.TemporarilyMuteNotificationsForPackage(notif.Package);
                break;
            case "mute-permanent":
                AppState.Instance.ToggleAppNotifications(notif.Package, false);
                break;
        }
    }

    // ── grouping ──
    private void OnToggleGroupingClick(object sender, RoutedEventArgs e)
    {
        _groupedMode = !_groupedMode;
        FlatScrollViewer.Visibility = _groupedMode ? Visibility.Collapsed : Visibility.Visible;
        GroupedScrollViewer.Visibility = _groupedMode ? Visibility.Visible : Visibility.Collapsed;
        if (GroupToggleBtn.Content is TextBlock tb)
            tb.Foreground = _groupedMode
                ? (System.Windows.Media.Brush)FindResource("AccentBrush")
                : (System.Windows.Media.Brush)FindResource("SecondaryTextBrush");
        if (_groupedMode)
            _ = RefreshGroupedAsync();
    }

    private void OnExpandGroupClick(object sender, RoutedEventArgs e)
    {
        var package = (sender as Button)?.Tag as string;
        if (package == null) return;
        // Toggles the package's membership, then regroups so IsExpanded reflects the change.
        if (_expandedGroups.Contains(package)) _expandedGroups.Remove(package);
        else _expandedGroups.Add(package);
        _ = RefreshGroupedAsync();
    }

    private Task RefreshGroupedAsync()
    {
        // In flat mode nothing is grouped. Switching to grouped mode calls this again.
        if (!_groupedMode) return Task.CompletedTask;
        // Cancel any in-flight refresh so a burst of notification arrivals doesn't
        // re-render the grouped list 8 times. We coalesce on a 50ms debounce
        // window before kicking off the grouping work.
        try { _groupingCts?.Cancel(); }
        catch (ObjectDisposedException) { /* previous refresh already finished */ }
        // Stored before the task starts, so the next call can cancel this pass.
        var cts = _groupingCts = new CancellationTokenSource();
        // Run the LINQ grouping pass off the UI thread. Snapshot first, group on
        // worker, then marshal back only the small projected list.
        return Task.Run(async () =>
        {
            try
            {
                // 50ms debounce — wait until further CollectionChanged events stop firing.
                await Task.Delay(50, cts.Token);
                var notifications = await Dispatcher.InvokeAsync(() => AppState.Instance.Notifications.ToList());   // snapshot, on the UI thread that changes it
                // GroupBy keeps the order in which each package first appears, and AppName comes
                // from that first item. For example, packages [A, B, A] give group A with 2 items,
                // then group B with 1.
                var groups = await Task.Run(() => notifications
                    .GroupBy(n => n.Package)
                    .Select(g => new NotificationGroupVM
                    {
                        AppName   = g.First().App,
                        Package   = g.Key,
                        Items     = g.ToList(),
                        IsExpanded = _expandedGroups.Contains(g.Key)
                    })
                    .ToList(), cts.Token);
                // A newer refresh may have cancelled this pass while the grouping ran; its result
                // is then dropped.
                cts.Token.ThrowIfCancellationRequested();
                // Only push the result if we're still showing — user might have flipped
                // back to flat mode while we were grouping.
                _ = Dispatcher.BeginInvoke(() =>
                {
                    // Checked again on the UI thread. A newer refresh, or a switch to flat mode,
                    // between the post and its run discards this result.
                    if (cts == _groupingCts && _groupedMode)
                        GroupedList.ItemsSource = groups;
                });
            }
            catch (OperationCanceledException) { /* newer refresh took over */ }
            finally
            {
                if (cts == _groupingCts) cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Starts at the parent, not the element itself. Returns the first DataContext of type T, or
    /// null once the root is passed.
    /// </summary>
    private static T? FindParentDataContext<T>(DependencyObject obj) where T : class
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(obj);
        while (parent != null)
        {
            if (parent is FrameworkElement fe && fe.DataContext is T ctx) return ctx;
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return null;
    }
}
