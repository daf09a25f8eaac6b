/*
 * Drives the app sidebar: the active device's name, address and connection badge, a picker for
 * switching among connected devices, and the navigation rows, all read from and written to the
 * shared AppState. Bursts of AppState change notifications are merged into one background-priority
 * dispatcher pass for the header and one for the tab highlighting. A device chosen in the picker
 * is not switched to at once. Its key is stored as pending and applied by a queued pass, which
 * waits until the drop-down has closed. While the drop-down is open or a switch is pending,
 * syncing the picker from state is put off and replayed after close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolbeZa.Core;
using SolbeZa.Models;
using SolbeZa.Core.P2P;

namespace SolbeZa.Views
{
    public partial class SidebarView : UserControl
    {
        /// <summary>
        /// Single state source for the sidebar; the constructor subscribes to its PropertyChanged,
        /// and every click handler writes back into it.
        /// </summary>
        private readonly AppState  _state        = AppState.Instance;
        /// <summary>
        /// Pairs each generated nav row with its tab so RefreshTabStyles can restyle them; the P2P,
        /// Help and Settings buttons come from XAML and are styled separately.
        /// </summary>
        private readonly List<(TabIdentifier tab, Button btn)> _tabButtons = new();
        /// <summary>
        /// True only while SyncDevicePicker sets SelectedItem itself, so OnDeviceSelectionChanged
        /// ignores that change instead of treating it as a user switch.
        /// </summary>
        private bool _isUpdatingPicker;
        /// <summary>
        /// Each queued flag means a dispatcher callback is already scheduled; further requests
        /// return early until that callback clears it.
        /// </summary>
        private bool _isRefreshQueued;
        private bool _isTabRefreshQueued;
        private bool _isPickerDropDownOpen;
        /// <summary>
        /// Set when SyncDevicePicker had to skip its work; closing the drop-down then queues a
        /// Refresh to replay the sync.
        /// </summary>
        private bool _hasDeferredPickerSync;
        private bool _isDeviceSwitchQueued;
        /// <summary>
        /// Device key the user picked but that has not yet been passed to SwitchDevice; null or
        /// blank means no switch is pending.
        /// </summary>
        private string? _pendingSelectedDeviceKey;

        /// <summary>
        /// Order of this array is the top-to-bottom order of the generated nav rows.
        /// </summary>
        private static readonly TabIdentifier[] ConnectedTabs =
        {
            TabIdentifier.Notifications,
            TabIdentifier.Messages,
            TabIdentifier.Calls,
            TabIdentifier.Apps,
            TabIdentifier.Photos,
            TabIdentifier.Transfers
        };

        /// <summary>
        /// InitializeComponent must run first so the named elements exist. BuildTabButtons must
        /// precede Refresh, because Refresh ends in RefreshTabStyles, which only styles rows
        /// already in _tabButtons.
        /// </summary>
        public SidebarView()
        {
            InitializeComponent();
            VersionText.Text = $"v{_state.AppVersion}";

            DevicePicker.DropDownOpened += OnDevicePickerDropDownOpened;
            DevicePicker.DropDownClosed += OnDevicePickerDropDownClosed;

            _state.PropertyChanged += OnStateChanged;
            BuildTabButtons();
            Refresh();
        }

        // -------------------------------------------------------------------
        // Build nav rows from TabIdentifier
        // -------------------------------------------------------------------
        private void BuildTabButtons()
        {
            // Clearing both collections lets a rebuild replace the rows instead of appending
            // duplicates.
            TabButtons.Items.Clear();
            _tabButtons.Clear();

            foreach (var tab in ConnectedTabs)
            {
                var btn = new Button
                {
                    Style   = (Style)FindResource("SidebarRowButtonStyle"),
                    ToolTip = tab.DisplayName(),
                    Margin  = new Thickness(0, 1, 0, 1)
                };

                var panel = new DockPanel();

                var iconText = new TextBlock
                {
                    Text  = tab.Icon(),
                    Style = (Style)FindResource("SidebarIconStyle")
                };

                var labelText = new TextBlock
                {
                    Text  = tab.DisplayName(),
                    Style = (Style)FindResource("SidebarLabelStyle")
                };

                panel.Children.Add(iconText);
                panel.Children.Add(labelText);
                btn.Content = panel;

                // Each handler captures its own loop variable, so every row selects its own tab.
                // Restyling here updates the highlight at once rather than waiting for a queued
                // pass.
                btn.Click += (_, _) =>
                {
                    _state.SelectedTab = tab;
                    RefreshTabStyles();
                };

                _tabButtons.Add((tab, btn));
                TabButtons.Items.Add(btn);
            }
        }

        // -------------------------------------------------------------------
        // React to AppState changes
        // -------------------------------------------------------------------
        private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            // These properties affect the header or picker and get a full Refresh, which also
            // restyles tabs; a SelectedTab change only needs the lighter tab restyle.
            if (e.PropertyName is nameof(AppState.IsConnected)
                or nameof(AppState.Device)
                or nameof(AppState.Status)
                or nameof(AppState.ActiveDeviceKey)
                or nameof(AppState.ConnectedDevices)
                or nameof(AppState.ConnectedDevicesCount)
                or nameof(AppState.CurrentConnectionType))
            {
                QueueRefresh();
            }

            if (e.PropertyName is nameof(AppState.SelectedTab))
            {
                QueueTabRefresh();
            }
        }

        /// <summary>
        /// Coalesces requests: the first call schedules a Background-priority Refresh and later
        /// calls return until it runs. The flag is cleared before Refresh, so a change raised
        /// during Refresh can queue another pass.
        /// </summary>
        private void QueueRefresh()
        {
            if (_isRefreshQueued)
                return;

            _isRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _isRefreshQueued = false;
                Refresh();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void QueueTabRefresh()
        {
            if (_isTabRefreshQueued)
                return;

            _isTabRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _isTabRefreshQueued = false;
                RefreshTabStyles();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // -------------------------------------------------------------------
        // Refresh header and nav styling
        // -------------------------------------------------------------------
        private void Refresh()
        {
            // Device name (truncated)
            string name = _state.Device?.Name ?? "Droid2PC";
            // Names longer than 22 characters are cut: a 30-character name shows its first 22
            // characters plus an ellipsis, 23 in total. A name of exactly 22 characters is shown
            // unchanged.
            DeviceNameText.Text = name.Length > 22 ? name[..22] + "…" : name;
            SyncDevicePicker();

            // Address + connection badge
            var device = _state.Device;
            if (device != null)
            {
                // Hostname is preferred, with IpAddress as the fallback; this text only appears
                // for connection types other than Local and P2P.
                string addr = !string.IsNullOrEmpty(device.Hostname)
                    ? device.Hostname
                    : device.IpAddress;

                DeviceAddressText.Text = _state.CurrentConnectionType switch
                {
                    ConnectionType.Local => "WebSocket",
                    ConnectionType.P2P   => GetP2PConnectionTypeText(),
                    _                    => addr
                };

                // Each case yields a glyph, a foreground ARGB string and a background ARGB string.
                // The default case matches the look of the not-connected branch below.
                var (icon, fg, bg) = _state.CurrentConnectionType switch
                {
                    ConnectionType.Local => ("\uE701", "#FF30D158", "#1E30D158"),
                    ConnectionType.P2P   => ("\uE968", "#FF0A84FF", "#1E0A84FF"),
                    _                    => ("\uE704", "#FF8E8E93", "#1A8E8E93")
                };
                ConnectionIcon.Text        = icon;
                ConnectionIcon.Foreground  = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg));
                DeviceAddressText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg));
                ConnectionBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
            }
            else
            {
                // With no device, the badge shows the same icon and colours as the default
                // connection case, with fixed text.
                DeviceAddressText.Text       = "Not connected";
                ConnectionIcon.Text          = "\uE704";
                ConnectionIcon.Foreground    = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8E8E93"));
                DeviceAddressText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8E8E93"));
                ConnectionBadge.Background   = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A8E8E93"));
            }

            RefreshTabStyles();
        }

        private void SyncDevicePicker()
        {
            // ItemsSource is reassigned only when AppState exposes a different collection
            // instance, so routine refreshes do not regenerate the picker's items.
            if (!ReferenceEquals(DevicePicker.ItemsSource, _state.ConnectedDevices))
            {
                DevicePicker.ItemsSource = _state.ConnectedDevices;
            }

            int connectedCount = _state.ConnectedDevices.Count;
            // The picker is only useful with two or more devices: a count of 0 or 1 collapses and
            // disables it.
            DevicePicker.Visibility = connectedCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            DevicePicker.IsEnabled = connectedCount > 1;

            var selected = _state.ActiveDeviceState;
            var pickerSelected = DevicePicker.SelectedItem as ConnectedDeviceState;

            // Writing SelectedItem while the user is choosing, or before a pending switch runs,
            // would overwrite the user's pick. The sync is only flagged here and is replayed after
            // the drop-down closes.
            if (_isPickerDropDownOpen || !string.IsNullOrWhiteSpace(_pendingSelectedDeviceKey))
            {
                _hasDeferredPickerSync = true;
                return;
            }

            // Picker already shows the active device, so there is nothing left to defer.
            if (ReferenceEquals(pickerSelected, selected))
            {
                _hasDeferredPickerSync = false;
                return;
            }

            // The finally block resets the guard even if the assignment throws, so later user
            // selections are not ignored.
            try
            {
                _isUpdatingPicker = true;
                DevicePicker.SelectedItem = selected;
            }
            finally
            {
                _isUpdatingPicker = false;
            }

            _hasDeferredPickerSync = false;
            LogPickerEvent($"DevicePicker sync applied: connectedCount={connectedCount}, activeKey='{selected?.DeviceKey}', selectedKey='{(DevicePicker.SelectedItem as ConnectedDeviceState)?.DeviceKey}'");
        }

        /// <summary>
        /// Same coalescing as QueueRefresh: several selections before the callback runs lead to one
        /// ApplyPendingDeviceSwitch, which reads only the latest pending key.
        /// </summary>
        private void QueuePendingDeviceSwitch()
        {
            if (_isDeviceSwitchQueued)
                return;

            _isDeviceSwitchQueued = true;
            Dispatcher.BeginInvoke(new Action(ApplyPendingDeviceSwitch), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ApplyPendingDeviceSwitch()
        {
            _isDeviceSwitchQueued = false;

            var target = _pendingSelectedDeviceKey;
            if (string.IsNullOrWhiteSpace(target))
                return;

            // The pending key must be cleared before the SyncDevicePicker calls below; otherwise a
            // non-blank key would make them defer instead of resyncing.
            _pendingSelectedDeviceKey = null;

            // Target is already active, so only the picker needs realigning.
            if (string.Equals(target, _state.ActiveDeviceKey, StringComparison.Ordinal))
            {
                SyncDevicePicker();
                return;
            }

            LogPickerEvent($"DevicePicker switch requested: target='{target}', activeBefore='{_state.ActiveDeviceKey}'");

            // On rejection the picker is resynced so it shows the device that is still active, not
            // the refused choice.
            if (!_state.SwitchDevice(target))
            {
                LogPickerEvent($"DevicePicker switch rejected: target='{target}', activeStill='{_state.ActiveDeviceKey}'");
                SyncDevicePicker();
                return;
            }

            LogPickerEvent($"DevicePicker switch applied: target='{target}', activeAfter='{_state.ActiveDeviceKey}'");

            // A successful switch changes the header data, so a full refresh is queued.
            QueueRefresh();
        }

        private void OnDevicePickerDropDownOpened(object? sender, EventArgs e)
        {
            _isPickerDropDownOpen = true;
            LogPickerEvent($"DevicePicker dropdown opened: activeKey='{_state.ActiveDeviceKey}'");
        }

        /// <summary>
        /// Closing the drop-down releases what was held while it was open: any pending switch, then
        /// any deferred picker sync.
        /// </summary>
        private void OnDevicePickerDropDownClosed(object? sender, EventArgs e)
        {
            _isPickerDropDownOpen = false;
            LogPickerEvent($"DevicePicker dropdown closed: pendingTarget='{_pendingSelectedDeviceKey ?? string.Empty}'");

            if (!string.IsNullOrWhiteSpace(_pendingSelectedDeviceKey))
            {
                QueuePendingDeviceSwitch();
            }

            if (_hasDeferredPickerSync)
            {
                QueueRefresh();
            }
        }

        private static void LogPickerEvent(string message)
        {
            DebugLogger.Instance.Log(message, LogLevel.Debug, nameof(SidebarView));
        }

        /// <summary>
        /// Refines the P2P label using the active device. No active device or no P2P id gives
        /// "P2P", and a Local device gives "WebSocket". Otherwise the session manager's string is
        /// mapped: "WebSocket", "P2P direct" and "P2P relay" pass through, and any other value,
        /// such as an unexpected string, falls back to "P2P".
        /// </summary>
        private string GetP2PConnectionTypeText()
        {
            var activeDevice = _state.ActiveDeviceState;
            if (activeDevice == null)
            {
                return "P2P";
            }

            if (activeDevice.ConnectionType == ConnectionType.Local)
            {
                return "WebSocket";
            }

            if (activeDevice.P2PDeviceId.HasValue)
            {
                var pType = P2PSessionManager.Instance.GetConnectionType(activeDevice.P2PDeviceId.Value);
                if (pType == "WebSocket" || activeDevice.ConnectionType == ConnectionType.Local)
                    return "WebSocket";
                return pType switch
                {
                    "P2P direct" => "P2P direct",
                    "P2P relay" => "P2P relay",
                    _ => "P2P"
                };
            }

            return "P2P";
        }

        /// <summary>
        /// Each generated row and the three fixed buttons get the selected style and primary brush
        /// if they match SelectedTab, else the normal style and secondary brush. This method can
        /// therefore run any number of times with the same result.
        /// </summary>
        private void RefreshTabStyles()
        {
            foreach (var (tab, btn) in _tabButtons)
            {
                bool selected = _state.SelectedTab == tab;
                btn.Style       = (Style)FindResource(selected ? "SidebarRowButtonSelectedStyle" : "SidebarRowButtonStyle");
                btn.Foreground  = selected
                    ? (Brush)FindResource("PrimaryTextBrush")
                    : (Brush)FindResource("SecondaryTextBrush");
            }

            bool p2pSel = _state.SelectedTab == TabIdentifier.P2P;
            P2PBtn.Style      = (Style)FindResource(p2pSel ? "SidebarRowButtonSelectedStyle" : "SidebarRowButtonStyle");
            P2PBtn.Foreground = p2pSel
                ? (Brush)FindResource("PrimaryTextBrush")
                : (Brush)FindResource("SecondaryTextBrush");

            bool helpSel = _state.SelectedTab == TabIdentifier.Help;
            HelpBtn.Style      = (Style)FindResource(helpSel ? "SidebarRowButtonSelectedStyle" : "SidebarRowButtonStyle");
            HelpBtn.Foreground = helpSel
                ? (Brush)FindResource("PrimaryTextBrush")
                : (Brush)FindResource("SecondaryTextBrush");

            bool setSel = _state.SelectedTab == TabIdentifier.Settings;
            SettingsBtn.Style      = (Style)FindResource(setSel ? "SidebarRowButtonSelectedStyle" : "SidebarRowButtonStyle");
            SettingsBtn.Foreground = setSel
                ? (Brush)FindResource("PrimaryTextBrush")
                : (Brush)FindResource("SecondaryTextBrush");
        }

        // -------------------------------------------------------------------
        // Disconnect — show confirmation dialog, then disconnect
        // -------------------------------------------------------------------
        private void OnDisconnectClick(object sender, RoutedEventArgs e)
        {
            // Disconnect only happens on Yes; the prompt falls back to "device" when no device
            // name is known.
            var result = System.Windows.MessageBox.Show(
                "Do you want to disconnect \"" + (_state.Device?.Name ?? "device") + "\"?",
                "Disconnect Device",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                _state.DisconnectDevice();
            }
        }

        // -------------------------------------------------------------------
        // Device picker
        // -------------------------------------------------------------------
        private void OnDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the change SyncDevicePicker makes itself, so resyncing never triggers a
            // switch.
            if (_isUpdatingPicker)
                return;

            var selectedKey = (DevicePicker.SelectedItem as ConnectedDeviceState)?.DeviceKey;
            // A blank key, for example after the selection is cleared, is not a request to switch.
            if (string.IsNullOrWhiteSpace(selectedKey))
                return;

            // Choosing the already-active device cancels any switch still pending.
            if (string.Equals(selectedKey, _state.ActiveDeviceKey, StringComparison.Ordinal))
            {
                _pendingSelectedDeviceKey = null;
                return;
            }

            _pendingSelectedDeviceKey = selectedKey;

            // While the drop-down is open, each selection only overwrites the pending key, so the
            // last pick wins. The switch is queued later by OnDevicePickerDropDownClosed.
            if (!_isPickerDropDownOpen)
            {
                QueuePendingDeviceSwitch();
            }
        }

        // -------------------------------------------------------------------
        // Nav clicks
        // -------------------------------------------------------------------
        private void OnSettingsClick(object sender, RoutedEventArgs e)
        { _state.SelectedTab = TabIdentifier.Settings; RefreshTabStyles(); }

        /// <summary>
        /// Like the generated rows, the fixed nav buttons write SelectedTab and restyle
        /// immediately.
        /// </summary>
        private void OnP2PClick(object sender, RoutedEventArgs e)
        { _state.SelectedTab = TabIdentifier.P2P; RefreshTabStyles(); }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        { _state.SelectedTab = TabIdentifier.Help; RefreshTabStyles(); }
    }
}
