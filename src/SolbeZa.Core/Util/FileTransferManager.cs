/*
 * Receives downloads from the phone and sends uploads to it through the single Instance. For one
 * id, HandleInit, HandleChunk and HandleComplete must be called in that order. They share a
 * Download record that holds the open temp file and a running SHA-256. UploadFile hashes a local
 * file and sends it over the Files channel, raising the same start and progress events.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using SolbeZa.Core.WebSocket;

namespace SolbeZa.Core.Util;

/// <summary>
/// File transfers with the phone. A download arrives as fileTransferInit, fileChunk (base64) and
/// fileTransferComplete and is written to a temporary file that must match the size and SHA-256;
/// an upload goes to the phone's Files channel as the same three messages.
/// </summary>
public sealed class FileTransferManager
{
    public static readonly FileTransferManager Instance = new();

    private const int UploadChunkSize = 32 * 1024;
    private readonly ConcurrentDictionary<string, Download> _downloads = new();

    public event Action<FileTransferInfo>? OnTransferStarted;
    public event Action<FileTransferInfo>? OnTransferProgress;
    public event Action<string, string>? OnTransferComplete;
    public event Action<string, string>? OnUploadComplete;
    public event Action<string, string>? OnTransferError;

    private FileTransferManager() { }

    private sealed record Download(FileTransferInfo Info, string? Checksum, string TempPath, FileStream File, IncrementalHash Hash);

    public void HandleInit(string id, string name, long size, string? checksum)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), $"solbeza-{Guid.NewGuid():N}.part");
        var info = new FileTransferInfo { Id = id, Name = name, Size = size };
        // A second init for an id that is still in progress discards the partial download. The
        // file and hash are closed first, since the open FileStream would block deleting its temp
        // file.
        if (_downloads.TryRemove(id, out var restarted))
        {
            restarted.File.Dispose();
            restarted.Hash.Dispose();
            File.Delete(restarted.TempPath);
        }
        _downloads[id] = new Download(info, checksum, tempPath, File.Create(tempPath), IncrementalHash.CreateHash(HashAlgorithmName.SHA256));
        OnTransferStarted?.Invoke(info);
    }

    public void HandleChunk(string id, int index, string chunk)
    {
        // Chunks for an id that was never initialised, or has already completed, are dropped.
        // Bytes are appended in call order, so chunks must be passed in sequence.
        if (!_downloads.TryGetValue(id, out var download)) return;
        var bytes = Convert.FromBase64String(chunk);
        download.File.Write(bytes);
        download.Hash.AppendData(bytes);
        download.Info.BytesTransferred += bytes.Length;
        OnTransferProgress?.Invoke(download.Info);
    }

    public void HandleComplete(string id, string name, long size, string? checksum)
    {
        // TryRemove lets each id complete once; a repeated complete is ignored. The file is closed
        // before the temp path is handed on or deleted.
        if (!_downloads.TryRemove(id, out var download)) return;
        download.File.Dispose();
        var actual = Convert.ToHexStringLower(download.Hash.GetHashAndReset());
        download.Hash.Dispose();
        // A checksum in the complete message overrides the one from init. With neither, only the
        // size is checked.
        var expected = checksum ?? download.Checksum;
        // Example: the complete message says 100,000 bytes and 100,000 arrived, and the hex
        // digests match ignoring case, so it succeeds. If only 99,000 bytes arrived, the temp file
        // is deleted and OnTransferError fires.
        if (download.Info.BytesTransferred == size && (expected == null || expected.Equals(actual, StringComparison.OrdinalIgnoreCase)))
        {
            OnTransferComplete?.Invoke(id, download.TempPath);
            return;
        }

        File.Delete(download.TempPath);
        Trace.WriteLine($"[FileTransfer] {name}: got {download.Info.BytesTransferred} bytes sha256={actual}, expected {size} bytes sha256={expected}");
        OnTransferError?.Invoke(id, $"{name} arrived damaged (size or checksum mismatch).");
    }

    /// <summary>Sends a local file into the phone's folder.</summary>
    public async Task UploadFile(string localPath, string? remoteFolder, string? deviceKey)
    {
        var id = Guid.NewGuid().ToString("N");
        var name = Path.GetFileName(localPath);
        // A null folder means the root, and a trailing slash is trimmed. So "/" gives "/a.jpg",
        // and "/DCIM/" gives "/DCIM/a.jpg".
        var path = $"{(remoteFolder ?? "/").TrimEnd('/')}/{name}";
        var ws = WebSocketServerManager.Instance;
        try
        {
            await using var file = File.OpenRead(localPath);
            var checksum = Convert.ToHexStringLower(await SHA256.HashDataAsync(file));
            file.Position = 0;
            var info = new FileTransferInfo { Id = id, Name = name, Size = file.Length };
            OnTransferStarted?.Invoke(info);

            await ws.SendMessage("fileTransferInit", new { id, name, size = info.Size, checksum, path }, WebSocketServerType.Files, deviceKey);
            var buffer = new byte[UploadChunkSize];
            int read;
            // Each pass reads up to 32 KiB and encodes only the bytes read. For example, 70,000
            // bytes go as chunks of 32,768, 32,768 and 4,464 bytes.
            for (var index = 0; (read = await file.ReadAsync(buffer)) > 0; index++)
            {
                await ws.SendMessage("fileChunk", new { id, index, chunk = Convert.ToBase64String(buffer, 0, read) }, WebSocketServerType.Files, deviceKey);
                info.BytesTransferred += read;
                OnTransferProgress?.Invoke(info);
            }
            await ws.SendMessage("fileTransferComplete", new { id, name, size = info.Size, checksum, path }, WebSocketServerType.Files, deviceKey);
            OnUploadComplete?.Invoke(id, localPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Net.WebSockets.WebSocketException)
        {
            // Only file and socket failures become OnTransferError; any other exception reaches
            // the awaiting caller.
            Trace.WriteLine($"[FileTransfer] Upload of {name} failed: {ex.Message}");
            OnTransferError?.Invoke(id, ex.Message);
        }
    }
}
