using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using EvroNex.Core;
using EvroNex.Core.Net;
using EvroNex.Core.Relay;
using EvroNex.Core.Security;

namespace EvroNex.Server.Config;

/// <summary>Veri klasöründeki settings.json; ilk açılışta makine kimliğiyle oluşturulur.</summary>
internal sealed class ServerSettings
{
    private const string FileName = "settings.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public int Port { get; set; } = 47800;
    public int DiscoveryPort { get; set; } = 47801;
    /// <summary>Virgül, boşluk ya da satırla ayrılmış adres veya ağlar; boş = yerel ağın tamamı.</summary>
    public string AllowList { get; set; } = "";
    public Scram.Credential? Credential { get; set; }
    public string MachineId { get; set; } = "";
    public string? XDeskId { get; set; }
    public string? XDeskAnahtar { get; set; }
    public string RelayUrl { get; set; } = RelayClient.VarsayilanUrl;

    public static ServerSettings Load(string dataDir)
    {
        string path = Path.Combine(dataDir, FileName);
        ServerSettings settings = File.Exists(path)
            ? JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(path), Json) ?? new ServerSettings()
            : new ServerSettings();
        if (string.IsNullOrEmpty(settings.MachineId))
        {
            settings.MachineId = Guid.NewGuid().ToString("N");
            settings.Save(dataDir);
        }
        return settings;
    }

    public void Save(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, FileName), JsonSerializer.Serialize(this, Json));
    }

    /// <summary>İzin listesi; hatalı girdiler günlüğe yazılıp atlanır.</summary>
    public List<IPNetwork> AllowNetworks()
    {
        var errors = new List<string>();
        var list = NetGuard.ParseList(NetGuard.SplitList(AllowList), errors);
        foreach (string e in errors)
        {
            RxcLog.Warn($"İzin listesi: {e}");
        }
        return list;
    }

    /// <summary>Sunucu sertifikası: ilk açılışta kendinden imzalı oluşturulur, host.pfx olarak saklanır.</summary>
    public static X509Certificate2 LoadCertificate(string dataDir)
    {
        string path = Path.Combine(dataDir, "host.pfx");
        if (!File.Exists(path))
        {
            using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest($"CN=BelvaVia {Environment.MachineName}", key, System.Security.Cryptography.HashAlgorithmName.SHA256);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            Directory.CreateDirectory(dataDir);
            File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
            RxcLog.Info($"Sunucu sertifikası oluşturuldu: {Fingerprint.Of(created)}");
        }
        // Loaded back from the file, so the key is a stored one that Windows TLS can use.
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }
}
