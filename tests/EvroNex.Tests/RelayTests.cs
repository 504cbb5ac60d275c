extern alias stub;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using EvroNex.Core.Protocol;
using EvroNex.Core.Relay;
using EvroNex.Server.Relay;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EvroNex.Tests;

/// <summary>The relay client and the relay agent against the stand-in, and a relay session (job 8).</summary>
public class RelayTests
{
    private const string Id = "123456789";
    /// <summary>
    /// 64 lowercase characters, the form IsValidAnahtar accepts.
    /// </summary>
    private static readonly string Key = new('a', 64);

    private static async Task<(WebApplication App, string Url)> StartAsync(WebApplication app)
    {
        await app.StartAsync();
        // Port 0 lets the OS choose; the bound URL is read after start and its scheme changed from
        // http to ws.
        return (app, app.Urls.First().Replace("http://", "ws://"));
    }

    private static Task<(WebApplication App, string Url)> StartStubAsync()
        => StartAsync(stub::RelayStub.Olustur(["--urls", "http://127.0.0.1:0"]));

    private static WebApplication Listener(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseSetting("urls", "http://127.0.0.1:0");
        var app = builder.Build();
        app.UseWebSockets();
        map(app);
        return app;
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls every 50 ms for at most 200 tries, about 10 seconds, then asserts once more so a
        // timeout fails the test.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Relay_stream_carries_bytes_both_ways_and_reads_zero_after_close()
    {
        var (app, url) = await StartAsync(Listener(a => a.Map("/echo", async (HttpContext ctx) =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var buf = new byte[16];
            var r = await ws.ReceiveAsync(buf, default);
            // Sends the first received bytes back reversed, then closes, so the test sees both
            // directions and the end of the stream.
            await ws.SendAsync(buf.AsMemory(0, r.Count).ToArray().Reverse().ToArray(), WebSocketMessageType.Binary, true, default);
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        })));
        await using var _ = app;
        var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri(url + "/echo"), default);
        using var stream = new RelayStream(client);

        await stream.WriteAsync(new byte[] { 1, 2, 3 });
        var back = new byte[3];
        await stream.ReadExactlyAsync(back);
        Assert.Equal(new byte[] { 3, 2, 1 }, back);
        // After the server's normal close, a read returns 0, as at the end of any Stream.
        Assert.Equal(0, await stream.ReadAsync(back));
    }

    [Fact]
    public async Task Client_reaches_the_stand_in_as_agent_and_is_refused_as_viewer()
    {
        var (app, url) = await StartStubAsync();
        await using var _ = app;

        using var agent = RelayClient.OlusturAjan(Id, Key, "PC");
        await RelayClient.BaglanAsync(agent, url, RelayProtocol.AgentPath, default);
        Assert.Equal(WebSocketState.Open, agent.State);

        // This token and licence get 401 for both the status query and the viewer connect, with
        // HataMesaji's text for that code.
        var durum = await Assert.ThrowsAsync<RelayException>(() => RelayClient.DurumAsync(url, "token1234", "LIS-1234", [Id], default));
        Assert.Equal((401, RelayClient.HataMesaji(401)), (durum.HttpStatus, durum.Message));
        using var viewer = RelayClient.OlusturViewer("token1234", "LIS-1234", "Ayşe");
        var baglan = await Assert.ThrowsAsync<RelayException>(() => RelayClient.BaglanAsync(viewer, url, $"{RelayProtocol.ConnectPath}?hedef={Id}", default));
        Assert.Equal(401, baglan.HttpStatus);

        // The uppercase key is malformed and gets 401. A well-formed but different key for the id
        // the first agent holds gets 409.
        using var badKey = RelayClient.OlusturAjan(Id, Key.ToUpperInvariant(), "PC");
        Assert.Equal(401, (await Assert.ThrowsAsync<RelayException>(() => RelayClient.BaglanAsync(badKey, url, RelayProtocol.AgentPath, default))).HttpStatus);
        using var otherKey = RelayClient.OlusturAjan(Id, new string('b', 64), "PC");
        Assert.Equal(409, (await Assert.ThrowsAsync<RelayException>(() => RelayClient.BaglanAsync(otherKey, url, RelayProtocol.AgentPath, default))).HttpStatus);
    }

    [Fact]
    public async Task Relay_agent_gets_ready_and_stops_on_an_id_conflict()
    {
        var (app, url) = await StartStubAsync();
        await using var _ = app;
        await using var host = TestViewer.StartHost((_, _, _) => Task.CompletedTask, listen: false);

        await using var agent = new RelayAgent(host, url, Id, Key, "PC");
        agent.Start();
        // Start returns at once, and Hazir is reached in the background.
        await WaitForAsync(() => agent.Durum == RelayDurum.Hazir);

        await using var rival = new RelayAgent(host, url, Id, new string('b', 64), "PC");
        rival.Start();
        // The rival with another key ends in IdCakismasi while the first agent stays Hazir.
        await WaitForAsync(() => rival.Durum == RelayDurum.IdCakismasi);
        Assert.Equal(RelayDurum.Hazir, agent.Durum);
    }

    [Fact]
    public async Task Relay_session_logs_in_through_the_agent_and_reports_the_result()
    {
        // The test plays the relay after its licence check: it takes the agent's control
        // connection, sends an istek and hands the data connection to a viewer.
        var control = Channel.CreateUnbounded<RelayControlMsg>();
        // Completed by the endpoints below, so the test body can use the server side of each
        // socket.
        var controlSocket = new TaskCompletionSource<WebSocket>();
        var dataSocket = new TaskCompletionSource<WebSocket>();
        var done = new TaskCompletionSource();
        const string oturum = "0123456789abcdef0123456789abcdef";
        var (app, url) = await StartAsync(Listener(a =>
        {
            a.Map(RelayProtocol.AgentPath, async (HttpContext ctx) =>
            {
                var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                controlSocket.SetResult(ws);
                var buf = new byte[RelayProtocol.MaxKontrolMesaji];
                // Each frame from the agent is parsed into the unbounded channel, so TryWrite
                // always succeeds, until the test is done or the agent closes.
                while (!done.Task.IsCompleted)
                {
                    var r = await ws.ReceiveAsync(buf, default);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    control.Writer.TryWrite(JsonSerializer.Deserialize<RelayControlMsg>(buf.AsSpan(0, r.Count), RelayProtocol.Json)!);
                }
            });
            a.Map(RelayProtocol.AgentDataPath, async (HttpContext ctx) =>
            {
                // The agent must open its data connection with the session id from the istek.
                Assert.Equal(oturum, ctx.Request.Query[RelayProtocol.OturumQuery]);
                dataSocket.SetResult(await ctx.WebSockets.AcceptWebSocketAsync());
                // Keeps the data endpoint, and so its socket, alive until the test ends.
                await done.Task;
            });
        }));
        await using var _ = app;
        var handed = new TaskCompletionSource<SessionInitMsg>();
        // The handler records the init and holds the session open until done completes.
        await using var host = TestViewer.StartHost((_, init, _) => { handed.SetResult(init); return done.Task; }, listen: false);
        await using var agent = new RelayAgent(host, url, Id, Key, "PC");
        agent.Start();

        // The agent's first control message is a ping.
        Assert.Equal(RelayProtocol.TipPing, (await control.Reader.ReadAsync()).Tip);
        // An istek with a session id, an address and an organisation name containing U+202E.
        var istek = new RelayControlMsg(RelayProtocol.TipIstek, oturum, "10.1.2.3", "Acme\u202E", null, null, null, null);
        await (await controlSocket.Task).SendAsync(JsonSerializer.SerializeToUtf8Bytes(istek, RelayProtocol.Json),
                                                   WebSocketMessageType.Text, true, default);

        // Wraps the data socket as a binary stream so the normal login runs over it.
        using var data = WebSocketStream.Create(await dataSocket.Task.WaitAsync(TimeSpan.FromSeconds(10)), WebSocketMessageType.Binary);
        var login = await TestViewer.LoginAsync(data, TestViewer.Password, AccessLevel.Control);
        Assert.True(login.Result.Ok && login.SignatureOk);
        login.Writer.SendJson(MsgType.SessionInit, new SessionInitMsg("1.2.3.4:5", "Ayşe", AccessLevel.View, true, false, 30));
        SessionInitMsg init = await handed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The viewer's own fields are ignored: the address is empty, access is the granted
        // Control, ViaRelay is true and the organisation arrives without U+202E.
        Assert.Equal(("", AccessLevel.Control, true, "Acme"), (init.ViewerAddress, init.Access, init.ViaRelay, init.VerifiedOrg));

        RelayControlMsg sonuc;
        // Skips other control messages, such as further pings, until the result arrives; it must
        // name the session, Kontrol access, the sifre method and success.
        do sonuc = await control.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        while (sonuc.Tip != RelayProtocol.TipSonuc);
        Assert.Equal((oturum, "Kontrol", "sifre", true), (sonuc.Oturum, sonuc.Erisim, sonuc.Yontem, sonuc.Basarili));
        // Releases the session handler and the data endpoint so both can finish.
        done.SetResult();
    }
}
