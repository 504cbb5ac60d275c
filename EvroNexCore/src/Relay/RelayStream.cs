using System.Net.WebSockets;

namespace EvroNex.Core.Relay;

/// <summary>
/// Relay veri bağlantısı: ikili WebSocket mesajlarını tek bayt akışı olarak okur/yazar.
/// Karşı taraf kapattığında Read 0 döner; Dispose soketi kapatır.
/// </summary>
public sealed class RelayStream(ClientWebSocket ws) : Stream
{
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (buffer.Length == 0) return 0;
        while (true)
        {
            // An empty binary message would read as 0 (end of stream), so it is skipped.
            var r = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) return 0;
            if (r.Count > 0) return r.Count;
        }
    }

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        => ws.SendAsync(buffer, WebSocketMessageType.Binary, true, ct);

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count)
        => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Flush() { }
    public override Task FlushAsync(CancellationToken ct) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                using var timeout = new CancellationTokenSource(2000);
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).Wait(2000);
            }
            catch { }
            ws.Dispose();
        }
        base.Dispose(disposing);
    }
}
