/*
 * Shows the live state of the shared peer-to-peer session manager and lets the user turn P2P on
 * and off, sign in or out, connect or disconnect devices and rotate the signing key. Refresh
 * rebuilds every section from fresh snapshots each time it runs. It runs on load, after each
 * manager property change (queued onto the UI thread), and after sign-in, sign-out and key
 * rotation. Device and connection rows are built in code, and each button carries its device id in
 * Tag for the shared click handlers. One error text is cleared when an action starts and set when
 * it fails.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolbeZa.Core;
using SolbeZa.Core.Auth;
using SolbeZa.Core.P2P;

namespace SolbeZa.Views;

public partial class P2PView : UserControl
{
    /// <summary>
    /// The view keeps no session state of its own; every section is read back from this shared
    /// instance on each refresh.
    /// </summary>
    private readonly P2PSessionManager _p2p = P2PSessionManager.Instance;

    public P2PView()
    {
        InitializeComponent();
        // Subscribing in Loaded and detaching in Unloaded ties the handler to the time the control
        // is in the visual tree, and a control that is loaded again re-subscribes.
        Loaded += OnLoaded;
        Unloaded += (_, _) => _p2p.PropertyChanged -= OnP2PChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _p2p.PropertyChanged += OnP2PChanged;
        // Refresh runs right after subscribing so the current state shows without waiting for the
        // first change event.
        Refresh();
    }

    private void OnP2PChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Controls can only be touched on their dispatcher's thread, so the refresh is queued
        // there asynchronously rather than run on the thread that raised the event; every change
        // queues its own full Refresh.
        Dispatcher.BeginInvoke(() => Refresh());
    }

    private void Refresh()
    {
        // stage names the last section started, so the warning logged in the catch block points at
        // where the failure happened. Sections after the failing one keep whatever they showed
        // before.
        var stage = "init";
        try
        {
            stage = "clear-error";
            ClearError();

            // Account section
            stage = "account";
            var (_, _, email) = AuthService.Instance.LoadSession();
            // Only the email is used here; a null email shows a dash.
            EmailText.Text = email ?? "—";

            // Enable/Disable button
            if (_p2p.IsEnabled)
            {
                EnableBtn.Content = "Disable";
                EnableBtn.Style = (Style)FindResource("DestructiveButtonStyle");
            }
            else
            {
                EnableBtn.Content = "Enable";
                EnableBtn.Style = (Style)FindResource("GlassButtonStyle");
            }

            // Signaling status
            stage = "signaling-state";
            // Any state not listed falls through to the grey "Disconnected" pair.
            var (dotColor, statusText) = _p2p.SignalingState switch
            {
                SignalingState.Connected    => (System.Windows.Media.Colors.LimeGreen, "Connected"),
                SignalingState.Connecting   => (System.Windows.Media.Colors.Orange, "Connecting…"),
                SignalingState.Reconnecting => (System.Windows.Media.Colors.Orange, "Reconnecting…"),
                SignalingState.Failed       => (System.Windows.Media.Colors.Red, "Failed"),
                _                           => ((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#8E8E93"), "Disconnected"),
            };
            SignalingDot.Fill = new System.Windows.Media.SolidColorBrush(dotColor);
            SignalingStatusText.Text = statusText;

            // Online devices
            stage = "online-devices";
            // The snapshot is copied once so the badge count, the card and the list all come from
            // the same set of ids.
            var onlineIds = _p2p.GetOnlineDeviceIdsSnapshot().ToList();
            var onlineCount = onlineIds.Count;
            OnlineCountPanel.Visibility = onlineCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            OnlineCountText.Text = onlineCount.ToString();

            // Devices card (only when signaling is connected)
            DevicesCard.Visibility = _p2p.SignalingState == SignalingState.Connected
                ? Visibility.Visible : Visibility.Collapsed;

            // The list is rebuilt even while the card is collapsed, so it is already current when
            // signaling connects.
            RebuildDevicesList(onlineIds);

            // Active connections card
            stage = "active-connections";
            // Only fully connected sessions are listed here; sessions still in a handshake state
            // appear as a progress bar in the device list instead.
            var activeConns = _p2p.GetConnectionsSnapshot()
                .Where(c => c.State == P2PSessionState.Connected)
                .ToList();
            ActiveConnCard.Visibility = activeConns.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;

            RebuildActiveConns(activeConns);

            // Signing key section
            stage = "signing-key";
            var createdAt = P2PKeyManager.Instance.GetSigningKeyCreatedAt();
            var ageDays   = P2PKeyManager.Instance.GetSigningKeyAgeDays();

            // Each panel follows its own value, so the created date and the age can show or hide
            // independently.
            NoKeyText.Visibility     = createdAt == null ? Visibility.Visible : Visibility.Collapsed;
            KeyCreatedPanel.Visibility = createdAt != null ? Visibility.Visible : Visibility.Collapsed;
            KeyAgePanel.Visibility   = ageDays != null ? Visibility.Visible : Visibility.Collapsed;

            if (createdAt.HasValue)
                KeyCreatedText.Text = createdAt.Value.ToString("MMM d, yyyy");

            if (ageDays.HasValue)
            {
                KeyAgeText.Text = $"{ageDays} days";
                // TryFindResource returns null for a missing key instead of throwing, so built-in
                // brushes stand in.
                var secondaryBrush = (System.Windows.Media.Brush?)TryFindResource("SecondaryTextBrush") ?? System.Windows.Media.Brushes.Gray;
                var orangeBrush = (System.Windows.Media.Brush?)TryFindResource("OrangeBrush") ?? System.Windows.Media.Brushes.Orange;
                // The threshold is strict: an age of 366 days turns orange and shows the warning,
                // while 365 stays in the secondary colour.
                KeyAgeText.Foreground = ageDays > 365 ? orangeBrush : secondaryBrush;
                KeyAgeWarning.Visibility = ageDays > 365 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // The old age text is left in place, but its panel is already collapsed above.
                KeyAgeWarning.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // Counts are re-read from fresh snapshots because the locals in the try block may not
            // have been assigned when it failed.
            var onlineCountForLog = _p2p.GetOnlineDeviceIdsSnapshot().Count;
            var connectionsCountForLog = _p2p.GetConnectionsSnapshot().Count;
            DebugLogger.Instance.Log(
                $"P2P view refresh failed at stage '{stage}'. " +
                $"isEnabled={_p2p.IsEnabled}, signaling={_p2p.SignalingState}, " +
                $"onlineCount={onlineCountForLog}, connectionsCount={connectionsCountForLog}. " +
                $"Exception: {ex}",
                LogLevel.Warning, nameof(P2PView));
        }
    }

    /// <summary>
    /// Clears the list and adds one row per id, in the order given. Each row has a right-docked
    /// badge, a platform icon and the device name. A missing or blank name falls back to "Device
    /// N", and a missing or blank platform becomes "unknown".
    /// </summary>
    private void RebuildDevicesList(System.Collections.Generic.List<int> deviceIds)
    {
        DevicesList.Items.Clear();
        NoDevicesText.Visibility = deviceIds.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var deviceId in deviceIds)
        {
            string deviceName;
            if (_p2p.DeviceNames.TryGetValue(deviceId, out var name) && !string.IsNullOrWhiteSpace(name))
                deviceName = name;
            else
                deviceName = $"Device {deviceId}";

            string platform;
            if (_p2p.DevicePlatforms.TryGetValue(deviceId, out var plat) && !string.IsNullOrWhiteSpace(plat))
                platform = plat;
            else
                platform = "unknown";
            var connState = _p2p.GetConnectionState(deviceId);

            var panel = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };

            // Device type icon
            var icon = new TextBlock
            {
                Text = platform.Contains("android", StringComparison.OrdinalIgnoreCase) ? "\uE8BD" : "\uE977",
                FontFamily = (System.Windows.Media.FontFamily)FindResource("FallbackIconFont"),
                FontSize = 16,
                Foreground = (System.Windows.Media.Brush)FindResource("SecondaryTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // Name
            var nameText = new TextBlock
            {
                Text = deviceName,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Medium
            };

            // State badge / button (right-aligned via DockPanel.Dock = Right)
            FrameworkElement badge;
            // Connected shows a green label, the three handshake states show an indeterminate bar,
            // and every other state gets a Connect button.
            if (connState == P2PSessionState.Connected)
            {
                badge = new TextBlock
                {
                    Text = "✓ Connected",
                    Foreground = (System.Windows.Media.Brush)FindResource("GreenBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            else if (connState is P2PSessionState.Connecting or P2PSessionState.KeyExchange or P2PSessionState.Negotiating)
            {
                badge = new ProgressBar
                {
                    IsIndeterminate = true,
                    Width = 80,
                    Height = 3,
                    Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"),
                    Background = (System.Windows.Media.Brush)FindResource("SurfaceBrush"),
                    BorderThickness = new Thickness(0)
                };
            }
            else
            {
                var btn = new Button
                {
                    Content = "Connect",
                    Style = (Style)FindResource("GlassButtonStyle"),
                    Height = 28,
                    Padding = new Thickness(10, 4, 10, 4),
                    Tag = deviceId
                };
                btn.Click += OnConnectDeviceClick;
                badge = btn;
            }

            // The badge is added first and docked right. The icon docks left by default, and the
            // name, added last, fills the remaining space.
            DockPanel.SetDock(badge, Dock.Right);
            panel.Children.Add(badge);
            panel.Children.Add(icon);
            panel.Children.Add(nameText);

            DevicesList.Items.Add(panel);
        }
    }

    /// <summary>
    /// Rebuilds the active connection rows the same way, each with a Disconnect button tagged with
    /// its device id. A stored name is used as it is, and "Device N" appears only when the id has
    /// no entry.
    /// </summary>
    private void RebuildActiveConns(System.Collections.Generic.List<P2PConnection> conns)
    {
        ActiveConnList.Items.Clear();
        foreach (var conn in conns)
        {
            string deviceName;
            if (_p2p.DeviceNames.TryGetValue(conn.DeviceId, out var name))
            {
                deviceName = name;
            }
            else
            {
                deviceName = $"Device {conn.DeviceId}";
            }

            var panel = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var discBtn = new Button
            {
                Content = "Disconnect",
                Style = (Style)FindResource("DestructiveButtonStyle"),
                Height = 28,
                Padding = new Thickness(8, 4, 8, 4),
                Tag = conn.DeviceId
            };
            discBtn.Click += OnDisconnectDeviceClick;

            var nameText = new TextBlock
            {
                Text = deviceName,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Medium
            };

            DockPanel.SetDock(discBtn, Dock.Right);
            panel.Children.Add(discBtn);
            panel.Children.Add(nameText);
            ActiveConnList.Items.Add(panel);
        }
    }

    // ── Button Handlers ───────────────────────────────────

    private async void OnToggleP2PClick(object sender, RoutedEventArgs e)
    {
        // Disabling needs no session. Enabling needs a stored token and a nonzero device id,
        // otherwise it stops with a sign-in message.
        ClearError();
        if (_p2p.IsEnabled)
        {
            await _p2p.DisableAsync();
        }
        else
        {
            var (token, deviceId, _) = AuthService.Instance.LoadSession();
            if (string.IsNullOrEmpty(token) || deviceId == 0)
            {
                ShowError("Please sign in first.");
                return;
            }

            // The loading panel shows and the button is disabled for the whole await so it cannot
            // be pressed twice. The finally block restores both whether enabling succeeds or
            // throws.
            P2PLoadingPanel.Visibility = Visibility.Visible;
            P2PErrorText.Visibility = Visibility.Collapsed;
            EnableBtn.IsEnabled = false;

            try
            {
                await _p2p.EnableAsync(deviceId, token);
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and the user sees only a generic message.
                DebugLogger.Instance.Log($"Enable P2P failed: {ex}", LogLevel.Warning, nameof(P2PView));
                ShowError("Failed to enable P2P. Please try again.");
            }
            finally
            {
                P2PLoadingPanel.Visibility = Visibility.Collapsed;
                EnableBtn.IsEnabled = true;
            }
        }
    }

    private void OnSignInClick(object sender, RoutedEventArgs e)
    {
        // The dialog is modal and owned by the parent window. Only a true result notifies
        // credential listeners and refreshes the view.
        var win = new AuthWindow { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
        {
            AppState.Instance.NotifyP2PCredentialsChanged();
            Refresh();
        }
    }

    private void OnSignOutClick(object sender, RoutedEventArgs e)
    {
        if (_p2p.IsEnabled)
            _ = _p2p.DisableAsync();
        AuthService.Instance.Logout();
        AppState.Instance.NotifyP2PCredentialsChanged();
        Refresh();
    }

    private async void OnConnectDeviceClick(object sender, RoutedEventArgs e)
    {
        // The pattern match ignores any sender that is not a button carrying an int device id.
        if (sender is Button btn && btn.Tag is int deviceId)
        {
            ClearError();
            // No Refresh is called here, so the row's badge changes only when a later refresh
            // runs.
            try { await _p2p.ConnectToAsync(deviceId); }
            catch (Exception ex)
            {
                DebugLogger.Instance.Log($"Connect to P2P device {deviceId} failed: {ex}", LogLevel.Warning, nameof(P2PView));
                ShowError("Failed to connect to device. Please try again.");
            }
        }
    }

    private void OnDisconnectDeviceClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is int deviceId)
            _p2p.DisconnectFrom(deviceId);
    }

    private async void OnRotateKeyClick(object sender, RoutedEventArgs e)
    {
        ClearError();
        // The button stays disabled and the spinner panel visible until the finally block, whether
        // rotation succeeds or fails.
        RotateKeyBtn.IsEnabled = false;
        RotatingPanel.Visibility = Visibility.Visible;
        RotateKeyStatus.Visibility = Visibility.Collapsed;

        try
        {
            // The key is rotated locally first. Registration only follows when a token and a
            // positive device id are stored, so a signed-out user still sees the success message
            // without any registration.
            P2PKeyManager.Instance.RotateSigningKey();
            var (token, deviceId, _) = AuthService.Instance.LoadSession();
            if (!string.IsNullOrEmpty(token) && deviceId > 0)
                await AuthService.Instance.RegisterSigningKeyAsync(deviceId, token);

            RotateKeyStatus.Text = "✓ Key rotated successfully";
            RotateKeyStatus.Foreground = (System.Windows.Media.Brush)FindResource("GreenBrush");
            RotateKeyStatus.Visibility = Visibility.Visible;
            // Refresh updates the key's created date and age to match the new key.
            Refresh();
        }
        catch (Exception ex)
        {
            DebugLogger.Instance.Log($"Rotate signing key failed: {ex}", LogLevel.Warning, nameof(P2PView));
            RotateKeyStatus.Text = "Error: failed to rotate signing key.";
            RotateKeyStatus.Foreground = (System.Windows.Media.Brush)FindResource("DestructiveBrush");
            RotateKeyStatus.Visibility = Visibility.Visible;
        }
        finally
        {
            RotateKeyBtn.IsEnabled = true;
            RotatingPanel.Visibility = Visibility.Collapsed;
        }
    }

    // ── Error display ─────────────────────────────────────

    private void ShowError(string msg)
    {
        // The message stays visible until the next ClearError.
        P2PErrorText.Text = msg;
        P2PErrorText.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        // Called at the start of each action so a stale error does not outlive the action that
        // caused it.
        P2PErrorText.Text = string.Empty;
        P2PErrorText.Visibility = Visibility.Collapsed;
    }
}
