/*
 * Keeps the collection of connected phones consistent, routes traffic to the right phone, and
 * handles the desktop side of phone notifications. Devices are keyed by a string built from an
 * Android id, a P2P peer id, an ip:port pair or a name. Incoming payloads are mapped back to a
 * state by the same rules. Outgoing messages take an explicit key first, then the scoped state's
 * key, then the active device's key. Removing a device unhooks its events and reassigns the active
 * device; when none remain, album and photo state is reset. Notification helpers dismiss, run
 * actions on and deduplicate notifications by normalized text, and score SMS notifications against
 * a conversation to find a mark-as-read action.
 */
using SolbeZa.Models;
using SolbeZa.Core.WebSocket;
using SolbeZa.Core.Util;
using SolbeZa.Core.P2P;
using SolbeZa.Core.Photos;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Pipes;
using Microsoft.Win32;
using System.Text;
using System.Globalization;
using System.Windows.Threading;

namespace SolbeZa.Core
{
    public sealed partial class AppState : INotifyPropertyChanged
    {
        /// <summary>
        /// Tears down one device's state; a key that is not present returns at once, so a repeated
        /// call does nothing. When preferredReplacement is given it becomes the new active device
        /// instead of the first remaining one.
        /// </summary>
        private void RemoveConnectedDeviceState(string deviceKey, ConnectedDeviceState? preferredReplacement = null)
        {
            if (!_connectedDevices.TryGetValue(deviceKey, out var state))
            {
                return;
            }

            // Name and connection type are read before removal because the analytics call at the
            // end still needs them.
            var removedDeviceName = state.Device?.Name ?? "unknown";
            var connectionType = state.ConnectionType;

            // Handlers are detached before the state leaves both collections, so a removed state
            // stops raising change events into AppState.
            state.ActiveTransfers.CollectionChanged -= OnDeviceActiveTransfersChanged;
            state.PropertyChanged -= OnConnectedDeviceStateChanged;
            _connectedDevices.Remove(deviceKey);
            _connectedDeviceItemsSource.Remove(state);
            OnPropertyChanged(nameof(ConnectedDevicesCount));
            OnPropertyChanged(nameof(HasMultipleConnectedDevices));
            // Removing a device can make another device's base name unique again, so every picker
            // suffix is recomputed.
            RefreshConnectedDevicePickerNames();

            // Both the reference and the stored key are checked, since either may still point at
            // the removed state. With no devices left, replacement is null and the active key
            // becomes null.
            if (ReferenceEquals(state, ActiveDeviceState) || string.Equals(_activeDeviceKey, deviceKey, StringComparison.Ordinal))
            {
                var replacement = preferredReplacement ?? _connectedDeviceItemsSource.FirstOrDefault();
                _activeDeviceKey = replacement?.DeviceKey;
                RefreshActiveDeviceBindings();
                UpdatePhotosCacheForActiveDevice();
            }

            // The last device is gone: album loading stops, the UI returns to the QR tab and photo
            // caches and metadata are emptied.
            if (_connectedDeviceItemsSource.Count == 0)
            {
                CancelAlbumUiPopulation();
                CancelActiveAlbumThumbnailRequests();
                SelectedTab = TabIdentifier.Qr;
                FullPhotoPath = null;
                _albumPhotoMetadataCache.Clear();
                PhotosCacheManager.Instance.SetDevice(null, Array.Empty<string>());
                // The two pending sets are cleared on a worker thread, each under its own lock;
                // exceptions are swallowed because nothing awaits this task.
                _ = Task.Run(() =>
                {
                    try
                    {
                        lock (_albumThumbnailPreloadInFlight)
                            _albumThumbnailPreloadInFlight.Clear();
                        lock (_albumPreviewRefreshPending)
                            _albumPreviewRefreshPending.Clear();
                    }
                    catch { }
                });
            }

            // Any connection type other than P2P is reported as websocket.
            AnalyticsManager.Instance.LogDeviceDisconnected(removedDeviceName, connectionType == ConnectionType.P2P ? "p2p" : "websocket");
        }

        /// <summary>
        /// Gives every device whose base picker name collides with another (compared
        /// case-insensitively) an override of base name plus the last four key characters; devices
        /// with a unique name get a null override. Example: two states both named Pixel with keys
        /// ending in a1b2 and c3d4 show as "Pixel (a1b2)" and "Pixel (c3d4)".
        /// </summary>
        private void RefreshConnectedDevicePickerNames()
        {
            if (_connectedDeviceItemsSource.Count == 0)
            {
                return;
            }

            // Counts devices per base name, using the same case-insensitive comparer as the lookup
            // in the loop below.
            var baseNameCounts = _connectedDeviceItemsSource
                .GroupBy(
                    state => ConnectedDeviceState.BuildBasePickerName(state.Device?.Name, state.Device?.FriendlyName, state.Device?.Model, state.DeviceKey),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

            foreach (var state in _connectedDeviceItemsSource)
            {
                var baseName = ConnectedDeviceState.BuildBasePickerName(state.Device?.Name, state.Device?.FriendlyName, state.Device?.Model, state.DeviceKey);
                if (!baseNameCounts.TryGetValue(baseName, out var count) || count <= 1)
                {
                    state.PickerNameOverride = null;
                    continue;
                }

                var suffix = BuildPickerKeySuffix(state.DeviceKey);
                state.PickerNameOverride = $"{baseName} ({suffix})";
            }
        }

        private static string BuildPickerKeySuffix(string deviceKey)
        {
            if (string.IsNullOrWhiteSpace(deviceKey))
            {
                return "----";
            }

            var trimmed = deviceKey.Trim();
            return trimmed.Length <= 4 ? trimmed : trimmed[^4..];
        }

        /// <summary>
        /// Announces that every property that depends on the active device has changed. The scalar
        /// group is raised synchronously. The collection-valued group is raised later, from a
        /// Background-priority dispatcher callback after a 1 ms delay, so it runs after the
        /// dispatcher's more urgent pending work. When there is no Application.Current, the second
        /// group is not raised.
        /// </summary>
        private void RefreshActiveDeviceBindings()
        {
            OnPropertyChanged(nameof(ActiveDeviceKey));
            OnPropertyChanged(nameof(Device));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(PhotosSyncEnabled));
            OnPropertyChanged(nameof(FileManagerEnabled));
            OnPropertyChanged(nameof(WallpaperBase64));
            OnPropertyChanged(nameof(CurrentConnectionType));
            OnPropertyChanged(nameof(SelectedSmsConversation));

            _ = Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                await Task.Delay(1);
                OnPropertyChanged(nameof(ConnectedDevices));
                OnPropertyChanged(nameof(Notifications));
                OnPropertyChanged(nameof(SmsConversations));
                OnPropertyChanged(nameof(Calls));
                OnPropertyChanged(nameof(AndroidApps));
                OnPropertyChanged(nameof(Albums));
                OnPropertyChanged(nameof(CurrentAlbumPhotos));
                OnPropertyChanged(nameof(CurrentFiles));
                OnPropertyChanged(nameof(StorageVolumes));
                OnPropertyChanged(nameof(ActiveTransfers));
                OnPropertyChanged(nameof(HasActiveTransfers));
                OnPropertyChanged(nameof(PrimaryVolume));
                OnPropertyChanged(nameof(CurrentFilePath));
                OnPropertyChanged(nameof(CurrentAlbumId));
                OnPropertyChanged(nameof(CurrentAlbumName));
                OnPropertyChanged(nameof(IsViewingAlbum));
            }, DispatcherPriority.Background);

            UpdatePremiumStatus();
        }

        /// <summary>
        /// Points the photos cache at the active device. The device is identified by its Android
        /// id, or by its name when the id is blank, and its name, hostname and both known IP
        /// addresses are passed alongside. With no active device the cache is set to no device.
        /// </summary>
        private void UpdatePhotosCacheForActiveDevice()
        {
            var device = ActiveDeviceState?.Device;
            if (device == null)
            {
                PhotosCacheManager.Instance.SetDevice(null, Array.Empty<string>());
                return;
            }

            var identity = !string.IsNullOrWhiteSpace(device.AndroidId) ? device.AndroidId : device.Name;
            PhotosCacheManager.Instance.SetDevice(identity, new[]
            {
                device.Name,
                device.Hostname,
                ActiveDeviceState?.ClientIpAddress,
                device.IpAddress
            });
        }

        /// <summary>
        /// Uses the default 2000 ms delay and does not force a repeat request.
        /// </summary>
        private async Task RequestInitialSyncForActiveDeviceAsync()
        {
            await RequestInitialSyncForDeviceAsync(ActiveDeviceKey);
        }

        /// <summary>
        /// Waits initialDelayMs, then asks the device for call history, SMS history and app icons
        /// on the Sync server, 500 ms apart. The state is looked up only after the delay, so a
        /// device removed in the meantime is skipped. HasRequestedInitialSync limits this to once
        /// per state unless force is true.
        /// </summary>
        private async Task RequestInitialSyncForDeviceAsync(string? deviceKey, bool force = false, int initialDelayMs = 2000)
        {
            if (initialDelayMs > 0)
                await Task.Delay(initialDelayMs);
            var state = TryGetConnectedDeviceState(deviceKey);
            if (state?.Device == null)
            {
                return;
            }

            if (!force && state.HasRequestedInitialSync)
            {
                return;
            }

            // The flag is set before the sends, so another call reaching this check during the
            // pauses below returns early.
            state.HasRequestedInitialSync = true;

            SendMessageToDevice("requestCallHistory", null, WebSocketServerType.Sync, state.DeviceKey);

            await Task.Delay(500);
            SendMessageToDevice("requestSmsHistory", null, WebSocketServerType.Sync, state.DeviceKey);

            await Task.Delay(500);
            SendMessageToDevice("requestAppIcons", null, WebSocketServerType.Sync, state.DeviceKey);
        }

        /// <summary>
        /// Picks the state an incoming message belongs to, in this order: the key from the
        /// connection context, a key inferred from the payload, the only connected device, and
        /// otherwise the active device. The first two may create a new state.
        /// </summary>
        private ConnectedDeviceState ResolveIncomingState(string type, JsonElement? data, string? contextDeviceKey)
        {
            if (!string.IsNullOrWhiteSpace(contextDeviceKey))
                return GetOrCreateConnectedDeviceState(contextDeviceKey);

            var inferredKey = TryExtractDeviceKey(data);
            if (!string.IsNullOrWhiteSpace(inferredKey))
                return GetOrCreateConnectedDeviceState(inferredKey);

            if (_connectedDeviceItemsSource.Count == 1)
                return _connectedDeviceItemsSource[0];

            return ActiveDeviceState;
        }

        private static string? TryExtractDeviceKey(JsonElement? data)
        {
            if (data is not JsonElement payload)
                return null;

            if (payload.TryGetProperty("androidId", out var androidIdProp))
            {
                var androidId = androidIdProp.GetString();
                if (!string.IsNullOrWhiteSpace(androidId))
                    return androidId;
            }

            var clientIp = payload.TryGetProperty("ipAddress", out var ipProp) ? ipProp.GetString() : null;
            var port = payload.TryGetProperty("port", out var portProp) && portProp.ValueKind == JsonValueKind.Number
                ? portProp.GetInt32()
                : 6996;

            if (!string.IsNullOrWhiteSpace(clientIp))
                return $"{clientIp}:{port}";

            return null;
        }

        /// <summary>
        /// Builds the key for a device in priority order: Android id, then "p2p:" plus the peer id,
        /// then the device IP (or fallbackClientIp) plus ":" and the device port, and finally the
        /// name. A peer id only takes effect when no Android id is known.
        /// </summary>
        private static string BuildDeviceKey(Device device, string? fallbackClientIp = null, int? p2pPeerId = null)
        {
            if (!string.IsNullOrWhiteSpace(device.AndroidId))
                return device.AndroidId;

            if (p2pPeerId.HasValue)
                return $"p2p:{p2pPeerId.Value}";

            var effectiveClientIp = !string.IsNullOrWhiteSpace(device.IpAddress)
                ? device.IpAddress
                : fallbackClientIp;

            if (!string.IsNullOrWhiteSpace(effectiveClientIp))
                return $"{effectiveClientIp}:{device.Port}";

            return device.Name;
        }

        /// <summary>
        /// Returns null when no explicit key, scoped state key or active key is set.
        /// </summary>
        private string? ResolveOutgoingDeviceKey(string? explicitDeviceKey = null)
        {
            if (!string.IsNullOrWhiteSpace(explicitDeviceKey))
                return explicitDeviceKey;

            if (!string.IsNullOrWhiteSpace(_scopedDeviceState?.DeviceKey))
                return _scopedDeviceState.DeviceKey;

            return ActiveDeviceKey;
        }

        /// <summary>
        /// Every send in this file goes through here, so the scoped and active fallbacks apply
        /// whenever deviceKey is null or blank.
        /// </summary>
        private void SendMessageToDevice(string type, object? data = null, WebSocketServerType? targetServer = null, string? deviceKey = null)
        {
            WebSocketServerManager.Instance.SendMessage(type, data, targetServer, ResolveOutgoingDeviceKey(deviceKey));
        }

        /// <summary>
        /// Returns false with peerId 0 when the key is not connected or its state has no P2P id.
        /// </summary>
        public bool TryGetP2PPeerIdForDeviceKey(string? deviceKey, out int peerId)
        {
            peerId = 0;
            if (TryGetConnectedDeviceState(deviceKey)?.P2PDeviceId is not int resolvedPeerId)
                return false;

            peerId = resolvedPeerId;
            return true;
        }

        /// <summary>
        /// Returns false and leaves the active device unchanged when the key does not belong to a
        /// connected device.
        /// </summary>
        public bool SwitchDevice(string? deviceKey)
        {
            var state = TryGetConnectedDeviceState(deviceKey);
            if (state == null)
                return false;

            ActiveDeviceKey = state.DeviceKey;
            return true;
        }

        /// <summary>
        /// Falls back to the "p2p:" key shape from BuildDeviceKey when no state carries that peer
        /// id.
        /// </summary>
        private string GetDeviceKeyForPeer(int peerId)
        {
            var state = _connectedDeviceItemsSource.FirstOrDefault(item => item.P2PDeviceId == peerId);
            return state?.DeviceKey ?? $"p2p:{peerId}";
        }

        /// <summary>
        /// Polls the clipboard once a second on the UI dispatcher and forwards new non-empty text
        /// to the routed device. Nothing is sent while disconnected. Clipboard errors are
        /// swallowed, and the same text is tried again on the next tick.
        /// </summary>
        private void StartClipboardMonitoring()
        {
            _clipboardTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _clipboardTimer.Tick += (_, _) =>
            {
                if (!IsConnected) return;
                try
                {
                    if (!Clipboard.ContainsText())
                        return;

                    var currentText = Clipboard.GetText();
                    if (string.IsNullOrEmpty(currentText) || currentText == _lastClipboardText)
                        return;

                    // The last text is recorded only when it is sent. Text copied while
                    // disconnected therefore still differs and goes out on the first connected
                    // tick.
                    _lastClipboardText = currentText;
                    SendMessageToDevice("clipboardUpdate", new { text = currentText });
                }
                catch { }
            };
            _clipboardTimer.Start();
        }

        /// <summary>
        /// Waits six seconds after a P2P drop, then removes that peer's device only if all three
        /// hold: the peer is still recorded as disconnected within P2PUiDisconnectGracePeriod, it
        /// is still the active device, and it has no connected session. Only one wait is tracked at
        /// a time; a new call cancels the previous one.
        /// </summary>
        private void ScheduleP2PUiDisconnectClear(int peerId)
        {
            CancelPendingP2PUiDisconnectClear();

            var cts = new CancellationTokenSource();
            _p2pUiDisconnectClearCts = cts;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(6000, cts.Token);
                    // Both checks run on the worker thread, and the UI callback only decides
                    // whether to clear.
                    var peerDisconnected = _p2pDisconnectedPeerIds.TryGetValue(peerId, out var disconnectedAt) &&
                        disconnectedAt >= DateTime.Now - P2PUiDisconnectGracePeriod;
                    var stillNoConnectedState = GetConnectedDeviceStateByP2PPeerId(peerId) == null;

                    RunOnUiThread(() =>
                    {
                        if (!peerDisconnected)
                        {
                            return;
                        }

                        // Skips the clear when the user switched to another device during the
                        // wait.
                        if (ActiveDeviceState?.P2PDeviceId != peerId)
                        {
                            return;
                        }

                        if (!stillNoConnectedState)
                            return;

                        ClearSyncedData(peerId);
                    });
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        /// <summary>
        /// Cancels and forgets the pending wait; the delayed task then ends through
        /// OperationCanceledException.
        /// </summary>
        private void CancelPendingP2PUiDisconnectClear()
        {
            if (_p2pUiDisconnectClearCts != null)
            {
                _p2pUiDisconnectClearCts.Cancel();
                _p2pUiDisconnectClearCts = null;
            }
        }

        // Peer id → when its P2P link went down (set and cleared by the OnConnectionStateChanged handler).
        private readonly ConcurrentDictionary<int, DateTime> _p2pDisconnectedPeerIds = new();

        /// <summary>
        /// Returns a state only when the peer's P2P session is Connected and some state carries
        /// that peer id; null means the peer has no live connection.
        /// </summary>
        private ConnectedDeviceState? GetConnectedDeviceStateByP2PPeerId(int peerId)
        {
            if (P2PSessionManager.Instance.GetConnectionState(peerId) != P2PSessionState.Connected)
                return null;

            return _connectedDeviceItemsSource.FirstOrDefault(state => state.P2PDeviceId == peerId);
        }

        /// <summary>
        /// Queues the action asynchronously on the UI dispatcher; it is dropped when there is no
        /// Application.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            Application.Current?.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Clears by removing the peer's device state, which also resets shared UI when it was the
        /// last device.
        /// </summary>
        private void ClearSyncedData(int peerId)
        {
            RemoveConnectedDeviceState(GetDeviceKeyForPeer(peerId));
        }

        public void ClearNotifications()
        {
            Notifications.Clear();
        }


        /// <summary>
        /// Removes the notification locally and records its non-empty Nid in
        /// DismissedNotificationIds of the source state. That state is looked up from the
        /// notification's source device, then the scoped state, then the active one. It then tells
        /// the source device to dismiss the notification.
        /// </summary>
        public void DismissNotification(AppNotification notif)
        {
            Notifications.Remove(notif);

            if (!string.IsNullOrEmpty(notif.Nid))
            {
                var sourceState = TryGetConnectedDeviceState(notif.SourceDeviceId)
                    ?? _scopedDeviceState
                    ?? ActiveDeviceState;
                if (sourceState != null)
                    sourceState.DismissedNotificationIds.Add(notif.Nid);
            }

            // A blank SystemKey is sent as null rather than as an empty string.
            SendMessageToDevice("dismissNotification", new
            {
                nid = notif.Nid,
                key = string.IsNullOrWhiteSpace(notif.SystemKey) ? null : notif.SystemKey
            }, deviceKey: notif.SourceDeviceId);
        }

        /// <summary>
        /// Unlike DismissNotification, nothing is sent to the device and no id is recorded.
        /// </summary>
        public void RemoveNotificationLocally(AppNotification notif)
        {
            Notifications.Remove(notif);
        }

        /// <summary>
        /// Returns false without sending while an earlier action is still pending, so a second
        /// click does not send twice. Otherwise it marks the notification busy, clears the last
        /// error and sends the action. For reply actions, ActiveReplyAction keeps the action and
        /// ReplyText is cleared after the reply has been passed on.
        /// </summary>
        public bool ExecuteNotificationAction(AppNotification notif, NotificationAction action, string? replyText = null)
        {
            if (notif.IsActionPending) return false;

            notif.LastActionError = string.Empty;
            notif.PendingActionName = action.Name;
            notif.IsActionPending = true;
            notif.ActiveReplyAction = action.Type == "reply" ? action : null;
            notif.IsReplying = false;

            SendNotificationAction(notif, action.Name, replyText);

            if (action.Type == "reply") notif.ReplyText = string.Empty;

            return true;
        }

        /// <summary>
        /// Looks up the notification by Nid and the action by exact name. Returns false for blank
        /// input, an unknown notification or an unknown action; otherwise returns the result of the
        /// overload above.
        /// </summary>
        public bool ExecuteNotificationAction(string notificationId, string actionName, string? replyText = null)
        {
            if (string.IsNullOrWhiteSpace(notificationId) || string.IsNullOrWhiteSpace(actionName))
                return false;

            var notif = Notifications.FirstOrDefault(n => n.Nid == notificationId);
            if (notif == null)
                return false;

            var action = notif.Actions.FirstOrDefault(a => string.Equals(a.Name, actionName, StringComparison.Ordinal));
            if (action == null)
                return false;

            return ExecuteNotificationAction(notif, action, replyText);
        }

        /// <summary>
        /// Asks the Main server to set the app's notification listening state, which defaults to
        /// the inverse of Listening and is sent as "true" or "false". Returns false while a toggle
        /// is still pending. The toggle timeout is scheduled for the package before the message is
        /// sent.
        /// </summary>
        public bool ToggleAppNotifications(AndroidApp app, bool? forceState = null)
        {
            if (app.IsNotificationTogglePending)
                return false;

            var targetState = forceState ?? !app.Listening;
            app.IsNotificationTogglePending = true;
            app.LastNotificationToggleError = string.Empty;
            ScheduleNotificationToggleTimeout(app.PackageName);

            SendMessageToDevice("toggleAppNotif", new
            {
                packageName = app.PackageName,
                state = targetState.ToString().ToLowerInvariant()
            }, WebSocketServerType.Main);

            return true;
        }

        /// <summary>
        /// Returns false when no app has exactly that package name.
        /// </summary>
        public bool ToggleAppNotifications(string packageName, bool? forceState = null)
        {
            var app = AndroidApps.FirstOrDefault(item => item.PackageName == packageName);
            return app != null && ToggleAppNotifications(app, forceState);
        }

        /// <summary>
        /// ToList snapshots the matches so Notifications can be modified during the loop.
        /// </summary>
        public void ClearNotificationsForPackage(string packageName)
        {
            foreach (var notification in Notifications.Where(n => n.Package == packageName).ToList())
                Notifications.Remove(notification);
        }

        private static string ExtractCoreMessage(string? body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return string.Empty;

            string core = NormalizeNotificationText(body);
            if (string.IsNullOrEmpty(core))
                return string.Empty;

            // The mention prefix is cut up to the first colon. Without a colon, the loop below
            // still strips the leading "@" as punctuation.
            if (core.StartsWith("@", StringComparison.Ordinal))
            {
                int colon = core.IndexOf(':');
                if (colon > 0)
                    core = core[(colon + 1)..].Trim();
            }

            // Emptying the string ends the loop, so a body made only of symbols and punctuation
            // yields an empty string.
            while (!string.IsNullOrEmpty(core))
            {
                char first = core[0];
                var category = char.GetUnicodeCategory(first);

                // Strip leading emoji/modifier symbols and punctuation decorations.
                if (category == UnicodeCategory.OtherSymbol ||
                    category == UnicodeCategory.ModifierSymbol ||
                    char.IsPunctuation(first))
                {
                    core = core[1..].TrimStart();
                    continue;
                }

                break;
            }

            // Passing null as separators splits on any whitespace.
            return string.Join(" ", core.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// FormKC makes compatibility forms such as full-width letters equal to their plain forms.
        /// Characters are examined one UTF-16 unit at a time, so both halves of a surrogate pair
        /// are dropped. Characters outside the Basic Multilingual Plane, most emoji among them,
        /// therefore vanish.
        /// </summary>
        private static string NormalizeNotificationText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string normalized = value.Normalize(NormalizationForm.FormKC);
            StringBuilder sb = new StringBuilder(normalized.Length);

            foreach (char ch in normalized)
            {
                var category = char.GetUnicodeCategory(ch);

                // Keep letters, numbers, symbols, punctuation and separators.
                // Remove control, format, surrogate, private-use and unassigned chars.
                if (category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
                    continue;

                sb.Append(ch);
            }

            return string.Join(" ", sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Appends a timestamped line to a log in the application base directory; any I/O error is
        /// ignored so tracing cannot interrupt notification handling.
        /// </summary>
        private static void LogNotificationTrace(string message)
        {
            try
            {
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notification-trace.log");
                File.AppendAllText(logPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        private bool IsDuplicateNotification(AppNotification notif)
        {
            if (!string.IsNullOrWhiteSpace(notif.Nid) && Notifications.Any(n => n.Nid == notif.Nid))
                return true;

            var normalizedTitle = NormalizeNotificationText(notif.Title);
            var normalizedBody = NormalizeNotificationText(notif.Body);

            if (Notifications.Any(n =>
                n.Package == notif.Package &&
                string.Equals(NormalizeNotificationText(n.Title), normalizedTitle, StringComparison.Ordinal) &&
                string.Equals(NormalizeNotificationText(n.Body), normalizedBody, StringComparison.Ordinal)))
            {
                return true;
            }

            var coreMessage = ExtractCoreMessage(normalizedBody);
            // An empty core would equal every symbol-only body, so an empty core is never treated
            // as a duplicate.
            if (string.IsNullOrEmpty(coreMessage))
                return false;

            return Notifications.Any(n =>
                n.Package == notif.Package &&
                string.Equals(ExtractCoreMessage(n.Body), coreMessage, StringComparison.Ordinal));
        }

        /// <summary>
        /// Adds the package to the mute set and removes its current notifications; blank names are
        /// ignored.
        /// </summary>
        public void TemporarilyMuteNotificationsForPackage(string packageName)
        {
            if (string.IsNullOrWhiteSpace(packageName))
                return;

            _temporarilyMutedNotificationPackages.Add(packageName);
            ClearNotificationsForPackage(packageName);
        }

        /// <summary>
        /// Blank package names are never reported as muted.
        /// </summary>
        public bool IsPackageTemporarilyMuted(string packageName)
        {
            return !string.IsNullOrWhiteSpace(packageName) && _temporarilyMutedNotificationPackages.Contains(packageName);
        }

        /// <summary>
        /// The reply field is included only when replyText is non-null, so a plain action carries
        /// no reply property at all.
        /// </summary>
        public void SendNotificationAction(AppNotification notif, string actionName, string? replyText = null)
        {
            object actionData = replyText != null
                ? new
                {
                    nid = notif.Nid,
                    key = string.IsNullOrWhiteSpace(notif.SystemKey) ? null : notif.SystemKey,
                    action = actionName,
                    reply = replyText
                }
                : new
                {
                    nid = notif.Nid,
                    key = string.IsNullOrWhiteSpace(notif.SystemKey) ? null : notif.SystemKey,
                    action = actionName
                };

            SendMessageToDevice("notificationAction", actionData, deviceKey: notif.SourceDeviceId);
        }

        /// <summary>
        /// Finds the notification that offers a mark-as-read action and best matches the
        /// conversation, then runs that action. Ties in score go to the newest Timestamp. Returns
        /// false when no notification has both a positive score and such an action, or when the
        /// chosen notification already has an action pending.
        /// </summary>
        private bool TryMarkSmsConversationAsReadViaNotification(SmsConversation conversation)
        {
            var match = Notifications
                .Select(notification => new
                {
                    Notification = notification,
                    Action = FindMarkAsReadNotificationAction(notification),
                    Score = ScoreSmsNotificationMatch(notification, conversation)
                })
                .Where(item => item.Action != null && item.Score > 0)
                .OrderByDescending(item => item.Score)
                .ThenByDescending(item => item.Notification.Timestamp)
                .FirstOrDefault();

            if (match?.Action == null)
                return false;

            return ExecuteNotificationAction(match.Notification, match.Action);
        }

        private static NotificationAction? FindMarkAsReadNotificationAction(AppNotification notification)
        {
            return notification.Actions.FirstOrDefault(action => IsMarkAsReadActionName(action.Name));
        }

        private static bool IsMarkAsReadActionName(string? actionName)
        {
            return string.Equals(NormalizeActionName(actionName), "mark_as_read", StringComparison.Ordinal);
        }

        /// <summary>
        /// Lowercases the name and keeps only letters and digits, so "Mark as read" becomes
        /// "markasread". Underscores are removed too, so the result equals "mark_as_read" only
        /// through the MarkAsReadActionAliases mapping.
        /// </summary>
        private static string NormalizeActionName(string? actionName)
        {
            var normalized = new string(NormalizeNotificationText(actionName)
                .ToLowerInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray());

            return MarkAsReadActionAliases.Contains(normalized) ? "mark_as_read" : normalized;
        }

        /// <summary>
        /// Scores 0 for notifications not judged SMS, and otherwise starts at 80. A title equal to
        /// the display name adds 120, or 90 when either contains the other. The core text of the
        /// last unread incoming message adds 90 on an exact match or 60 on containment. A
        /// participant's digits found in the notification add 70. Example: exact title plus
        /// matching number gives 80 + 120 + 70 = 270.
        /// </summary>
        private static int ScoreSmsNotificationMatch(AppNotification notification, SmsConversation conversation)
        {
            var score = 0;

            if (!IsLikelySmsNotification(notification))
                return 0;

            score += 80;

            var normalizedTitle = NormalizeNotificationText(notification.Title);
            var normalizedBody = NormalizeNotificationText(notification.Body);
            var normalizedDisplayName = NormalizeNotificationText(conversation.DisplayName);
            // Empty when there is no unread incoming message, which skips the body comparison.
            var conversationPreview = ExtractCoreMessage(conversation.Messages.LastOrDefault(message => message.IsIncoming && !message.IsRead)?.Body);

            if (!string.IsNullOrEmpty(normalizedDisplayName))
            {
                if (string.Equals(normalizedTitle, normalizedDisplayName, StringComparison.OrdinalIgnoreCase))
                    score += 120;
                else if (normalizedTitle.Contains(normalizedDisplayName, StringComparison.OrdinalIgnoreCase) ||
                         (!string.IsNullOrEmpty(normalizedTitle) && normalizedDisplayName.Contains(normalizedTitle, StringComparison.OrdinalIgnoreCase)))
                {
                    score += 90;
                }
            }

            if (!string.IsNullOrEmpty(conversationPreview))
            {
                var notificationPreview = ExtractCoreMessage(normalizedBody);
                if (string.Equals(notificationPreview, conversationPreview, StringComparison.OrdinalIgnoreCase))
                    score += 90;
                else if (notificationPreview.Contains(conversationPreview, StringComparison.OrdinalIgnoreCase) ||
                         (!string.IsNullOrEmpty(notificationPreview) && conversationPreview.Contains(notificationPreview, StringComparison.OrdinalIgnoreCase)))
                {
                    score += 60;
                }
            }

            // Each participant becomes its digit string; empty results and repeats are dropped
            // before matching.
            var participantDigits = conversation.Participants
                .Select(ExtractDigits)
                .Where(value => !string.IsNullOrEmpty(value))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            var notificationDigits = ExtractDigits(notification.Title + " " + notification.Body);
            // A participant matches when its digit string appears anywhere inside the digits taken
            // from title and body together.
            if (participantDigits.Any(digits => !string.IsNullOrEmpty(notificationDigits) && notificationDigits.Contains(digits, StringComparison.Ordinal)))
                score += 70;

            return score;
        }

        /// <summary>
        /// Known packages match directly. Otherwise a case-insensitive hint in the package id or
        /// the app label is enough.
        /// </summary>
        private static bool IsLikelySmsNotification(AppNotification notification)
        {
            if (KnownSmsNotificationPackages.Contains(notification.Package))
                return true;

            return notification.Package.Contains("sms", StringComparison.OrdinalIgnoreCase)
                || notification.Package.Contains("mms", StringComparison.OrdinalIgnoreCase)
                || notification.Package.Contains("messaging", StringComparison.OrdinalIgnoreCase)
                || notification.Package.Contains("message", StringComparison.OrdinalIgnoreCase)
                || notification.App.Contains("messages", StringComparison.OrdinalIgnoreCase)
                || notification.App.Contains("sms", StringComparison.OrdinalIgnoreCase)
                || notification.App.Contains("mms", StringComparison.OrdinalIgnoreCase);
        }

    }
}
