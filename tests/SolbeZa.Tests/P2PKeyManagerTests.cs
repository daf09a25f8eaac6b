/*
 * Tests the static session-key helpers (ECDH key pairs, key derivation, authenticated encryption
 * of blobs) and the Instance's stored signing key (sign, verify, rotate). The rotation test
 * replaces the shared signing key, so each test reads the current key when it needs it rather than
 * keeping one.
 */
using System.Security.Cryptography;
using SolbeZa.Core.P2P;

namespace SolbeZa.Tests;

public class P2PKeyManagerTests
{
    [Fact]
    public void TwoPeersDeriveTheSameSessionKey()
    {
        var pc = P2PKeyManager.GenerateSessionKeyPair();
        var phone = P2PKeyManager.GenerateSessionKeyPair();
        var point = phone.Ecdh.ExportParameters(false).Q;
        // Builds an uncompressed point, 0x04 then X then Y, to check DeriveSessionKey accepts a
        // raw point as well as the DER form.
        byte[] rawPoint = [0x04, .. point.X!, .. point.Y!];

        var pcKey = P2PKeyManager.DeriveSessionKey(pc.Ecdh, phone.PublicKeyDer);

        Assert.Equal(32, pcKey.Length);
        // Both directions of ECDH must give the same 32 bytes.
        Assert.Equal(pcKey, P2PKeyManager.DeriveSessionKey(phone.Ecdh, pc.PublicKeyDer));
        Assert.Equal(pcKey, P2PKeyManager.DeriveSessionKey(pc.Ecdh, rawPoint));
    }

    [Fact]
    public void EncryptedBlobRoundTripsAndTamperingThrows()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var blob = P2PKeyManager.EncryptP2P("{\"type\":\"device\"}"u8.ToArray(), key);

        Assert.Equal("{\"type\":\"device\"}"u8.ToArray(), P2PKeyManager.DecryptP2P(blob, key));
        // Flipping one bit of the last byte must make decryption fail; ThrowsAny also accepts
        // subclasses of CryptographicException.
        blob[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => P2PKeyManager.DecryptP2P(blob, key));
    }

    [Fact]
    public void SignatureVerifiesWithTheStoredPublicKeyOnly()
    {
        var data = "session key"u8.ToArray();
        var signature = P2PKeyManager.Instance.Sign(data);
        var publicKey = Convert.FromHexString(P2PKeyManager.Instance.GetSigningPublicKeyHex());

        Assert.True(P2PKeyManager.Instance.Verify(signature, data, publicKey));
        // The same signature over different data must not verify.
        Assert.False(P2PKeyManager.Instance.Verify(signature, "another key"u8.ToArray(), publicKey));
    }

    [Fact]
    public void RotatingTheSigningKeyChangesTheKeyAndItsDate()
    {
        var publicKey = P2PKeyManager.Instance.GetSigningPublicKeyHex();
        var createdAt = P2PKeyManager.Instance.GetSigningKeyCreatedAt();
        // A short pause lets the new creation time be strictly later even with a coarse clock.
        Thread.Sleep(5);

        P2PKeyManager.Instance.RotateSigningKey();

        Assert.NotEqual(publicKey, P2PKeyManager.Instance.GetSigningPublicKeyHex());
        Assert.True(P2PKeyManager.Instance.GetSigningKeyCreatedAt() > createdAt);
    }
}
