/*
 * Runs on the service side for each logged-in connection and moves the session into the active
 * console session. RunAsync picks a token: the logged-in user's for file transfer, otherwise a
 * copy of the service's own token retargeted to that session. It creates a randomly named pipe
 * whose ACL admits SYSTEM and, for a user token, that user, and starts this executable with
 * --agent and the pipe name. Once the agent connects, RunAsync sends SessionInit and then relays
 * bytes both ways. The token, the process handle and the pipe are released on every exit path.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using EvroNex.Core;
using EvroNex.Core.Protocol;
using static EvroNex.Server.Native.Win32;

namespace EvroNex.Server.Service;

/// <summary>
/// Hizmet tarafı: her oturum için SYSTEM'in sahibi olduğu bir pipe açar, ajanı etkin konsol
/// oturumunda başlatır (dosya aktarımında oturum açmış kullanıcı olarak, diğerlerinde o oturumda SYSTEM),
/// önce SessionInit'i yazar, sonra iki tarafı biri bitene dek birbirine aktarır.
/// </summary>
internal static class AgentLauncher
{
    public static async Task RunAsync(Stream viewer, SessionInitMsg init, CancellationToken ct)
    {
        uint sessionId = WTSGetActiveConsoleSessionId();
        bool asUser = init.Access == AccessLevel.FileTransfer;
        // Example: a FileTransfer session in console session 1 uses WTSQueryUserToken(1), while
        // View or Control there uses SystemToken(1). If no session is attached to the console, the
        // token stays 0, and so does any failed lookup.
        nint token = sessionId == INVALID_SESSION_ID ? 0 : asUser ? UserToken(sessionId) : SystemToken(sessionId);
        if (token == 0)
        {
            RxcLog.Warn($"Ajan için oturum belirteci alınamadı (oturum {sessionId}, hata {Marshal.GetLastPInvokeError()}).");
            new MessageWriter(viewer).SendJson(MsgType.Status, new StatusMsg("Bu bilgisayarda oturum açmış bir kullanıcı yok."));
            return;
        }
        try
        {
            // 16 random bytes become 32 hex characters, so concurrent sessions get distinct pipes.
            // The agent learns the name only from its command line.
            string pipeName = "BelvaVia.Agent." + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            // The user token is passed only for file transfer, where the agent runs as that user
            // and needs its own access rule; an agent running as SYSTEM is covered by the SYSTEM
            // rule.
            await using NamedPipeServerStream pipe = CreatePipe(pipeName, asUser ? token : 0);
            PROCESS_INFORMATION pi;
            try
            {
                pi = StartAgent(token, pipeName);
            }
            catch (Win32Exception ex)
            {
                RxcLog.Warn($"{ex.Message} ({ex.NativeErrorCode})");
                new MessageWriter(viewer).SendJson(MsgType.Status, new StatusMsg("Uzak oturum başlatılamadı."));
                return;
            }
            // The thread handle is not needed and is closed at once; the process handle is kept
            // until the relay ends.
            CloseHandle(pi.hThread);
            try
            {
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The agent has 15 seconds, or until the host cancels, to connect. On timeout,
                    // OperationCanceledException leaves this method after the finally blocks close
                    // the handles.
                    wait.CancelAfter(TimeSpan.FromSeconds(15));
                    await pipe.WaitForConnectionAsync(wait.Token).ConfigureAwait(false);
                }
                // Written before any relayed byte, so SessionInit is the first message the agent
                // reads from the pipe.
                new MessageWriter(pipe).SendJson(MsgType.SessionInit, init);
                // The session ends as soon as either direction finishes, for example when the
                // viewer disconnects or the agent exits; leaving the method then disposes the
                // pipe.
                await Task.WhenAny(viewer.CopyToAsync(pipe, ct), pipe.CopyToAsync(viewer, ct)).ConfigureAwait(false);
            }
            finally
            {
                CloseHandle(pi.hProcess);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>Sahibi SYSTEM; SYSTEM tam yetkili, kullanıcı ajanı için o kullanıcı okuma/yazma.</summary>
    private static NamedPipeServerStream CreatePipe(string name, nint userToken)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var security = new PipeSecurity();
        // The new PipeSecurity starts empty. SYSTEM owns the pipe with full control, and only a
        // passed user token adds another account.
        security.SetOwner(system);
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        if (userToken != 0)
        {
            using var user = new WindowsIdentity(userToken);
            // The SID comes from the token itself, so read/write goes to exactly the user the
            // agent will run as.
            security.AddAccessRule(new PipeAccessRule(user.User!, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        }
        // A single instance means no second client can open the name while the agent holds it.
        // Asynchronous mode serves WaitForConnectionAsync and the stream copies, and zero buffer
        // sizes leave the system defaults.
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                                               PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>
    /// Returns 0 on failure, which RunAsync reports as no logged-in user; the caller owns a
    /// returned token and closes it.
    /// </summary>
    private static nint UserToken(uint sessionId) => WTSQueryUserToken(sessionId, out nint token) ? token : 0;

    /// <summary>Hizmetin kendi belirteci, kopyalanıp hedef oturuma taşınır.</summary>
    private static nint SystemToken(uint sessionId)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out nint own))
        {
            return 0;
        }
        try
        {
            // CreateProcessAsUser needs a primary token, and working on a copy lets the session id
            // change without touching the service's own token.
            if (!DuplicateTokenEx(own, TOKEN_ALL_ACCESS, 0, SecurityImpersonation, TokenPrimary, out nint copy))
            {
                return 0;
            }
            // Moves the copy into the target session, so the agent runs as SYSTEM on that
            // session's desktop. On failure the copy is closed, so only a usable token or 0 is
            // returned.
            if (!SetTokenInformation(copy, TokenSessionId, ref sessionId, sizeof(uint)))
            {
                CloseHandle(copy);
                return 0;
            }
            return copy;
        }
        finally
        {
            CloseHandle(own);
        }
    }

    private static PROCESS_INFORMATION StartAgent(nint token, string pipeName)
    {
        // winsta0\default is the interactive desktop of the token's session, where the agent can
        // reach the user's screen.
        var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
        // A StringBuilder because CreateProcessAsUser may write into its command-line buffer. The
        // path is quoted so spaces in it don't split the command.
        var commandLine = new StringBuilder($"\"{Environment.ProcessPath}\" --agent {pipeName}");
        // The environment of the token's account; if it can't be built, env 0 makes the agent
        // inherit this process's environment.
        if (!CreateEnvironmentBlock(out nint env, token, false))
        {
            env = 0;
        }
        try
        {
            if (!CreateProcessAsUser(token, null, commandLine, 0, 0, false, CREATE_UNICODE_ENVIRONMENT,
                                     env, null, ref si, out PROCESS_INFORMATION pi))
            {
                // RunAsync catches this and sends the viewer a status message instead.
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Oturum ajanı başlatılamadı");
            }
            return pi;
        }
        finally
        {
            // Freed whether or not the process started; the caller owns both handles in the
            // returned PROCESS_INFORMATION.
            if (env != 0)
            {
                DestroyEnvironmentBlock(env);
            }
        }
    }
}
