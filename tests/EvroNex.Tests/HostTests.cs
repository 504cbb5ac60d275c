/*
 * Integration tests for ServerHost over loopback. Each test starts a host through TestViewer with
 * its own session handler and logs in as a viewer. They then check what reaches the handler, how
 * failed logins are treated, a full file-transfer round and the discovery reply. The handler given
 * to StartHost receives the stream and the SessionInitMsg after a successful login, so a test can
 * record the init or run a real session there.
 */
using System.Net;
using System.Net.Sockets;
using EvroNex.Core;
using EvroNex.Core.Net;
using EvroNex.Core.Protocol;
using EvroNex.Server;
using EvroNex.Server.Config;
using EvroNex.Server.Session;

namespace EvroNex.Tests;

/// <summary>Direct LAN login, the session hand-off, file transfer and discovery (jobs 2, 6, 7).</summary>
public class HostTests
{
    /// <summary>
    /// A new TCP connection per call; version and nonce let a test send a hello the host must
    /// refuse.
    /// </summary>
    private static async Task<TestViewer.Login> ConnectAsync(int port, string password, AccessLevel access,
                                                               int version = Rxc.ProtocolVersion, string? nonce = null)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        return await TestViewer.LoginAsync(tcp.GetStream(), password, access, version, nonce);
    }

    [Fact]
    public async Task Login_with_the_password_hands_the_session_on_with_the_hosts_own_fields()
    {
        var handed = new TaskCompletionSource<SessionInitMsg>();
        await using var host = TestViewer.StartHost((_, init, _) => { handed.SetResult(init); return Task.CompletedTask; });

        var login = await ConnectAsync(host.Port, TestViewer.Password, AccessLevel.Control);
        Assert.True(login.Result.Ok);
        Assert.True(login.SignatureOk);
        Assert.Equal((AccessLevel.Control, true, false, "makine-1"),
                     (login.Result.GrantedAccess, login.Result.AllowControl, login.Result.AllowFileTransfer, login.Result.MachineId));

        // The viewer claims an address, file-transfer access, relay transport and a verified
        // organisation; the host must replace them with what it knows.
        login.Writer.SendJson(MsgType.SessionInit, new SessionInitMsg("1.2.3.4:5", "Ayşe", AccessLevel.FileTransfer,
            false, true, 30, ViaRelay: true, VerifiedOrg: "Sahte Kurum"));
        SessionInitMsg init = await handed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.StartsWith("127.0.0.1:", init.ViewerAddress);
        // Only the viewer name passes through. The address comes from the TCP peer and access from
        // the granted Control level. ViaRelay and VerifiedOrg are reset, and SifreIle marks a
        // password login.
        Assert.Equal(("Ayşe", AccessLevel.Control, false, null, true),
                     (init.ViewerName, init.Access, init.ViaRelay, init.VerifiedOrg, init.SifreIle));
    }

    [Fact]
    public async Task Wrong_passwords_lock_the_address_and_bad_hellos_are_refused()
    {
        await using var host = TestViewer.StartHost((_, _, _) => Task.CompletedTask);

        // A protocol version one above the host's is refused without counting as a wrong password.
        var oldVersion = await ConnectAsync(host.Port, TestViewer.Password, AccessLevel.View, version: Rxc.ProtocolVersion + 1);
        Assert.False(oldVersion.Result.Ok);
        Assert.False(oldVersion.Result.WrongPassword);
        var badNonce = await ConnectAsync(host.Port, TestViewer.Password, AccessLevel.View, nonce: "kısa");
        Assert.False(badNonce.Result.Ok);

        // Five wrong passwords from one address, each reported as wrong and with a server
        // signature that doesn't verify.
        for (int i = 0; i < 5; i++)
        {
            var wrong = await ConnectAsync(host.Port, "yanlis-sifre-9", AccessLevel.View);
            Assert.False(wrong.Result.Ok);
            Assert.True(wrong.Result.WrongPassword);
            Assert.False(wrong.SignatureOk);
        }
        // After five failures even the right password is refused, with a lockout error containing
        // dakika rather than the wrong-password flag.
        var locked = await ConnectAsync(host.Port, TestViewer.Password, AccessLevel.View);
        Assert.False(locked.Result.Ok);
        Assert.False(locked.Result.WrongPassword);
        Assert.Contains("dakika", locked.Result.Error);
    }

    [Fact]
    public async Task File_transfer_session_lists_creates_uploads_downloads_renames_deletes()
    {
        string root = Directory.CreateTempSubdirectory("evronex-ft-").FullName;
        // FileTransferSession.RunAsync is the handler itself, so a real session runs in the test
        // process against a temp directory.
        await using var host = TestViewer.StartHost(FileTransferSession.RunAsync);
        var login = await ConnectAsync(host.Port, TestViewer.Password, AccessLevel.FileTransfer);
        login.Writer.SendJson(MsgType.SessionInit, new SessionInitMsg("", "Ayşe", AccessLevel.FileTransfer, true, false, 30));
        int id = 0;

        // Each call sends the next id and reads the next message as the reply, which must carry
        // the same id.
        async Task<FtResponseMsg> Request(FtOp op, string? path, string? path2 = null, long size = 0)
        {
            login.Writer.SendJson(MsgType.FtRequest, new FtRequestMsg(++id, op, path, path2, size));
            var response = (await login.Reader.ReadAsync(1 << 20, default)).Json<FtResponseMsg>();
            Assert.Equal(id, response.Id);
            return response;
        }

        string dir = Path.Combine(root, "klasor"), file = Path.Combine(dir, "a.bin");
        Assert.True((await Request(FtOp.CreateDir, dir)).Ok);
        Assert.True((await Request(FtOp.UploadBegin, file, size: 5)).Ok);
        // The upload declared 5 bytes but this frame carries 7, tagged with the upload's request
        // id; only the first 5 reach the disk.
        login.Writer.Send(MsgType.FtData, FtData.Frame(id, [1, 2, 3, 4, 5, 6, 7]));
        Assert.True((await Request(FtOp.UploadEnd, null)).Ok);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(file));

        var list = await Request(FtOp.List, dir);
        // Compared using the entry's own Modified time, since only name, kind and size are known
        // in advance.
        Assert.Equal(new FtEntry("a.bin", false, 5, list.Entries![0].Modified), Assert.Single(list.Entries));

        var start = await Request(FtOp.Download, file);
        // A download answers with three messages: a start response with the size, an FtData frame
        // with the request id and the bytes, then a response marked Done.
        Assert.Equal((true, 5L, "start"), (start.Ok, start.Size, start.Stage));
        Msg data = await login.Reader.ReadAsync(1 << 20, default);
        Assert.True(FtData.TryParse(data.Span, out int dataId, out var bytes));
        Assert.Equal((id, 5), (dataId, bytes.Length));
        var done = (await login.Reader.ReadAsync(1 << 20, default)).Json<FtResponseMsg>();
        Assert.True(done.Done);

        string renamed = Path.Combine(root, "b.bin");
        Assert.True((await Request(FtOp.Rename, file, renamed)).Ok);
        Assert.True(File.Exists(renamed));
        // After the rename the old path is gone, so downloading it fails with the not-found error.
        var missing = await Request(FtOp.Download, file);
        Assert.Equal((false, "Dosya bulunamadı."), (missing.Ok, missing.Error));
        // The rename moved the file out, so the directory is empty and Delete removes it.
        Assert.True((await Request(FtOp.Delete, dir)).Ok);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public async Task Discovery_responder_answers_with_the_hosts_info()
    {
        await using var host = TestViewer.StartHost((_, _, _) => Task.CompletedTask);
        int port;
        // Binding to port 0 finds a free UDP port; the probe is closed before the responder binds
        // it.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var responder = Program.StartDiscovery(new ServerSettings { DiscoveryPort = port, MachineId = "makine-1" }, host);

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Nonce 99 must come back, and the reply must carry the host's machine id, port, protocol
        // version and fingerprint.
        await udp.SendAsync(DiscoveryPacket.CreateRequest(99), new IPEndPoint(IPAddress.Loopback, port));
        var reply = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(DiscoveryPacket.TryParseReply(reply.Buffer, 99, out var info));
        Assert.Equal(("makine-1", host.Port, Rxc.ProtocolVersion.ToString(), host.Fingerprint),
                     (info!.Id, info.Port, info.Ver, info.Fp));
    }
}
