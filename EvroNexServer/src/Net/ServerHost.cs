using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using EvroNex.Core;
using EvroNex.Core.Net;
using EvroNex.Core.Protocol;
using EvroNex.Core.Security;
using EvroNex.Server.Config;
using EvroNex.Server.Relay;

namespace EvroNex.Server.Net;

/// <summary>
/// İzleyici bağlantılarını kabul eder: doğrudan (TCP) ya da relay üzerinden. Her ikisinde de
/// TLS, Hello, SCRAM kanıtı, AuthResult ve SessionInit'ten sonra oturum, kipin çalıştırıcısına verilir
/// (kurmadan çalıştırmada SessionDispatcher, hizmette ajan).
/// </summary>
internal sealed class ServerHost : IAsyncDisposable
{
    private const int MaxHandshakePayload = 4096;

    private readonly ServerSettings _settings;
    private readonly X509Certificate2 _cert;
    private readonly Func<Stream, SessionInitMsg, CancellationToken, Task> _runSession;
    private readonly AuthGuard _guard = new();
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly HashSet<CancellationTokenSource> _sessions = new();
    private Task? _acceptLoop;

    public ServerHost(ServerSettings settings, X509Certificate2 cert, Func<Stream, SessionInitMsg, CancellationToken, Task> runSession)
    {
        _settings = settings;
        _cert = cert;
        _runSession = runSession;
        AllowList = settings.AllowNetworks();
        Fingerprint = Core.Security.Fingerprint.Of(cert);
        _listener = TcpListener.Create(settings.Port);
    }

    /// <summary>Ayarlardaki izin listesi, bir kez okunur; LAN taraması da bunu kullanır.</summary>
    public IReadOnlyList<IPNetwork> AllowList { get; }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Sertifikanın SHA-256 parmak izi (büyük harf hex); SCRAM AuthMessage'a girer.</summary>
    public string Fingerprint { get; }

    public void Start()
    {
        _listener.Start();
        _acceptLoop = Task.Run(AcceptLoopAsync);
        RxcLog.Info($"Bağlantı kabul ediliyor: port {Port}");
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                RxcLog.Warn($"Bağlantı kabul edilemedi: {ex.SocketErrorCode}");
                continue;
            }
            var tcpRemote = (IPEndPoint)client.Client.RemoteEndPoint!;
            var remote = new IPEndPoint(NetGuard.Normalize(tcpRemote.Address), tcpRemote.Port);
            if (!NetGuard.IsAllowed(remote.Address, AllowList))
            {
                RxcLog.Warn($"İzin verilmeyen adres reddedildi: {remote}");
                client.Dispose();
                continue;
            }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    await RunConnectionAsync(client.GetStream(), remote.Address, remote.ToString(), null, false, _cts.Token, null).ConfigureAwait(false);
                }
            });
        }
    }

    /// <summary>Relay'in veri bağlantısı; sonuç, kanıt değerlendirilince bildirilir.</summary>
    public Task HandleRelayAsync(Stream stream, IPAddress viewer, string? musteri, CancellationToken ct, Action<RelayGirisSonucu> sonuc)
        => RunConnectionAsync(stream, viewer, "", musteri, true, ct, sonuc);

    private async Task RunConnectionAsync(Stream stream, IPAddress ip, string viewerAddress, string? musteri, bool viaRelay,
                                          CancellationToken ct, Action<RelayGirisSonucu>? sonuc)
    {
        ip = NetGuard.Normalize(ip);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        lock (_sessions)
        {
            _sessions.Add(session);
        }
        try
        {
            await using var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _cert }, session.Token).ConfigureAwait(false);
            (HelloMsg Hello, SessionInitMsg Init)? login = await LoginAsync(ssl, ip, session.Token, sonuc).ConfigureAwait(false);
            if (login is not { } l)
            {
                return;
            }
            // The viewer's own values are replaced with what the host itself knows.
            SessionInitMsg init = l.Init with
            {
                ViewerAddress = viewerAddress,
                Access = l.Hello.Access,
                ViaRelay = viaRelay,
                VerifiedOrg = musteri,
                SifreIle = l.Hello.SifreIle,
            };
            RxcLog.Info($"Oturum başladı: {init.Who} ({(viaRelay ? "relay" : viewerAddress)}), erişim {init.Access}");
            await _runSession(ssl, init, session.Token).ConfigureAwait(false);
            RxcLog.Info($"Oturum bitti: {init.Who}");
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException
                                        or ObjectDisposedException or ProtocolException or JsonException)
        {
            RxcLog.Warn($"Bağlantı kapandı ({(viaRelay ? "relay " + ip : viewerAddress)}): {ex.Message}");
        }
        finally
        {
            lock (_sessions)
            {
                _sessions.Remove(session);
            }
        }
    }

    private async Task<(HelloMsg, SessionInitMsg)?> LoginAsync(Stream ssl, IPAddress ip, CancellationToken ct, Action<RelayGirisSonucu>? sonuc)
    {
        var reader = new MessageReader(ssl);
        var writer = new MessageWriter(ssl);
        HelloMsg hello = (await ReadAsync(reader, MsgType.Hello, ct).ConfigureAwait(false)).Json<HelloMsg>();
        if (hello.Version != Rxc.ProtocolVersion)
        {
            writer.SendJson(MsgType.AuthResult, new AuthResultMsg(false, "Sürümler uyumsuz; programı güncelleyin."));
            return null;
        }
        if (!Scram.IsValidNonce(hello.ClientNonce))
        {
            writer.SendJson(MsgType.AuthResult, new AuthResultMsg(false, "Geçersiz bağlantı isteği."));
            return null;
        }
        if (_guard.IsLocked(ip, out TimeSpan remaining))
        {
            writer.SendJson(MsgType.AuthResult, new AuthResultMsg(false,
                $"Çok fazla hatalı deneme. {Math.Ceiling(remaining.TotalMinutes)} dakika sonra yeniden deneyin."));
            return null;
        }
        Scram.Credential? credential = _settings.Credential;
        if (credential == null)
        {
            writer.SendJson(MsgType.AuthResult, new AuthResultMsg(false, "Bu bilgisayarda bağlantı şifresi belirlenmemiş."));
            return null;
        }

        string salt = Convert.ToBase64String(credential.Salt);
        string serverNonce = Scram.NewNonce();
        writer.SendJson(MsgType.AuthChallenge, new AuthChallengeMsg(salt, credential.Iterations, serverNonce));
        AuthProofMsg proof = (await ReadAsync(reader, MsgType.AuthProof, ct).ConfigureAwait(false)).Json<AuthProofMsg>();
        byte[] authMessage = Scram.AuthMessage(hello.Version, hello.Access, hello.ClientNonce, serverNonce,
                                               salt, credential.Iterations, Fingerprint);
        bool ok = IsValidProof(credential.StoredKey, authMessage, proof.ClientProof);
        sonuc?.Invoke(new RelayGirisSonucu(hello.Access, hello.SifreIle, ok));
        if (!ok)
        {
            if (_guard.RegisterFailure(ip))
            {
                RxcLog.Warn($"{ip} çok fazla hatalı şifre denedi; {AuthGuard.LockTime.TotalMinutes} dakika kilitlendi.");
            }
            writer.SendJson(MsgType.AuthResult, new AuthResultMsg(false, "Şifre hatalı.", WrongPassword: true));
            return null;
        }
        _guard.RegisterSuccess(ip);
        writer.SendJson(MsgType.AuthResult, new AuthResultMsg(true, null, Environment.MachineName, _settings.MachineId,
            Environment.UserName, Environment.OSVersion.VersionString, Rxc.Version, hello.Access,
            AllowControl: hello.Access == AccessLevel.Control,
            AllowFileTransfer: hello.Access == AccessLevel.FileTransfer,
            ServerSignature: Convert.ToBase64String(Scram.ServerSignature(credential.ServerKey, authMessage))));
        SessionInitMsg init = (await ReadAsync(reader, MsgType.SessionInit, ct).ConfigureAwait(false)).Json<SessionInitMsg>();
        return (hello, init);
    }

    private static async Task<Msg> ReadAsync(MessageReader reader, MsgType expected, CancellationToken ct)
    {
        Msg msg = await reader.ReadAsync(MaxHandshakePayload, ct).ConfigureAwait(false);
        return msg.Type == expected ? msg : throw new ProtocolException($"Beklenmeyen mesaj: {(byte)msg.Type}");
    }

    /// <summary>SHA-256(ClientProof XOR HMAC(StoredKey, AuthMessage)) == StoredKey, sabit zamanlı.</summary>
    private static bool IsValidProof(byte[] storedKey, byte[] authMessage, string? proofBase64)
    {
        Span<byte> proof = stackalloc byte[64];
        if (!Convert.TryFromBase64String(proofBase64 ?? "", proof, out int n) || n != storedKey.Length)
        {
            return false;
        }
        byte[] mask = HMACSHA256.HashData(storedKey, authMessage);
        for (int i = 0; i < n; i++)
        {
            proof[i] ^= mask[i];
        }
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(proof[..n]), storedKey);
    }

    /// <summary>Açık bütün oturumları keser; dinleme sürer.</summary>
    public void DisconnectAll()
    {
        lock (_sessions)
        {
            foreach (CancellationTokenSource s in _sessions)
            {
                s.Cancel();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Stop();
        DisconnectAll();
        if (_acceptLoop != null)
        {
            await _acceptLoop.ConfigureAwait(false);
        }
    }
}
