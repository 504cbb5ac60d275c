/*
 * Defines the protocol's message records and byte-sized enums, and sends each message as a
 * length-prefixed frame. The handshake records carry the client's requested access and nonce, the
 * salt, iteration count and nonce for the challenge, the client proof, and a result reporting
 * granted access, permissions and machine details. MessageWriter builds each frame in full, then
 * writes it under a lock so concurrent senders cannot interleave bytes.
 */
namespace EvroNex.Core.Protocol;
public sealed record HelloMsg(int Version, AccessLevel Access, string ViewerName, string ClientNonce,
                              bool Clipboard = false, bool SifreIle = false);
public sealed record AuthChallengeMsg(string Salt, int Iterations, string ServerNonce);
public sealed record AuthProofMsg(string ClientProof);
public sealed record AuthResultMsg(bool Ok, string? Error, string? MachineName = null, string? MachineId = null,
                                   string? UserName = null, string? OsVersion = null, string? ServerVersion = null,
                                   AccessLevel GrantedAccess = AccessLevel.View,
                                   bool AllowControl = false, bool AllowFileTransfer = false,
                                   string? ServerSignature = null, bool WrongPassword = false,
                                   bool Clipboard = false);

/// <summary>İzleyicinin istediği ve sunucunun verdiği erişim düzeyi.</summary>
public enum AccessLevel : byte { View, Control, FileTransfer }

/// <summary>Zarfın tür baytı.</summary>
public enum MsgType : byte
{
    /// <summary>
    /// Each value is sent as the frame's first byte, so the declaration order fixes the wire codes:
    /// Hello is 0, AuthChallenge is 1.
    /// </summary>
    Hello, AuthChallenge, AuthProof, AuthResult, SessionInit, Status,
    ScreenInfo, Frame, FrameAck, Refresh, Options, Mouse, Key, Sas,
    FtRequest, FtResponse, FtData,
}

/// <summary>XUp en sonda kalmalı: InputCodec geçerli eylemleri XUp'a kadar sayar.</summary>
public enum MouseAction : byte
{
    Move, LeftDown, LeftUp, RightDown, RightUp, MiddleDown, MiddleUp, Wheel, HWheel, XDown, XUp,
}

/// <summary>
/// Flags combine, so an extended key release is Up | Extended = 3.
/// </summary>
[Flags]
public enum KeyFlags : byte { None = 0, Up = 1, Extended = 2 }

public sealed partial class MessageWriter
{
    /// <summary>[tür u8][uzunluk i32 LE][yük]; tek yazımda, kilit altında gider.</summary>
    public void Send(MsgType type, ReadOnlySpan<byte> payload)
    {
        // Five header bytes precede the payload, so a 10-byte payload makes a 15-byte frame.
        var frame = new byte[5 + payload.Length];
        frame[0] = (byte)type;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), payload.Length);
        payload.CopyTo(frame.AsSpan(5));
        // Only the write is locked, so copying is done before other senders are blocked.
        lock (_lock)
        {
            stream.Write(frame);
        }
    }
}
