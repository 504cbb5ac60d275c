namespace EvroNex.Core.Protocol;
public sealed record HelloMsg(int Version, AccessLevel Access, string ViewerName, string ClientNonce,
                              bool Clipboard = false, bool SifreIle = false);
public sealed record AuthChallengeMsg(string Salt, int Iterations, string ServerNonce);
public sealed record AuthProofMsg(string ClientProof);
/// <summary>
/// Optional fields default to View access with control, file transfer and clipboard off, so a
/// result built from Ok and Error alone grants no extra rights.
/// </summary>
public sealed record AuthResultMsg(bool Ok, string? Error, string? MachineName = null, string? MachineId = null,
                                   string? UserName = null, string? OsVersion = null, string? ServerVersion = null,
                                   AccessLevel GrantedAccess = AccessLevel.View,
                                   bool AllowControl = false, bool AllowFileTransfer = false,
                                   string? ServerSignature = null, bool WrongPassword = false,
                                   bool Clipboard = false);
