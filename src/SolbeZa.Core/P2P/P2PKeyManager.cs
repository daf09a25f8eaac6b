using System.Globalization;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace SolbeZa.Core.P2P;

/// <summary>
/// Manages P2P signing key (Ed25519) and session keys (ECDH P-256).
/// Signing key is generated once and stored in settings.
/// Session keys are ephemeral — generated fresh per WebRTC session.
/// </summary>
public sealed class P2PKeyManager
{
    /// <summary>
    /// Single process-wide instance; the private constructor below prevents any other, so all
    /// callers share one cached signing key.
    /// </summary>
    public static readonly P2PKeyManager Instance = new();

    private const string PrivKeySettingsKey = "p2p.signing.private";
    private const string CreatedAtSettingsKey = "p2p.signing.created";
    private const string P2PDerivationLabel = "SyncHub-P2P-v1";

    /// <summary>
    /// Guarded by _keyLock; once set it is returned without touching settings again.
    /// </summary>
    private Ed25519PrivateKeyParameters? _cachedSigningKey;
    private readonly object _keyLock = new();

    private P2PKeyManager() { }

    /// <summary>
    /// Load or generate the persistent Ed25519 signing key.
    /// Stored in settings as hex-encoded raw private key bytes.
    /// </summary>
    public Ed25519PrivateKeyParameters LoadOrCreateSigningKey()
    {
        lock (_keyLock)
        {
            // Cache hit skips the settings read and any key generation.
            if (_cachedSigningKey != null) return _cachedSigningKey;

            var storedHex = SettingsStore.Get(PrivKeySettingsKey);
            if (!string.IsNullOrEmpty(storedHex))
            {
                try
                {
                    var bytes = Convert.FromHexString(storedHex);
                    // A value that doesn't decode to a key throws here and falls through to
                    // generation, which replaces the stored key and its creation time.
                    _cachedSigningKey = new Ed25519PrivateKeyParameters(bytes, 0);
                    return _cachedSigningKey;
                }
                catch { /* corrupted — regenerate */ }
            }

            // Generate new Ed25519 keypair
            var generator = new Ed25519KeyPairGenerator();
            // The creation time is written after the key with the round-trip "o" format, which
            // GetSigningKeyCreatedAt parses back.
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var keyPair = generator.GenerateKeyPair();
            _cachedSigningKey = (Ed25519PrivateKeyParameters)keyPair.Private;
            SettingsStore.Set(PrivKeySettingsKey, Convert.ToHexString(_cachedSigningKey.GetEncoded()));
            SettingsStore.Set(CreatedAtSettingsKey, DateTime.UtcNow.ToString("o"));
            return _cachedSigningKey;
        }
    }

    /// <summary>Get the Ed25519 signing public key as lowercase hex string (64 chars).</summary>
    public string GetSigningPublicKeyHex()
    {
        var priv = LoadOrCreateSigningKey();
        var pub = priv.GeneratePublicKey();
        // 32-byte Ed25519 public key gives 64 hex characters.
        return Convert.ToHexString(pub.GetEncoded()).ToLowerInvariant();
    }

    /// <summary>Sign data with the Ed25519 signing key. Returns 64-byte signature.</summary>
    public byte[] Sign(byte[] data)
    {
        var key = LoadOrCreateSigningKey();
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>Verify a signature from the phone using the phone's Ed25519 public key.</summary>
    public bool Verify(byte[] signature, byte[] data, byte[] publicKeyBytes)
    {
        // Any failure, including a public key of the wrong length, is reported as false, the same
        // as a signature that doesn't match.
        try
        {
            var pubKey = new Ed25519PublicKeyParameters(publicKeyBytes, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, pubKey);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
        catch { return false; }
    }

    /// <summary>
    /// Rotate the Ed25519 signing key. Overwrites the stored key and returns the new key.
    /// </summary>
    public Ed25519PrivateKeyParameters RotateSigningKey()
    {
        lock (_keyLock)
        {
            // The lock is re-entrant, so the nested LoadOrCreateSigningKey call runs inside this
            // same lock and no other thread sees the cleared state.
            _cachedSigningKey = null;
            SettingsStore.Set(PrivKeySettingsKey, ""); // Clear stored key
            return LoadOrCreateSigningKey();
        }
    }

    /// <summary>
    /// Get the date the signing key was created, or null if not yet generated.
    /// </summary>
    public DateTime? GetSigningKeyCreatedAt()
    {
        var val = SettingsStore.Get(CreatedAtSettingsKey);
        // RoundtripKind keeps the UTC kind written by "o"; a missing or unparsable value yields
        // null.
        return val != null && DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
    }

    /// <summary>
    /// Get the age of the signing key in days. Null if key not yet created.
    /// </summary>
    public int? GetSigningKeyAgeDays()
    {
        var created = GetSigningKeyCreatedAt();
        // Truncates toward zero, so a key 1.9 days old reports 1.
        return created.HasValue ? (int)(DateTime.UtcNow - created.Value.ToUniversalTime()).TotalDays : null;
    }

    // --- Ephemeral ECDH session keys ---

    /// <summary>Result of an ephemeral ECDH key pair generation.</summary>
    public sealed class SessionKeyPair
    {
        public ECDiffieHellman Ecdh { get; }
        public byte[] PublicKeyDer { get; }
        public string PublicKeyHex { get; }

        public SessionKeyPair(ECDiffieHellman ecdh)
        {
            Ecdh = ecdh;
            PublicKeyDer = ecdh.ExportSubjectPublicKeyInfo();
            PublicKeyHex = Convert.ToHexString(PublicKeyDer).ToLowerInvariant();
        }
    }

    /// <summary>Generate an ephemeral ECDH key pair for a P2P session.</summary>
    public static SessionKeyPair GenerateSessionKeyPair()
    {
        // Create a fresh pair for each session rather than reusing one.
        var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new SessionKeyPair(ecdh);
    }

    /// <summary>
    /// Derive shared AES-256 session key via ECDH + HMAC-SHA256 key stretching.
    /// </summary>
    public static byte[] DeriveSessionKey(ECDiffieHellman ourKey, byte[] theirPublicKeyDer)
    {
        ECDiffieHellmanPublicKey theirPubKey;
        try
        {
            // First assume SubjectPublicKeyInfo DER; on failure fall back to a raw uncompressed
            // point.
            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportSubjectPublicKeyInfo(theirPublicKeyDer, out _);
            theirPubKey = ecdh.PublicKey;
        }
        catch
        {
            using var ecdh2 = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = DecodeUncompressedPoint(theirPublicKeyDer)
            };
            ecdh2.ImportParameters(parameters);
            theirPubKey = ecdh2.PublicKey;
        }

        // Raw agreement is passed through HMAC-SHA256 keyed with the label, giving a 32-byte
        // AES-256 key; both peers must use the same label and construction.
        var sharedSecret = ourKey.DeriveRawSecretAgreement(theirPubKey);
        using var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(P2PDerivationLabel));
        return hmac.ComputeHash(sharedSecret);
    }

    private static ECPoint DecodeUncompressedPoint(byte[] data)
    {
        // 65 bytes = 0x04 prefix + 32-byte X + 32-byte Y.
        if (data.Length == 65 && data[0] == 0x04)
        {
            return new ECPoint
            {
                X = data[1..33],
                Y = data[33..]
            };
        }
        throw new ArgumentException("Invalid uncompressed P-256 public key");
    }

    /// <summary>
    /// Encrypt plaintext with AES-256-GCM. Returns: [ 12-byte IV | ciphertext | 16-byte tag ].
    /// </summary>
    public static byte[] EncryptP2P(byte[] plaintext, byte[] sessionKey)
    {
        // A new random 12-byte nonce on every call; the output layout must match DecryptP2P and
        // the peer's decoder.
        var nonce = new byte[12];
        RandomNumberGenerator.Fill(nonce);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var aesGcm = new AesGcm(sessionKey, 16);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        // Output length is plaintext + 28, e.g. 100 bytes in gives 128 out.
        var combined = new byte[12 + ciphertext.Length + 16];
        Buffer.BlockCopy(nonce, 0, combined, 0, 12);
        Buffer.BlockCopy(ciphertext, 0, combined, 12, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, combined, 12 + ciphertext.Length, 16);
        return combined;
    }

    /// <summary>Decrypt AES-256-GCM blob produced by EncryptP2P.</summary>
    public static byte[] DecryptP2P(byte[] combined, byte[] sessionKey)
    {
        // Input must be at least 28 bytes (nonce + tag); a changed byte or wrong key makes Decrypt
        // throw instead of returning data.
        var nonce = combined[..12];
        var tag = combined[^16..];
        var ciphertext = combined[12..^16];
        var plaintext = new byte[ciphertext.Length];
        using var aesGcm = new AesGcm(sessionKey, 16);
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }
}
