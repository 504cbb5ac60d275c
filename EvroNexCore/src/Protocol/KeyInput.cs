/*
 * Carries single mouse and key events as fixed-size little-endian byte arrays. The Encode methods
 * write each field at a fixed position. The matching TryDecode methods accept only the exact
 * length, and they handle other bad values by returning false or masking fields rather than by
 * throwing.
 */
namespace EvroNex.Core.Protocol;

/// <summary>Uzak klavyeden gelen tek tuş olayı (5 bayt).</summary>
public readonly record struct KeyInput(ushort VirtualKey, ushort ScanCode, KeyFlags Flags);

public static class InputCodec
{
    /// <summary>
    /// Mouse layout: X at bytes 0–3, Y at 4–7, the action at byte 8, and a signed 16-bit data value
    /// at bytes 9–10.
    /// </summary>
    public const int MouseSize = 11;
    public const int KeySize = 5;

    public static byte[] EncodeMouse(in MouseInput m)
    {
        var b = new byte[MouseSize];
        var span = b.AsSpan();
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span, m.X);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[4..], m.Y);
        b[8] = (byte)m.Action;
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[9..], m.Data);
        return b;
    }

    /// <summary>Bozuk veride false döner.</summary>
    public static bool TryDecodeMouse(ReadOnlySpan<byte> s, out MouseInput m)
    {
        m = default;
        if (s.Length != MouseSize) return false;
        var action = (MouseAction)s[8];
        // This relies on the enum's numeric order, so any action byte above XUp is refused.
        if (action > MouseAction.XUp) return false;
        m = new MouseInput(
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s[4..]),
            action,
            System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(s[9..]));
        return true;
    }

    public static byte[] EncodeKey(in KeyInput k)
    {
        var b = new byte[KeySize];
        var span = b.AsSpan();
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(span, k.VirtualKey);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(span[2..], k.ScanCode);
        // Key layout: the virtual key at bytes 0–1, the scan code at bytes 2–3 and the flags at
        // byte 4.
        b[4] = (byte)k.Flags;
        return b;
    }

    public static bool TryDecodeKey(ReadOnlySpan<byte> s, out KeyInput k)
    {
        k = default;
        if (s.Length != KeySize) return false;
        // Only the low two flag bits survive decoding, so a flags byte of 0xFF becomes 0x03.
        k = new KeyInput(
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[2..]),
            (KeyFlags)(s[4] & 0x03));
        return true;
    }
}
