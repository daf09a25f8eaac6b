/*
 * Keeps an on-disk cache of photo thumbnails, full-size photos, album previews, album version
 * strings and album metadata, with one folder per device under the roaming application-data
 * folder. SetDevice fixes an ordered list of device identifiers. Writes go under the first
 * identifier. Reads of thumbnails, previews, counts, versions and metadata try each identifier in
 * order and stop at the first hit, so data cached under an alias is still found. Full photos are
 * read and written under the first identifier only. Each built path goes through InBaseDir, which
 * rejects any path that resolves outside the cache root; failures mostly come back as null, zero
 * or a silent no-op.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SolbeZa.Models;

namespace SolbeZa.Core.Photos
{
    public sealed class PhotosCacheManager
    {
        /// <summary>
        /// One shared instance; the private constructor keeps it the only one.
        /// </summary>
        public static readonly PhotosCacheManager Instance = new();
        /// <summary>
        /// Ordered, case-insensitively de-duplicated identifiers: index 0 is where writes go, and
        /// later entries are only read fallbacks. The list is empty only until SetDevice is first
        /// called.
        /// </summary>
        private readonly List<string> _deviceIds = new();

        /// <summary>
        /// Cache root, &lt;roaming AppData&gt;\SolbeZa\Photos; ClearCache deletes it whole.
        /// </summary>
        private readonly string _baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolbeZa", "Photos");

        private PhotosCacheManager() { }

        /// <summary>
        /// Replaces the list on every call. Example: SetDevice(" abc ", "ABC", null, "xyz") gives
        /// ["abc", "xyz"]: values are trimmed, null or blank ones are dropped, and "ABC" matches
        /// "abc" ignoring case.
        /// </summary>
        public void SetDevice(string deviceId, params string?[] aliases)
        {
            _deviceIds.Clear();
            // deviceId goes first so it ends up at index 0 and becomes the write target.
            foreach (var value in new[] { deviceId }.Concat(aliases))
            {
                if (string.IsNullOrWhiteSpace(value)) continue;
                var normalized = value.Trim();
                if (!_deviceIds.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                    _deviceIds.Add(normalized);
            }

            // Makes sure the list is never empty after a call, even when every argument was blank.
            if (_deviceIds.Count == 0)
                _deviceIds.Add("default");
        }

        private string CurrentDeviceId => _deviceIds.FirstOrDefault() ?? "default";
        /// <summary>
        /// Falls back to "default" when the list is empty, so each read loop below has at least one
        /// candidate.
        /// </summary>
        private IEnumerable<string> ReadDeviceIds => _deviceIds.Count > 0 ? _deviceIds : new[] { "default" };

        /// <summary>
        /// Both paths are normalised with GetFullPath, and the root gets a trailing separator. That
        /// separator stops a sibling folder such as "Photos2" from passing the prefix test. An
        /// albumId or photoId with ".." segments that climbs out of the root throws
        /// ArgumentException. The comparison ignores case.
        /// </summary>
        private string InBaseDir(string path)
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(_baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Path is outside the photo cache folder.");
            return full;
        }

        /// <summary>
        /// The overloads without a deviceId build paths under CurrentDeviceId and are used by the
        /// Save methods. The overloads from ThumbnailPath(deviceId, ...) on take an explicit device
        /// for the read loops.
        /// </summary>
        private string ThumbnailPath(string albumId, string photoId)
        {
            return InBaseDir(Path.Combine(_baseDir, CurrentDeviceId, albumId, "thumbnails", $"{photoId}.jpg"));
        }

        private string FullPhotoPath(string photoId)
        {
            return InBaseDir(Path.Combine(_baseDir, CurrentDeviceId, "fullphotos", $"{photoId}.jpg"));
        }

        private string AlbumPreviewPath(string albumId)
        {
            return InBaseDir(Path.Combine(_baseDir, CurrentDeviceId, albumId, "preview.jpg"));
        }

        private string AlbumVersionPath(string albumId)
        {
            return InBaseDir(Path.Combine(_baseDir, CurrentDeviceId, albumId, "version.txt"));
        }

        private string AlbumMetadataPath(string albumId)
        {
            return InBaseDir(Path.Combine(_baseDir, CurrentDeviceId, albumId, "metadata.json"));
        }

        private string ThumbnailPath(string deviceId, string albumId, string photoId)
        {
            return InBaseDir(Path.Combine(_baseDir, deviceId, albumId, "thumbnails", $"{photoId}.jpg"));
        }

        private string AlbumPreviewPath(string deviceId, string albumId)
        {
            return InBaseDir(Path.Combine(_baseDir, deviceId, albumId, "preview.jpg"));
        }

        private string AlbumVersionPath(string deviceId, string albumId)
        {
            return InBaseDir(Path.Combine(_baseDir, deviceId, albumId, "version.txt"));
        }

        private string AlbumMetadataPath(string deviceId, string albumId)
        {
            return InBaseDir(Path.Combine(_baseDir, deviceId, albumId, "metadata.json"));
        }

        public bool HasThumbnail(string albumId, string photoId)
        {
            // Uses the same multi-device lookup, so this is true if any device folder holds the
            // file.
            return GetThumbnailPath(albumId, photoId) != null;
        }

        public string? GetThumbnailPath(string albumId, string photoId)
        {
            // The first device that has the file wins. A path rejected by InBaseDir only skips
            // that device.
            foreach (var deviceId in ReadDeviceIds)
            {
                try
                {
                    var p = ThumbnailPath(deviceId, albumId, photoId);
                    if (File.Exists(p)) return p;
                }
                catch (ArgumentException) { }
            }
            return null;
        }

        /// <summary>Returns preview path or the most-recently-modified thumbnail as fallback.</summary>
        public string? GetAlbumPreviewPath(string albumId)
        {
            foreach (var deviceId in ReadDeviceIds)
            {
                string previewPath;
                string thumbDir;
                try
                {
                    previewPath = AlbumPreviewPath(deviceId, albumId);
                    // Both paths are built inside one try, so a rejected album id skips the whole
                    // device.
                    thumbDir = InBaseDir(Path.Combine(_baseDir, deviceId, albumId, "thumbnails"));
                }
                catch (ArgumentException) { continue; }

                // The checks run per device. A preview under the first device wins, but a
                // thumbnail under the first device also beats a preview under a later device.
                if (File.Exists(previewPath)) return previewPath;
                if (Directory.Exists(thumbDir))
                {
                    // Takes the newest .jpg by UTC last-write time. An empty folder falls through
                    // to the next device.
                    var fallback = Directory.EnumerateFiles(thumbDir, "*.jpg")
                        .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                        .FirstOrDefault();
                    if (fallback != null) return fallback;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts only in the first device whose thumbnails folder exists, even if that folder is
        /// empty. Example: for devices [a, b], with a holding an empty thumbnails folder and b
        /// holding 5 files, the result is 0. Any exception, including a rejected path, makes the
        /// whole call return 0 without trying later devices.
        /// </summary>
        public int GetCachedPhotoCount(string albumId)
        {
            try
            {
                foreach (var deviceId in ReadDeviceIds)
                {
                    var dir = InBaseDir(Path.Combine(_baseDir, deviceId, albumId, "thumbnails"));
                    if (Directory.Exists(dir))
                        return Directory.EnumerateFiles(dir, "*.jpg").Count();
                }
                return 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Looks only under CurrentDeviceId; there is no alias fallback here.
        /// </summary>
        public string? GetFullPhotoPath(string photoId)
        {
            try
            {
                var p = FullPhotoPath(photoId);
                return File.Exists(p) ? p : null;
            }
            catch (ArgumentException) { return null; }
        }

        public string? GetAlbumVersion(string albumId)
        {
            foreach (var deviceId in ReadDeviceIds)
            {
                string path;
                try { path = AlbumVersionPath(deviceId, albumId); }
                catch (ArgumentException) { continue; }
                // A missing file, unreadable content or a blank value moves on to the next device.
                if (!File.Exists(path)) continue;
                try
                {
                    var value = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Writes under CurrentDeviceId. A null version is stored as an empty file, which
        /// GetAlbumVersion treats as absent, so an alias's version may be returned instead.
        /// </summary>
        public void SaveAlbumVersion(string albumId, string? version)
        {
            try
            {
                var path = AlbumVersionPath(albumId);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, version ?? string.Empty);
            }
            catch (Exception) { }
        }

        public void SaveAlbumMetadata(string albumId, IEnumerable<PhotoItem> photos)
        {
            try
            {
                var path = AlbumMetadataPath(albumId);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // ToList enumerates photos inside the try, so errors from the source are swallowed
                // too. Thumbnail is forced to null so inline image data is not stored, and
                // LocalThumbnailPath is left unset because GetAlbumMetadata recomputes it.
                var items = photos.Select(photo => new PhotoItem
                {
                    Id = photo.Id,
                    Path = photo.Path,
                    Name = photo.Name,
                    Width = photo.Width,
                    Height = photo.Height,
                    Size = photo.Size,
                    MimeType = photo.MimeType,
                    Thumbnail = null,
                    DateAdded = photo.DateAdded,
                    AlbumId = photo.AlbumId
                }).ToList();
                var json = JsonSerializer.Serialize(items);
                File.WriteAllText(path, json);
            }
            catch (Exception) { }
        }

        public List<PhotoItem>? GetAlbumMetadata(string albumId)
        {
            foreach (var deviceId in ReadDeviceIds)
            {
                string path;
                try { path = AlbumMetadataPath(deviceId, albumId); }
                catch (ArgumentException) { continue; }
                if (!File.Exists(path)) continue;
                try
                {
                    var json = File.ReadAllText(path);
                    var photos = JsonSerializer.Deserialize<List<PhotoItem>>(json);
                    // A null or empty list counts as missing, so a later alias's list can be
                    // returned instead.
                    if (photos == null || photos.Count == 0) continue;
                    foreach (var item in photos)
                        item.LocalThumbnailPath = GetThumbnailPath(albumId, item.Id);
                    return photos;
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Copies an existing file over the album preview for CurrentDeviceId. It returns the new
        /// path, or null if the source is blank or missing or the copy fails.
        /// </summary>
        public string? SaveAlbumPreview(string albumId, string? thumbnailPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(thumbnailPath) || !File.Exists(thumbnailPath))
                    return null;

                var path = AlbumPreviewPath(albumId);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Copy(thumbnailPath, path, overwrite: true);
                return path;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string? SaveThumbnail(string albumId, string photoId, string base64)
        {
            try
            {
                var path = ThumbnailPath(albumId, photoId);
                // An existing thumbnail short-circuits: the new data is not decoded and the
                // preview step is skipped.
                if (File.Exists(path)) return path;

                // DecodeBase64 returns null on malformed input; only the input length is logged.
                var bytes = DecodeBase64(base64);
                if (bytes == null)
                {
                    System.Diagnostics.Trace.WriteLine($"[PhotosCache] DecodeBase64 returned null for photoId={photoId} b64len={base64.Length}");
                    return null;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
                System.Diagnostics.Trace.WriteLine($"[PhotosCache] Saved thumbnail photoId={photoId} ({bytes.Length} bytes) path={path}");

                // Если для альбома ещё нет preview — сохраняем первое полученное фото
                var previewPath = AlbumPreviewPath(albumId);
                if (!File.Exists(previewPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(previewPath)!);
                    // With overwrite false, a preview that appears between the check and the copy
                    // makes File.Copy throw. The catch then returns null even though the thumbnail
                    // was already written.
                    File.Copy(path, previewPath, overwrite: false);
                }

                return path;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[PhotosCache] SaveThumbnail error albumId={albumId} photoId={photoId}: {ex.Message}");
                return null;
            }
        }

        public string? SaveFullPhoto(string photoId, string base64)
        {
            try
            {
                // The path is resolved before decoding, so a rejected photoId fails first. Unlike
                // SaveThumbnail, an existing file is overwritten.
                var path = FullPhotoPath(photoId);
                var bytes = DecodeBase64(base64);
                if (bytes == null) return null;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
                return path;
            }
            catch (Exception) { return null; }
        }

        public string? SaveFullPhotoFromFile(string photoId, string tempPath)
        {
            try
            {
                var path = FullPhotoPath(photoId);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Copies rather than moves, so tempPath stays in place; an existing photo is
                // overwritten.
                File.Copy(tempPath, path, overwrite: true);
                return path;
            }
            catch (Exception) { return null; }
        }

        public void ClearCache()
        {
            // Deletes the folders of all devices, not just the current one. Errors part-way
            // through are ignored.
            try { if (Directory.Exists(_baseDir)) Directory.Delete(_baseDir, recursive: true); }
            catch (Exception) { }
        }

        /// <summary>
        /// Accepts bare base64 or a data URI: everything up to and including the first comma is
        /// dropped. Example: "data:image/jpeg;base64,QUJD" decodes "QUJD". Any failure, including
        /// null input, gives null.
        /// </summary>
        private static byte[]? DecodeBase64(string b64)
        {
            try
            {
                var comma = b64.IndexOf(',');
                var raw = comma >= 0 ? b64[(comma + 1)..] : b64;
                return Convert.FromBase64String(raw);
            }
            catch { return null; }
        }
    }
}
