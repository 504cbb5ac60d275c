namespace EvroNex.Server.Config;

/// <summary>Ayar, sertifika ve günlük klasörleri.</summary>
internal static class ServerPaths
{
    /// <summary>Hizmet ve ajanları: %ProgramData%\BelvaVia.</summary>
    public static string ServiceDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaVia");

    /// <summary>Kurmadan çalıştırma: kullanıcının %LocalAppData%\BelvaVia\Portable klasörü.</summary>
    public static string PortableDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaVia", "Portable");

    public static string LogDir(string dataDir) => Path.Combine(dataDir, "Logs");
}
