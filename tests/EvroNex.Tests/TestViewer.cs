/*
 * Drives the viewer side of a login for tests and builds hosts to log in to. LoginAsync wraps a
 * stream in TLS and notes the host certificate's fingerprint. It then sends Hello, answers the
 * SCRAM challenge with a proof, and checks the host's signature. It returns the TLS stream so
 * tests can keep talking. StartHost gives each host a fresh temp folder, port 0 and a credential
 * made from Password.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EvroNex.Core;
using EvroNex.Core.Protocol;
using EvroNex.Core.Security;
using EvroNex.Server.Config;
using EvroNex.Server.Net;

namespace EvroNex.Tests;

/// <summary>Plays the viewer: TLS, Hello, SCRAM proof, and checks the host's signature.</summary>
internal static class TestViewer
{
    public const string Password = "dogru-sifre-1";

    public sealed record Login(SslStream Ssl, AuthResultMsg Result, bool SignatureOk)
    {
        /// <summary>
        /// The writer and reader here are new ones over the same TLS stream, so a test can continue
        /// the session after login.
        /// </summary>
        public MessageWriter Writer { get; } = new(Ssl);
        public MessageReader Reader { get; } = new(Ssl);
    }

    public static async Task<Login> LoginAsync(Stream inner, string password, AccessLevel access,
                                               int version = Rxc.ProtocolVersion, string? nonce = null)
    {
        string? fingerprint = null;
        // The callback returns true for any certificate and keeps its fingerprint, which later
        // goes into the SCRAM auth message.
        var ssl = new SslStream(inner, false, (_, cert, _, _) =>
        {
            fingerprint = Fingerprint.Of((X509Certificate2)cert!);
            return true;
        });
        await ssl.AuthenticateAsClientAsync("BelvaVia");
        var writer = new MessageWriter(ssl);
        var reader = new MessageReader(ssl);
        // Passing a nonce lets a test fix or repeat the client nonce.
        string clientNonce = nonce ?? Scram.NewNonce();
        writer.SendJson(MsgType.Hello, new HelloMsg(version, access, "Test Viewer", clientNonce, SifreIle: true));
        Msg msg = await reader.ReadAsync(4096, default);
        // If the host answers Hello with a result instead of a challenge, no proof is sent and
        // SignatureOk is false.
        if (msg.Type == MsgType.AuthResult)
            return new Login(ssl, msg.Json<AuthResultMsg>(), false);

        var challenge = msg.Json<AuthChallengeMsg>();
        var keys = Scram.DeriveKeys(Scram.SaltedPassword(password, Convert.FromBase64String(challenge.Salt), challenge.Iterations));
        // The auth message ties the proof to the version, access level, both nonces, salt,
        // iterations and certificate fingerprint. The fingerprint is set during the handshake
        // above.
        byte[] auth = Scram.AuthMessage(version, access, clientNonce, challenge.ServerNonce, challenge.Salt,
                                        challenge.Iterations, fingerprint!);
        writer.SendJson(MsgType.AuthProof, new AuthProofMsg(Convert.ToBase64String(Scram.ClientProof(keys, auth))));
        var result = (await reader.ReadAsync(4096, default)).Json<AuthResultMsg>();
        // SignatureOk is true only when the host sent a signature and it verifies with ServerKey
        // over the same auth bytes.
        return new Login(ssl, result, result.ServerSignature is { } s && Scram.VerifyServerSignature(keys.ServerKey, auth, s));
    }

    /// <summary>A host on a free loopback port with its own data folder, as the start builds it.</summary>
    public static ServerHost StartHost(Func<Stream, SessionInitMsg, CancellationToken, Task> runSession, bool listen = true)
    {
        string dir = Directory.CreateTempSubdirectory("evronex-").FullName;
        var settings = new ServerSettings
        {
            Port = 0,
            MachineId = "makine-1",
            Credential = Scram.CreateCredential(Password, Scram.MinIterations, RandomNumberGenerator.GetBytes(16)),
        };
        var host = new ServerHost(settings, ServerSettings.LoadCertificate(dir), runSession);
        // With listen false the host is built but not started.
        if (listen) host.Start();
        return host;
    }
}
