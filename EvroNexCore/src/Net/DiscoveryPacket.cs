/*
 * Builds and checks the UDP packets used for LAN discovery. A client sends a fixed 128-byte
 * request carrying a nonce, and a server answers with a reply that carries the same nonce plus a
 * JSON description of itself. Both packets start with a four-byte magic, a version byte and the
 * eight-byte nonce, so the reply's JSON always starts at offset 13.
 */
using System.Text.Json;

namespace EvroNex.Core.Net;

/// <summary>LAN keşif UDP paketi; yanıt, isteğin nonce değeriyle eşleşir.</summary>
public static class DiscoveryPacket
{
    public const int RequestSize = 128;
    public const int MaxReplySize = 256;
    private const byte Version = 1;

    private static ReadOnlySpan<byte> RequestMagic => "RXC?"u8;
    private static ReadOnlySpan<byte> ReplyMagic => "RXC!"u8;

    public static byte[] CreateRequest(ulong nonce)
    {
        // Bytes 13 to 127 stay zero, and the fixed total size is one of the things TryParseRequest
        // checks.
        var b = new byte[RequestSize];
        RequestMagic.CopyTo(b);
        b[4] = Version;
        BitConverter.TryWriteBytes(b.AsSpan(5, 8), nonce);
        return b;
    }

    public static bool TryParseRequest(ReadOnlySpan<byte> data, out ulong nonce)
    {
        nonce = 0;
        if (data.Length != RequestSize
            || !data[..4].SequenceEqual(RequestMagic)
            || data[4] != Version)
            return false;
        nonce = BitConverter.ToUInt64(data.Slice(5, 8));
        return true;
    }

    public static byte[]? CreateReply(ulong nonce, Info info)
    {
        // Names are cut to 63 characters so that a long machine name alone does not push the reply
        // over the size limit.
        var json = JsonSerializer.SerializeToUtf8Bytes(info with
        {
            Name = info.Name.Length > 63 ? info.Name[..63] : info.Name
        }, Protocol.RxcJson.Options);
        // Example: 13 header bytes plus 243 JSON bytes is exactly 256, so the reply is built; 244
        // JSON bytes makes this return null.
        if (13 + json.Length > MaxReplySize) return null;

        var b = new byte[13 + json.Length];
        ReplyMagic.CopyTo(b);
        b[4] = Version;
        BitConverter.TryWriteBytes(b.AsSpan(5, 8), nonce);
        json.CopyTo(b.AsSpan(13));
        return b;
    }

    public static bool TryParseReply(ReadOnlySpan<byte> data, ulong expectedNonce, out Info? info)
    {
        info = null;
        // At least one JSON byte must follow the 13-byte header.
        if (data.Length < 14 || data.Length > MaxReplySize) return false;
        if (!data[..4].SequenceEqual(ReplyMagic) || data[4] != Version) return false;
        // A reply carrying any nonce other than the one this client sent is dropped here.
        if (BitConverter.ToUInt64(data.Slice(5, 8)) != expectedNonce) return false;
        try
        {
            info = JsonSerializer.Deserialize<Info>(data[13..], Protocol.RxcJson.Options);
            // A JSON null, a missing or out-of-range port, or a blank name all count as an invalid
            // reply.
            return info is { Port: > 0 and < 65536 } && !string.IsNullOrWhiteSpace(info.Name);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Sunucunun yayını: makine kimliği, isim, port, protokol sürümü, parmak izi.</summary>
    public sealed record Info(string Id, string Name, int Port, string Ver, string Fp);
}
