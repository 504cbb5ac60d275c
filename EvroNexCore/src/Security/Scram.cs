using System.Security.Cryptography;
using System.Text;
using EvroNex.Core.Protocol;

namespace EvroNex.Core.Security;

/// <summary>
/// BelvaVia SCRAM-SHA-256 yardımcıları (RFC 7677 anahtar türetmesi).
/// </summary>
public static class Scram
{
    public const int NonceSize = 32;

    /// <summary>Kabul edilen yineleme aralığı.</summary>
    public const int MinIterations    = 100_000;
    public const int MaxIterations    = 10_000_000;
    /// <summary>Kabul edilen tuz uzunluğu (bayt); nonce doğrulaması da aynı sınırları kullanır.</summary>
    public const int MinSaltSize      = 16;
    public const int MaxSaltSize      = 64;
    private const int KeySize = 32;

    /// <summary>N_S ya da N_C: 32 rastgele bayt, base64.</summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(NonceSize));

    /// <summary>
    /// Nonce en fazla 128 karakterlik geçerli base64 olmalı; çözülen uzunluk tuz sınırları içinde kalmalı.
    /// </summary>
    public static bool IsValidNonce(string? nonce)
    {
        // A base64 string of at most 128 characters decodes to at most 96 bytes, so the 96-byte
        // buffer always fits. The length check must stay before the decode.
        if (string.IsNullOrEmpty(nonce) || nonce.Length > 128) return false;
        Span<byte> b = stackalloc byte[96];
        // NewNonce gives 32 bytes (44 base64 characters), which is inside the 16–64 byte range
        // that salts use too.
        return Convert.TryFromBase64String(nonce, b, out var n) && n >= MinSaltSize && n <= MaxSaltSize;
    }

    public static bool IsAcceptableIterations(int iterations) => iterations is >= MinIterations and <= MaxIterations;

    /// <summary>
    /// SaltedPassword := Hi(password, salt, iterations). PBKDF2-HMAC-SHA256, çıktı 32 bayt.
    /// </summary>
    public static byte[] SaltedPassword(string password, byte[] salt, int iterations)
    {
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeySize);
    }

    /// <summary>ClientKey, StoredKey, ServerKey (RFC 7677 §3).</summary>
    public static ClientKeys DeriveKeys(byte[] saltedPassword)
    {
        var clientKey = HMACSHA256.HashData(saltedPassword, "Client Key"u8);
        var storedKey = SHA256.HashData(clientKey);
        var serverKey = HMACSHA256.HashData(saltedPassword, "Server Key"u8);
        return new ClientKeys(clientKey, storedKey, serverKey);
    }

    /// <summary>
    /// Sunucunun saklayacağı kayıt = (Yineleme, Tuz, StoredKey, ServerKey). ClientKey kayda girmez ve sıfırlanır.
    /// </summary>
    public static Credential CreateCredential(string password, int iterations, byte[] salt)
    {
        var keys = DeriveKeys(SaltedPassword(password, salt, iterations));
        // Checking a proof needs only StoredKey and ServerKey, so the client key bytes are wiped
        // before the record is returned.
        CryptographicOperations.ZeroMemory(keys.ClientKey);
        return new Credential(iterations, salt, keys.StoredKey, keys.ServerKey);
    }

    /// <summary>
    /// AuthMessage: şema, sürüm, erişim düzeyi, iki nonce, tuz, yineleme ve sertifika parmak izini bağlar.
    /// Parmak izi iki nokta üst üste olmadan ve büyük harfle yazılır.
    /// </summary>
    public static byte[] AuthMessage(int version, AccessLevel access, string clientNonce,
                                     string serverNonce, string saltBase64, int iterations,
                                     string certFingerprint)
    {
        // "AB:cd:EF" and "ABCDEF" give the same message, so both sides must normalise the same
        // way. A different certificate changes the message and every proof built on it.
        var fp = certFingerprint.Replace(":", "").ToUpperInvariant();
        // The field order, the "|" separators and the numeric access value are all part of the
        // signed bytes. Any change must be made on both sides.
        return Encoding.UTF8.GetBytes(
            $"RXC-SCRAM-SHA-256|v{version}|{(byte)access}|{clientNonce}|{serverNonce}|{saltBase64}|{iterations}|{fp}");
    }

    /// <summary>RFC 7677 §3: ClientProof := ClientKey XOR HMAC(StoredKey, AuthMessage).</summary>
    public static byte[] ClientProof(in ClientKeys keys, byte[] authMessage)
    {
        var mask = HMACSHA256.HashData(keys.StoredKey, authMessage);
        var proof = new byte[KeySize];
        // Both inputs are 32 bytes of HMAC-SHA256 output. XOR with the same mask gives back
        // ClientKey, and its SHA-256 must equal StoredKey.
        for (int i = 0; i < KeySize; i++) proof[i] = (byte)(keys.ClientKey[i] ^ mask[i]);
        return proof;
    }

    /// <summary>ServerSignature := HMAC(ServerKey, AuthMessage).</summary>
    public static byte[] ServerSignature(byte[] serverKey, byte[] authMessage)
        => HMACSHA256.HashData(serverKey, authMessage);

    /// <summary>
    /// Sunucu imzasını sabit zamanlı karşılaştırır; geçerli base64 değilse ya da 32 bayt değilse false.
    /// </summary>
    public static bool VerifyServerSignature(byte[] serverKey, byte[] authMessage, string signatureBase64)
    {
        if (string.IsNullOrEmpty(signatureBase64)) return false;
        // The buffer holds 64 bytes. Input that decodes to more than that makes
        // TryFromBase64String fail, so the method returns false instead of throwing.
        Span<byte> buf = stackalloc byte[MaxSaltSize];
        if (!Convert.TryFromBase64String(signatureBase64, buf, out var n) || n != KeySize) return false;
        var expected = ServerSignature(serverKey, authMessage);
        // The comparison takes fixed time, so timing does not show how many leading bytes matched.
        return CryptographicOperations.FixedTimeEquals(buf[..n], expected);
    }

    /// <summary>
    /// Sunucunun saklayacağı kayıt: StoredKey ve ServerKey; SaltedPassword ve ClientKey içermez.
    /// </summary>
    public sealed record Credential(int Iterations, byte[] Salt, byte[] StoredKey, byte[] ServerKey);

    /// <summary>
    /// SaltedPassword'dan türetilen anahtarlar (RFC 7677); StoredKey = SHA-256(ClientKey).
    /// </summary>
    public readonly record struct ClientKeys(byte[] ClientKey, byte[] StoredKey, byte[] ServerKey);
}
