/*
 * Handles the photo-album side of a partial application state object, plus small file-manager,
 * device and P2P helpers, all of which talk to the device through SendMessageToDevice. Opening an
 * album tries an in-memory metadata cache, then metadata persisted by PhotosCacheManager, and only
 * then asks the device. Photo items are then fed into CurrentAlbumPhotos in batches on the UI
 * dispatcher, while missing thumbnails are requested in timed batches. Two cancellation sources,
 * one for UI population and one for open-album thumbnail requests, are swapped with Interlocked so
 * that a newer album operation cancels an older one. Preload and preview-refresh bookkeeping lives
 * in collections locked on themselves, because background tasks and the dispatcher both touch
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Runtime.InteropServices;
using SolbeZa.Models;
using SolbeZa.Core.Photos;
using SolbeZa.Core.Util;
using SolbeZa.Core.WebSocket;
using SolbeZa.Core.P2P;

namespace SolbeZa.Core;

public sealed partial class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// Keeps only the digit characters, so "a1b2" gives "12"; null or whitespace input gives an
    /// empty string.
    /// </summary>
    private static string ExtractDigits(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());
    
    /// <summary>
    /// Order matters here: earlier population and thumbnail batches are cancelled before
    /// CurrentAlbumId changes, so old tasks either see cancellation or notice the album id no
    /// longer matches. Clearing the preload mark lets a later preload pass request this album
    /// again.
    /// </summary>
    public void OpenAlbum(string albumId)
    {
        CompleteAlbumThumbnailPreload(albumId);
        CancelAlbumUiPopulation();
        CancelActiveAlbumThumbnailRequests();
        CurrentAlbumId = albumId;
        var album = Albums.FirstOrDefault(a => a.Id == albumId);
        // An album missing from Albums gives 0, which IsAlbumMetadataComplete treats as complete.
        var expectedCount = album?.DisplayCount ?? 0;
        CurrentAlbumName = album?.Name ?? albumId;
        CurrentAlbumPhotos.Clear();

        // A hit needs matching versions, unless the album has no version. An empty cached list
        // counts as a miss.
        if (TryGetCachedAlbumMetadata(albumId, album?.Version, out var cachedPhotos))
        {
            PopulateCurrentAlbumPhotos(albumId, cachedPhotos);
            // Passing true marks the album as open, so every photo without a local thumbnail path
            // is requested, in batches.
            RequestMissingAlbumThumbnails(albumId, cachedPhotos, true);
            // With, say, 80 cached items against a DisplayCount of 100, the partial list stays on
            // screen and the full list is requested again with a null clientVersion.
            if (IsAlbumMetadataComplete(expectedCount, cachedPhotos.Count))
                return;

            IsLoadingPhotos = true;
            RequestAlbumPhotos(albumId, allowCachedVersion: false);
            return;
        }

        // A successful persisted read also refills the in-memory cache, so the next open of this
        // album takes the branch above.
        if (TryGetPersistedAlbumMetadata(albumId, album?.Version, out var persistedPhotos))
        {
            PopulateCurrentAlbumPhotos(albumId, persistedPhotos);
            RequestMissingAlbumThumbnails(albumId, persistedPhotos, true);
            if (IsAlbumMetadataComplete(expectedCount, persistedPhotos.Count))
                return;

            IsLoadingPhotos = true;
            RequestAlbumPhotos(albumId, allowCachedVersion: false);
            return;
        }

        // Neither cache is usable, so the request carries whatever version is persisted for this
        // album.
        IsLoadingPhotos = true;
        RequestAlbumPhotos(albumId);
    }
    
    /// <summary>
    /// Both background jobs are cancelled before the id is cleared, so running batches stop instead
    /// of adding to a closed album. The full-photo view is closed too.
    /// </summary>
    public void CloseAlbum()
    {
        CancelAlbumUiPopulation();
        CancelActiveAlbumThumbnailRequests();
        CurrentAlbumId = null;
        CurrentAlbumName = null;
        CurrentAlbumPhotos.Clear();
        CloseFullPhoto();
    }
    
    /// <summary>
    /// Only the in-memory metadata and the paths on the shown items are cleared. Nothing here calls
    /// PhotosCacheManager, so persisted data is left as it is.
    /// </summary>
    public void ClearPhotoCache()
    {
        CancelAlbumUiPopulation();
        CancelActiveAlbumThumbnailRequests();
        _albumPhotoMetadataCache.Clear();

        foreach (var album in Albums)
        {
            album.PreviewPath = null;
        }

        foreach (var photo in CurrentAlbumPhotos)
        {
            photo.LocalThumbnailPath = null;
        }

        FullPhotoPath = null;
    } 
    
    private void PreloadAlbumThumbnails(IReadOnlyList<PhotoAlbum> albums)
    {
        // Nothing is preloaded while photo sync is off.
        if (!PhotosSyncEnabled || albums.Count == 0)
            return;

        var albumsNeedingUpdate = new List<PhotoAlbum>();
        foreach (var album in albums)
        {
            // An album qualifies when it has no preview, when its non-blank version differs from
            // the persisted one, or when the persisted photo count differs from DisplayCount. For
            // example, a DisplayCount of 50 with 48 cached photos qualifies.
            var missingPreview = string.IsNullOrWhiteSpace(album.PreviewPath);
            var cachedVersion = PhotosCacheManager.Instance.GetAlbumVersion(album.Id);
            var versionChanged = !string.IsNullOrWhiteSpace(album.Version)
                && !string.Equals(cachedVersion, album.Version, StringComparison.Ordinal);
            var expectedCount = album.DisplayCount;
            // The count is looked up only when a positive DisplayCount exists, so albums with an
            // unknown count are never flagged as incomplete.
            var cachedCount = expectedCount > 0 ? PhotosCacheManager.Instance.GetCachedPhotoCount(album.Id) : 0;
            var metadataIncomplete = expectedCount > 0 && cachedCount != expectedCount;

            if (missingPreview || versionChanged || metadataIncomplete)
            {
                if (missingPreview || versionChanged || metadataIncomplete)
                    MarkAlbumPreviewRefresh(album.Id);

                // Adding the album fails if it is already in flight, so each album is queued at
                // most once until CompleteAlbumThumbnailPreload removes it.
                if (TryStartAlbumThumbnailPreload(album.Id))
                    albumsNeedingUpdate.Add(album);
            }
        }

        if (albumsNeedingUpdate.Count == 0)
            return;

        // The first request goes out at once, and each later one waits 800 ms, so five albums span
        // about 3.2 seconds.
        _ = Task.Run(async () =>
        {
            for (var index = 0; index < albumsNeedingUpdate.Count; index++)
            {
                var album = albumsNeedingUpdate[index];
                // If the device disconnects or sync is turned off mid-loop, this album and every
                // remaining one are taken out of the in-flight set, so later preloads are not
                // blocked by them.
                if (Device == null || !PhotosSyncEnabled)
                {
                    for (var remainingIndex = index; remainingIndex < albumsNeedingUpdate.Count; remainingIndex++)
                        CompleteAlbumThumbnailPreload(albumsNeedingUpdate[remainingIndex].Id);

                    return;
                }

                if (index > 0)
                    await Task.Delay(TimeSpan.FromMilliseconds(800));

                RequestAlbumPhotos(album.Id);
            }
        });
    }

    private void RequestAlbumPhotos(string albumId, bool allowCachedVersion = true)
    {
        // The clientVersion is null when allowCachedVersion is false or when nothing is persisted
        // for the album.
        var clientVersion = allowCachedVersion ? PhotosCacheManager.Instance.GetAlbumVersion(albumId) : null;
        SendMessageToDevice("requestAlbumPhotos", new
        {
            albumId = albumId,
            clientVersion = clientVersion
        }, WebSocketServerType.Photos);
    }

    /// <summary>
    /// The return value of Add decides whether the caller may start a preload. A blank id is never
    /// tracked.
    /// </summary>
    private bool TryStartAlbumThumbnailPreload(string albumId)
    {
        if (string.IsNullOrWhiteSpace(albumId))
            return false;

        lock (_albumThumbnailPreloadInFlight)
            return _albumThumbnailPreloadInFlight.Add(albumId);
    }

    private void CompleteAlbumThumbnailPreload(string albumId)
    {
        if (string.IsNullOrWhiteSpace(albumId))
            return;

        lock (_albumThumbnailPreloadInFlight)
            _albumThumbnailPreloadInFlight.Remove(albumId);
    }

    /// <summary>
    /// The mark stays set until CompleteAlbumPreviewRefresh removes it, either after a forced
    /// preview save or when no preview exists at all.
    /// </summary>
    private void MarkAlbumPreviewRefresh(string albumId)
    {
        if (string.IsNullOrWhiteSpace(albumId))
            return;

        lock (_albumPreviewRefreshPending)
            _albumPreviewRefreshPending.Add(albumId);
    }

    /// <summary>
    /// While this reports true, TryApplyAlbumPreviewFromCachedPhotos replaces the stored preview
    /// instead of keeping it.
    /// </summary>
    private bool IsAlbumPreviewRefreshPending(string albumId)
    {
        if (string.IsNullOrWhiteSpace(albumId))
            return false;

        lock (_albumPreviewRefreshPending)
            return _albumPreviewRefreshPending.Contains(albumId);
    }

    /// <summary>
    /// Clones are stored so that later changes to items shown in the UI do not alter the cache. The
    /// version goes into the in-memory entry, and the persisted call receives only the photo list.
    /// </summary>
    private void SaveAlbumMetadataCache(string albumId, string? version, IEnumerable<PhotoItem> photos)
    {
        if (string.IsNullOrWhiteSpace(albumId))
            return;

        var cachedPhotos = photos.Select(ClonePhotoItem).ToList();
        HydrateAlbumPhotoThumbnailPaths(albumId, cachedPhotos);
        _albumPhotoMetadataCache[albumId] = (version, cachedPhotos);
        PhotosCacheManager.Instance.SaveAlbumMetadata(albumId, cachedPhotos);
    }

    /// <summary>
    /// A blank expectedVersion accepts any cached version. Callers get fresh clones, and an empty
    /// list reports false.
    /// </summary>
    private bool TryGetCachedAlbumMetadata(string albumId, string? expectedVersion, out List<PhotoItem> photos)
    {
        photos = [];
        if (!_albumPhotoMetadataCache.TryGetValue(albumId, out var cached))
            return false;

        if (!string.IsNullOrWhiteSpace(expectedVersion) && !string.Equals(cached.Version, expectedVersion, StringComparison.Ordinal))
            return false;

        photos = cached.Photos.Select(ClonePhotoItem).ToList();
        HydrateAlbumPhotoThumbnailPaths(albumId, photos);
        return photos.Count > 0;
    }

    /// <summary>
    /// The in-memory entry gets a second set of clones, so the list handed back to the UI and the
    /// cached list never share item objects.
    /// </summary>
    private bool TryGetPersistedAlbumMetadata(string albumId, string? expectedVersion, out List<PhotoItem> photos)
    {
        photos = [];
        var persistedVersion = PhotosCacheManager.Instance.GetAlbumVersion(albumId);
        if (!string.IsNullOrWhiteSpace(expectedVersion) && !string.Equals(persistedVersion, expectedVersion, StringComparison.Ordinal))
            return false;

        var persistedPhotos = PhotosCacheManager.Instance.GetAlbumMetadata(albumId);
        if (persistedPhotos == null || persistedPhotos.Count == 0)
            return false;

        photos = persistedPhotos.Select(ClonePhotoItem).ToList();
        HydrateAlbumPhotoThumbnailPaths(albumId, photos);
        _albumPhotoMetadataCache[albumId] = (persistedVersion, photos.Select(ClonePhotoItem).ToList());
        return true;
    }

    /// <summary>
    /// A photo keeps its path only when that file exists. Otherwise the path is replaced with the
    /// one PhotosCacheManager gives for the album and photo id, and that replacement is not checked
    /// for existence here.
    /// </summary>
    private static void HydrateAlbumPhotoThumbnailPaths(string albumId, IEnumerable<PhotoItem> photos)
    {
        foreach (var photo in photos)
        {
            if (string.IsNullOrWhiteSpace(photo.LocalThumbnailPath) || !File.Exists(photo.LocalThumbnailPath))
                photo.LocalThumbnailPath = PhotosCacheManager.Instance.GetThumbnailPath(albumId, photo.Id);
        }
    }

    /// <summary>
    /// With an expected count of 100, an actual count of 100 is complete and 99 is not. An expected
    /// count of 0 or less always counts as complete.
    /// </summary>
    private static bool IsAlbumMetadataComplete(int expectedCount, int actualCount)
    {
        return expectedCount <= 0 || actualCount >= expectedCount;
    }

    /// <summary>
    /// Copies the eleven listed properties. Any PhotoItem property not listed here is left at its
    /// default in the copy.
    /// </summary>
    private static PhotoItem ClonePhotoItem(PhotoItem source)
    {
        return new PhotoItem
        {
            Id = source.Id,
            Path = source.Path,
            Name = source.Name,
            Width = source.Width,
            Height = source.Height,
            Size = source.Size,
            MimeType = source.MimeType,
            Thumbnail = source.Thumbnail,
            DateAdded = source.DateAdded,
            AlbumId = source.AlbumId,
            LocalThumbnailPath = source.LocalThumbnailPath
        };
    }

    /// <summary>
    /// Removes the album's pending preview-refresh mark. A blank id is ignored.
    /// </summary>
    private void CompleteAlbumPreviewRefresh(string albumId)
    {
        if (string.IsNullOrWhiteSpace(albumId))
            return;

        lock (_albumPreviewRefreshPending)
            _albumPreviewRefreshPending.Remove(albumId);
    }

    /// <summary>
    /// The thumbnail file must exist. Without forceReplace, an existing stored preview wins: it is
    /// copied onto the album item only if that item has none, and the refresh mark stays set. With
    /// forceReplace, the file is saved as the new preview and the mark is cleared.
    /// </summary>
    private void TryApplyAlbumPreviewFromPath(string albumId, string? thumbnailPath, bool forceReplace)
    {
        if (string.IsNullOrWhiteSpace(albumId) || string.IsNullOrWhiteSpace(thumbnailPath) || !File.Exists(thumbnailPath))
            return;

        if (!forceReplace)
        {
            var currentPreview = PhotosCacheManager.Instance.GetAlbumPreviewPath(albumId);
            if (!string.IsNullOrWhiteSpace(currentPreview))
            {
                // Album items are UI-bound and this may run off the UI thread, so the update is
                // queued on the dispatcher.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    var album = Albums.FirstOrDefault(a => a.Id == albumId);
                    if (album != null && string.IsNullOrWhiteSpace(album.PreviewPath))
                        album.PreviewPath = currentPreview;
                });
                return;
            }
        }

        var previewPath = PhotosCacheManager.Instance.SaveAlbumPreview(albumId, thumbnailPath);
        if (string.IsNullOrWhiteSpace(previewPath))
            return;

        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var album = Albums.FirstOrDefault(a => a.Id == albumId);
            if (album != null)
                album.PreviewPath = previewPath;
        });

        // This runs right after queuing, so the mark is cleared before the dispatcher has applied
        // the new path.
        CompleteAlbumPreviewRefresh(albumId);
    }

    private void TryApplyAlbumPreviewFromCachedPhotos(string albumId, IReadOnlyList<PhotoItem> photos)
    {
        // Picks the newest photo by DateAdded whose local thumbnail file exists. If photos from
        // day 1 and day 3 both have files, day 3 wins.
        var previewThumbnail = photos
            .OrderByDescending(photo => photo.DateAdded)
            .Select(photo => photo.LocalThumbnailPath)
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));

        if (previewThumbnail == null)
            return;

        // The stored preview is replaced only while a refresh is pending for this album.
        TryApplyAlbumPreviewFromPath(albumId, previewThumbnail, IsAlbumPreviewRefreshPending(albumId));
    }

    private void RequestMissingAlbumThumbnails(string albumId, IReadOnlyList<PhotoItem> photos, bool isAlbumOpen)
    {
        // Only a null or empty path counts as missing. A path to a deleted file is not requested
        // here.
        var missingThumbnailPhotos = photos
            .Where(photo => string.IsNullOrEmpty(photo.LocalThumbnailPath))
            .AsEnumerable();

        // For a closed album, such as during a preload, at most the 40 newest are requested, so
        // 100 missing thumbnails become one message with 40 ids.
        if (!isAlbumOpen)
        {
            missingThumbnailPhotos = missingThumbnailPhotos
                .OrderByDescending(photo => photo.DateAdded)
                .Take(40);
        }

        var photoIds = missingThumbnailPhotos.Select(photo => photo.Id).ToArray();

        // With nothing missing, an open album's old batches are cancelled. A pending refresh is
        // settled by force-applying the stored preview, which pushes it onto the album item, or by
        // simply clearing the mark when no preview exists.
        if (photoIds.Length == 0)
        {
            if (isAlbumOpen)
                CancelActiveAlbumThumbnailRequests();

            if (IsAlbumPreviewRefreshPending(albumId))
            {
                var existingPreviewPath = PhotosCacheManager.Instance.GetAlbumPreviewPath(albumId);
                if (!string.IsNullOrWhiteSpace(existingPreviewPath))
                {
                    TryApplyAlbumPreviewFromPath(albumId, existingPreviewPath, true);
                }
                else
                {
                    CompleteAlbumPreviewRefresh(albumId);
                }
            }
            return;
        }

        if (!isAlbumOpen)
        {
            Trace.WriteLine($"[AppState] Requesting {photoIds.Length} thumbnails for album {albumId} (albumOpen=False)");
            SendMessageToDevice("requestThumbnails", new
            {
                albumId = albumId,
                photoIds = photoIds
            }, WebSocketServerType.Photos);
            return;
        }

        // The earlier loop is cancelled before the new source is published, so only one open-album
        // batch loop sends at a time.
        CancelActiveAlbumThumbnailRequests();
        var cts = new CancellationTokenSource();
        _activeAlbumThumbnailRequestCts = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                // If the batch size were 25 and there were 60 ids, the batches would cover 0–24,
                // 25–49 and 50–59, with a delay only between batches.
                for (var index = 0; index < photoIds.Length; index += OpenAlbumThumbnailBatchSize)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    // Switching albums stops the loop even when no cancel arrived.
                    if (!string.Equals(CurrentAlbumId, albumId, StringComparison.Ordinal))
                        return;

                    var batch = photoIds.Skip(index).Take(OpenAlbumThumbnailBatchSize).ToArray();
                    Trace.WriteLine($"[AppState] Requesting thumbnail batch {(index / OpenAlbumThumbnailBatchSize) + 1} size={batch.Length} for album {albumId}");
                    SendMessageToDevice("requestThumbnails", new
                    {
                        albumId = albumId,
                        photoIds = batch
                    }, WebSocketServerType.Photos);

                    if (index + OpenAlbumThumbnailBatchSize < photoIds.Length)
                        await Task.Delay(OpenAlbumThumbnailBatchDelay, cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The field is cleared and the source disposed only when the field still holds
                // this task's source, so a newer source stored by a later call is left alone.
                if (Interlocked.CompareExchange(ref _activeAlbumThumbnailRequestCts, null, cts) == cts)
                {
                    cts.Dispose();
                }
            }
        });
    }

    private void CancelAlbumUiPopulation()
    {
        // Cancel only: the task still reads its token, and disposes the source itself when it ends first.
        Interlocked.Exchange(ref _albumUiPopulationCts, null)?.Cancel();
    }

    /// <summary>
    /// Same pattern as CancelAlbumUiPopulation: the source is detached and cancelled, and disposal
    /// is left to the batch task.
    /// </summary>
    private void CancelActiveAlbumThumbnailRequests()
    {
        Interlocked.Exchange(ref _activeAlbumThumbnailRequestCts, null)?.Cancel();
    }
    
    /// <summary>
    /// Adds items on the UI thread in chunks of AlbumUiBatchSize at Background priority, so the UI
    /// stays responsive for long albums. IsLoadingPhotos turns off after the last chunk.
    /// </summary>
    private void PopulateCurrentAlbumPhotos(string albumId, IReadOnlyList<PhotoItem> photos)
    {
        CancelAlbumUiPopulation();
        var cts = new CancellationTokenSource();
        _albumUiPopulationCts = cts;

        // BeginInvoke uses Normal priority, which runs ahead of the Background-priority batches
        // queued below, so the clear lands before any item is added.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!string.Equals(CurrentAlbumId, albumId, StringComparison.Ordinal))
                return;

            CurrentAlbumPhotos.Clear();
            IsLoadingPhotos = photos.Count > 0;
        });

        // An empty list needs no background work. Only the loading flag is reset.
        if (photos.Count == 0)
        {
            IsLoadingPhotos = false;
            return;
        }
        
        _ = Task.Run(async () =>
        {
            try
            {
                var index = 0;

                while (index < photos.Count)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    var batch = photos.Skip(index).Take(AlbumUiBatchSize).ToArray();
                    // Passing the token lets a cancel drop a batch that the dispatcher has not yet
                    // run.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (!string.Equals(CurrentAlbumId, albumId, StringComparison.Ordinal))
                            return;

                        foreach (var photo in batch)
                            CurrentAlbumPhotos.Add(photo);

                        // The invoke is awaited before index advances, so index still holds this
                        // batch's start. With 60 photos and a batch of 25, the third batch starts
                        // at 50, and 50 + 10 ≥ 60 ends loading.
                        if (index + batch.Length >= photos.Count)
                            IsLoadingPhotos = false;
                    }, System.Windows.Threading.DispatcherPriority.Background, cts.Token);

                    if (index + batch.Length < photos.Count)
                        await Task.Delay(1, cts.Token);

                    index += AlbumUiBatchSize;
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                if (Interlocked.CompareExchange(ref _albumUiPopulationCts, null, cts) == cts)
                {
                    cts.Dispose();
                }
            }
        });
    }

    /// <summary>
    /// A string "version" in the message data wins. Otherwise the album's known version is used,
    /// which is null when the album is unknown.
    /// </summary>
    private string? ReadAlbumVersion(JsonElement data, string albumId)
    {
        if (data.TryGetProperty("version", out var versionElement) && versionElement.ValueKind == JsonValueKind.String)
            return versionElement.GetString();

        return Albums.FirstOrDefault(album => album.Id == albumId)?.Version;
    }
    
    /// <summary>
    /// The chunk buffer is reset and the expected id recorded before the request is sent.
    /// CurrentFullPhotoItem is null when the id is not in the open album.
    /// </summary>
    public void RequestFullPhoto(string photoId)
    {
        _receivingFullPhotoId = photoId;
        _pendingPhotoRequestId = photoId;
        _fullPhotoChunkData.Clear();
        CurrentFullPhotoItem = CurrentAlbumPhotos.FirstOrDefault(p => p.Id == photoId);
        FullPhotoPath = null;
        IsLoadingFullPhoto = true;
        SendMessageToDevice("requestFullPhoto", new { photoId = photoId }, WebSocketServerType.Photos);
    }
    
    /// <summary>
    /// Clears both request ids and the chunk buffer along with the view state.
    /// </summary>
    public void CloseFullPhoto()
    {
        _pendingPhotoRequestId = null;
        _receivingFullPhotoId = null;
        _fullPhotoChunkData.Clear();
        FullPhotoPath = null;
        IsLoadingFullPhoto = false;
        CurrentFullPhotoItem = null;
    }

    public bool OpenPreviousFullPhoto()
    {
        return OpenAdjacentFullPhoto(-1);
    }

    public bool OpenNextFullPhoto()
    {
        return OpenAdjacentFullPhoto(1);
    }

    /// <summary>
    /// CurrentFullPhotoIndex is negative when no photo is shown. Stepping −1 from index 0, or +1
    /// from the last index, returns false without sending anything.
    /// </summary>
    private bool OpenAdjacentFullPhoto(int delta)
    {
        var currentIndex = CurrentFullPhotoIndex;
        if (currentIndex < 0)
            return false;

        var nextIndex = currentIndex + delta;
        if (nextIndex < 0 || nextIndex >= CurrentAlbumPhotos.Count)
            return false;

        RequestFullPhoto(CurrentAlbumPhotos[nextIndex].Id);
        return true;
    }
    
    // File Manager methods
    public void DownloadFile(string path)
    {
        // Each file operation sets the pending flag and sends one message to the Files server.
        Trace.WriteLine($"[AppState] DownloadFile: '{path}'");
        IsFileOperationPending = true;
        FileOperationMessage = "Downloading…";
        SendMessageToDevice("downloadFile", new { path = path }, WebSocketServerType.Files);
    }
    
    public void RequestCreateFolder(string path)
    {
        IsFileOperationPending = true;
        SendMessageToDevice("createFolder", new { path = path }, WebSocketServerType.Files);
    }
    
    public void RequestDeleteFile(string path)
    {
        IsFileOperationPending = true;
        SendMessageToDevice("deleteFile", new { path = path }, WebSocketServerType.Files);
    }
    
    public void RequestRenameFile(string oldPath, string newName)
    {
        IsFileOperationPending = true;
        // "/DCIM/a.jpg" renamed to "b.jpg" gives "/DCIM/b.jpg". "/a.jpg" gives an empty directory,
        // and "a.jpg" gives "/" that is trimmed to empty, so both become "/b.jpg".
        var directory = oldPath.Contains('/') ? oldPath[..oldPath.LastIndexOf('/')] : "/";
        var newPath = directory.TrimEnd('/') + "/" + newName;
        SendMessageToDevice("renameFile", new { oldPath = oldPath, newPath = newPath }, WebSocketServerType.Files);
    }
    
    /// <summary>
    /// Raises change notices for both P2P-related properties, so bindings reread them.
    /// </summary>
    public void NotifyP2PCredentialsChanged()
    {
        OnPropertyChanged(nameof(HasP2PCredentials));
        OnPropertyChanged(nameof(IsP2PEnabled));
    }

    public void DisconnectDevice()
    {
        // The key is read before the message is sent. A blank key sends the request but leaves
        // local state untouched.
        var deviceKey = ActiveDeviceKey;
        SendMessageToDevice("disconnectRequest", deviceKey: deviceKey);
        if (!string.IsNullOrWhiteSpace(deviceKey))
            RemoveConnectedDeviceState(deviceKey);
    }

    private void UpdatePremiumStatus()
    {
        // Premium is true only when the active device reports true. A missing state or device
        // gives false.
        HasPremium = ActiveDeviceState?.Device?.HasPremium == true;
        AnalyticsManager.Instance.UpdateSubscriptionStatus(HasPremium);
    }

    // ── P2P connection tracking ───────────────────────────────────────────────

    private void EnsureP2PDevice(int peerId)
    {
        // If no state exists yet for the peer's key and the session manager knows the peer's name,
        // a state without a P2P id whose Name or FriendlyName matches case-insensitively adopts
        // this peer, and no new state is made.
        var deviceKey = GetDeviceKeyForPeer(peerId);
        if (!_connectedDevices.ContainsKey(deviceKey) &&
            Core.P2P.P2PSessionManager.Instance.DeviceNames.TryGetValue(peerId, out var matchedName) &&
            !string.IsNullOrWhiteSpace(matchedName))
        {
            var pendingState = _connectedDeviceItemsSource.FirstOrDefault(s =>
                !s.P2PDeviceId.HasValue &&
                (string.Equals(s.Device?.Name, matchedName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(s.Device?.FriendlyName, matchedName, StringComparison.OrdinalIgnoreCase)));

            if (pendingState != null)
            {
                pendingState.P2PDeviceId = peerId;
                if (string.IsNullOrWhiteSpace(ActiveDeviceKey))
                    ActiveDeviceKey = pendingState.DeviceKey;

                return;
            }
        }

        // Otherwise a state keyed for the peer is used. A placeholder Device is assigned only when
        // that state has none.
        var state = GetOrCreateConnectedDeviceState(deviceKey, peerId);
        state.P2PDeviceId = peerId;

        if (state.Device != null)
            return;

        // Falls back to a numbered name, so peer 7 becomes "Device 7".
        var placeholderDisplayName = Core.P2P.P2PSessionManager.Instance.DeviceNames.TryGetValue(peerId, out var storedName) &&
                                     !string.IsNullOrWhiteSpace(storedName)
            ? storedName
            : $"Device {peerId}";

        // _scopedDeviceState points at this state only while Device and CurrentConnectionType are
        // set, the same scoping HandleMessage uses around DispatchMessage.
        _scopedDeviceState = state;
        Device = new Device
        {
            Name             = placeholderDisplayName,
            IpAddress        = $"p2p://{peerId}",
            Hostname         = "P2P",
            Port             = 6996,
            Version          = string.Empty,
            SmsSyncEnabled   = false,
            CallsSyncEnabled = false,
            HasPremium       = false,
            AppsSyncEnabled  = false,
            MirroringEnabled = false,
            FileManagerEnabled = false,
            PhotosSyncEnabled = false
        };
        CurrentConnectionType = ConnectionType.P2P;
        _scopedDeviceState = null;

        if (string.IsNullOrWhiteSpace(ActiveDeviceKey))
            ActiveDeviceKey = state.DeviceKey;
    }

    private void ScheduleP2PMacInfoRetry(int peerId)
    {
        // Sends two macInfo messages, at about 0.5 s and 2.5 s after the call. The first uses the
        // builder's payload and the second an inline object with version, machine name and user
        // id.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            Trace.WriteLine($"[P2P] Sending macInfo retry #1 to peer {peerId}");
            SendMessageToDevice("macInfo", P2PDeviceIdentityBuilder.CreateMacInfoPayload());

            await Task.Delay(TimeSpan.FromSeconds(2));
            Trace.WriteLine($"[P2P] Sending macInfo retry #2 to peer {peerId}");
            SendMessageToDevice("macInfo", new
            {
                version = P2PDeviceIdentityBuilder.GetVersion(),
                deviceName = System.Environment.MachineName,
                userId = P2PDeviceIdentityBuilder.GetUserId()
            });
        });
    }
    
    /// <summary>
    /// Wraps a fixed key in a delegate for the overload below.
    /// </summary>
    private void HandleMessage(string type, JsonElement? data, string? contextDeviceKey = null)
        => HandleMessage(type, data, () => contextDeviceKey);

    // A P2P peer's device key is looked up when the message is applied: its "device" message re-keys its state.
    private void HandleMessage(string type, JsonElement? data, Func<string?> contextDeviceKey)
    {
        // Handlers run on the dispatcher. An exception is traced and swallowed, so one bad message
        // does not stop later ones, and the finally clears the scoped state so it does not carry
        // into other work.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                _scopedDeviceState = ResolveIncomingState(type, data, contextDeviceKey());
                DispatchMessage(type, data);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[AppState] DispatchMessage ERROR type='{type}': {ex}");
            }
            finally
            {
                _scopedDeviceState = null;
            }
        });
    }
}
