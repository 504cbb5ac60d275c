/*
 * Packs changed screen regions, each with its JPEG bytes, into one little-endian buffer and
 * unpacks that buffer on the other side. Encode sizes the buffer up front, then writes a region
 * count followed by a 12-byte header and the data for each region. Decode walks the same layout
 * and checks every length and rectangle against both the buffer and the screen size. It returns
 * positions inside the buffer rather than copies of the data.
 */
using System.Buffers.Binary;

namespace EvroNex.Core.Protocol;

/// <summary>
/// Ekran karesi = sunucu ekranının ızgaraya bölünmüş küçük dikdörtgenleri.
/// [regionCount u16][{x u16][y u16][w u16][h u16][len i32][jpegBytes]}×n
/// </summary>
public static class FrameCodec
{
    public static byte[] Encode(IReadOnlyList<(Rectangle Rect, byte[] Data)> regions)
    {
        // Example: regions with 100 and 50 data bytes need 2 + (12 + 100) + (12 + 50) = 176 bytes.
        int size = 2;
        foreach (var (_, data) in regions)
            size += 12 + data.Length;

        var buf = new byte[size];
        var span = buf.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)regions.Count);
        int o = 2;
        foreach (var (r, data) in regions)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[o..], (ushort)r.X);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(o + 2)..], (ushort)r.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(o + 4)..], (ushort)r.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(o + 6)..], (ushort)r.Height);
            BinaryPrimitives.WriteInt32LittleEndian(span[(o + 8)..], data.Length);
            o += 12;
            data.CopyTo(span[o..]);
            o += data.Length;
        }
        return buf;
    }

    public readonly record struct Region(int X, int Y, int Width, int Height, int Offset, int Length);

    /// <summary>
    /// Sınır içinde değilse <see cref="ProtocolException" /> fırlatır.
    /// Dönen bölgelerin Offset/Length değerleri <paramref name="s" />'a bakar.
    /// </summary>
    public static List<Region> Decode(ReadOnlySpan<byte> s, int screenWidth, int screenHeight)
    {
        if (s.Length < 2) throw new ProtocolException("Bozuk ekran verisi.");
        int count = BinaryPrimitives.ReadUInt16LittleEndian(s);
        // The initial capacity follows the declared count, which is at most 65535.
        var list = new List<Region>(count);
        int o = 2;
        for (int i = 0; i < count; i++)
        {
            if (o + 12 > s.Length) throw new ProtocolException("Bozuk ekran verisi.");
            int x = BinaryPrimitives.ReadUInt16LittleEndian(s[o..]);
            int y = BinaryPrimitives.ReadUInt16LittleEndian(s[(o + 2)..]);
            int w = BinaryPrimitives.ReadUInt16LittleEndian(s[(o + 4)..]);
            int h = BinaryPrimitives.ReadUInt16LittleEndian(s[(o + 6)..]);
            int len = BinaryPrimitives.ReadInt32LittleEndian(s[(o + 8)..]);
            o += 12;
            // The length is checked before the offset moves past the data, so no returned region
            // can reach beyond the end of the span.
            if (len <= 0 || o + len > s.Length) throw new ProtocolException("Bozuk ekran verisi.");
            // Zero-sized rectangles are rejected, and so is any rectangle that crosses the screen
            // edge; on a 1920x1080 screen, x 1900 with width 32 fails.
            if (w <= 0 || h <= 0 || x + w > screenWidth || y + h > screenHeight)
                throw new ProtocolException("Ekran bölgesi sınır dışında.");
            // Offset is the first JPEG byte inside s, just past that region's 12-byte header.
            list.Add(new Region(x, y, w, h, o, len));
            o += len;
        }
        return list;
    }
}
