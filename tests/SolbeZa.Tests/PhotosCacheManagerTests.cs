/*
 * Tests the on-disk photo cache through the shared PhotosCacheManager. SetDevice chooses the
 * device whose folder later calls use, so each test sets its own device name first. The tests
 * cover a saved thumbnail also serving as the album preview, versions and metadata kept per device
 * and read through a second id, and refusal of ids that would leave the cache folder.
 */
using SolbeZa.Core;
using SolbeZa.Core.Photos;

namespace SolbeZa.Tests;

public class PhotosCacheManagerTests
{
    private static readonly PhotosCacheManager Cache = PhotosCacheManager.Instance;
    /// <summary>
    /// A small byte array used as image content; the tests only check that it comes back unchanged.
    /// </summary>
    private static readonly byte[] Jpeg = [0xff, 0xd8, 0xff, 0xe0, 1, 2, 3, 0xff, 0xd9];

    [Fact]
    public void SavedThumbnailBecomesTheAlbumPreview()
    {
        Cache.SetDevice("preview-phone");

        // Takes a data-URL prefix as well as bare base64, and the stored file holds the decoded
        // bytes.
        var thumbnail = Cache.SaveThumbnail("camera", "p1", "data:image/jpeg;base64," + Convert.ToBase64String(Jpeg));

        Assert.Equal(Jpeg, File.ReadAllBytes(thumbnail!));
        var preview = Cache.GetAlbumPreviewPath("camera");
        Assert.Equal("preview.jpg", Path.GetFileName(preview));
        Assert.Equal(Jpeg, File.ReadAllBytes(preview!));
    }

    [Fact]
    public void VersionsAndMetadataAreKeptPerDeviceAndReadThroughAnAlias()
    {
        Cache.SetDevice("android-1", "Pixel");
        Cache.SaveAlbumVersion("screenshots", "v7");
        Cache.SaveAlbumMetadata("screenshots", [new PhotoItem { Id = "1", Name = "a.png", Thumbnail = "AAAA" }]);

        Cache.SetDevice("android-2");
        // A different device sees none of android-1's album data.
        Assert.Null(Cache.GetAlbumVersion("screenshots"));
        Assert.Null(Cache.GetAlbumMetadata("screenshots"));

        // The second argument makes this device read android-1's cache, so the version and
        // metadata saved above show up.
        Cache.SetDevice("renamed-phone", "android-1");
        Assert.Equal("v7", Cache.GetAlbumVersion("screenshots"));
        var photo = Assert.Single(Cache.GetAlbumMetadata("screenshots")!);
        Assert.Equal("a.png", photo.Name);
        // Metadata comes back without its thumbnail, so Thumbnail is not kept in it.
        Assert.Null(photo.Thumbnail);
    }

    [Fact]
    public void AnIdThatClimbsOutOfTheCacheFolderIsRefused()
    {
        Cache.SetDevice("climbing-phone");
        // An album id or photo id made of ../ segments gets null instead of a path.
        Assert.Null(Cache.SaveThumbnail("../../../..", "escape", Convert.ToBase64String(Jpeg)));
        Assert.Null(Cache.SaveFullPhoto("../../../escape", Convert.ToBase64String(Jpeg)));
    }
}
