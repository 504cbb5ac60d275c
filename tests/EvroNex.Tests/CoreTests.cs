/*
 * Unit tests for the Core library: discovery packets, the frame and input codecs, message framing,
 * address filtering, the SCRAM exchange, relay field helpers, the password rule and file-data
 * frames. Each test round-trips a value through its parser, then changes one thing (length, a
 * header byte, a limit) and checks that the parser refuses it.
 */
using System.Drawing;
using System.Net;
using System.Security.Cryptography;
using EvroNex.Core;
using EvroNex.Core.Net;
using EvroNex.Core.Protocol;
using EvroNex.Core.Relay;
using EvroNex.Core.Security;

namespace EvroNex.Tests;

/// <summary>The library's public calls (job 10) and the rules they rest on.</summary>
public class CoreTests
{
    [Fact]
    public void Discovery_request_and_reply_round_trip_and_rejects()
    {
        byte[] req = DiscoveryPacket.CreateRequest(42);
        Assert.True(DiscoveryPacket.TryParseRequest(req, out ulong nonce));
        Assert.Equal(42UL, nonce);
        // Cutting the request to 127 bytes, changing byte 0 of the magic or setting byte 4, the
        // version, to 9 must each fail.
        Assert.False(DiscoveryPacket.TryParseRequest(req.AsSpan(0, 127), out _));
        byte[] badMagic = (byte[])req.Clone(); badMagic[0] = (byte)'X';
        Assert.False(DiscoveryPacket.TryParseRequest(badMagic, out _));
        byte[] badVersion = (byte[])req.Clone(); badVersion[4] = 9;
        Assert.False(DiscoveryPacket.TryParseRequest(badVersion, out _));

        var info = new DiscoveryPacket.Info("id1", "PC", 47800, "1", "AB");
        byte[] reply = DiscoveryPacket.CreateReply(nonce, info)!;
        Assert.True(DiscoveryPacket.TryParseReply(reply, 42, out var back));
        Assert.Equal(info, back);
        // A reply parses only with the nonce of the request it answers, so 43 is refused.
        Assert.False(DiscoveryPacket.TryParseReply(reply, 43, out _));
        // A 300-character fingerprint doesn't fit, so CreateReply returns null instead of a
        // packet.
        Assert.Null(DiscoveryPacket.CreateReply(1, info with { Fp = new string('F', 300) }));
    }

    [Fact]
    public void Frame_codec_round_trip_and_bounds()
    {
        byte[] frame = FrameCodec.Encode([(new Rectangle(10, 20, 30, 40), new byte[] { 1, 2, 3 })]);
        var region = Assert.Single(FrameCodec.Decode(frame, 100, 100));
        // One 30x40 region at (10,20) with a 3-byte payload; Decode places the payload at offset
        // 14 with length 3.
        Assert.Equal(new FrameCodec.Region(10, 20, 30, 40, 14, 3), region);
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.AsSpan(region.Offset, region.Length).ToArray());

        // Width 39 fails because the region reaches x = 10 + 30 = 40. Dropping the last byte or
        // keeping only 10 bytes leaves the frame short, which also throws.
        Assert.Throws<ProtocolException>(() => FrameCodec.Decode(frame, 39, 100));
        Assert.Throws<ProtocolException>(() => FrameCodec.Decode(frame.AsSpan(0, frame.Length - 1), 100, 100));
        Assert.Throws<ProtocolException>(() => FrameCodec.Decode(frame.AsSpan(0, 10), 100, 100));
    }

    [Fact]
    public void Input_codec_round_trip_and_rejects()
    {
        var mouse = new MouseInput(-5, 700, MouseAction.XUp, -120);
        Assert.True(InputCodec.TryDecodeMouse(InputCodec.EncodeMouse(mouse), out var m));
        Assert.Equal(mouse, m);
        // Byte 8 holds the mouse action; the value one past XUp is not a known action and is
        // refused, as is a 10-byte buffer.
        byte[] unknown = InputCodec.EncodeMouse(mouse); unknown[8] = (byte)MouseAction.XUp + 1;
        Assert.False(InputCodec.TryDecodeMouse(unknown, out _));
        Assert.False(InputCodec.TryDecodeMouse(new byte[10], out _));

        var key = new KeyInput(0x41, 0x1E, KeyFlags.Up | KeyFlags.Extended);
        Assert.True(InputCodec.TryDecodeKey(InputCodec.EncodeKey(key), out var k));
        Assert.Equal(key, k);
        Assert.False(InputCodec.TryDecodeKey(new byte[4], out _));
    }

    [Fact]
    public async Task Message_writer_frames_what_the_reader_reads()
    {
        var ms = new MemoryStream();
        var writer = new MessageWriter(ms);
        writer.SendJson(MsgType.Status, new StatusMsg("merhaba"));
        writer.Send(MsgType.Refresh);
        ms.Position = 0;
        var reader = new MessageReader(ms);

        Msg first = await reader.ReadAsync(1024, default);
        Assert.Equal(MsgType.Status, first.Type);
        Assert.Equal("merhaba", first.Json<StatusMsg>().Text);
        Msg second = await reader.ReadAsync(1024, default);
        // A message with no body reads back with length 0.
        Assert.Equal((MsgType.Refresh, 0), (second.Type, second.Length));

        ms.Position = 0;
        // Reread from the start with a 4-byte limit: the JSON Status body is longer, so ReadAsync
        // throws ProtocolException.
        await Assert.ThrowsAsync<ProtocolException>(() => new MessageReader(ms).ReadAsync(4, default));
    }

    [Fact]
    public void NetGuard_ranges_allow_list_and_parse_errors()
    {
        Assert.True(NetGuard.IsLocalNetwork(IPAddress.Parse("172.31.0.1")));
        Assert.False(NetGuard.IsLocalNetwork(IPAddress.Parse("172.32.0.1")));
        Assert.True(NetGuard.IsLocalNetwork(IPAddress.Parse("::ffff:192.168.1.5")));

        var errors = new List<string>();
        // Commas, semicolons and spaces all separate entries. The two valid local entries are
        // kept, and each rejected entry adds one error, in input order.
        var list = NetGuard.ParseList(NetGuard.SplitList("192.168.1.0/24, 8.8.8.8;bozuk 10.0.0.7"), errors);
        Assert.Equal(2, list.Count);
        Assert.Equal(["Yerel ağ adresi değil: 8.8.8.8", "Geçersiz adres: bozuk"], errors);

        Assert.True(NetGuard.IsAllowed(IPAddress.Parse("192.168.1.99"), list));
        Assert.True(NetGuard.IsAllowed(IPAddress.Parse("10.0.0.7"), list));
        Assert.False(NetGuard.IsAllowed(IPAddress.Parse("10.0.0.8"), list));
        Assert.True(NetGuard.IsAllowed(IPAddress.Loopback, list));
        Assert.False(NetGuard.IsAllowed(IPAddress.Parse("8.8.8.8"), []));
    }

    [Fact]
    public void Scram_exchange_verifies_both_ways_and_binds_password_and_fingerprint()
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        var credential = Scram.CreateCredential("parola-123", Scram.MinIterations, salt);
        string clientNonce = Scram.NewNonce(), serverNonce = Scram.NewNonce();
        Assert.True(Scram.IsValidNonce(clientNonce));
        // Base64 of eight zero bytes is refused, as is text that isn't Base64.
        Assert.False(Scram.IsValidNonce(Convert.ToBase64String(new byte[8])));
        Assert.False(Scram.IsValidNonce("%%%"));

        byte[] Auth(string fp) => Scram.AuthMessage(Rxc.ProtocolVersion, AccessLevel.Control, clientNonce, serverNonce,
                                                    Convert.ToBase64String(salt), Scram.MinIterations, fp);
        byte[] Proof(string password, string fp)
            => Scram.ClientProof(Scram.DeriveKeys(Scram.SaltedPassword(password, salt, Scram.MinIterations)), Auth(fp));
        bool ServerAccepts(byte[] proof, byte[] auth)
        {
            // Repeats the server's check: the HMAC of the auth message under StoredKey is XORed
            // off the proof to recover the client key, whose SHA-256 must equal StoredKey.
            var mask = HMACSHA256.HashData(credential.StoredKey, auth);
            var clientKey = proof.Select((b, i) => (byte)(b ^ mask[i])).ToArray();
            return SHA256.HashData(clientKey).SequenceEqual(credential.StoredKey);
        }

        // A proof made with ab:cd matches ABCD, so AuthMessage normalizes the fingerprint's colons
        // and case. A wrong password or a different fingerprint fails.
        Assert.True(ServerAccepts(Proof("parola-123", "ab:cd"), Auth("ABCD")));
        Assert.False(ServerAccepts(Proof("parola-124", "ABCD"), Auth("ABCD")));
        Assert.False(ServerAccepts(Proof("parola-123", "ABCE"), Auth("ABCD")));

        string signature = Convert.ToBase64String(Scram.ServerSignature(credential.ServerKey, Auth("ABCD")));
        Assert.True(Scram.VerifyServerSignature(credential.ServerKey, Auth("ABCD"), signature));
        Assert.False(Scram.VerifyServerSignature(credential.ServerKey, Auth("ABCE"), signature));
        // The signature checks only for the same auth message; another fingerprint or a 31-byte
        // value fails.
        Assert.False(Scram.VerifyServerSignature(credential.ServerKey, Auth("ABCD"), Convert.ToBase64String(new byte[31])));
    }

    [Fact]
    public void Relay_protocol_validators_ids_names_and_labels()
    {
        // An id has nine digits with no leading zero; a key must be 64 lowercase characters, so 64
        // uppercase A is refused.
        Assert.True(RelayProtocol.IsValidXDeskId("123456789"));
        Assert.False(RelayProtocol.IsValidXDeskId("012345678"));
        Assert.False(RelayProtocol.IsValidAnahtar(new string('A', 64)));
        Assert.True(RelayProtocol.IsValidAnahtar(new string('a', 64)));
        Assert.False(RelayProtocol.IsValidOturum(null));
        // NormalizeId drops spaces and dashes; FormatId groups nine digits in threes and leaves
        // shorter input as it is.
        Assert.Equal("789123456", RelayProtocol.NormalizeId("789 123-456"));
        Assert.Equal("789 123 456", RelayProtocol.FormatId("789123456"));
        Assert.Equal("12345", RelayProtocol.FormatId("12345"));
        // The round trip strips the U+202E direction override and the newline and trims the
        // result. A blank name becomes Bilinmeyen, and CleanName cuts at 64 characters.
        Assert.Equal("Ali Veli", RelayProtocol.DecodeName(RelayProtocol.EncodeName("Ali\u202E Veli\n")));
        Assert.Equal("Bilinmeyen", RelayProtocol.DecodeName(" "));
        Assert.Equal(64, RelayProtocol.CleanName(new string('x', 100)).Length);
        // A non-empty name is used as it is. A null or empty name falls back to a shortened key
        // ending in •••: AB12-CD34-EF56 gives AB12-CD34-•••, and ABCDEFGH gives ABCDEF-•••.
        Assert.Equal("Acme", RelayProtocol.LisansEtiketi("Acme", "AB12-CD34-EF56"));
        Assert.Equal("AB12-CD34-•••", RelayProtocol.LisansEtiketi(null, "AB12-CD34-EF56"));
        Assert.Equal("ABCDEF-•••", RelayProtocol.LisansEtiketi("", "ABCDEFGH"));
    }

    [Fact]
    public void Password_rule_needs_length_and_two_kinds()
    {
        // abc12! has three kinds of character but only 6 characters, and abcdefghijk is long
        // enough but all letters. Ten or more characters with letters and a digit, or digits and a
        // symbol, pass.
        Assert.Contains("10 karakter", PasswordHasher.Validate("abc12!"));
        Assert.Contains("iki tür", PasswordHasher.Validate("abcdefghijk"));
        Assert.Null(PasswordHasher.Validate("abcdefghij7"));
        Assert.Null(PasswordHasher.Validate("1234567890!"));
    }

    [Fact]
    public void File_data_frame_and_parse()
    {
        byte[] framed = FtData.Frame(7, [9, 8]);
        Assert.True(FtData.TryParse(framed, out int id, out var data));
        Assert.Equal(7, id);
        Assert.Equal(new byte[] { 9, 8 }, data.ToArray());
        // Three bytes are too few to parse a frame.
        Assert.False(FtData.TryParse(framed.AsSpan(0, 3), out _, out _));
    }
}
