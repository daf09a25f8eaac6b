/*
 * Keeps a state object for each connected phone and routes transport events into it: the private
 * constructor subscribes to the P2P session, WebSocket server and file-transfer singletons, and
 * most handlers queue their work onto the WPF dispatcher before touching shared collections.
 * Device states are held twice, in a key-indexed dictionary and in an observable collection the UI
 * binds to, and the create, rekey and remove paths keep the two in step. When a device description
 * arrives, ApplyDeviceToState recomputes its key, may rekey or merge the state into another one,
 * and then removes other states that describe the same phone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using SolbeZa.Core.P2P;
using SolbeZa.Core.Photos;
using SolbeZa.Core.Util;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;

namespace SolbeZa.Core {
    public sealed partial class AppState : INotifyPropertyChanged {
        /// <summary>
        /// Ordinal, case-sensitive lookup by device key. Every state here is also in
        /// _connectedDeviceItemsSource; rekeying moves the dictionary entry but leaves the same
        /// object in the collection.
        /// </summary>
        private readonly Dictionary<string, ConnectedDeviceState> _connectedDevices = new(StringComparer.Ordinal);
        /// <summary>
        /// Backing list for the read-only ConnectedDevices view built in the constructor; items
        /// appear in the order their states were first created.
        /// </summary>
        private readonly ObservableCollection<ConnectedDeviceState> _connectedDeviceItemsSource = new();
        private readonly ConnectedDeviceState _emptyDeviceState = new("__empty__");
        private TabIdentifier _selectedTab = TabIdentifier.Qr;

        // Notification toggle state
        private readonly HashSet<string> _temporarilyMutedNotificationPackages = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are compared case-insensitively, so package names that differ only in case share
        /// one cancellation source.
        /// </summary>
        private readonly ConcurrentDictionary<string, System.Threading.CancellationTokenSource> _notificationToggleTimeouts = new(StringComparer.OrdinalIgnoreCase);

        // SMS chunking: collect SMS messages from multiple chunks before creating conversations
        private readonly Dictionary<int, List<SmsConversation>> _smsChunks = new();

        // Call chunking: collect call log messages from multiple chunks before updating UI
        private readonly Dictionary<int, List<PhoneCall>> _callChunks = new();
        private readonly HashSet<string> _pendingSmsReadThreads =
            new(StringComparer.Ordinal);

        // Album photos chunking: collect photo items from multiple chunks before updating UI
        private readonly Dictionary<string, List<PhotoItem>> _albumPhotoChunks = new();
        private readonly Dictionary<string, (string? Version, List<PhotoItem> Photos)> _albumPhotoMetadataCache = new(StringComparer.Ordinal);
        private readonly HashSet<string> _albumThumbnailPreloadInFlight = new();
        private readonly HashSet<string> _albumPreviewRefreshPending = new();

        // Full photo chunking: collect numbered chunks to reassemble in order
        private readonly List<string> _fullPhotoChunkData = new();

        // Map transfer ID -> photo ID for downloads that should be cached as a photo
        private readonly Dictionary<string, string> _photoTransferMap = new();

        // App icons chunking: collect app icon items from multiple chunks before updating UI
        private readonly Dictionary<int, System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>> _appIconChunks = new();

        // Chunked message protocol: buffer partial pieces keyed by msgId, fire when count == total.
        // Value tuple: (chunk data list, expected total)
        private readonly Dictionary<string, (List<string> parts, int Total)> _p2pChunks = new();



        /// <summary>
        /// Private, so instances are created only inside the class. ConnectedDevices is wrapped
        /// before any handler is attached, so handlers never see it unset.
        /// </summary>
        private AppState() {
            _appVersion = AppVersionInfo.Current;
            ConnectedDevices = new ReadOnlyObservableCollection<ConnectedDeviceState>(_connectedDeviceItemsSource);

            // Fire IsP2PEnabled change events when the user toggles P2P on/off
            P2PSessionManager.Instance.PropertyChanged += (_, e) => {
                // Only IsEnabled changes are re-raised, as IsP2PEnabled. This handler runs on the
                // raising thread, not through the dispatcher.
                if (e.PropertyName == nameof(P2PSessionManager.IsEnabled))
                    OnPropertyChanged(nameof(IsP2PEnabled));
            };

            // Forward P2P data to the shared message handler
            P2PSessionManager.Instance.OnDataReceived += (peerId, channel, bytes) => {
                // Any exception from parsing or dispatch is caught and dropped, so a malformed
                // payload ends here without a trace.
                try {
                    var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
                    // Chunked message: buffer until all chunks arrive, then reassemble and dispatch.
                    if (doc.RootElement.TryGetProperty("__p2pChunk", out var chunkProp) && chunkProp.GetBoolean()) {
                        // A piece flagged __p2pChunk is only buffered, and the return keeps
                        // partial data from ever reaching HandleMessage.
                        HandleP2PChunk(doc.RootElement, peerId);
                        return;
                    }
                    // A missing type becomes an empty string and a missing data property becomes
                    // null.
                    var type = doc.RootElement.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "";
                    JsonElement? data = doc.RootElement.TryGetProperty("data", out var dp) ? dp : null;
                    // The device key is passed as a lambda, so the peer lookup runs only when
                    // HandleMessage asks for it.
                    HandleMessage(type, data, () => GetDeviceKeyForPeer(peerId));
                }
                catch (Exception) { }
            };

            // Surface P2P connection state changes to the UI
            P2PSessionManager.Instance.OnConnectionStateChanged += (peerId, state) => {
                // Runs on the UI thread. If Application.Current is null, the state change is
                // dropped.
                Application.Current?.Dispatcher.BeginInvoke(() => {
                    switch (state) {
                        case P2PSessionState.Connected: {
                            // On Connected, any pending delayed UI clear is cancelled and the
                            // peer's disconnect timestamp is forgotten before the device entry is
                            // ensured.
                            CancelPendingP2PUiDisconnectClear();
                            _p2pDisconnectedPeerIds.TryRemove(peerId, out _);
                            EnsureP2PDevice(peerId);
                            var deviceKey = GetDeviceKeyForPeer(peerId);
                            var peerState = TryGetConnectedDeviceState(deviceKey);
                            if (peerState != null)
                            {
                                // _scopedDeviceState, the field ResolveTargetStateForDevice
                                // returns first, is set around this assignment and reset to null
                                // right after, so later calls aren't redirected to this peer.
                                _scopedDeviceState = peerState;
                                CurrentConnectionType = ConnectionType.P2P;
                                _scopedDeviceState = null;
                            }
                            ScheduleP2PMacInfoRetry(peerId);
                            break;
                        }
                        case P2PSessionState.Disconnected:
                        case P2PSessionState.Failed: {
                            // Records when the peer dropped, whether the state is Disconnected or
                            // Failed.
                            _p2pDisconnectedPeerIds[peerId] = DateTime.Now;
                            // Clear the P2P device when the peer goes away
                            bool otherP2P = SolbeZa.Core.P2P.P2PSessionManager.Instance.Connections
                                .Any(kv => kv.Key != peerId && kv.Value.State == SolbeZa.Core.P2P.P2PSessionState.Connected);
                            // Acts only when no other peer is still Connected and the current type
                            // is P2P. With two peers, losing one while the other stays Connected
                            // changes nothing.
                            if (!otherP2P && CurrentConnectionType == ConnectionType.P2P) {
                                bool wsActive = SolbeZa.Core.WebSocket.WebSocketServerManager.Instance.IsRunning
                                    && SolbeZa.Core.WebSocket.WebSocketServerManager.Instance.HasActiveConnections;
                                bool connExists = SolbeZa.Core.P2P.P2PSessionManager.Instance.Connections.ContainsKey(peerId);
                                // If a WebSocket link is live, the type falls back to Local at
                                // once. Otherwise a delayed clear is scheduled only if the peer's
                                // connection entry is already gone; if the entry still exists,
                                // nothing is scheduled.
                                if (wsActive) {
                                    CancelPendingP2PUiDisconnectClear();
                                    CurrentConnectionType = ConnectionType.Local;
                                }
                                else if (!connExists) {
                                    ScheduleP2PUiDisconnectClear(peerId);
                                }
                            }
                            break;
                        }
                    }
                });
            };

            // When the sync channel opens, request data for the matching device
            P2PSessionManager.Instance.OnDataChannelOpened += (peerId, channel) => {
                // The main channel only triggers sending MAC info. Only the sync channel starts an
                // initial sync, passing true and 0, and any other channel name is ignored.
                Application.Current?.Dispatcher.BeginInvoke(async () => {
                    if (channel == "main") {
                        WebSocketServerManager.Instance.SendMacInfoOverP2P(peerId);
                        return;
                    }
                    if (channel != "sync") {
                        return;
                    }
                    var deviceKey = GetDeviceKeyForPeer(peerId);
                    await RequestInitialSyncForDeviceAsync(deviceKey, true, 0);
                });
            };

            // A started transfer ends the pending-operation indicator and clears its message
            // before it is listed.
            FileTransferManager.Instance.OnTransferStarted += info => {
                Application.Current?.Dispatcher.BeginInvoke(() => {
                    IsFileOperationPending = false;
                    FileOperationMessage = null;
                    ActiveTransfers.Add(info);
                });
            };
            // Progress can arrive for a transfer not yet listed, so it is added here on first
            // sight.
            FileTransferManager.Instance.OnTransferProgress += info => {
                Application.Current?.Dispatcher.BeginInvoke(() => {
                    if (!ActiveTransfers.Contains(info))
                        ActiveTransfers.Add(info);
                });
            };
            // A finished transfer is marked complete and removed from the list one second later,
            // back on the UI thread.
            FileTransferManager.Instance.OnTransferComplete += (id, tempPath) => {
                Application.Current?.Dispatcher.BeginInvoke(() => {
                    var transferInfo = ActiveTransfers.FirstOrDefault(t => t.Id == id);
                    if (transferInfo != null) {
                        transferInfo.IsComplete = true;
                        Task.Delay(1000).ContinueWith(_ =>
                            Application.Current?.Dispatcher.BeginInvoke(() => ActiveTransfers.Remove(transferInfo)));
                    }

                    // If this was a full-photo download, save to FullPhotoScreen local cache.
                    if (_photoTransferMap.TryGetValue(id, out var mappedPhotoId)) {
                        _photoTransferMap.Remove(id);
                        Task.Run(() => {
                            var cachedPath = PhotosCacheManager.Instance.SaveFullPhotoFromFile(mappedPhotoId, tempPath);
                            var activePath = cachedPath ?? tempPath;
                            Application.Current?.Dispatcher.BeginInvoke(() => FullPhotoPath = activePath);
                            try { if (cachedPath is not null && File.Exists(tempPath) && tempPath != cachedPath) File.Delete(tempPath); } catch { }
                        });
                        return;
                    }

                    // Uses the sender's name reduced to a bare file name, falling back to the temp
                    // file's name.
                    var fileName = GetReceivedFileName(transferInfo?.Name, tempPath);
                    // Uses the configured folder, or the Downloads folder under the user profile
                    // if no setting exists.
                    var downloadsPath = SettingsStore.Get("downloadFolderPath")
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    try { Directory.CreateDirectory(downloadsPath); } catch { }
                    var destPath = Path.Combine(downloadsPath, fileName);
                    // Avoids overwriting an existing file. If photo.jpg exists, photo (1).jpg is
                    // tried next, then photo (2).jpg, and so on until a name is free.
                    if (File.Exists(destPath)) {
                        var name = Path.GetFileNameWithoutExtension(fileName);
                        var ext = Path.GetExtension(fileName);
                        var i = 1;
                        while (File.Exists(destPath)) destPath = Path.Combine(downloadsPath, $"{name} ({i++}){ext}");
                    }
                    // If the copy fails, the message names the temp path and the return keeps the
                    // temp file and skips the notification.
                    try { File.Copy(tempPath, destPath); }
                    catch (Exception ex) { FileOperationMessage = $"Could not save {fileName}: {ex.Message} It stays at {tempPath}"; return; }
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    WindowsNotificationService.ShowFileReceived(fileName, destPath);
                });
            };
            // After an upload, the file list for CurrentFilePath is requested again: one second
            // later when the transfer was listed, otherwise at once.
            FileTransferManager.Instance.OnUploadComplete += (id, localPath) => {
                Application.Current?.Dispatcher.BeginInvoke(() => {
                    var transferInfo = ActiveTransfers.FirstOrDefault(t => t.Id == id);
                    if (transferInfo != null) {
                        transferInfo.IsComplete = true;
                        Task.Delay(1000).ContinueWith(t => Application.Current?.Dispatcher.BeginInvoke(() => {
                            ActiveTransfers.Remove(transferInfo);
                            SendMessageToDevice("requestFileList", new FileListRequest<string>(CurrentFilePath), WebSocketServerType.Files);
                        }));
                    } else {
                        SendMessageToDevice("requestFileList", new FileListRequest<string>(CurrentFilePath), WebSocketServerType.Files);
                    }
                });
            };
            // On an error, the pending indicator is cleared and the transfer, if listed, is
            // removed.
            FileTransferManager.Instance.OnTransferError += (id, msg) => {
                Application.Current?.Dispatcher.BeginInvoke(() => {
                    IsFileOperationPending = false;
                    FileOperationMessage = null;
                    var transferInfo = ActiveTransfers.FirstOrDefault(t => t.Id == id);
                    if (transferInfo != null) ActiveTransfers.Remove(transferInfo);
                });
            };
            // WebSocket messages share HandleMessage with the P2P path above.
            WebSocketServerManager.Instance.OnMessageReceived += HandleMessage;
            // Lets the WebSocket manager look up a P2P peer id by device key.
            WebSocketServerManager.Instance.ResolveP2PPeer = TryGetP2PPeerIdForDeviceKey;
            // Only bindings on the Sync server are handled. The initial sync is requested again,
            // with 250 as the third argument, if it was never requested or if SMS, calls and apps
            // are all still empty.
            WebSocketServerManager.Instance.OnDeviceChannelBound += (serverType, deviceKey) => {
                if (serverType != WebSocketServerType.Sync) {
                    return;
                }

                Application.Current?.Dispatcher.BeginInvoke(() => {
                    var state = TryGetConnectedDeviceState(deviceKey);
                    if (state?.Device == null) {
                        return;
                    }

                    if (!state.HasRequestedInitialSync || (state.SmsConversations.Count == 0 && state.Calls.Count == 0 && state.AndroidApps.Count == 0)) {
                        _ = RequestInitialSyncForDeviceAsync(deviceKey, true, 250);
                    }
                });
            };
            // A WebSocket disconnect removes the device only when the state has no P2P id, so
            // phones also reachable over P2P survive.
            WebSocketServerManager.Instance.OnDeviceDisconnected += deviceKey => {
                Application.Current?.Dispatcher.BeginInvoke(() => {
                    var state = TryGetConnectedDeviceState(deviceKey);
                    if (state != null) {
                        // Don't remove P2P-only connections on a WS disconnect.
                        if (!state.P2PDeviceId.HasValue) {
                            RemoveConnectedDeviceState(deviceKey, preferredReplacement: null);
                        }
                    }
                });
            };
            // Only disconnects are handled. P2P activity is checked when the queued callback runs,
            // not when the event fired.
            WebSocketServerManager.Instance.OnConnectionChanged += connected => {
                if (!connected) {
                    Application.Current?.Dispatcher.BeginInvoke(() => {
                        // If P2P is still active, don't wipe the device — it's still reachable via BT
                        bool p2pActive = P2PSessionManager.Instance.Connections
                            .Any(kv => kv.Value.State == P2PSessionState.Connected);
                        // If the current type is P2P and any peer is still Connected, every state
                        // is kept.
                        if (CurrentConnectionType == ConnectionType.P2P && p2pActive) return;
                        // Keys are snapshotted with ToArray because each removal changes the
                        // collection being walked.
                        foreach (var deviceKey in _connectedDeviceItemsSource.Where(state => !state.P2PDeviceId.HasValue).Select(s => s.DeviceKey).ToArray()) {
                            RemoveConnectedDeviceState(deviceKey, preferredReplacement: null);
                        }
                        if (ActiveDeviceState != null) {
                            CurrentConnectionType = ConnectionType.None;
                        }
                    });
                }
            };
            // Queued on the dispatcher, so clipboard monitoring starts only after the constructor
            // has returned.
            Application.Current?.Dispatcher.BeginInvoke(() => StartClipboardMonitoring());
        }

        /// <summary>
        /// Keeps only the last path segment of the sender's name, treating both slash kinds as
        /// separators. For example, "a\\b/../c.txt" gives "c.txt". Null, "dir/" (empty last
        /// segment), "." and ".." fall back to the temp file's name.
        /// </summary>
        private static string GetReceivedFileName(string? name, string tempPath) {
            var candidate = Path.GetFileName((name ?? string.Empty).Replace('\\', '/').Split('/').Last());
            if (string.IsNullOrWhiteSpace(candidate) || candidate == "." || candidate == "..") {
                candidate = Path.GetFileName(tempPath);
            }
            return candidate;
        }

        /// <summary>
        /// A null or blank key returns null without a lookup, and an unknown key also returns null.
        /// </summary>
        private ConnectedDeviceState? TryGetConnectedDeviceState(string? deviceKey) {
            if (string.IsNullOrWhiteSpace(deviceKey)) {
                return null;
            }
            _connectedDevices.TryGetValue(deviceKey, out var state);
            return state;
        }

        /// <summary>
        /// For an existing state, the P2P id and IP are overwritten only when a value is supplied
        /// and never cleared. A new state is subscribed for change events, added to both stores,
        /// announced through the count properties, and made active if no device is active yet.
        /// </summary>
        private ConnectedDeviceState GetOrCreateConnectedDeviceState(string deviceKey, int? p2pPeerId = null, string? clientIpAddress = null) {
            if (_connectedDevices.TryGetValue(deviceKey, out var existing)) {
                if (p2pPeerId.HasValue) {
                    existing.P2PDeviceId = p2pPeerId;
                }
                if (!string.IsNullOrWhiteSpace(clientIpAddress)) {
                    existing.ClientIpAddress = clientIpAddress;
                }
                return existing;
            }

            var state = new ConnectedDeviceState(deviceKey) {
                P2PDeviceId = p2pPeerId,
                ClientIpAddress = clientIpAddress
            };
            state.ActiveTransfers.CollectionChanged += OnDeviceActiveTransfersChanged;
            state.PropertyChanged += OnConnectedDeviceStateChanged;
            _connectedDevices[deviceKey] = state;
            _connectedDeviceItemsSource.Add(state);
            OnPropertyChanged(nameof(ConnectedDevicesCount));
            OnPropertyChanged(nameof(HasMultipleConnectedDevices));
            RefreshConnectedDevicePickerNames();
            if (string.IsNullOrWhiteSpace(ActiveDeviceKey)) {
                ActiveDeviceKey = state.DeviceKey;
            }
            return state;
        }

        /// <summary>
        /// HasActiveTransfers is raised only when the changed collection belongs to the active
        /// device; changes on other devices are ignored.
        /// </summary>
        private void OnDeviceActiveTransfersChanged(object? sender, NotifyCollectionChangedEventArgs e) {
            if (ReferenceEquals(sender, ActiveDeviceState?.ActiveTransfers)) {
                OnPropertyChanged(nameof(HasActiveTransfers));
            }
        }

        /// <summary>
        /// Picker names depend on the Device and DeviceKey properties only.
        /// </summary>
        private void OnConnectedDeviceStateChanged(object? sender, PropertyChangedEventArgs e) {
            if (e.PropertyName is nameof(ConnectedDeviceState.Device) or nameof(ConnectedDeviceState.DeviceKey)) {
                RefreshConnectedDevicePickerNames();
            }
        }

        /// <summary>
        /// A scoped state, when set, wins. Otherwise the key is built from the device and its own
        /// IP with no P2P id, and a state is created if none exists.
        /// </summary>
        private ConnectedDeviceState ResolveTargetStateForDevice(Device device) {
            if (_scopedDeviceState != null) {
                return _scopedDeviceState;
            }
            var deviceKey = BuildDeviceKey(device, device.IpAddress, null);
            return GetOrCreateConnectedDeviceState(deviceKey, null, device.IpAddress);
        }

        private ConnectedDeviceState ApplyDeviceToState(ConnectedDeviceState state, Device device) {
            var previousDevice = state.Device;
            var previousName = previousDevice?.Name ?? "unknown";
            var previousAndroidId = previousDevice?.AndroidId;
            var previousHostname = previousDevice?.Hostname;
            var isNewConnection = previousDevice == null;

            // A description without an Android ID keeps the previously known one, so the key and
            // the photo cache stay stable.
            if (string.IsNullOrWhiteSpace(device.AndroidId) && !string.IsNullOrWhiteSpace(previousAndroidId)) {
                device.AndroidId = previousAndroidId;
            }

            // The key prefers the stored client IP over the device's IP and includes the P2P id.
            // Rekeying can return a different, merged object, which is why state is reassigned.
            var deviceKey = BuildDeviceKey(device, state.ClientIpAddress ?? device.IpAddress, state.P2PDeviceId);
            if (!string.Equals(state.DeviceKey, deviceKey, StringComparison.Ordinal)) {
                state = RekeyConnectedDeviceState(state, deviceKey);
            }

            state.Device = device;
            if (!string.IsNullOrWhiteSpace(device.IpAddress) && !device.IpAddress.StartsWith("p2p://", StringComparison.OrdinalIgnoreCase)) {
                state.ClientIpAddress = device.IpAddress;
            }
            // Only a first connection with no type and no P2P id defaults to Local.
            if (isNewConnection && state.ConnectionType == ConnectionType.None && !state.P2PDeviceId.HasValue) {
                state.ConnectionType = ConnectionType.Local;
            }

            // With a single device, that device is always made active.
            if (string.IsNullOrWhiteSpace(ActiveDeviceKey) || ConnectedDevicesCount == 1) {
                ActiveDeviceKey = state.DeviceKey;
            }
            // Bindings and premium status are refreshed only for the active device.
            if (ReferenceEquals(state, ActiveDeviceState)) {
                RefreshActiveDeviceBindings();
                UpdatePremiumStatus();
            }

            // A state with no previous Device counts as new. Its time is stamped, dismissed ids
            // are cleared, the sync is started without awaiting, and the app leaves the QR tab for
            // Notifications.
            if (isNewConnection) {
                state.ConnectionTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                state.DismissedNotificationIds.Clear();
                _ = RequestInitialSyncForDeviceAsync(state.DeviceKey);
                AnalyticsManager.Instance.LogDeviceConnected(device.Name ?? "unknown", state.ConnectionType == ConnectionType.P2P ? "p2p" : "websocket");
                if (SelectedTab == TabIdentifier.Qr) {
                    SelectedTab = TabIdentifier.Notifications;
                }
            }

            // Duplicates are removed after rekeying so the surviving state is the canonical one.
            // The photo cache is then keyed by Android ID, or by name when there is no ID, and
            // given both old and new names.
            RemoveStaleDuplicateStates(state);
            PhotosCacheManager.Instance.SetDevice(
                !string.IsNullOrWhiteSpace(device.AndroidId) ? device.AndroidId : device.Name,
                new[] { device.Name, device.Hostname, previousAndroidId, previousName, previousHostname });
            RefreshConnectedDevicePickerNames();
            return state;
        }

        /// <summary>
        /// With zero or one states there is nothing to compare. Each duplicate is removed with the
        /// canonical state named as its replacement.
        /// </summary>
        private void RemoveStaleDuplicateStates(ConnectedDeviceState canonical) {
            if (_connectedDeviceItemsSource.Count <= 1) {
                return;
            }
            var androidId = canonical.Device?.AndroidId;
            var deviceName = canonical.Device?.Name;
            foreach (var deviceKey in _connectedDeviceItemsSource
                         .Where(state => !ReferenceEquals(state, canonical) && IsSamePhysicalDevice(androidId, deviceName, state))
                         .Select(state => state.DeviceKey)
                         .ToArray()) {
                RemoveConnectedDeviceState(deviceKey, canonical);
            }
        }

        /// <summary>
        /// When the canonical state has an Android ID, only a matching ID counts: a candidate with
        /// the same name but no ID returns false. Names are compared only when both are present,
        /// and comparisons ignore case.
        /// </summary>
        private static bool IsSamePhysicalDevice(string? canonicalAndroidId, string? canonicalName, ConnectedDeviceState candidate) {
            if (!string.IsNullOrWhiteSpace(canonicalAndroidId)) {
                return !string.IsNullOrWhiteSpace(candidate.Device?.AndroidId)
                    && string.Equals(candidate.Device.AndroidId, canonicalAndroidId, StringComparison.OrdinalIgnoreCase);
            }
            if (!string.IsNullOrWhiteSpace(canonicalName) && !string.IsNullOrWhiteSpace(candidate.Device?.Name)) {
                return string.Equals(candidate.Device.Name, canonicalName, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// If another state already holds the new key, that state absorbs this one: its null fields
        /// are filled, it takes this state's connection type unless that type is None, and each
        /// list is copied only when the existing one is empty, never merged item by item. This
        /// state is then removed and the existing one returned, so callers must use the return
        /// value.
        /// </summary>
        private ConnectedDeviceState RekeyConnectedDeviceState(ConnectedDeviceState state, string newDeviceKey) {
            if (string.Equals(state.DeviceKey, newDeviceKey, StringComparison.Ordinal)) {
                return state;
            }

            var oldDeviceKey = state.DeviceKey;
            if (_connectedDevices.TryGetValue(newDeviceKey, out var existing) && !ReferenceEquals(existing, state)) {
                existing.Device ??= state.Device;
                existing.Status ??= state.Status;
                existing.ConnectionType = state.ConnectionType != ConnectionType.None ? state.ConnectionType : existing.ConnectionType;
                existing.P2PDeviceId ??= state.P2PDeviceId;
                existing.ClientIpAddress ??= state.ClientIpAddress;
                existing.WallpaperBase64 ??= state.WallpaperBase64;
                if (existing.Notifications.Count == 0) {
                    foreach (var notification in state.Notifications) {
                        existing.Notifications.Add(notification);
                    }
                }
                if (existing.SmsConversations.Count == 0) {
                    foreach (var conversation in state.SmsConversations) {
                        existing.SmsConversations.Add(conversation);
                    }
                }
                if (existing.Calls.Count == 0) {
                    foreach (var call in state.Calls) {
                        existing.Calls.Add(call);
                    }
                }
                RemoveConnectedDeviceState(state.DeviceKey, existing);
                return existing;
            }

            // Otherwise the same object is moved to the new key. The active key is updated through
            // the field, not the ActiveDeviceKey property.
            _connectedDevices.Remove(oldDeviceKey);
            state.DeviceKey = newDeviceKey;
            _connectedDevices[newDeviceKey] = state;
            if (string.Equals(_activeDeviceKey, oldDeviceKey, StringComparison.Ordinal)) {
                _activeDeviceKey = newDeviceKey;
            }
            RefreshConnectedDevicePickerNames();
            return state;
        }
    }
}
