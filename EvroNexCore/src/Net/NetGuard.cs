/*
 * Decides whether a connecting IP address may use the service. IsLocalNetwork accepts loopback,
 * private and link-local ranges. IsAllowed requires that first and then applies an optional allow
 * list of networks. TryParseEntry, ParseList and SplitList turn text typed by the user into that
 * list, and drop entries that are malformed or lie outside the local ranges. Each step normalizes
 * addresses, so an IPv4 address that arrives as ::ffff:a.b.c.d is judged by the IPv4 rules.
 */
using System.Net;
using System.Net.Sockets;

namespace EvroNex.Core.Net;

/// <summary>
/// Hizmet dışarıya YAYINLANMAZ. Ama bu yetmez: aynı ağdaki herhangi bir
/// cihaz hizmetlere erişebilir. Bu yüzden bağlanan kim olursa olsun denetlenir.
/// </summary>
public static class NetGuard
{
    /// <summary>IPv4-eşlenik IPv6 adreslerini düzeltir.</summary>
    public static IPAddress Normalize(IPAddress ip)
        => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    public static bool IsLocalNetwork(IPAddress ip)
    {
        ip = Normalize(ip);
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            Span<byte> b = stackalloc byte[4];
            ip.TryWriteBytes(b, out _);
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254); // APIPA
        }
        // For IPv6, only link-local, unique-local and site-local addresses count, and every other
        // IPv6 address is rejected.
        return ip.AddressFamily == AddressFamily.InterNetworkV6
               && (ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal);
    }

    /// <summary>Boş liste = yerel ağın tamamı kabul.</summary>
    public static bool IsAllowed(IPAddress ip, IReadOnlyList<IPNetwork> allowList)
    {
        ip = Normalize(ip);
        if (!IsLocalNetwork(ip)) return false; // liste yerel ağdan büyük tutulamaz
        if (allowList.Count == 0) return true;
        if (IPAddress.IsLoopback(ip)) return true; // kendi makinen kilitlenemez
        foreach (var n in allowList)
            if (n.Contains(ip)) return true;
        return false;
    }

    /// <summary>"192.168.1.20" veya "192.168.1.0/24".</summary>
    public static bool TryParseEntry(string text, out IPNetwork network)
    {
        network = default;
        text = text.Trim();
        if (text.Length == 0) return false;
        if (text.Contains('/'))
            return IPNetwork.TryParse(text, out network);
        if (IPAddress.TryParse(text, out var ip))
        {
            ip = Normalize(ip);
            // A bare address becomes a one-host network: /32 for IPv4 and /128 for IPv6.
            network = new IPNetwork(ip, ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
            return true;
        }
        return false;
    }

    /// <summary>Hatalı girdileri ayıklar; sebebini açıklamaya yarar.</summary>
    public static List<IPNetwork> ParseList(IEnumerable<string> entries, List<string>? errors = null)
    {
        var list = new List<IPNetwork>();
        foreach (var e in entries)
        {
            if (string.IsNullOrWhiteSpace(e)) continue;
            if (!TryParseEntry(e, out var n))
            {
                errors?.Add("Geçersiz adres: " + e.Trim());
                continue;
            }
            // Only the network's base address is tested against the local ranges.
            if (!IsLocalNetwork(n.BaseAddress))
            {
                errors?.Add("Yerel ağ adresi değil: " + e.Trim());
                continue;
            }
            list.Add(n);
        }
        return list;
    }

    /// <summary>
    /// Commas, semicolons, spaces, tabs and line breaks all separate entries, and empty pieces are
    /// dropped.
    /// </summary>
    public static IEnumerable<string> SplitList(string text)
        => text.Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries);
}
