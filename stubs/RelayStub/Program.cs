// STAND-IN for the relay server, which is not part of this repository (see README).
// It serves the agent side of the relay protocol on loopback: /saglik, and /v2/agent (ID and key
// checked, the first key holds an ID, ping → pong, sonuc logged). The viewer side (/v2/durum,
// /v2/baglan) needs the viewer's licence, which the real relay confirms with a licence server; the
// stand-in for that licence server always refuses, so both answer 401 and no viewer is ever paired.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using EvroNex.Core.Relay;

RelayStub.Olustur(args).Run();

public static class RelayStub
{
    public static WebApplication Olustur(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        app.UseWebSockets();
        var sahipler = new ConcurrentDictionary<string, string>();
        var baglantilar = new ConcurrentDictionary<string, WebSocket>();

        app.MapGet(RelayProtocol.HealthPath, () => Results.Ok());
        app.MapGet(RelayProtocol.DurumPath, () => LisansSunucusu.Dogrula());
        app.Map(RelayProtocol.ConnectPath, () => LisansSunucusu.Dogrula());
        app.Map(RelayProtocol.AgentPath, async (HttpContext ctx) =>
        {
            string? id = ctx.Request.Headers[RelayProtocol.XDeskIdHeader];
            string? anahtar = ctx.Request.Headers[RelayProtocol.XDeskAnahtarHeader];
            if (!RelayProtocol.IsValidXDeskId(id) || !RelayProtocol.IsValidAnahtar(anahtar))
                return Results.Unauthorized();
            if (sahipler.GetOrAdd(id!, anahtar!) != anahtar)
                return Results.Conflict();
            if (!ctx.WebSockets.IsWebSocketRequest)
                return Results.BadRequest();

            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            WebSocket? eski = null;
            baglantilar.AddOrUpdate(id!, ws, (_, onceki) => { eski = onceki; return ws; });
            if (eski != null)
                await KapatAsync(eski, RelayProtocol.CloseCodes.AjanDegisti);
            app.Logger.LogInformation("Ajan bağlandı: {Id}", id);
            await KontrolAsync(app.Logger, ws, ctx.RequestAborted);
            baglantilar.TryRemove(new KeyValuePair<string, WebSocket>(id!, ws));
            return Results.Empty;
        });
        return app;
    }

    private static async Task KontrolAsync(ILogger log, WebSocket ws, CancellationToken ct)
    {
        var buf = new byte[RelayProtocol.MaxKontrolMesaji];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await KapatAsync(ws, RelayProtocol.CloseCodes.Normal);
                    return;
                }
                if (r.MessageType != WebSocketMessageType.Text || !r.EndOfMessage) continue;
                RelayControlMsg? m;
                try { m = JsonSerializer.Deserialize<RelayControlMsg>(buf.AsSpan(0, r.Count), RelayProtocol.Json); }
                catch (JsonException) { continue; }
                if (m?.Tip == RelayProtocol.TipPing)
                {
                    var pong = JsonSerializer.SerializeToUtf8Bytes(
                        new RelayControlMsg(RelayProtocol.TipPong, null, null, null, null, null, null, null), RelayProtocol.Json);
                    await ws.SendAsync(pong, WebSocketMessageType.Text, true, ct);
                }
                else if (m?.Tip == RelayProtocol.TipSonuc)
                {
                    log.LogInformation("Sonuç: oturum {Oturum}, erişim {Erisim}, yöntem {Yontem}, başarılı {Basarili}",
                        m.Oturum, m.Erisim, m.Yontem, m.Basarili);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }

    private static async Task KapatAsync(WebSocket ws, int kod)
    {
        try { await ws.CloseOutputAsync((WebSocketCloseStatus)kod, null, CancellationToken.None); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
    }
}

/// <summary>STAND-IN for the licence server the relay asks about a viewer's licence: it always refuses.</summary>
internal static class LisansSunucusu
{
    public static IResult Dogrula() => Results.Unauthorized();
}
