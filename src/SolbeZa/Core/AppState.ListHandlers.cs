/*
 * Handles JSON payloads from a connected device and turns them into observable state: SMS
 * conversation bookkeeping, the installed-app list, photo albums and album photo lists, storage
 * volumes and directory listings, and chunked P2P payloads. The SMS helpers merge an echoed
 * message into an existing one, keep each conversation's messages sorted by timestamp, and move
 * the touched conversation to the front of SmsConversations. App lists arrive whole or in chunks;
 * icons are written to disk on a background task, and the collection is updated through the
 * dispatcher. Chunked inputs keep instance state between calls (_appIconChunks,
 * _expectedAppIconChunks, _p2pChunks, _albumPhotoChunks and the album chunk id and count), so each
 * sequence depends on all of its pieces reaching these handlers. Reassembled P2P payloads are
 * decoded and passed back into HandleMessage as ordinary messages.
 */
using SolbeZa.Core.Photos;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SolbeZa.Core
{
    /// <summary>
    /// Egyszerű observable state a komponensek közötti kommunikációhoz
    /// </summary>
    public sealed partial class AppState : INotifyPropertyChanged
    {
        /// <summary>
        /// A new non-blank address is appended by building a new list rather than adding in place.
        /// IsGroupChat is recomputed only when the message has an address, so participants ["A"]
        /// plus a message from "B" gives ["A","B"] and a group chat. Contact name and photo are
        /// overwritten only by non-blank values, so a later message without them keeps the earlier
        /// ones.
        /// </summary>
        private static void ApplySmsConversationMetadata(SmsConversation conversation, SmsMessage message)
        {
            if (!string.IsNullOrWhiteSpace(message.Address))
            {
                if (!conversation.Participants.Contains(message.Address, StringComparer.Ordinal))
                {
                    conversation.Participants = conversation.Participants
                        .Concat(new[] { message.Address })
                        .ToList();
                }

                conversation.IsGroupChat = conversation.Participants.Count > 1;
            }

            if (!string.IsNullOrWhiteSpace(message.ContactName))
            {
                conversation.ContactName = message.ContactName;
            }

            if (!string.IsNullOrWhiteSpace(message.ContactPhoto))
            {
                conversation.ContactPhoto = message.ContactPhoto;
            }
        }

        /// <summary>
        /// Identity and contact fields are copied only when the source has a non-blank value, so a
        /// partial echo does not erase what the target already knows. SendStatus is taken from the
        /// override first, then from the source, and otherwise stays as it was.
        /// </summary>
        private static void MergeSmsMessage(SmsMessage target, SmsMessage source, string? sendStatusOverride = null)
        {
            if (!string.IsNullOrWhiteSpace(source.Id))
            {
                target.Id = source.Id;
            }

            if (!string.IsNullOrWhiteSpace(source.ThreadId))
            {
                target.ThreadId = source.ThreadId;
            }

            if (!string.IsNullOrWhiteSpace(source.Address))
            {
                target.Address = source.Address;
            }

            if (!string.IsNullOrWhiteSpace(source.ContactName))
            {
                target.ContactName = source.ContactName;
            }

            if (!string.IsNullOrWhiteSpace(source.ContactPhoto))
            {
                target.ContactPhoto = source.ContactPhoto;
            }

            // Content and flags are always overwritten, even when the source body is empty.
            target.Body = source.Body;
            target.Timestamp = source.Timestamp;
            target.IsIncoming = source.IsIncoming;
            target.IsRead = source.IsRead;
            target.IsMms = source.IsMms;

            if (!string.IsNullOrWhiteSpace(sendStatusOverride))
            {
                target.SendStatus = sendStatusOverride;
            }
            else if (!string.IsNullOrWhiteSpace(source.SendStatus))
            {
                target.SendStatus = source.SendStatus;
            }
        }

        /// <summary>
        /// Pairs an outgoing message from the device with a local copy still marked "sending" that
        /// has the same address and body (ordinal comparison) and a timestamp within 30000 either
        /// way. When several copies match, such as two identical texts sent back to back,
        /// LastOrDefault takes the one latest in list order. Incoming messages never match and give
        /// null.
        /// </summary>
        private static SmsMessage? FindPendingOutgoingMessage(SmsConversation conversation, SmsMessage message)
        {
            if (message.IsIncoming)
            {
                return null;
            }

            return conversation.Messages.LastOrDefault(current =>
                !current.IsIncoming
                && current.SendStatus == "sending"
                && string.Equals(current.Address, message.Address, StringComparison.Ordinal)
                && string.Equals(current.Body, message.Body, StringComparison.Ordinal)
                && Math.Abs(current.Timestamp - message.Timestamp) <= 30000);
        }

        /// <summary>
        /// Scans forward to the first message with a strictly later timestamp, so a message with an
        /// equal timestamp goes after the existing ones and ties keep their arrival order. Example:
        /// timestamps [10,20,20,30] with a new 20 give index 3. This relies on Messages already
        /// being in ascending order.
        /// </summary>
        private static void InsertSmsMessageSorted(SmsConversation conversation, SmsMessage message)
        {
            var insertIndex = 0;
            while (insertIndex < conversation.Messages.Count && conversation.Messages[insertIndex].Timestamp <= message.Timestamp)
            {
                insertIndex++;
            }

            conversation.Messages.Insert(insertIndex, message);
        }

        /// <summary>
        /// LastMessage is simply the final list element, which is the newest only because of the
        /// sorted insertion. An empty list keeps the previous Timestamp. The unread count is
        /// recomputed and then forced to 0 when the triggering message is incoming and already
        /// read. The conversation then moves to the front, and the selected-conversation binding is
        /// notified.
        /// </summary>
        private void RefreshSmsConversation(SmsConversation conversation, SmsMessage? effectiveMessage = null)
        {
            conversation.LastMessage = conversation.Messages.LastOrDefault();
            conversation.Timestamp = conversation.LastMessage?.Timestamp ?? conversation.Timestamp;
            conversation.UnreadCount = CalculateUnreadMessages(conversation);

            if (effectiveMessage is { IsIncoming: true, IsRead: true })
            {
                conversation.UnreadCount = 0;
            }

            MoveSmsConversationToFront(conversation);
            NotifySelectedSmsConversationChanged(conversation.Id);
        }

        /// <summary>
        /// Marks every incoming unread message as read locally and zeroes the count. The
        /// conversation is not reordered.
        /// </summary>
        private void ApplySmsConversationReadState(SmsConversation conversation)
        {
            foreach (var message in conversation.Messages.Where(current => current.IsIncoming && !current.IsRead))
            {
                message.IsRead = true;
            }

            conversation.UnreadCount = 0;
            NotifySelectedSmsConversationChanged(conversation.Id);
        }

        /// <summary>
        /// Move keeps the same instance, so bindings stay attached. An index of 0 (already first)
        /// or -1 (not in the list) leaves the collection unchanged.
        /// </summary>
        private void MoveSmsConversationToFront(SmsConversation conversation)
        {
            var currentIndex = SmsConversations.IndexOf(conversation);
            if (currentIndex > 0)
            {
                SmsConversations.Move(currentIndex, 0);
            }
        }

        /// <summary>
        /// Only the conversation currently selected raises a change, so views bound to
        /// SelectedSmsConversation re-read it. Updates to other threads raise nothing here.
        /// </summary>
        private void NotifySelectedSmsConversationChanged(string threadId)
        {
            if (!IsSelectedSmsConversation(threadId))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedSmsConversation));
        }

        // ── App lista ────────────────────────────────────────────────────

        private void HandleAppIcons(JsonElement data)
        {
            // A single unchunked payload goes straight to ApplyApps. ApplyApps then chooses
            // between a full replace and a partial merge by comparing counts.
            ApplyApps(ParseAppIconsDict(data));
        }

        private void HandleAppIconsChunk(JsonElement data)
        {
            // A payload without chunkIndex is dropped.
            if (!data.TryGetProperty("chunkIndex", out var indexEl)) return;
            int idx = indexEl.GetInt32();

            // totalChunks: get from data.totalChunks (new format) or derive from totalApps/chunkSize
            int total;
            // The total comes from totalChunks, or is derived as ceil(totalApps / chunkSize); for
            // example, 250 apps in chunks of 100 give 3. A chunkSize of 0 or less gives 1. Without
            // either form the chunk is dropped.
            if (data.TryGetProperty("totalChunks", out var totalEl))
                total = totalEl.GetInt32();
            else if (data.TryGetProperty("totalApps", out var totalAppsEl) &&
                     data.TryGetProperty("chunkSize", out var chunkSizeEl))
            {
                int totalApps = totalAppsEl.GetInt32();
                int chunkSize = chunkSizeEl.GetInt32();
                total = chunkSize > 0 ? (int)Math.Ceiling((double)totalApps / chunkSize) : 1;
            }
            else return;

            // Új csomag sorozat kezdődik
            if (idx == 0 || _expectedAppIconChunks != total)
            {
                // The buffer resets when index 0 arrives or the announced total differs from the
                // sequence in progress. This discards chunks left over from an interrupted earlier
                // sequence.
                _appIconChunks.Clear();
                _expectedAppIconChunks = total;
            }

            // Storing by index means a repeated chunk replaces the earlier copy instead of being
            // counted twice.
            _appIconChunks[idx] = ParseAppIconsDict(data);

            // Ha minden chunk megjött → összeröffentjük és alkalmazzuk
            if (_appIconChunks.Count == _expectedAppIconChunks)
            {
                // Completion is judged by the number of distinct indices received. Chunks are
                // merged in index order, so a package present in two chunks takes its value from
                // the higher index. The buffer and expected count are then reset so the next
                // sequence starts clean.
                var merged = new Dictionary<string, JsonElement>();
                foreach (var kv in _appIconChunks.OrderBy(kv => kv.Key))
                    foreach (var app in kv.Value)
                        merged[app.Key] = app.Value;

                ApplyApps(merged);
                _appIconChunks.Clear();
                _expectedAppIconChunks = 0;
            }
        }

        /// <summary>
        /// The app object is looked up under "apps", then "chunkData", then "data", and otherwise
        /// the payload itself is used. A non-object value gives an empty dictionary. Each value is
        /// cloned so it stays usable after the source JsonDocument is gone, because ApplyApps reads
        /// these values on a background task.
        /// </summary>
        private static Dictionary<string, JsonElement> ParseAppIconsDict(JsonElement data)
        {
            var result = new Dictionary<string, JsonElement>();

            JsonElement appsEl;
            if (!data.TryGetProperty("apps", out appsEl) &&
                !data.TryGetProperty("chunkData", out appsEl) &&
                !data.TryGetProperty("data", out appsEl))
                appsEl = data;

            if (appsEl.ValueKind != JsonValueKind.Object) return result;

            foreach (var kv in appsEl.EnumerateObject())
                result[kv.Name] = kv.Value.Clone();

            return result;
        }

        private void ApplyApps(Dictionary<string, JsonElement> dict)
        {
            // Snapshots each existing app's pending-toggle flag and last error by package name on
            // the calling thread, before the rebuilt AndroidApp objects replace them.
            var existingState = AndroidApps.ToDictionary(
                app => app.PackageName,
                app => (app.IsNotificationTogglePending, app.LastNotificationToggleError));

            // Extract lightweight data on calling thread (just JSON, no decoding)
            var entries = dict.Select(kv =>
            {
                // The name falls back to the package key when it is missing or null. Listening and
                // systemApp default to false, and an icon is used only when it is a JSON string;
                // otherwise it is empty.
                var v = kv.Value;
                var pkg = kv.Key;
                var name = v.TryGetProperty("name", out var n) ? n.GetString() ?? kv.Key : kv.Key;
                var listening = v.TryGetProperty("listening", out var l) && l.GetBoolean();
                var systemApp = v.TryGetProperty("systemApp", out var s) && s.GetBoolean();
                var iconB64 = v.TryGetProperty("icon", out var ic) && ic.ValueKind == JsonValueKind.String
                    ? ic.GetString() ?? "" : "";
                return (pkg, name, listening, systemApp, iconB64);
            }).ToList();

            // Captured here so that the dispatcher step can compare the number of incoming apps
            // with the size of the list at that moment.
            var incomingCount = dict.Count;

            // Run entire icon decode + save on background thread to avoid UI freeze
            _ = Task.Run(() =>
            {
                // Icon decoding and file writes happen off the UI thread. Any app whose processing
                // throws is skipped silently, so it is absent from this update.
                Directory.CreateDirectory(AppIconsDir);
                var loaded = new System.Collections.Generic.List<AndroidApp>();

                foreach (var (pkg, name, listening, systemApp, iconB64) in entries)
                {
                    try
                    {
                        // An app without icon data gets a null IconUrl. A package unknown to the
                        // snapshot gets the default tuple, so pending is false, and its error is
                        // string.Empty.
                        var iconPath = string.IsNullOrEmpty(iconB64) ? null : SaveAppIcon(pkg, iconB64);
                        var hasState = existingState.TryGetValue(pkg, out var pendingState);
                        loaded.Add(new AndroidApp
                        {
                            PackageName = pkg,
                            Name = name,
                            IconUrl = iconPath,
                            Listening = listening,
                            SystemApp = systemApp,
                            IsNotificationTogglePending = pendingState.IsNotificationTogglePending,
                            LastNotificationToggleError = hasState ? pendingState.LastNotificationToggleError : string.Empty,
                        });
                    }
                    catch { }
                }

                // Sort on background thread too
                var sorted = loaded.OrderBy(a => a.Name).ToList();

                // Dispatch only the final update — just swap the collection
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // Merge instead of replace if we only got a partial list (e.g. single-app toggle response)
                    if (incomingCount > 0 && incomingCount < AndroidApps.Count)
                    {
                        // A partial merge happens only when 1 ≤ incomingCount < current count; for
                        // example, 1 app arriving against 200 listed updates one entry in place.
                        // Zero incoming apps, or at least as many as are listed, fall through to a
                        // full replace. Existing entries keep their old icon when the new one is
                        // null, and their toggle-pending fields are left untouched.
                        foreach (var updated in sorted)
                        {
                            var existing = AndroidApps.FirstOrDefault(a => a.PackageName == updated.PackageName);
                            if (existing != null)
                            {
                                existing.Name = updated.Name;
                                existing.IconUrl = updated.IconUrl ?? existing.IconUrl;
                                existing.Listening = updated.Listening;
                                existing.SystemApp = updated.SystemApp;
                            }
                            else
                            {
                                // The insertion index is the number of leading apps whose names
                                // compare ≤ the new name, ignoring case. For example,
                                // ["Alpha","Camera"] plus "beta" inserts at 1.
                                var idx = AndroidApps.TakeWhile(a =>
                                    string.Compare(a.Name, updated.Name, StringComparison.OrdinalIgnoreCase) <= 0).Count();
                                AndroidApps.Insert(idx, updated);
                            }
                        }
                        Trace.WriteLine($"[AppState] Apps partial merge: {incomingCount} updated, total {AndroidApps.Count}");
                    }
                    else
                    {
                        // The full replace rebuilds the collection from the list sorted on the
                        // background thread.
                        AndroidApps.Clear();
                        foreach (var app in sorted)
                            AndroidApps.Add(app);
                        Trace.WriteLine($"[AppState] Apps full replace: {AndroidApps.Count}");
                    }
                    // Raised after either path, so bindings that read the whole list refresh.
                    OnPropertyChanged(nameof(AndroidApps));
                });
            });
        }

        /// <summary>
        /// The file name is the package name with invalid file-name characters removed. An existing
        /// file is returned without decoding, so a later different icon for the same package keeps
        /// the first image. Text up to and including the first comma is stripped before decoding,
        /// for data-URI style input. Any failure is logged and gives null.
        /// </summary>
        private static string? SaveAppIcon(string packageName, string base64)
        {
            try
            {
                var safe = string.Concat(packageName.Split(Path.GetInvalidFileNameChars()));
                var path = Path.Combine(AppIconsDir, $"{safe}.png");
                if (File.Exists(path)) return path; // cache hit

                var idx = base64.IndexOf(',');
                var raw = idx >= 0 ? base64[(idx + 1)..] : base64;
                var bytes = Convert.FromBase64String(raw);
                File.WriteAllBytes(path, bytes);
                return path;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[AppState] SaveAppIcon FAILED for {packageName}: {ex.Message}");
                return null;
            }
        }

        // ── Photo album lista ────────────────────────────────────────────

        private void HandleAlbumsList(JsonElement data)
        {
            // Accepts the array under "albums" or "data". Anything other than an array leaves
            // Albums unchanged.
            JsonElement albumsEl;
            if (!data.TryGetProperty("albums", out albumsEl) &&
                !data.TryGetProperty("data", out albumsEl))
                return;

            if (albumsEl.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // Each album gets its cached preview path before the collection is replaced. Thumbnail
            // preloading then starts for the new list.
            var albums = JsonSerializer.Deserialize<List<PhotoAlbum>>(albumsEl.GetRawText());
            if (albums == null)
                return;

            foreach (var album in albums)
                album.PreviewPath = PhotosCacheManager.Instance.GetAlbumPreviewPath(album.Id);

            Albums.Clear();
            foreach (var album in albums)
                Albums.Add(album);

            PreloadAlbumThumbnails(albums);
        }

        // ── Files handlers ───────────────────────────────────────────────

        private void HandleStorageList(JsonElement data)
        {
            // Handle both direct array and payload object formats
            JsonElement volumesEl;
            // Accepts "volumes", "data", or a bare array as the payload. Any other shape leaves
            // StorageVolumes unchanged.
            if (!data.TryGetProperty("volumes", out volumesEl) &&
                !data.TryGetProperty("data", out volumesEl))
            {
                // If it's a direct array, use it as-is
                if (data.ValueKind == JsonValueKind.Array)
                {
                    volumesEl = data;
                }
                else
                {
                    return;
                }
            }

            // A null deserialization result leaves the existing volumes in place. Otherwise the
            // collection is replaced, and PrimaryVolume is re-announced because it is derived from
            // it.
            var volumes = JsonSerializer.Deserialize<List<StorageVolume>>(volumesEl.GetRawText());
            if (volumes == null) return;

            StorageVolumes.Clear();
            foreach (var vol in volumes)
                StorageVolumes.Add(vol);
            OnPropertyChanged(nameof(PrimaryVolume));

            // Auto-browse the primary volume (non-removable first, else first)
            if (StorageVolumes.Count > 0)
            {
                // Picks the first non-removable volume, or the first volume when all are
                // removable. A file listing for it is requested over the Files server only when
                // its path is non-empty.
                var primary = StorageVolumes.FirstOrDefault(v => !v.IsRemovable) ?? StorageVolumes[0];
                if (!string.IsNullOrEmpty(primary.Path))
                    SendMessageToDevice("requestFileList", new { directory = primary.Path }, WebSocketServerType.Files);
            }
        }

        private void HandleFileList(JsonElement data)
        {
            // The "files" property is required. "path" is optional; when it is absent
            // CurrentFilePath stays unchanged, and a null value becomes "/".
            if (!data.TryGetProperty("files", out var filesEl)) return;

            if (data.TryGetProperty("path", out var pathEl))
                CurrentFilePath = pathEl.GetString() ?? "/";

            var files = JsonSerializer.Deserialize<List<FileItem>>(filesEl.GetRawText());
            if (files == null) return;

            // Sorting descending on IsDirectory puts folders first, then each group is ordered by
            // name.
            CurrentFiles.Clear();
            foreach (var f in files.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Name))
                CurrentFiles.Add(f);
        }

        // Chunked P2P fogadás: payload_chunk csomagok összegyűjtése és összefűzése
        private void HandleP2PChunk(JsonElement el, int peerId)
        {
            // All four fields must be present, or the chunk is ignored.
            if (!el.TryGetProperty("id", out var idEl)) return;
            if (!el.TryGetProperty("index", out var idxEl)) return;
            if (!el.TryGetProperty("total", out var totalEl)) return;
            if (!el.TryGetProperty("payload", out var payEl)) return;

            string id = idEl.GetString() ?? "";
            int idx = idxEl.GetInt32();
            int total = totalEl.GetInt32();
            string chunk = payEl.GetString() ?? "";

            // The slot list is sized from the total of the first chunk seen for an id, and later
            // chunks' totals are not consulted. A chunk whose index falls outside the slots is not
            // stored.
            if (!_p2pChunks.TryGetValue(id, out var pair))
            {
                pair = (new List<string>(new string[total]), total);
                _p2pChunks[id] = pair;
            }

            if (idx < pair.parts.Count)
                pair.parts[idx] = chunk;

            // A sequence is complete when no slot is null; an empty payload string still counts as
            // filled. The entry is removed before decoding.
            bool complete = pair.parts.All(c => c != null);
            if (!complete) return;

            _p2pChunks.Remove(id);

            // Base64 decode + JSON reconstruct
            string jsonText = string.Concat(pair.parts.Select(c => Encoding.UTF8.GetString(Convert.FromBase64String(c))));

            try
            {
                // A missing "type" becomes "" and a missing "data" becomes null. The device key is
                // supplied as a callback tied to the peer id, and parse or handling errors are
                // dropped without logging.
                using var doc = JsonDocument.Parse(jsonText);
                string type = doc.RootElement.TryGetProperty("type", out var tEl) ? tEl.GetString() ?? "" : "";
                JsonElement? dataEl = doc.RootElement.TryGetProperty("data", out var dEl) ? dEl : null;

                // Visszadobjuk a normál HandleMessage-be
                HandleMessage(type, dataEl, () => GetDeviceKeyForPeer(peerId));
            }
            catch (Exception)
            {
                // swallow — sensitive P2P data, never log content
            }
        }

        /// <summary>
        /// Accepts the array under "photos" or "data". Anything else is ignored before any preload
        /// is completed.
        /// </summary>
        private void HandleAlbumPhotosList(JsonElement data)
        {
            JsonElement photosEl;
            if (!data.TryGetProperty("photos", out photosEl) &&
                !data.TryGetProperty("data", out photosEl))
                return;

            if (photosEl.ValueKind != JsonValueKind.Array)
                return;

            JsonElement albumIdEl;
            // A string albumId is used as is, while other JSON values use their raw text with
            // quotes trimmed; for example, 42 becomes "42". A missing albumId gives "".
            string albumId = data.TryGetProperty("albumId", out albumIdEl)
                ? (albumIdEl.ValueKind == JsonValueKind.String
                    ? albumIdEl.GetString() ?? ""
                    : albumIdEl.GetRawText().Trim('"'))
                : "";

            // Always resolve the thumbnail task if one was tracked for this albumId (legacy or PreloadMissingThumbnails path)
            CompleteAlbumThumbnailPreload(albumId);

            // Whether the album is open is captured now, so the state when the list arrives
            // decides whether it is populated, even if the user switches albums during the
            // background work.
            var albumVersion = ReadAlbumVersion(data, albumId);
            var photos = JsonSerializer.Deserialize<List<PhotoItem>>(photosEl.GetRawText()) ?? new List<PhotoItem>();
            var isAlbumOpen = string.Equals(CurrentAlbumId, albumId, StringComparison.Ordinal);

            Trace.WriteLine($"[AppState] HandleAlbumPhotosList albumId='{albumId}' photos={photos.Count}");

            // Embedded thumbnails are saved first. Photos still without a local path then fall
            // back to an already cached thumbnail path, and the count of photos with a path is
            // logged.
            _ = Task.Run(() =>
            {
                foreach (var p in photos.Where(p => !string.IsNullOrEmpty(p.Thumbnail)))
                    p.LocalThumbnailPath = PhotosCacheManager.Instance.SaveThumbnail(albumId, p.Id, p.Thumbnail);

                foreach (var p in photos.Where(p => string.IsNullOrEmpty(p.LocalThumbnailPath)))
                    p.LocalThumbnailPath = PhotosCacheManager.Instance.GetThumbnailPath(albumId, p.Id);

                var cached = photos.Count(p => p.LocalThumbnailPath != null);
                Trace.WriteLine($"[AppState] AlbumPhotosList cache: {cached}/{photos.Count} cached for album {albumId}");
            }).ContinueWith(_ =>
            {
                // The continuation runs once the background step finishes, whatever its outcome.
                // It stores the album version, tries a preview from the cached photos, fills the
                // open album, and requests any thumbnails still missing.
                PhotosCacheManager.Instance.SaveAlbumVersion(albumId, albumVersion);

                TryApplyAlbumPreviewFromCachedPhotos(albumId, photos);

                if (isAlbumOpen)
                    PopulateCurrentAlbumPhotos(albumId, photos);

                RequestMissingAlbumThumbnails(albumId, photos, isAlbumOpen);
            });
        }

        // ── Chunked albums list handlers ─────────────────────────────────

        private void HandleAlbumPhotosListStart(JsonElement data)
        {
            // The albumId is read the same way as in the unchunked list. The chunk id and expected
            // count go into fields shared with later chunk messages, and a missing count becomes
            // 0.
            var albumId = data.TryGetProperty("albumId", out var aidEl)
                ? (aidEl.ValueKind == JsonValueKind.String
                    ? aidEl.GetString() ?? ""
                    : aidEl.GetRawText().Trim('"'))
                : "";
            _albumPhotoChunkId = data.TryGetProperty("chunkId", out var cidEl) ? cidEl.GetString() : null;
            _albumPhotoExpectedChunks = data.TryGetProperty("totalChunks", out var tcEl) ? tcEl.GetInt32() : 0;

            // Replacing any existing list discards photos collected for this album by an earlier
            // sequence. A blank albumId starts no collection.
            if (!string.IsNullOrWhiteSpace(albumId))
            {
                // Start collecting chunks for this album
                _albumPhotoChunks[albumId] = new List<PhotoItem>();
            }

            // The loading flag is set only when the album being streamed is the one currently
            // open.
            if (string.Equals(CurrentAlbumId, albumId, StringComparison.Ordinal))
                IsLoadingPhotos = true;

            Trace.WriteLine($"[AppState] AlbumPhotosListStart: albumId={albumId} totalChunks={_albumPhotoExpectedChunks}");
        }

        private void HandleAlbumPhotosListChunk(JsonElement data)
        {
            // Chunks without an index or photos are dropped. The index is only logged, and photos
            // are appended in arrival order.
            if (!data.TryGetProperty("chunkIndex", out var chunkIndexEl)) return;
            if (!data.TryGetProperty("photos", out var photosEl)) return;

            var chunkIndex = chunkIndexEl.GetInt32();
            var albumId = data.TryGetProperty("albumId", out var aidEl)
                ? (aidEl.ValueKind == JsonValueKind.String
                    ? aidEl.GetString() ?? ""
                    : aidEl.GetRawText().Trim('"'))
                : "";
            var photos = JsonSerializer.Deserialize<List<PhotoItem>>(photosEl.GetRawText()) ?? new List<PhotoItem>();

            Trace.WriteLine($"[AppState] AlbumPhotosListChunk idx={chunkIndex} albumId={albumId} photos={photos.Count}");

            // The album list is created here when no start message preceded the chunk.
            if (!_albumPhotoChunks.ContainsKey(albumId))
                _albumPhotoChunks[albumId] = new List<PhotoItem>();

            _albumPhotoChunks[albumId].AddRange(photos);

            // Thumbnail saving is started and not awaited. LocalThumbnailPath is set on the same
            // objects already added to the album's buffer, so their paths fill in later.
            _ = Task.Run(() =>
            {
                foreach (var p in photos.Where(p => !string.IsNullOrEmpty(p.Thumbnail)))
                    p.LocalThumbnailPath = PhotosCacheManager.Instance.SaveThumbnail(albumId, p.Id, p.Thumbnail);
            });
        }
    }
}
