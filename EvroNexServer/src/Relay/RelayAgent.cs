/*
 * Keeps this server registered with a relay over a long-lived control WebSocket and opens a
 * separate data WebSocket for each session the relay asks for. DonguAsync connects, runs
 * KontrolDongusuAsync until the connection drops, then waits with backoff and reconnects,
 * reporting progress through Ayarla. The control loop handles pongs and session requests while a
 * ping task watches for silence. Each request runs OturumAcAsync, which hands the new stream to
 * the host and reports the login outcome back on the current control socket via SonucBildir. All
 * control sends go through one semaphore.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using EvroNex.Core;
using EvroNex.Core.Protocol;
using EvroNex.Core.Relay;
using EvroNex.Server.Net;

namespace EvroNex.Server.Relay;

/// <summary>
/// XDesk'in içinden Relay'e giden ajan.
/// </summary>
internal sealed class RelayAgent : IAsyncDisposable
{
    private readonly ServerHost _host;
    private readonly string _relayUrl;
    private readonly string _id;
    private readonly string _anahtar;
    private readonly string _ad;

    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// ClientWebSocket allows only one send at a time, and both the ping task and the result
    /// reports send on the control socket.
    /// </summary>
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);
    /// <summary>
    /// Holds the currently connected control socket, which SonucBildir reads from other threads; it
    /// is null while disconnected.
    /// </summary>
    private ClientWebSocket? _kontrol;
    private Task? _dongu;

    public event Action? DurumDegisti;
    public RelayDurum Durum { get; private set; }
    public string? DurumMesaji { get; private set; }

    public RelayAgent(ServerHost host, string relayUrl, string id, string anahtar, string ad)
    {
        _host = host;
        _relayUrl = relayUrl;
        _id = id;
        _anahtar = anahtar;
        _ad = ad;
    }

    public void Start()
    {
        // ??= keeps a second Start call from launching another loop.
        _dongu ??= Task.Run(() => DonguAsync(_cts.Token));
    }

    private void Ayarla(RelayDurum d, string? mesaj)
    {
        // Repeating the same state and message raises nothing, so subscribers only hear real
        // changes.
        if (Durum == d && DurumMesaji == mesaj)
        {
            return;
        }

        Durum = d;
        DurumMesaji = mesaj;
        try
        {
            DurumDegisti?.Invoke();
        }
        catch
        {
            // arayüz hatası relay döngüsünü öldürmesin
        }
    }

    private async Task DonguAsync(CancellationToken ct)
    {
        // Seconds to wait before the next attempt. It doubles 1, 2, 4, 8, 16, 30 and then stays at
        // 30, and goes back to 1 on each successful connect.
        int bekleme = 1;
        while (!ct.IsCancellationRequested)
        {
            Ayarla(RelayDurum.Baglaniyor, "Relay sunucusuna bağlanılıyor…");
            // Declared inside the loop so each attempt gets a fresh socket, which is disposed at
            // the end of the pass after the wait.
            using var ws = RelayClient.OlusturAjan(_id, _anahtar, _ad);
            try
            {
                await RelayClient.BaglanAsync(ws, _relayUrl, RelayProtocol.AgentPath, ct).ConfigureAwait(false);
                bekleme = 1;
                Ayarla(RelayDurum.Hazir, null);
                RxcLog.Info($"XDesk relay'e bağlandı: {_relayUrl} (ID {_id})");

                await KontrolDongusuAsync(ws, ct).ConfigureAwait(false);
                // The control loop returns when the connection ends. The close status picks the
                // message, with a generic one when KapanisMesaji returns null.
                Ayarla(RelayDurum.Cevrimdisi, RelayClient.KapanisMesaji((int?)ws.CloseStatus) ?? "Relay bağlantısı koptu; yeniden deneniyor…");
            }
            catch (RelayException ex) when (ex.HttpStatus == 409)
            {
                Ayarla(RelayDurum.IdCakismasi, ex.Message);
                // An ID conflict stops retrying for good, and the check after the loop keeps this
                // state instead of Durdu.
                break;
            }
            catch (RelayException ex) when (ex.HttpStatus == 401)
            {
                Ayarla(RelayDurum.Reddedildi, "Relay bu XDesk'i kabul etmedi.");
                // 60 is above the cap, so the doubling step leaves it alone; later failures keep
                // waiting 60 s until a connect succeeds.
                bekleme = 60;
            }
            catch (RelayException ex) when (ex.HttpStatus is 400 or 404)
            {
                Ayarla(RelayDurum.Cevrimdisi, "Relay sunucusu bu XDesk sürümünü tanımıyor (sunucu henüz güncellenmemiş). Güncellenince kendiliğinden bağlanır.");
                bekleme = 60;
            }
            catch (RelayException ex)
            {
                string mesaj = ex.HttpStatus switch
                {
                    0 => ex.Message,
                    429 => "Relay sunucusu geçici olarak yeni bağlantı kabul etmiyor; biraz sonra yeniden denenecek.",
                    >= 500 => "Relay sunucusu şu an hizmet veremiyor; yeniden deneniyor…",
                    _ => $"Relay bağlantıyı kabul etmedi (HTTP {ex.HttpStatus}); yeniden deneniyor…",
                };
                Ayarla(RelayDurum.Cevrimdisi, mesaj);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException)
            {
                Ayarla(RelayDurum.Cevrimdisi, "Relay bağlantısı koptu; yeniden deneniyor…");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(bekleme), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (bekleme < 30)
            {
                bekleme = Math.Min(bekleme * 2, 30);
            }
        }

        if (Durum != RelayDurum.IdCakismasi)
        {
            Ayarla(RelayDurum.Durdu, null);
        }
    }

    private async Task KontrolDongusuAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Linked so the ping task can be stopped when this connection ends without cancelling the
        // whole agent.
        using var bag = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Shared with the ping task through Interlocked, since the receive loop writes it on
        // another thread.
        long sonPong = Environment.TickCount64;
        _kontrol = ws;
        Task ping = Task.Run(async () =>
        {
            var pingMsg = new RelayControlMsg(RelayProtocol.TipPing, null, null, null, null, null, null, null);
            try
            {
                while (!bag.IsCancellationRequested)
                {
                    await KontrolGonderAsync(ws, pingMsg, bag.Token).ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromSeconds(RelayProtocol.AgentPingSaniye), bag.Token).ConfigureAwait(false);
                    // After 75 s with no pong the socket is aborted, which makes the pending
                    // receive below fail and the method unwind.
                    if (Environment.TickCount64 - Interlocked.Read(ref sonPong) > 75000L)
                    {
                        ws.Abort();
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                // sessiz çık
            }
        });
        byte[] buf = new byte[RelayProtocol.MaxKontrolMesaji];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                int n = 0;
                ValueWebSocketReceiveResult r;
                do
                {
                    // A message that does not fit in MaxKontrolMesaji bytes ends the control loop,
                    // and the outer loop then reconnects.
                    if (n >= buf.Length)
                    {
                        return;
                    }
                    r = await ws.ReceiveAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
                    n += r.Count;
                }
                while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                if (r.MessageType != WebSocketMessageType.Text)
                {
                    continue;
                }
                RelayControlMsg? m = null;
                try
                {
                    m = JsonSerializer.Deserialize<RelayControlMsg>(buf.AsSpan(0, n), RelayProtocol.Json);
                }
                catch (JsonException)
                {
                    continue;
                }
                if (m?.Tip == RelayProtocol.TipPong)
                {
                    Interlocked.Exchange(ref sonPong, Environment.TickCount64);
                }
                else if (m?.Tip == RelayProtocol.TipIstek && RelayProtocol.IsValidOturum(m.Oturum))
                {
                    // Not awaited, so the receive loop keeps serving. The agent token is passed
                    // rather than the linked one, so open sessions outlive a dropped control
                    // connection.
                    _ = Task.Run(() => OturumAcAsync(m.Oturum!, m.ViewerIp, m.Musteri, ct));
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // bağlantı sonu
        }
        finally
        {
            // Clears the field only if it still points at this socket.
            Interlocked.CompareExchange(ref _kontrol, null, ws);
            bag.Cancel();
            try
            {
                // Awaited so the ping task has stopped sending before the caller disposes the
                // socket.
                await ping.ConfigureAwait(false);
            }
            catch
            {
                // iptal veya soket yıkımı
            }
        }
    }

    private async Task KontrolGonderAsync(ClientWebSocket ws, RelayControlMsg m, CancellationToken ct)
    {
        byte[] veri = JsonSerializer.SerializeToUtf8Bytes(m, RelayProtocol.Json);
        await _gonderKilidi.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ws.SendAsync(veri, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _gonderKilidi.Release();
        }
    }

    private void SonucBildir(string oturum, RelayGirisSonucu s)
    {
        // Taken as a snapshot because the control socket can be replaced or cleared while a
        // session runs. With no open socket, the result is simply not reported.
        ClientWebSocket? ws = _kontrol;
        if (ws == null || ws.State != WebSocketState.Open)
        {
            return;
        }

        string erisim;
        // Any access level other than Control and FileTransfer is reported as Izle.
        switch (s.Erisim)
        {
            case AccessLevel.Control:
                erisim = "Kontrol";
                break;
            case AccessLevel.FileTransfer:
                erisim = "Dosya";
                break;
            default:
                erisim = "Izle";
                break;
        }

        var msg = new RelayControlMsg(
            RelayProtocol.TipSonuc,
            oturum,
            null,
            null,
            null,
            erisim,
            s.SifreIle ? "sifre" : "kod",
            s.Basarili
        );
        // Sent on the thread pool so the host's callback returns at once; failures on a dropped
        // socket are ignored.
        _ = Task.Run(async () =>
        {
            try
            {
                await KontrolGonderAsync(ws, msg, _cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                // kopmuş soket
            }
        });
    }

    private async Task OturumAcAsync(string oturum, string? viewerIp, string? musteri, CancellationToken ct)
    {
        var ws = RelayClient.OlusturAjan(_id, _anahtar, _ad);
        try
        {
            // Each session gets its own data socket, joined to the relay's session through the
            // query parameter.
            await RelayClient.BaglanAsync(ws, _relayUrl, $"{RelayProtocol.AgentDataPath}?{RelayProtocol.OturumQuery}={oturum}", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is RelayException or OperationCanceledException)
        {
            RxcLog.Warn($"Relay oturumuna katılınamadı: {ex.Message}");
            ws.Dispose();
            return;
        }

        // An unparseable viewer address becomes IPAddress.None, and a name that cleans to empty
        // becomes null.
        IPAddress viewer = IPAddress.TryParse(viewerIp, out IPAddress? parsed) ? parsed : IPAddress.None;
        string isim = RelayProtocol.CleanName(musteri, "");
        string? musteriTemiz = isim.Length > 0 ? isim : null;
        // After a successful join, the socket is not disposed here. It goes to the host wrapped in
        // RelayStream, and the callback forwards each login result to SonucBildir.
        await _host.HandleRelayAsync(new RelayStream(ws), viewer, musteriTemiz, ct, s => SonucBildir(oturum, s)).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_dongu != null)
        {
            try
            {
                // Waits at most 3 s for the loop to see cancellation; a timeout or loop error is
                // swallowed so disposal continues.
                await _dongu.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        _cts.Dispose();
    }
}
