/*
 * Drives the singleton FileTransferManager the way a receiving side would: init, base64 chunks of
 * 32768 bytes by index, then complete. Results are read from its events, filtered by a fresh
 * transfer id, and the temp folder is compared before and after to catch files left behind.
 * Handlers are removed in finally because the instance outlives each test.
 */
using System.Security.Cryptography;
using SolbeZa.Core.Util;

namespace SolbeZa.Tests;

public class FileTransferManagerTests
{
    private static readonly FileTransferManager Transfers = FileTransferManager.Instance;

    [Fact]
    public void DownloadFedThroughTheHandlersGivesTheFile()
    {
        var source = RandomNumberGenerator.GetBytes(100_000);
        // Lowercase hex SHA-256 of the data is what the manager is given as the expected checksum.
        var checksum = Convert.ToHexStringLower(SHA256.HashData(source));
        var id = Guid.NewGuid().ToString();
        string? completedPath = null;
        Action<string, string> onComplete = (transferId, path) => { if (transferId == id) completedPath = path; };
        Transfers.OnTransferComplete += onComplete;
        // Snapshot taken before the transfer, so the set difference below holds only files this
        // test created.
        var before = Directory.GetFiles(Path.GetTempPath(), "solbeza-*.part");
        try
        {
            Transfers.HandleInit(id, "file.bin", source.Length, checksum);
            Feed(id, source, checksum);

            Assert.Equal(source, File.ReadAllBytes(completedPath!));
            // Asserts that exactly one new solbeza-*.part file appeared and that it is the path
            // reported as complete.
            Assert.Equal([completedPath], Directory.GetFiles(Path.GetTempPath(), "solbeza-*.part").Except(before));
        }
        finally
        {
            Transfers.OnTransferComplete -= onComplete;
        }
    }

    [Fact]
    public void WrongChecksumGivesAnErrorAndNoFile()
    {
        var source = RandomNumberGenerator.GetBytes(40_000);
        var id = Guid.NewGuid().ToString();
        string? error = null;
        Action<string, string> onError = (transferId, message) => { if (transferId == id) error = message; };
        Transfers.OnTransferError += onError;
        var before = Directory.GetFiles(Path.GetTempPath());
        try
        {
            // A checksum that cannot match the random data must end in an error event.
            Feed(id, source, new string('0', 64));

            Assert.NotNull(error);
            // The whole temp folder is compared, so neither a partial nor a finished file may
            // remain after the failed transfer.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(before));
        }
        finally
        {
            Transfers.OnTransferError -= onError;
        }
    }

    private static void Feed(string id, byte[] source, string checksum)
    {
        Transfers.HandleInit(id, "file.bin", source.Length, checksum);
        // For 100000 bytes this sends indexes 0 to 3, starting at 0, 32768, 65536 and 98304; the
        // last chunk holds 1696 bytes.
        for (var index = 0; index * 32768 < source.Length; index++)
            Transfers.HandleChunk(id, index, Convert.ToBase64String(source.Skip(index * 32768).Take(32768).ToArray()));
        Transfers.HandleComplete(id, "file.bin", source.Length, checksum);
    }
}
