/*
 * Starts the app in a fixed order: toast notifications, then the WebSocket servers, then AppState,
 * then P2P if it was left enabled, and the main window last.
 */
using System.Diagnostics;
using System.Windows;
using SolbeZa.Core;
using SolbeZa.Core.Auth;
using SolbeZa.Core.P2P;
using SolbeZa.Core.Util;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;

namespace SolbeZa;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        WindowsNotificationService.Initialize();
        WindowsNotificationService.ToastActionInvoked += (_, a) =>
        {
            // A toast button runs its notification action directly; any other activation restores
            // and focuses the window and selects the Notifications tab.
            if (!a.OpenNotifications)
            {
                AppState.Instance.ExecuteNotificationAction(a.NotificationId, a.ActionName!, a.ReplyText);
                return;
            }
            if (MainWindow is { } window)
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
            }
            AppState.Instance.SelectedTab = TabIdentifier.Notifications;
        };

        // A failed start, such as a port already in use, is only logged, so the window still opens
        // and P2P can still be used.
        try { WebSocketServerManager.Instance.Start(); }
        catch (Exception ex) { Trace.WriteLine($"[App] WebSocket servers did not start: {ex.Message}"); }

        _ = AppState.Instance; // its constructor wires the managers

        // P2PSessionManager saves p2pEnabled; turn P2P back on as P2PView's Enable button does.
        var (token, deviceId, _) = AuthService.Instance.LoadSession();
        // P2P is turned back on only when the setting is on and the saved session has a token and
        // a positive device id; a failure is only logged, since the continuation runs only on
        // fault.
        if (SettingsStore.GetBool("p2pEnabled") && !string.IsNullOrEmpty(token) && deviceId > 0)
            P2PSessionManager.Instance.EnableAsync(deviceId, token).ContinueWith(
                t => Trace.WriteLine($"[App] Enable P2P failed: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);

        new MainWindow().Show();
    }
}
