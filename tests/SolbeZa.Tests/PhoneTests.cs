/*
 * Drives a Phone over the LAN link against the shared WebSocketServerManager and checks that its
 * answers match the files in its data folder and under FilesRoot. InitializeAsync starts the
 * manager, subscribes Collect, connects the phone with the manager's own key, and waits for the
 * phone's device message, so every test starts with the phone linked. Collect puts only this
 * phone's messages into a queue. AskAsync sends one request addressed to the phone's AndroidId,
 * and NextAsync drains the queue until a message of a wanted type arrives, dropping every other
 * message it passes. Transfers and album lists span several messages, so those tests loop on
 * NextAsync themselves.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using SolbeZa.Core.Util;
using SolbeZa.Core.WebSocket;
using SolbeZa.StubPhone;

namespace SolbeZa.Tests;

/// <summary>The phone stand-in on the LAN link, answering the PC's requests from its data folder.</summary>
public class PhoneTests : IAsyncLifetime
{
    /// <summary>
    /// Root of shared storage as the phone names it; request paths under it map onto folders under
    /// _phone.FilesRoot, so {Storage}/Download corresponds to FilesRoot/Download.
    /// </summary>
    private const string Storage = "/storage/emulated/0";
    /// <summary>
    /// The manager is a single shared instance, so the handler added in InitializeAsync is removed
    /// in DisposeAsync; otherwise earlier test instances would go on collecting messages.
    /// </summary>
    private readonly WebSocketServerManager _manager = WebSocketServerManager.Instance;
    private readonly Phone _phone = new();
    /// <summary>
    /// Filled by the manager's event handler and drained by NextAsync, which can run at the same
    /// time, hence a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<(string Type, JsonElement? Data)> _inbox = new();

    public async Task InitializeAsync()
    {
        _manager.Start();
        // Subscribed before the phone connects so its first messages are not missed.
        _manager.OnMessageReceived += Collect;
        // The link carries the four channel ports and the manager's symmetric key; the key is
        // URL-escaped because base64 can contain '+', '/' and '='.
        await _phone.ConnectLanAsync("solbeza://127.0.0.1?mainPort=6996&syncPort=6997&photosPort=6998&filesPort=6999&name=pc&key="
            + Uri.EscapeDataString(_manager.SymmetricKeyBase64));
        // Consuming the phone's device announcement here keeps it out of the queue that the tests
        // read.
        await NextAsync("device");
    }

    public async Task DisposeAsync()
    {
        _manager.OnMessageReceived -= Collect;
        await _phone.DisposeAsync();
    }

    [Fact]
    public async Task SmsHistoryComesFromTheDataFolder()
    {
        // The expected ids are read from the same data file the phone answers from, so the test
        // follows whatever that file holds.
        using var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "phone.json")));

        var history = await AskAsync("requestSmsHistory", null, "smsHistory");

        // Sequences are compared in order, so the history must list conversations in the file's
        // order.
        Assert.Equal(data.RootElement.GetProperty("conversations").EnumerateArray().Select(c => c.GetProperty("id").GetString()),
            history.GetProperty("conversations").EnumerateArray().Select(c => c.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task FolderListingAndNewFolderFollowTheWorkingCopy()
    {
        var listing = await AskAsync("requestFileList", new { path = $"{Storage}/Download" }, "fileList");
        // Both sides are sorted first, so only the set of names matters, not the order of the
        // listing.
        Assert.Equal(Directory.GetFileSystemEntries(Path.Combine(_phone.FilesRoot, "Download")).Select(Path.GetFileName).Order(),
            listing.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("name").GetString()).Order());

        var created = await AskAsync("createFolder", new { path = $"{Storage}/Download/Trip" }, "fileOperationResponse");
        Assert.True(created.GetProperty("success").GetBoolean());
        // The reply only reports success, so the folder's existence on disk is checked separately.
        Assert.True(Directory.Exists(Path.Combine(_phone.FilesRoot, "Download", "Trip")));
    }

    [Fact]
    public async Task DownloadedFileArrivesThroughTheTransferManagerWithItsChecksum()
    {
        // FileTransferManager is shared, so the completion handler is removed in finally and does
        // not outlive the test.
        var transfers = FileTransferManager.Instance;
        string? downloaded = null;
        // The handler's second argument is the local path of the finished file, which the final
        // assertion reads.
        Action<string, string> onComplete = (_, path) => downloaded = path;
        transfers.OnTransferComplete += onComplete;
        try
        {
            var init = await AskAsync("downloadFile", new { path = $"{Storage}/Download/readme.txt" }, "fileTransferInit");
            // The init message, with id, name, size and checksum, is passed on before any chunk,
            // in the order the phone sent them.
            transfers.HandleInit(init.GetProperty("id").GetString()!, init.GetProperty("name").GetString()!,
                init.GetProperty("size").GetInt64(), init.GetProperty("checksum").GetString());
            while (true)
            {
                // Chunks and the completion message are handled in arrival order; any other
                // message type in the queue is dropped.
                var (type, data) = await NextAsync("fileChunk", "fileTransferComplete");
                var d = data!.Value;
                if (type == "fileChunk")
                    transfers.HandleChunk(d.GetProperty("id").GetString()!, d.GetProperty("index").GetInt32(), d.GetProperty("chunk").GetString()!);
                else
                {
                    // Completion hands the manager the size and checksum along with the id; the
                    // loop ends here, and downloaded must be set by this point.
                    transfers.HandleComplete(d.GetProperty("id").GetString()!, d.GetProperty("name").GetString()!,
                        d.GetProperty("size").GetInt64(), d.GetProperty("checksum").GetString());
                    break;
                }
            }

            // Compares the phone's source file byte for byte with the file the manager wrote.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_phone.FilesRoot, "Download", "readme.txt")), File.ReadAllBytes(downloaded!));
        }
        finally
        {
            transfers.OnTransferComplete -= onComplete;
        }
    }

    [Fact]
    public async Task UploadArrivesWholeInThePhonesFolder()
    {
        // A unique temp name keeps repeated runs apart, and the phone's copy is expected under
        // Documents with that same name.
        var local = Path.Combine(Path.GetTempPath(), $"upload-{Guid.NewGuid():N}.bin");
        // Random content, so a match cannot come from an empty or default file.
        File.WriteAllBytes(local, RandomNumberGenerator.GetBytes(70_000));
        try
        {
            // The upload is addressed to the phone's AndroidId, and the phone confirms it with a
            // fileOperationResponse.
            await FileTransferManager.Instance.UploadFile(local, $"{Storage}/Documents", _phone.AndroidId);
            var answer = (await NextAsync("fileOperationResponse")).Data!.Value;

            Assert.True(answer.GetProperty("success").GetBoolean());
            // Comparing SHA-256 hashes fails on any byte difference, the same as comparing the raw
            // arrays.
            Assert.Equal(SHA256.HashData(File.ReadAllBytes(local)),
                SHA256.HashData(File.ReadAllBytes(Path.Combine(_phone.FilesRoot, "Documents", Path.GetFileName(local)))));
        }
        finally
        {
            File.Delete(local);
        }
    }

    [Fact]
    public async Task AlbumPhotosComeInChunksAndAreUnchangedForTheSameVersion()
    {
        // A null clientVersion asks for the full list. The request bypasses AskAsync because the
        // answer spans several messages.
        await _manager.SendMessage("requestAlbumPhotos", new { albumId = "Camera", clientVersion = (string?)null }, deviceKey: _phone.AndroidId);
        var names = new List<string?>();
        JsonElement complete;
        // Gathers names from each chunk until the completion message, which carries the album
        // version.
        while (true)
        {
            var (type, data) = await NextAsync("albumPhotosListChunk", "albumPhotosListComplete");
            if (type == "albumPhotosListComplete") { complete = data!.Value; break; }
            names.AddRange(data!.Value.GetProperty("photos").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        }
        // Both sides are sorted, so the order of chunks and the order within a chunk do not
        // matter.
        Assert.Equal(Directory.GetFiles(Path.Combine(_phone.FilesRoot, "DCIM", "Camera")).Select(Path.GetFileName).Order(), names.Order());

        var version = complete.GetProperty("version").GetString();
        // Sending back the version just received gets albumPhotosUnchanged, echoing that version,
        // instead of the list.
        var unchanged = await AskAsync("requestAlbumPhotos", new { albumId = "Camera", clientVersion = version }, "albumPhotosUnchanged");
        Assert.Equal(version, unchanged.GetProperty("version").GetString());
    }

    [Fact]
    public async Task ATypedLineReachesThePc()
    {
        // The line is a message type, a space, then its JSON data, and it arrives at the PC as a
        // notification message.
        await _phone.SendLineAsync("""notification {"id":"typed-1","app":"Chat","package":"com.chat","title":"Ann","body":"Hi"}""");

        // The predicate matches only this id, so any other notification the phone sends is
        // skipped.
        var (_, data) = await NextAsync("notification", d => d.GetProperty("id").GetString() == "typed-1");
        Assert.Equal("Hi", data!.Value.GetProperty("body").GetString());
    }

    /// <summary>
    /// Keeps messages from other devices on the shared manager out of this test's queue.
    /// </summary>
    private void Collect(string type, JsonElement? data, string? deviceKey)
    {
        if (deviceKey == _phone.AndroidId)
            _inbox.Enqueue((type, data));
    }

    /// <summary>
    /// Returns the data of the first answer of the given type. Data!.Value throws if that answer
    /// has no data.
    /// </summary>
    private async Task<JsonElement> AskAsync(string type, object? data, string answer)
    {
        await _manager.SendMessage(type, data, deviceKey: _phone.AndroidId);
        return (await NextAsync(answer)).Data!.Value;
    }

    /// <summary>
    /// Matches any message of the listed types, whatever its data.
    /// </summary>
    private Task<(string Type, JsonElement? Data)> NextAsync(params string[] types) => NextAsync(types, _ => true);

    /// <summary>
    /// A single type, filtered by a predicate on its data.
    /// </summary>
    private Task<(string Type, JsonElement? Data)> NextAsync(string type, Func<JsonElement, bool> match) => NextAsync([type], match);

    /// <summary>The next message of one of these types, skipping the others.</summary>
    private async Task<(string Type, JsonElement? Data)> NextAsync(string[] types, Func<JsonElement, bool> match)
    {
        (string Type, JsonElement? Data) found = default;
        // WaitUntil polls every 50 ms for up to 10 seconds. Messages dequeued without matching are
        // lost, and a message with no data passes any predicate; found is set from inside the
        // lambda.
        await TestBackend.WaitUntil(() =>
        {
            while (_inbox.TryDequeue(out var message))
                if (types.Contains(message.Type) && (message.Data is not { } d || match(d)))
                {
                    found = message;
                    return true;
                }
            return false;
        });
        return found;
    }
}
