using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EvroNex.Core.Security;

/// <summary>Sertifika parmak izi: SHA-256, büyük harf hex, iki nokta üst üste olmadan.</summary>
public static class Fingerprint
{
    public static string Of(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.RawData));

    /// <summary>Menüde gösterilecek kısa baş: "AB12 CD34 EF56 7890".</summary>
    public static string Short(string fingerprint)
    {
        var head = fingerprint[..Math.Min(16, fingerprint.Length)];
        return string.Join(' ', head.Chunk(4).Select(c => new string(c)));
    }
}
