using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolbeZa.Core.P2P;
using SolbeZa.Core.Photos;
using SolbeZa.Core.Util;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;

namespace SolbeZa.Core;

/// <summary>
/// Central observable state bag shared across all ViewModels.
/// Android message dispatch lives here — fires events the ViewModels subscribe to.
/// </summary>
public sealed partial class AppState : INotifyPropertyChanged
{
    public static readonly AppState Instance = new();
    private static readonly TimeSpan P2PUiDisconnectGracePeriod = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Ordinal and case-sensitive, and every entry is lowercase with spaces removed, so a lookup
    /// only matches a key in that form.
    /// </summary>
    private static readonly HashSet<string> MarkAsReadActionAliases = new(StringComparer.Ordinal)
    {
        "markasread",
        "markread",
        "read",
        "markreaded",
        "markasreaded",
        "пометитьпрочитанным",
        "отметитькакпрочитанное",
        "отметитьпрочитанным",
        "прочитано",
        "прочитанное"
    };

    /// <summary>
    /// Case-insensitive; the bare "messages" and "messaging" entries match only a package value
    /// equal to those words.
    /// </summary>
    private static readonly HashSet<string> KnownSmsNotificationPackages = new(StringComparer.OrdinalIgnoreCase)
    {
        "com.google.android.apps.messaging",
        "com.android.mms",
        "com.samsung.android.messaging",
        "com.miui.smsextra",
        "com.miui.mms",
        "com.microsoft.android.smsorganizer",
        "com.verizon.messaging.vzmsgs",
        "com.truecaller.messaging",
        "messages",
        "messaging"
    };

    /// <summary>
    /// Resolves to the SolbeZa\AppIcons folder under the user's roaming AppData.
    /// </summary>
    private static readonly string AppIconsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolbeZa", "AppIcons");

    private static readonly TimeSpan OpenAlbumThumbnailBatchDelay = TimeSpan.FromMilliseconds(100);

    private void HandleAlbumPhotosListComplete(JsonElement data)
    {
        // A non-string albumId, such as a number, is taken from its raw JSON text so it matches
        // the string keys used elsewhere.
        var albumId = data.TryGetProperty("albumId", out var a)
            ? (a.ValueKind is JsonValueKind.String ? a.GetString() : a.GetRawText().Trim('"')) ?? string.Empty
            : string.Empty;
        CompleteAlbumThumbnailPreload(albumId);
        var albumVersion = ReadAlbumVersion(data, albumId);
        if (!_albumPhotoChunks.TryGetValue(albumId, out var photos))
        {
            Trace.WriteLine($"[AppState] AlbumPhotosListComplete: albumId={albumId} NOT in chunks (keys: {string.Join(",", _albumPhotoChunks.Keys)})");
            return;
        }

        // Removed before the background work so chunks arriving for a later request start a fresh
        // list.
        _albumPhotoChunks.Remove(albumId);

        Trace.WriteLine($"[AppState] AlbumPhotosListComplete: albumId={albumId} totalPhotos={photos.Count}");

        // Captured on receipt; the continuation uses this value even if the open album changes
        // meanwhile.
        var isAlbumOpen = string.Equals(CurrentAlbumId, albumId, StringComparison.Ordinal);

        _ = Task.Run(() =>
        {
            foreach (var p in photos.Where(ph => string.IsNullOrEmpty(ph.LocalThumbnailPath)))
                p.LocalThumbnailPath = PhotosCacheManager.Instance.GetThumbnailPath(albumId, p.Id);

            var cachedCount = photos.Count(p => p.LocalThumbnailPath != null);
            Trace.WriteLine($"[AppState] AlbumPhotosListComplete cache: {cachedCount}/{photos.Count} cached for album {albumId}");
        }).ContinueWith(_ =>
        {
            PhotosCacheManager.Instance.SaveAlbumVersion(albumId, albumVersion);
            SaveAlbumMetadataCache(albumId, albumVersion, photos);
            TryApplyAlbumPreviewFromCachedPhotos(albumId, photos);

            if (isAlbumOpen)
            {
                PopulateCurrentAlbumPhotos(albumId, photos);
            }

            RequestMissingAlbumThumbnails(albumId, photos, isAlbumOpen);
        });
    }

    private void HandleAlbumPhotosUnchanged(JsonElement data)
    {
        var albumId = data.TryGetProperty("albumId", out var aid)
            ? (aid.ValueKind is JsonValueKind.String ? aid.GetString() : aid.GetRawText().Trim('"')) ?? ""
            : "";
        CompleteAlbumThumbnailPreload(albumId);

        var isAlbumOpen = string.Equals(CurrentAlbumId, albumId, StringComparison.Ordinal);
        var albumVersion = ReadAlbumVersion(data, albumId);
        // A blank version is not saved, so a reply without one keeps the stored version.
        if (!string.IsNullOrWhiteSpace(albumVersion))
        {
            PhotosCacheManager.Instance.SaveAlbumVersion(albumId, albumVersion);
        }

        if (isAlbumOpen)
        {
            var albumCount = Albums.FirstOrDefault(album => album.Id == albumId)?.DisplayCount ?? 0;
            if (TryGetCachedAlbumMetadata(albumId, albumVersion, out var cachedPhotos)
                || TryGetPersistedAlbumMetadata(albumId, albumVersion, out cachedPhotos))
            {
                PopulateCurrentAlbumPhotos(albumId, cachedPhotos);
                RequestMissingAlbumThumbnails(albumId, cachedPhotos, true);
                // Stops only when the cached list matches the album's displayed count; otherwise
                // the cache is shown while a full list is fetched behind the loading flag.
                if (IsAlbumMetadataComplete(albumCount, cachedPhotos.Count))
                    return;

                IsLoadingPhotos = true;
                RequestAlbumPhotos(albumId, allowCachedVersion: true);
            }
            else
            {
                RequestAlbumPhotos(albumId, allowCachedVersion: true);
            }

            return;
        }

        // For an album that is not open, a cached preview path is enough and no list is requested.
        var cachedPreviewPath = PhotosCacheManager.Instance.GetAlbumPreviewPath(albumId);
        if (!string.IsNullOrWhiteSpace(cachedPreviewPath))
        {
            TryApplyAlbumPreviewFromPath(albumId, cachedPreviewPath, IsAlbumPreviewRefreshPending(albumId));
            return;
        }

        // Saving an empty version marks the album as synced once, so the next unchanged reply does
        // not end up here again.
        if (PhotosCacheManager.Instance.GetCachedPhotoCount(albumId) == 0)
        {
            // Very first metadata sync for an empty album.
            PhotosCacheManager.Instance.SaveAlbumVersion(albumId, string.Empty);
            RequestAlbumPhotos(albumId, allowCachedVersion: true);
            return;
        }

        CompleteAlbumPreviewRefresh(albumId);
    }

    private void HandleThumbnailsList(JsonElement data)
    {
        var albumId = data.TryGetProperty("albumId", out var a)
            ? (a.ValueKind is JsonValueKind.String ? a.GetString() : a.GetRawText().Trim('"')) ?? string.Empty
            : string.Empty;

        if (!data.TryGetProperty("thumbnails", out var thumbsEl))
        {
            return;
        }

        if (thumbsEl.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var thumbnails = thumbsEl.EnumerateArray()
            .Select(el =>
            {
                var id = el.TryGetProperty("id", out var iid)
                    ? (iid.ValueKind is JsonValueKind.String ? iid.GetString() : iid.GetRawText().Trim('"')) ?? ""
                    : "";
                var thumbnail = el.TryGetProperty("thumbnail", out var thumbnailEl) && thumbnailEl.ValueKind is JsonValueKind.String
                    ? thumbnailEl.GetString() ?? ""
                    : "";
                return (id, thumbnail);
            })
            .Where(t => !string.IsNullOrEmpty(t.id) && !string.IsNullOrEmpty(t.thumbnail))
            .ToList();

        Trace.WriteLine($"[AppState] HandleThumbnailsList albumId='{albumId}' count={thumbnails.Count}");

        _ = Task.Run(() =>
        {
            // Files are written off the UI thread; all photo updates are then applied in one
            // Background-priority dispatch.
            var thumbnailUpdates = new List<(string Id, string? LocalPath)>();

            foreach (var (id, b64) in thumbnails)
            {
                var localPath = PhotosCacheManager.Instance.SaveThumbnail(albumId, id, b64);
                Trace.WriteLine($"[AppState] Thumbnail saved: id={id} path={localPath ?? "(null)"}");

                if (!string.IsNullOrWhiteSpace(localPath))
                {
                    TryApplyAlbumPreviewFromPath(albumId, localPath, IsAlbumPreviewRefreshPending(albumId));
                }

                thumbnailUpdates.Add((id, localPath));
            }

            WpfApplication.Current?.Dispatcher.BeginInvoke(() =>
            {
                foreach (var (id, localPath) in thumbnailUpdates)
                {
                    var photo = CurrentAlbumPhotos.FirstOrDefault(p => p.Id == id);
                    if (photo is not null)
                    {
                        // localPath may be null when saving failed, and is assigned as-is.
                        photo.LocalThumbnailPath = localPath;
                        Trace.WriteLine($"[AppState] Thumbnail applied to photo id={id}");
                    }
                }

                // Also updating the in-memory metadata cache lets a reopened album show these
                // thumbnails without refetching.
                if (_albumPhotoMetadataCache.TryGetValue(albumId, out var cached))
                {
                    foreach (var (id, localPath) in thumbnailUpdates)
                    {
                        var cachedPhoto = cached.Photos.FirstOrDefault(p => p.Id == id);
                        if (cachedPhoto is not null)
                            cachedPhoto.LocalThumbnailPath = localPath;
                    }
                }
            }, DispatcherPriority.Background);
        });
    }

    // -----------------------------------------------------------------------
    // Full photo chunks
    // -----------------------------------------------------------------------
    private void HandleFullPhotoChunk(JsonElement data)
    {
        var id = data.TryGetProperty("id", out var iid) ? iid.GetString() ?? "" : "";
        var chunk = data.TryGetProperty("chunk", out var ch) ? ch.GetString() ?? "" : "";

        // While a full-photo request is pending, chunks for any other id are ignored.
        if (!string.IsNullOrEmpty(_pendingPhotoRequestId)
            && !string.Equals(_pendingPhotoRequestId, id, StringComparison.Ordinal))
        {
            return;
        }

        // Stored but not checked against the received count here; GetInt32 throws if the value is
        // not a JSON number.
        if (data.TryGetProperty("totalChunks", out var tot))
            _fullPhotoExpectedChunks = tot.GetInt32();

        // A chunk for a new id discards the buffer of the previous one; chunks are kept in arrival
        // order, not by index.
        if (_receivingFullPhotoId != id)
        {
            _receivingFullPhotoId = id;
            _fullPhotoChunkData.Clear();
        }

        if (!string.IsNullOrEmpty(chunk))
            _fullPhotoChunkData.Add(chunk);
    }

    private void HandleFullPhotoComplete(JsonElement data)
    {
        var id = data.TryGetProperty("id", out var iid) ? iid.GetString() ?? "" : "";
        var name = data.TryGetProperty("name", out var nm) ? nm.GetString() ?? "photo.jpg" : "photo.jpg";
        _ = name;

        if (!string.IsNullOrEmpty(_pendingPhotoRequestId)
            && !string.Equals(_pendingPhotoRequestId, id, StringComparison.Ordinal))
        {
            return;
        }

        // An empty buffer yields an empty string, which is still passed to SaveFullPhoto.
        var combined = string.Concat(_fullPhotoChunkData);
        _fullPhotoChunkData.Clear();
        _receivingFullPhotoId = null;
        // Claiming the request for this id makes the dispatcher check below drop the saved path if
        // a newer photo request replaces it while the file is being written.
        _pendingPhotoRequestId = id;

        _ = Task.Run(() =>
        {
            var path = PhotosCacheManager.Instance.SaveFullPhoto(id, combined);
            WpfApplication.Current?.Dispatcher.BeginInvoke(() =>
            {
                // Compared on the UI thread after the save, so only the most recent request's
                // photo ever reaches FullPhotoPath.
                if (!string.Equals(_pendingPhotoRequestId, id, StringComparison.Ordinal))
                    return;
                FullPhotoPath = path;
            });
        });
    }

    // -----------------------------------------------------------------------
    // Notifications
    // -----------------------------------------------------------------------
    private void HandleNotificationActionResponse(JsonElement data)
    {
        var id = data.TryGetProperty("id", out var idEl)
            ? idEl.GetString() ?? string.Empty
            : string.Empty;
        var actionName = data.TryGetProperty("action", out var actionEl)
            ? actionEl.GetString() ?? string.Empty
            : string.Empty;
        var success = data.TryGetProperty("success", out var successEl)
            && successEl.GetBoolean();
        var message = data.TryGetProperty("message", out var messageEl)
            ? messageEl.GetString() ?? string.Empty
            : string.Empty;

        var notification = Notifications.FirstOrDefault(n => n.Nid == id);
        if (notification == null) return;

        notification.IsActionPending = false;
        notification.PendingActionName = string.Empty;
        notification.LastActionError = success ? string.Empty : message;

        // If the action name matches none of the card's actions, the card is kept even on success.
        var actionDef = notification.Actions.FirstOrDefault(item =>
            string.Equals(item.Name, actionName, StringComparison.OrdinalIgnoreCase));

        // A successful reply keeps the card; any other successful action removes it.
        if (success
            && actionDef != null
            && !string.Equals(actionDef.Type, "reply", StringComparison.OrdinalIgnoreCase))
        {
            RemoveNotificationLocally(notification);
        }
    }

    private void HandleToggleAppNotifResponse(JsonElement data)
    {
        var packageName = data.TryGetProperty("package", out var packageEl)
            ? packageEl.GetString() ?? string.Empty
            : string.Empty;
        var success = data.TryGetProperty("success", out var successEl) && successEl.GetBoolean();
        // A missing newState reads as false, so a successful reply without it marks the app as not
        // listening and clears its notifications.
        var newState = data.TryGetProperty("newState", out var enabledEl) && enabledEl.GetBoolean();
        var message = data.TryGetProperty("message", out var messageEl)
            ? messageEl.GetString() ?? string.Empty
            : string.Empty;

        // Cancelled before dispatching so the 8-second timer cannot overwrite the result with a
        // timeout error.
        CancelNotificationToggleTimeout(packageName);

        WpfApplication.Current?.Dispatcher.BeginInvoke(() =>
        {
            var app = AndroidApps.FirstOrDefault(item => item.PackageName == packageName);
            if (app == null) return;

            app.IsNotificationTogglePending = false;
            if (success)
            {
                app.Listening = newState;
                app.LastNotificationToggleError = string.Empty;
                if (!newState)
                    ClearNotificationsForPackage(packageName);
            }
            else
            {
                app.LastNotificationToggleError = string.IsNullOrWhiteSpace(message)
                    ? "Не удалось изменить состояние уведомлений."
                    : message;
            }
        });
    }

    private void ScheduleNotificationToggleTimeout(string packageName)
    {
        // Any earlier timer for the package is cancelled first, so only one timeout per package
        // can fire.
        CancelNotificationToggleTimeout(packageName);
        var cts = new CancellationTokenSource();
        _notificationToggleTimeouts[packageName] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(8), cts.Token);
                // Guards the gap between the delay finishing and cancellation arriving from a
                // response.
                if (cts.IsCancellationRequested) return;

                WpfApplication.Current?.Dispatcher.BeginInvoke(() =>
                {
                    var app = AndroidApps.FirstOrDefault(item => item.PackageName == packageName);
                    if (app == null || !app.IsNotificationTogglePending) return;

                    app.IsNotificationTogglePending = false;
                    app.LastNotificationToggleError = "Устройство не ответило за 8 секунд. Попробуйте снова.";
                });
            }
            catch (OperationCanceledException)
            {
                // cancelled normally by response
            }
            finally
            {
                // Removes the entry only if it still maps to this source, so a newer timeout
                // scheduled for the same package is left in place.
                _notificationToggleTimeouts.TryRemove(KeyValuePair.Create(packageName, cts));
            }
        });
    }

    private void CancelNotificationToggleTimeout(string packageName)
    {
        if (_notificationToggleTimeouts.TryRemove(packageName, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    // -----------------------------------------------------------------------
    // File Transfer (binary chunks)
    // -----------------------------------------------------------------------

    private void HandleFileTransferInit(JsonElement data)
    {
        var id = data.TryGetProperty("id", out var iid) ? iid.GetString() ?? "" : "";
        var name = data.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
        var size = data.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0L;
        var checksum = data.TryGetProperty("checksum", out var cs) ? cs.GetString() : null;
        Trace.WriteLine($"[AppState] FileTransferInit: id={id} name={name} size={size}");
        // A pending full-photo request is bound to the next transfer that starts and then cleared,
        // so exactly one transfer is treated as that photo.
        if (_pendingPhotoRequestId != null)
        {
            _photoTransferMap[id] = _pendingPhotoRequestId;
            Trace.WriteLine($"[AppState] FileTransferInit: mapped as full photo photoId={_pendingPhotoRequestId}");
            _pendingPhotoRequestId = null;
        }
        FileTransferManager.Instance.HandleInit(id, name, size, checksum);
    }

    private void HandleFileChunk(JsonElement data)
    {
        var id = data.TryGetProperty("id", out var iid) ? iid.GetString() ?? "" : "";
        var index = data.TryGetProperty("index", out var idx) ? idx.GetInt32() : 0;
        var chunk = data.TryGetProperty("chunk", out var ch) ? ch.GetString() ?? "" : "";

        FileTransferManager.Instance.HandleChunk(id, index, chunk);
    }

    private void HandleFileTransferComplete(JsonElement data)
    {
        var id = data.TryGetProperty("id", out var iid) ? iid.GetString() ?? "" : "";
        var name = data.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
        var size = data.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0L;
        var checksum = data.TryGetProperty("checksum", out var cs) ? cs.GetString() : null;

        FileTransferManager.Instance.HandleComplete(id, name, size, checksum);
    }

    private void HandleFileOperationResponse(JsonElement data)
    {
        IsFileOperationPending = false;
        var success = data.TryGetProperty("success", out var s) && s.GetBoolean();
        var message = data.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
        FileOperationMessage = success ? null : message;
        if (success)
            SendMessageToDevice("requestFileList", new { path = CurrentFilePath }, WebSocketServerType.Files);
    }

    // -----------------------------------------------------------------------
    // Clipboard Echo Prevention
    // -----------------------------------------------------------------------

    private void HandleClipboardUpdate(JsonElement data)
    {
        if (!data.TryGetProperty("text", out var textEl)) return;
        var text = textEl.GetString();
        if (string.IsNullOrEmpty(text)) return;
        // Recorded before SetText, for echo prevention, so the clipboard change this causes can be
        // matched against text that came from the device.
        _lastClipboardText = text;
        // SetText can throw when another process holds the clipboard; the update is then only
        // logged.
        try { System.Windows.Clipboard.SetText(text); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[AppState] Clipboard.SetText failed: {ex.Message}"); }
    }

    /// <summary>
    /// Builds a solbeza:// deeplink with device connection info.
    /// Android app can scan this as a QR code to connect without manual IP entry.
    /// </summary>
    public string BuildQrDeeplink()
    {
        var mgr = WebSocketServerManager.Instance;
        // Falls back to loopback when no local address is known, which a scanning phone cannot
        // reach.
        var ip = mgr.LocalIPAddress ?? WebSocketServerManager.GetLocalIPAddress() ?? "127.0.0.1";
        var name = Uri.EscapeDataString(SettingsStore.Get("deviceName") ?? Environment.MachineName);
        // Escaped because base64 contains '+', '/' and '=', which would be misread in a query
        // string; with no key the parameter is empty.
        var key = Uri.EscapeDataString(mgr.SymmetricKeyBase64 ?? "");
        return $"solbeza://{ip}?mainPort=6996&syncPort=6997&photosPort=6998&filesPort=6999&name={name}&key={key}";
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
