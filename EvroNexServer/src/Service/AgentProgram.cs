/*
 * Runs a helper that connects as a client to the named pipe it is given, reads one SessionInit
 * message, and runs SessionDispatcher on a background task while this thread runs a WinForms
 * message loop. The return value tells how it ended: 2 for a bad pipe name, 3 when connecting or
 * the owner check fails, 4 for an unexpected first message or a file-transfer request under
 * SYSTEM, and 0 once the loop exits.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.RegularExpressions;
using EvroNex.Core;
using EvroNex.Core.Protocol;
using EvroNex.Server.Config;
using EvroNex.Server.Session;
using EvroNex.Server.UI;

namespace EvroNex.Server.Service;

internal static partial class AgentProgram
{
    [GeneratedRegex(@"^BelvaVia\.Agent\.[0-9a-f]{32}$")]
    private static partial Regex PipeNamePattern();

    public static int Run(string pipeName)
    {
        if (pipeName == null || !PipeNamePattern().IsMatch(pipeName))
        {
            return 2;
        }
        RxcLog.Init(ServerPaths.LogDir(ServerPaths.ServiceDataDir), "agent");

        bool isSystem;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            isSystem = identity.IsSystem;
        }

        var options = PipeOptions.Asynchronous;
        if (isSystem)
        {
            // Under SYSTEM the pipe must be owned by the same account; otherwise the owner is
            // checked below to be LocalSystem.
            options |= PipeOptions.CurrentUserOnly;
        }
        using NamedPipeClientStream pipe = new(".", pipeName, PipeDirection.InOut, options);
        try
        {
            pipe.Connect(10000);
            if (!isSystem)
            {
                SecurityIdentifier? owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (owner == null || !owner.IsWellKnown(WellKnownSidType.LocalSystemSid))
                {
                    return 3;
                }
            }
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return 3;
        }

        // The first message may be at most 4096 bytes.
        Msg msg = new MessageReader(pipe).ReadAsync(4096, CancellationToken.None).GetAwaiter().GetResult();
        if (msg.Type != MsgType.SessionInit)
        {
            return 4;
        }
        SessionInitMsg init = msg.Json<SessionInitMsg>();
        if (init.Access == AccessLevel.FileTransfer && isSystem)
        {
            return 4;
        }

        using UiBridge ui = new();
        ApplicationContext context = new();
        // The continuation runs on this thread's synchronization context, so ExitThread ends
        // Application.Run whenever the dispatcher task completes, including when it fails.
        _ = Task.Run(() => SessionDispatcher.RunAsync(pipe, init, ui, CancellationToken.None))
            .ContinueWith(_ => context.ExitThread(), TaskScheduler.FromCurrentSynchronizationContext());
        Application.Run(context);
        return 0;
    }
}
