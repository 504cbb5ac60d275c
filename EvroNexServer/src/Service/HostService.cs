/*
 * Hosts the listener as a Windows service. OnStart loads settings and the certificate from the
 * service data directory and starts a ServerHost that hands every session to AgentLauncher. It
 * then starts discovery and, when both XDeskId and XDeskAnahtar are set, a relay agent bound to
 * the same host. OnStop releases them relay first, then discovery, then the host, then the
 * certificate.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using EvroNex.Core;
using EvroNex.Server.Config;
using EvroNex.Server.Net;
using EvroNex.Server.Relay;

namespace EvroNex.Server.Service;

/// <summary>
/// Windows hizmeti (LocalSystem): bağlantıları kabul eder, LAN taramasına ve (XDesk ayarlıysa)
/// relay'e yanıt verir; her oturumu etkin kullanıcı oturumunda başlatılan ajana devreder.
/// </summary>
internal sealed class HostService : ServiceBase
{
    /// <summary>
    /// Held in a field so it outlives the host that uses it and is disposed last in OnStop.
    /// </summary>
    private X509Certificate2? _cert;
    private ServerHost? _host;
    private Net.DiscoveryResponder? _discovery;
    private RelayAgent? _relay;

    public HostService() => ServiceName = "BelvaViaClient";

    protected override void OnStart(string[] args)
    {
        string dataDir = ServerPaths.ServiceDataDir;
        RxcLog.Init(ServerPaths.LogDir(dataDir), "service");
        try
        {
            ServerSettings settings = ServerSettings.Load(dataDir);
            _cert = ServerSettings.LoadCertificate(dataDir);
            // Unlike the portable role, no session runs in the service process; AgentLauncher runs
            // each one in the console session.
            _host = new ServerHost(settings, _cert, AgentLauncher.RunAsync);
            _host.Start();
            // Null when the discovery port can't be bound; OnStop's null-conditional dispose
            // allows for that.
            _discovery = Program.StartDiscovery(settings, _host);
            if (!string.IsNullOrEmpty(settings.XDeskId) && !string.IsNullOrEmpty(settings.XDeskAnahtar))
            {
                var relay = new RelayAgent(_host, settings.RelayUrl, settings.XDeskId, settings.XDeskAnahtar, Environment.MachineName);
                // Captures the local relay, which is stored in the field only after Start.
                relay.DurumDegisti += () => RxcLog.Info($"Relay durumu: {relay.Durum} {relay.DurumMesaji}");
                relay.Start();
                _relay = relay;
            }
            RxcLog.Info("Hizmet başladı.");
        }
        catch (Exception ex)
        {
            RxcLog.Error("Hizmet başlatılamadı", ex);
            // Rethrown so the service controller sees the start fail instead of a running service
            // with no listener.
            throw;
        }
    }

    protected override void OnStop()
    {
        // Each wait is capped at 5 seconds and errors are swallowed, so a hung relay or host can't
        // stop OnStop from finishing.
        try { _relay?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5)); } catch { }
        _discovery?.Dispose();
        try { _host?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5)); } catch { }
        _cert?.Dispose();
        RxcLog.Info("Hizmet durdu.");
    }
}
