/*
 * Holds the bindable state for one connected phone (identity, status, transport, browsing
 * positions and the collections the UI lists) and raises PropertyChanged so WPF bindings refresh.
 * Setters skip equal values and also announce DisplayName and PickerLabel when they feed them. The
 * AppState part runs delayed follow-ups after P2P and notification-toggle events. Each one waits,
 * moves to the UI dispatcher, and acts only if the connection state or the registered token still
 * matches, so stale timers do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.ComponentModel;
using System.Collections.ObjectModel;
using SolbeZa.Core.WebSocket;
using SolbeZa.Core.P2P;
using SolbeZa.Models;
using System.Runtime.CompilerServices;
using SolbeZa.Core.Util;
using System.Windows.Threading;

namespace SolbeZa.Core
{
    public sealed class ConnectedDeviceState : INotifyPropertyChanged
    {
        private string _deviceKey;
        private Device? _device;
        private DeviceStatus? _status;
        private string? _pickerNameOverride;
        private ConnectionType _connectionType;
        private int? _p2PDeviceId;
        private string? _clientIpAddress;
        private string? _wallpaperBase64;
        private SmsConversation? _selectedSmsConversation;

        /// <summary>
        /// File browsing starts at the root path.
        /// </summary>
        private string _currentFilePath = "/";

        private string? _currentAlbumId;
        private string? _currentAlbumName;
        private bool _hasRequestedInitialSync;
        private long _connectionTimeMs;

        /// <summary>
        /// These collections are created once and exposed get-only, so code fills and clears their
        /// contents and bindings stay attached.
        /// </summary>
        public ObservableCollection<AppNotification> Notifications { get; } = new();
        public ObservableCollection<SmsConversation> SmsConversations { get; } = new();
        public ObservableCollection<PhoneCall> Calls { get; } = new();
        public ObservableCollection<AndroidApp> AndroidApps { get; } = new();
        public ObservableCollection<PhotoAlbum> Albums { get; } = new();
        public ObservableCollection<PhotoItem> CurrentAlbumPhotos { get; } = new();
        public ObservableCollection<FileItem> CurrentFiles { get; } = new();
        public ObservableCollection<StorageVolume> StorageVolumes { get; } = new();
        public ObservableCollection<FileTransferInfo> ActiveTransfers { get; } = new();
        /// <summary>
        /// Ordinal comparison means notification IDs match only when the case is exact.
        /// </summary>
        public HashSet<string> DismissedNotificationIds { get; } = new(StringComparer.Ordinal);

        public ConnectedDeviceState(string deviceKey)
        {
            _deviceKey = deviceKey;
        }

        public string DeviceKey
        {
            get => _deviceKey;
            set
            {
                // A new key can change the fallback name, so both derived labels are announced
                // again.
                if (string.Equals(_deviceKey, value, StringComparison.Ordinal))
                {
                    return;
                }

                _deviceKey = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(PickerLabel));
            }
        }

        public Device? Device
        {
            get => _device;
            set
            {
                // Compared by reference: assigning a new Device object with identical data still
                // raises notifications.
                if (ReferenceEquals(_device, value))
                {
                    return;
                }

                _device = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(PickerLabel));
            }
        }

        public DeviceStatus? Status
        {
            get => _status;
            set
            {
                // Status feeds only the battery part of PickerLabel, so DisplayName is not
                // announced.
                if (ReferenceEquals(_status, value))
                {
                    return;
                }

                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PickerLabel));
            }
        }

        public ConnectionType ConnectionType
        {
            get => _connectionType;
            set
            {
                if (_connectionType == value)
                {
                    return;
                }

                _connectionType = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PickerLabel));
            }
        }

        public int? P2PDeviceId
        {
            get => _p2PDeviceId;
            set
            {
                if (_p2PDeviceId == value)
                {
                    return;
                }

                _p2PDeviceId = value;
                OnPropertyChanged();
            }
        }

        public string? ClientIpAddress
        {
            get => _clientIpAddress;
            set
            {
                // Addresses that differ only in letter case count as equal and raise no
                // notification.
                if (string.Equals(_clientIpAddress, value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _clientIpAddress = value;
                OnPropertyChanged();
            }
        }

        public string? WallpaperBase64
        {
            get => _wallpaperBase64;
            set
            {
                if (_wallpaperBase64 == value)
                {
                    return;
                }

                _wallpaperBase64 = value;
                OnPropertyChanged();
            }
        }

        public SmsConversation? SelectedSmsConversation
        {
            get => _selectedSmsConversation;
            set
            {
                if (ReferenceEquals(_selectedSmsConversation, value))
                {
                    return;
                }

                _selectedSmsConversation = value;
                OnPropertyChanged();
            }
        }

        public string CurrentFilePath
        {
            get => _currentFilePath;
            set
            {
                if (string.Equals(_currentFilePath, value, StringComparison.Ordinal))
                {
                    return;
                }

                _currentFilePath = value;
                OnPropertyChanged();
            }
        }

        public string? CurrentAlbumId
        {
            get => _currentAlbumId;
            set
            {
                if (string.Equals(_currentAlbumId, value, StringComparison.Ordinal))
                {
                    return;
                }

                _currentAlbumId = value;
                OnPropertyChanged();
            }
        }

        public string? CurrentAlbumName
        {
            get => _currentAlbumName;
            set
            {
                if (string.Equals(_currentAlbumName, value, StringComparison.Ordinal))
                {
                    return;
                }

                _currentAlbumName = value;
                OnPropertyChanged();
            }
        }

        public bool HasRequestedInitialSync
        {
            get => _hasRequestedInitialSync;
            set
            {
                if (_hasRequestedInitialSync == value)
                {
                    return;
                }

                _hasRequestedInitialSync = value;
                OnPropertyChanged();
            }
        }

        public long ConnectionTimeMs
        {
            get => _connectionTimeMs;
            set
            {
                if (_connectionTimeMs == value)
                {
                    return;
                }

                _connectionTimeMs = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Falls back through name, friendly name, model and key; a null Device skips straight to
        /// the key.
        /// </summary>
        public string DisplayName => BuildBasePickerName(Device?.Name, Device?.FriendlyName, Device?.Model, DeviceKey);

        public string? PickerNameOverride
        {
            get => _pickerNameOverride;
            set
            {
                if (string.Equals(_pickerNameOverride, value, StringComparison.Ordinal))
                {
                    return;
                }

                _pickerNameOverride = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PickerLabel));
            }
        }

        /// <summary>
        /// The first non-blank argument wins and is returned trimmed; if all are blank, the literal
        /// "Device" is returned. Example: name "  ", friendly name " Living Room " and model "X1"
        /// give "Living Room".
        /// </summary>
        public static string BuildBasePickerName(string? deviceName, string? friendlyName, string? model, string deviceKey)
        {
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                return deviceName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                return friendlyName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(model))
            {
                return model.Trim();
            }

            if (!string.IsNullOrWhiteSpace(deviceKey))
            {
                return deviceKey.Trim();
            }

            return "Device";
        }

        public string PickerLabel
        {
            get
            {
                // A blank or whitespace-only override falls back to DisplayName.
                var effectiveBase = !string.IsNullOrWhiteSpace(PickerNameOverride)
                    ? PickerNameOverride!
                    : DisplayName;

                // Any connection type other than Local or P2P, such as None, shows as Offline.
                var transportLabel = ConnectionType switch
                {
                    ConnectionType.Local => "Wi-Fi",
                    ConnectionType.P2P => "P2P",
                    _ => "Offline"
                };

                // Example: a null override, Device.Name "Pixel", P2P and battery level 80 give
                // "Pixel • P2P • 80%". Without battery data the last part is dropped.
                var batterySuffix = Status?.Battery != null
                    ? $" • {Status.Battery.Level}%"
                    : string.Empty;

                return $"{effectiveBase} • {transportLabel}{batterySuffix}";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this with no
        /// argument for their own property.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public sealed partial class AppState : INotifyPropertyChanged
    {
        /// <summary>
        /// Runs after a P2P peer drops: it waits the grace period, then on the UI thread clears
        /// Device and Status unless a connection has returned. cts identifies this run;
        /// cancellation, or a later call that replaces _p2pUiDisconnectClearCts, makes this run
        /// stand down.
        /// </summary>
        private async Task ClearLatchedP2PConnectedStateAsync(CancellationTokenSource cts, int peerId)
        {
            try
            {
                await Task.Delay(P2PUiDisconnectGracePeriod, cts.Token);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A newer disconnect timer has taken over, so this run must not touch state.
                    if (!ReferenceEquals(_p2pUiDisconnectClearCts, cts))
                    {
                        return;
                    }

                    var hasActiveWsClient =
                        WebSocketServerManager.Instance.IsRunning &&
                        WebSocketServerManager.Instance.HasActiveConnections;
                    var hasActiveP2PSession =
                        P2PSessionManager.Instance.Connections.TryGetValue(peerId, out var conn) &&
                        conn.State == P2PSessionState.Connected;

                    // A Wi-Fi client or the same peer reconnected within the grace period, so the
                    // device stays shown.
                    if (hasActiveWsClient || hasActiveP2PSession)
                    {
                        return;
                    }

                    // Reaching here means neither connection is active, so the type becomes None
                    // and the device data is cleared.
                    CurrentConnectionType = hasActiveWsClient ? ConnectionType.Local : ConnectionType.None;
                    if (!hasActiveWsClient)
                    {
                        Device = null;
                        Status = null;
                    }
                });
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The field is cleared only if no newer run has replaced it, leaving a later
                // timer's token in place. The token is disposed on every path, including
                // cancellation.
                if (ReferenceEquals(_p2pUiDisconnectClearCts, cts))
                {
                    _p2pUiDisconnectClearCts = null;
                }

                cts.Dispose();
            }
        }

        private async Task ApplyP2PIdentityAfterDelayAsync(int peerId)
        {
            await Task.Delay(2000);
            // Without a current Application there is no dispatcher to run on.
            if (Application.Current is not { } app)
            {
                return;
            }

            app.Dispatcher.BeginInvoke(() =>
            {
                if (CurrentConnectionType != ConnectionType.P2P)
                {
                    return;
                }

                if (Device?.IpAddress != $"p2p://{peerId}")
                {
                    return;
                }

                if (!P2PSessionManager.Instance.Connections.TryGetValue(peerId, out var conn) ||
                    conn.State != P2PSessionState.Connected)
                {
                    return;
                }

                WebSocketServerManager.Instance.SendMacInfoOverP2P(peerId);
            });
        }

        /// <summary>
        /// Gives an Android app's notification toggle eight seconds to be answered. If nothing
        /// cleared the toggle first, it marks the toggle as no longer pending and stores a fixed
        /// error text. cts is the token registered for packageName in _notificationToggleTimeouts.
        /// </summary>
        private async Task ClearAndroidAppsTogglePendingAfterDelayAsync(string packageName, CancellationTokenSource cts)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(8), cts.Token);
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                if (Application.Current is not { } app)
                {
                    return;
                }

                app.Dispatcher.BeginInvoke(() =>
                {
                    // Proceeds only if this token is still the one registered for the package; a
                    // newer toggle registers its own token, which makes this one stale.
                    if (!_notificationToggleTimeouts.TryGetValue(packageName, out var registered) ||
                        !ReferenceEquals(registered, cts))
                    {
                        return;
                    }

                    _notificationToggleTimeouts.TryRemove(packageName, out _);

                    var item = AndroidApps.FirstOrDefault(item => item.PackageName == packageName);
                    // Nothing to do if the app is gone from the list or its toggle was already
                    // resolved.
                    if (item is null || !item.IsNotificationTogglePending)
                    {
                        return;
                    }

                    item.IsNotificationTogglePending = false;
                    item.LastNotificationToggleError = "Не пришёл ответ от Android на изменение статуса уведомлений.";
                });
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}
