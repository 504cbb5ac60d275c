/*
 * Frames messages on a stream as a one-byte type, a four-byte little-endian length and then the
 * payload. MessageReader reads one frame at a time into a buffer it reuses, so each returned Msg
 * is valid only until the next ReadAsync call. MessageWriter's helpers hand an empty payload or a
 * JSON-serialized one to its general Send.
 */
namespace EvroNex.Core.Protocol;

/// <summary>Akıştan okunan tek mesaj.</summary>
public readonly record struct Msg(MsgType Type, byte[] Buffer, int Length)
{
    /// <summary>Okuyucu bir sonraki çağrıda bu belleği yeniden kullanacak.</summary>
    public ReadOnlySpan<byte> Span => Buffer.AsSpan(0, Length);

    /// <summary>
    /// A JSON null payload becomes a ProtocolException, while malformed JSON surfaces as the
    /// serializer's own exception.
    /// </summary>
    public T Json<T>() where T : class
        => System.Text.Json.JsonSerializer.Deserialize<T>(Span, RxcJson.Options)
           ?? throw new ProtocolException("Boş mesaj.");
}

public sealed class MessageReader(Stream stream)
{
    private readonly byte[] _header = new byte[5];
    private byte[] _buffer = new byte[16 * 1024];

    public async Task<Msg> ReadAsync(int maxPayload, CancellationToken ct)
    {
        await stream.ReadExactlyAsync(_header, ct).ConfigureAwait(false);
        var type = (MsgType)_header[0];
        int len = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(_header.AsSpan(1));
        // Negative lengths and anything above the caller's limit are refused before any payload is
        // read.
        if (len < 0 || len > maxPayload)
            throw new ProtocolException($"İzin verilmeyen mesaj boyutu ({len} bayt).");
        if (_buffer.Length < len)
            _buffer = new byte[Math.Min(maxPayload, Math.Max(len, _buffer.Length * 2))];
        if (len > 0)
            await stream.ReadExactlyAsync(_buffer.AsMemory(0, len), ct).ConfigureAwait(false);
        return new Msg(type, _buffer, len);
    }
}

/// <summary>Tüm yazma aynı kilitten geçer (aksi halde ekran kareleri pencere çerçevelerini bozar).</summary>
public sealed partial class MessageWriter(Stream stream)
{
    private readonly Lock _lock = new();

    public void Send(MsgType type) => Send(type, ReadOnlySpan<byte>.Empty);

    public void SendJson<T>(MsgType type, T value)
        => Send(type, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, RxcJson.Options));
}
