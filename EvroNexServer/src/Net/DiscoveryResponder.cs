/*
 * Answers LAN discovery datagrams on a bound UDP port. One background loop, started by Start,
 * receives each packet. It drops the packet unless the sender is in the allow list, the packet
 * parses as a request carrying a nonce, and the rate limiter still has a token. Otherwise it sends
 * back a reply built from that nonce and the current info from the supplied callback.
 */
using System.Net;
using System.Net.Sockets;
using EvroNex.Core;
using EvroNex.Core.Net;

namespace EvroNex.Server.Net;

/// <summary>
/// LAN tarama isteklerini dinler ve izin verilen adreslere `DiscoveryPacket.Info` ile yanıt verir.
/// </summary>
internal sealed class DiscoveryResponder : IDisposable
{
    private const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);

    private readonly Socket _socket;
    private readonly Func<DiscoveryPacket.Info> _info;
    private readonly IReadOnlyList<IPNetwork> _allow;
    private readonly CancellationTokenSource _cts = new();
    private int _tokens = 20;
    private long _lastRefill = Environment.TickCount64;

    public DiscoveryResponder(IPAddress bind, int port, IReadOnlyList<IPNetwork> allow, Func<DiscoveryPacket.Info> info)
    {
        _info = info;
        _allow = allow;
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            ExclusiveAddressUse = true,
        };
        // The control code is Windows-specific, so the call is wrapped; a platform that rejects it
        // doesn't stop construction.
        try
        {
            _socket.IOControl(SIO_UDP_CONNRESET, new byte[4], null);
        }
        catch
        {
            // platform desteklemiyor olabilir
        }
        _socket.Bind(new IPEndPoint(bind, port));
    }

    public void Start()
    {
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        byte[] buffer = new byte[512];
        CancellationToken ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // After Dispose, a pending receive ends with OperationCanceledException or
                // ObjectDisposedException, and both end the loop.
                SocketReceiveFromResult received = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
                if (received.RemoteEndPoint is not IPEndPoint remote)
                {
                    continue;
                }
                if (!NetGuard.IsAllowed(remote.Address, _allow))
                {
                    continue;
                }
                if (!DiscoveryPacket.TryParseRequest(buffer.AsSpan(0, received.ReceivedBytes), out ulong nonce))
                {
                    continue;
                }
                // Tokens are taken only after the allow-list and parse checks, so junk or foreign
                // packets don't use up the budget.
                if (!TakeToken())
                {
                    continue;
                }
                byte[]? reply = DiscoveryPacket.CreateReply(nonce, _info());
                if (reply != null)
                {
                    await _socket.SendToAsync(reply, SocketFlags.None, remote, ct);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                // Other socket errors are logged and retried after 200 ms rather than ending the
                // listener.
                RxcLog.Warn($"Tarama soketi: {ex.SocketErrorCode}");
                await Task.Delay(200);
            }
        }
    }

    /// <summary>Saniyede en fazla 20 yanıt veren token bucket: tarama patlamasını sınırlar.</summary>
    private bool TakeToken()
    {
        long now = Environment.TickCount64;
        // Tokens are not refilled gradually. All 20 return once a second has passed since the last
        // refill, so 25 requests within 300 ms get 20 replies and 5 are dropped.
        if (now - _lastRefill >= 1000)
        {
            _tokens = 20;
            _lastRefill = now;
        }
        if (_tokens <= 0)
        {
            return false;
        }
        _tokens--;
        return true;
    }

    public void Dispose()
    {
        _cts.Cancel();
        _socket.Dispose();
        _cts.Dispose();
    }
}
