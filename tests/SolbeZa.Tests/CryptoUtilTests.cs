/*
 * Tests CryptoUtil's symmetric message encryption: a Unicode round trip, null rather than an
 * exception on tampered data or a wrong key, and decoding of URL-safe base64 without padding. All
 * tests share one key made once from GenerateSymmetricKey.
 */
using SolbeZa.Core.Crypto;

namespace SolbeZa.Tests;

public class CryptoUtilTests
{
    private static readonly byte[] Key = Convert.FromBase64String(CryptoUtil.GenerateSymmetricKey());

    [Fact]
    public void MessageRoundTrips()
    {
        var encrypted = CryptoUtil.EncryptMessage("{\"type\":\"ping\",\"data\":\"é ✓\"}", Key)!;

        Assert.Equal("{\"type\":\"ping\",\"data\":\"é ✓\"}", CryptoUtil.DecryptMessage(encrypted, Key));
    }

    [Fact]
    public void TamperedOrWronglyKeyedMessageGivesNull()
    {
        var tampered = Convert.FromBase64String(CryptoUtil.EncryptMessage("secret", Key)!);
        tampered[13] ^= 1;
        var otherKey = Convert.FromBase64String(CryptoUtil.GenerateSymmetricKey());

        Assert.Null(CryptoUtil.DecryptMessage(Convert.ToBase64String(tampered), Key));
        Assert.Null(CryptoUtil.DecryptMessage(CryptoUtil.EncryptMessage("secret", Key)!, otherKey));
    }

    [Fact]
    public void UrlSafeBase64WithoutPaddingDecodes()
    {
        var encrypted = CryptoUtil.EncryptMessage("hello", Key)!;
        var urlSafe = encrypted.Replace('+', '-').Replace('/', '_').TrimEnd('=');

        // "-__-AQ" is the URL-safe, unpadded form of "+//+AQ==", which decodes to fb ff fe 01.
        Assert.Equal(new byte[] { 0xfb, 0xff, 0xfe, 0x01 }, CryptoUtil.DecodeBase64Flexible("-__-AQ"));
        // The key is passed without its '=' padding, so KeyFromBase64 must accept unpadded input
        // too.
        Assert.Equal("hello", CryptoUtil.DecryptMessage(urlSafe, CryptoUtil.KeyFromBase64(Convert.ToBase64String(Key).TrimEnd('='))!));
    }
}
