namespace EvroNex.Core;

/// <summary>Ürün ve protokol sürümleri.</summary>
public static class Rxc
{
    /// <summary>Relay sürüm başlığında ve AuthResult.ServerVersion'da duyurulur.</summary>
    public const string Version = "1.0.0";

    /// <summary>Hello.Version ve keşif yanıtındaki Ver; iki taraf aynı olmalı.</summary>
    public const int ProtocolVersion = 1;
}
