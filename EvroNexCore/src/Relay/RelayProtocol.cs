using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace EvroNex.Core.Relay;

/// <summary>
/// BelvaVia Relay protokol sabitleri ve yardımcıları: yollar, başlıklar, sorgu adları,
/// doğrulama desenleri, ad temizleme ve kapanış kodları.
/// </summary>
public static partial class RelayProtocol
{
    /// <summary>Relay protokol sürümü.</summary>
    public const int Version = 2;

    /// <summary>Varsayılan Relay adresi.</summary>
    public const string VarsayilanRelayUrl = "wss://relay.belvavia.example";

    /// <summary>Kod hane sayısı.</summary>
    public const int KodHaneSayisi = 6;

    // ------------------------------------------------------------------ yollar
    public const string HealthPath     = "/saglik";
    public const string AgentPath      = "/v2/agent";
    public const string AgentDataPath  = "/v2/agent/veri";
    public const string DurumPath      = "/v2/durum";        // toplu ID→online sorgusu (GET, virgüllü liste)
    public const string ConnectPath    = "/v2/baglan";

    // ------------------------------------------------------------------ başlıklar
    public const string TokenHeader     = "X-BelvaVia-Token";
    public const string LisansHeader    = "X-BelvaVia-Lisans";
    public const string ViewerAdiHeader = "X-BelvaVia-Viewer";
    public const string XDeskIdHeader   = "X-XDesk-Id";
    public const string XDeskAnahtarHeader = "X-XDesk-Anahtar";   // 64 karakter hex
    public const string MakineAdiHeader = "X-BelvaVia-Makine" + "-Adi";
    public const string SurumHeader     = "X-BelvaVia-Surum";

    public const string OturumQuery     = "oturum";   // 32 karakter hex
    public const string HedefQuery      = "hedef";
    public const string IdQuery         = "id";       // /durum sorgusunda virgüllü id

    /// <summary>
    /// The client cuts its ID list to this count before querying.
    /// </summary>
    public const int MaxDurumId         = 50;         // tek istekte en fazla kaç id
    /// <summary>
    /// Also used as the client WebSocket keep-alive interval in seconds.
    /// </summary>
    public const int AgentPingSaniye    = 25;         // Ajan WS keep-alive
    public const int MaxKontrolMesaji   = 4096;

    // ------------------------------------------------------------------ kontrol mesajı tipleri
    public const string TipPing         = "ping";
    public const string TipPong         = "pong";
    public const string TipIstek        = "istek";
    public const string TipSonuc        = "sonuc";

    // ------------------------------------------------------------------ desenler
    [GeneratedRegex("^[A-Za-z0-9-]{4,64}$")]
    private static partial Regex LisansRx();
    [GeneratedRegex("^[A-Za-z0-9]{8,128}$")]
    private static partial Regex TokenRx();
    /// <summary>
    /// XDesk ID: 9 hane, sıfırla başlamaz.
    /// </summary>
    [GeneratedRegex("^[1-9][0-9]{8}$")]
    private static partial Regex XDeskIdRx();
    /// <summary>
    /// Lowercase hex only, 64 characters for 32 bytes. Uppercase keys are rejected.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}$")]
    private static partial Regex AnahtarRx();
    /// <summary>
    /// 32 lowercase hex characters, which is 16 bytes.
    /// </summary>
    [GeneratedRegex(@"^[a-f0-9]{32}$")]
    private static partial Regex OturumRx();

    /// <summary>
    /// Every validator returns false for null instead of throwing.
    /// </summary>
    public static bool IsValidLisans(string? s) => s != null && LisansRx().IsMatch(s);
    public static bool IsValidToken(string? s) => s != null && TokenRx().IsMatch(s);
    /// <summary>
    /// Accepts 100000000 through 999999999. NormalizeId output can be empty or any length, so it
    /// still has to pass this check.
    /// </summary>
    public static bool IsValidXDeskId(string? s) => s != null && XDeskIdRx().IsMatch(s);
    public static bool IsValidAnahtar(string? s) => s != null && AnahtarRx().IsMatch(s);
    public static bool IsValidOturum(string? s) => s != null && OturumRx().IsMatch(s);

    /// <summary>
    /// Yalnızca ASCII rakamları bırakır; null için boş dizge döner.
    /// </summary>
    public static string NormalizeId(string? s)
        => new(s?.Where(char.IsAsciiDigit).ToArray() ?? []);

    /// <summary>789123456 → "789 123 456"; diğer uzunluklar değişmeden döner.</summary>
    public static string FormatId(string id)
        => id.Length switch
        {
            9 => $"{id.Substring(0, 3)} {id.Substring(3, 3)} {id.Substring(6)}",
            _ => id,
        };

    // ------------------------------------------------------------------ ad (başlık)
    // Adlar başlıkta percent-encoding ile taşınır; kontrol ve yön karakterleri temizlenir.

    public static string EncodeName(string? s) => Uri.EscapeDataString(CleanName(s, ""));

    public static string DecodeName(string? s, string fallback = "Bilinmeyen")
    {
        // Whitespace-only input returns the fallback without decoding.
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        try { return CleanName(Uri.UnescapeDataString(s), fallback); }
        catch (UriFormatException) { return CleanName(s, fallback); }
    }

    /// <summary>
    /// Müşteri adı varsa o; yoksa lisansın ikinci tireye kadarki kısmı (yoksa ilk 6 karakter) + "-•••".
    /// </summary>
    public static string LisansEtiketi(string? musteri, string lisans)
    {
        // The empty fallback lets a blank customer name fall through to the license label.
        var ad = CleanName(musteri, "");
        if (ad.Length > 0) return ad;
        var den1 = lisans.IndexOf('-');
        // den2 is positive only when a second dash follows the first.
        var den2 = den1 < 0 ? -1 : lisans.IndexOf('-', den1 + 1);
        // "AB12-CD34-EF56" → "AB12-CD34-•••"; "AB-CDEFGH" → "AB-CDE-•••"; "ABCDEFGH" →
        // "ABCDEF-•••"; "" → "-•••".
        return (den2 > 0 ? lisans[..den2] : lisans[..Math.Min(6, lisans.Length)]) + "-•••";
    }

    /// <summary>Kontrol ve Unicode yön karakterlerini atar, en fazla 64 karakter; sonuç boşsa fallback.</summary>
    public static string CleanName(string? s, string fallback = "Bilinmeyen")
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        var sb = new System.Text.StringBuilder(Math.Min(s.Length, 64));
        foreach (var c in s)
        {
            if (char.IsControl(c)) continue;
            // Embedding and override marks (U+202A–202E), isolates (U+2066–2069) and LRM/RLM are
            // removed, so a name cannot reorder the text around it on screen.
            if (c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069'
                or '\u200E' or '\u200F') continue;
            sb.Append(c);
            // Stripped characters do not count toward the limit. The cut to 64 happens before
            // Trim, so a name ending in spaces can come out shorter.
            if (sb.Length >= 64) break;
        }
        // A name made only of stripped characters and spaces returns the fallback.
        var t = sb.ToString().Trim();
        return t.Length == 0 ? fallback : t;
    }

    /// <summary>
    /// Web varsayılanları; null alanlar yazılmaz.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// WebSocket kapanış kodları; özel kodlar 4000-4999 aralığındadır.
    /// </summary>
    public static class CloseCodes
    {
        /// <summary>
        /// 1000 is the standard normal closure. Custom codes use 4000–4999, the range WebSocket
        /// reserves for applications. KapanisMesaji gives no text for 1000.
        /// </summary>
        public const int Normal            = 1000;
        /// <summary>Aynı ajan başka bir yerden yeniden bağlandı.</summary>
        public const int AjanDegisti       = 4000;
        /// <summary>Hedef XDesk çevrimiçi değil.</summary>
        public const int HedefCevrimdisi   = 4004;
        /// <summary>Uzak XDesk yanıt vermedi.</summary>
        public const int ZamanAsimi        = 4008;
        /// <summary>Uzun süre işlem yapılmadığı için kapatıldı.</summary>
        public const int Bosta             = 4009;
        /// <summary>Relay bağlantısı yanıt vermedi.</summary>
        public const int YanitYok          = 4010;
        /// <summary>Relay sunucusu yeniden başlıyor.</summary>
        public const int SunucuKapaniyor   = 4503;
    }
}

/// <summary>Toplu durum sorgusunda bir ID'nin çevrimiçi bilgisi.</summary>
public sealed record RelayDurumInfo(string Id, bool Cevrimici);

/// <summary>
/// Ajan kontrol bağlantısındaki JSON mesajı (ping, pong, istek, sonuc); null alanlar yazılmaz.
/// </summary>
public sealed record RelayControlMsg(string Tip, string? Oturum, string? ViewerIp, string? Musteri,
                                     string? Viewer, string? Erisim, string? Yontem, bool? Basarili);
