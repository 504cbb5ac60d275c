/*
 * Chooses the process role from the command line. With --agent it passes the pipe name to
 * AgentProgram.Run, and with --service it runs HostService under the service controller. With no
 * arguments, RunPortable loads settings from the portable data directory and asks once for a
 * password if none is stored. It then starts a ServerHost that runs each session in this process
 * through SessionDispatcher, starts LAN discovery and blocks in the message loop. HostService also
 * calls StartDiscovery, so both roles answer discovery the same way.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using EvroNex.Core;
using EvroNex.Core.Net;
using EvroNex.Core.Security;
using EvroNex.Server.Config;
using EvroNex.Server.Net;
using EvroNex.Server.Service;
using EvroNex.Server.Session;
using EvroNex.Server.UI;

namespace EvroNex.Server;

internal static class Program
{
    /// <summary>
    /// Argümansız: kurmadan çalıştırma (sistem tepsisi). --service: Windows hizmeti.
    /// --agent &lt;pipe&gt;: hizmetin kullanıcı oturumunda başlattığı oturum ajanı.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // List pattern: matches when the first argument is --agent, whatever follows it; the pipe
        // name is the second argument.
        if (args is ["--agent", ..])
        {
            return AgentProgram.Run(args.Length > 1 ? args[1] : null!);
        }
        // Matches only when --service is the single argument; any other argument list falls
        // through to the portable role.
        if (args is ["--service"])
        {
            ServiceBase.Run(new HostService());
            return 0;
        }
        return RunPortable();
    }

    private static int RunPortable()
    {
        string dataDir = ServerPaths.PortableDataDir;
        string logDir = ServerPaths.LogDir(dataDir);
        RxcLog.Init(logDir, "portable");

        ServerSettings settings = ServerSettings.Load(dataDir);
        // No stored credential means a first run. Cancelling the dialog exits with code 1 before
        // anything listens.
        if (settings.Credential == null)
        {
            using var dialog = new PasswordSetupDialog();
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return 1;
            }
            // Settings store only the SCRAM credential, built from a fresh 32-byte random salt and
            // the minimum iteration count; the password itself goes no further than this call.
            settings.Credential = Scram.CreateCredential(dialog.Password, Scram.MinIterations, RandomNumberGenerator.GetBytes(32));
            settings.Save(dataDir);
        }

        var cert = ServerSettings.LoadCertificate(dataDir);
        var ui = new UiBridge();
        // Each logged-in connection goes straight to SessionDispatcher in this process, with the
        // shared UiBridge for consent prompts and session start and end.
        var host = new ServerHost(settings, cert, (stream, init, ct) => SessionDispatcher.RunAsync(stream, init, ui, ct));
        try
        {
            // A port that is already taken surfaces as SocketException; it is logged, shown to the
            // user, and the process exits with code 1.
            host.Start();
        }
        catch (SocketException ex)
        {
            RxcLog.Error($"Port {settings.Port} dinlenemedi", ex);
            MessageBox.Show($"Port {settings.Port} kullanılamıyor: {ex.Message}", "BelvaVia Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        using DiscoveryResponder? discovery = StartDiscovery(settings, host);
        RxcLog.Info("Portable Client başladı.");
        // Blocks until the tray context exits; the discovery responder declared above is disposed
        // only after this returns.
        Application.Run(new PortableContext(host, ui, logDir));
        return 0;
    }

    /// <summary>LAN taramasına yanıt veren UDP dinleyici; port alınamazsa tarama kapalı kalır.</summary>
    public static DiscoveryResponder? StartDiscovery(ServerSettings settings, ServerHost host)
    {
        try
        {
            // The reply info comes from a delegate rather than a fixed value, so the responder
            // gets it from settings and host when it calls the delegate. Requests are filtered
            // through the host's allow list.
            var responder = new DiscoveryResponder(IPAddress.Any, settings.DiscoveryPort, host.AllowList,
                () => new DiscoveryPacket.Info(settings.MachineId, Environment.MachineName, host.Port,
                                               Rxc.ProtocolVersion.ToString(), host.Fingerprint));
            responder.Start();
            return responder;
        }
        catch (SocketException ex)
        {
            // A failed bind only turns discovery off: the method returns null and both callers
            // carry on without it.
            RxcLog.Warn($"Tarama portu {settings.DiscoveryPort} açılamadı: {ex.SocketErrorCode}");
            return null;
        }
    }
}
