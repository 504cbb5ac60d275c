/*
 * Builds client WebSockets for the viewer and agent roles, connects them to the relay, asks over
 * plain HTTP which of many IDs are online, and turns HTTP status and close codes into user
 * messages. Both factory methods start from Yeni, which sets the version header and keep-alive,
 * and the caller then passes the socket to BaglanAsync with a path and query. Connection and
 * status-query failures surface as RelayException carrying the HTTP status, where 0 means no HTTP
 * answer, and HataMesaji maps that code to text. Every status query goes through one static
 * HttpClient.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;

namespace EvroNex.Core.Relay;

/// <summary>Relay'in HTTP cevabıyla reddettiği bağlantı denemesi.</summary>
public sealed class RelayException : Exception
{
    public RelayException(int httpStatus, string message, Exception? inner = null) : base(message, inner)
        => HttpStatus = httpStatus;

    public int HttpStatus { get; }
}

/// <summary>
/// İstemci tarafı Relay taşıma katmanı: WebSocket bağlantı nesneleri, bağlanma, toplu durum sorgusu
/// ve kullanıcıya gösterilecek hata mesajları.
/// </summary>
public static class RelayClient
{
    /// <summary>
    /// Shared by every DurumAsync call; when its 10-second timeout expires, the send throws
    /// TaskCanceledException, which the filtered catch turns into a timeout RelayException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Ortam değişkeni BELVAVIA_RELAY_URL; yoksa yerleşik varsayılan.
    /// </summary>
    public static string VarsayilanUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("BELVAVIA_RELAY_URL");
            return string.IsNullOrEmpty(url) ? RelayProtocol.VarsayilanRelayUrl : url.TrimEnd('/');
        }
    }

    /// <summary>Ortak ayarlarla yeni bağlantı nesnesi; sürümü başlıkta duyurur.</summary>
    private static ClientWebSocket Yeni()
    {
        // CollectHttpResponseDetails must be set before connecting, or ws.HttpStatusCode stays
        // unset when the relay rejects the upgrade and BaglanAsync cannot report the reason.
        var ws = new ClientWebSocket
        {
            Options =
            {
                CollectHttpResponseDetails = true,   // RET nedeni okumak için
                KeepAliveInterval = TimeSpan.FromSeconds(RelayProtocol.AgentPingSaniye),
            },
        };
        // The version string goes through EncodeName like the free-text names, so it is cleaned
        // and percent-encoded before it becomes a header value.
        ws.Options.SetRequestHeader(RelayProtocol.SurumHeader, RelayProtocol.EncodeName(Rxc.Version));
        return ws;
    }

    /// <summary>
    /// Viewer bağlantı nesnesi: token, lisans ve görünen ad başlıkları.
    /// </summary>
    public static ClientWebSocket OlusturViewer(string token, string lisans, string viewerAdi)
    {
        var ws = Yeni();
        ws.Options.SetRequestHeader(RelayProtocol.TokenHeader, token);
        ws.Options.SetRequestHeader(RelayProtocol.LisansHeader, lisans);
        // EncodeName drops control and bidirectional characters, keeps at most 64 characters and
        // percent-escapes the rest, so any display name is header-safe.
        ws.Options.SetRequestHeader(RelayProtocol.ViewerAdiHeader, RelayProtocol.EncodeName(viewerAdi));
        return ws;
    }

    /// <summary>Ajan (XDesk) bağlantı nesnesi: ID, anahtar ve makine adı başlıkları.</summary>
    public static ClientWebSocket OlusturAjan(string id, string anahtar, string makineAdi)
    {
        var ws = Yeni();
        ws.Options.SetRequestHeader(RelayProtocol.XDeskIdHeader, id);
        ws.Options.SetRequestHeader(RelayProtocol.XDeskAnahtarHeader, anahtar);
        ws.Options.SetRequestHeader(RelayProtocol.MakineAdiHeader, RelayProtocol.EncodeName(makineAdi));
        return ws;
    }

    /// <summary>
    /// Relay adresine yol ve sorguyla bağlanır. Ağ hatası ve zaman aşımı RelayException olarak döner;
    /// ret cevabında HTTP kodu taşınır.
    /// </summary>
    public static async Task BaglanAsync(ClientWebSocket ws, string relayUrl, string yolVeSorgu, CancellationToken ct)
    {
        // The linked source cancels on the caller's token or after 15 seconds, whichever comes
        // first; the catch filter below uses that to tell the two apart.
        using var zamanAsimi = CancellationTokenSource.CreateLinkedTokenSource(ct);
        zamanAsimi.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            // yolVeSorgu is appended directly, so it must start with "/" (e.g.
            // "/v2/baglan?hedef=..."); an invalid result makes the Uri constructor throw outside
            // these catches.
            await ws.ConnectAsync(new Uri(relayUrl.TrimEnd('/') + yolVeSorgu), zamanAsimi.Token).ConfigureAwait(false);
        }
        catch (WebSocketException ex)
        {
            // A rejected upgrade yields its status, e.g. 409 gives the "ID in use elsewhere"
            // message; with no HTTP answer the code is 0 and the message says the relay is
            // unreachable.
            var status = ws.HttpStatusCode;
            throw new RelayException((int)status, HataMesaji((int)status), ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Only the 15-second timeout lands here; cancellation by the caller escapes as an
            // ordinary OperationCanceledException.
            throw new RelayException(0, "Relay sunucusu yanıt vermedi (zaman aşımı).", ex);
        }
    }

    /// <summary>
    /// Toplu durum sorgusu (en fazla 50 geçerli ID, virgüllü). Cevap: RelayDurumInfo listesi.
    /// </summary>
    public static async Task<List<RelayDurumInfo>> DurumAsync(string relayUrl, string token, string lisans,
                                                   IEnumerable<string> idler, CancellationToken ct)
    {
        // Invalid IDs are dropped silently, duplicates removed, and at most 50 kept in input
        // order; with 60 valid IDs the last 10 are never queried and get no entry.
        var liste = idler.Where(RelayProtocol.IsValidXDeskId).Distinct().Take(RelayProtocol.MaxDurumId).ToList();
        // Nothing to ask, so no request is sent.
        if (liste.Count == 0) return [];

        // Validated IDs are digits only, so joining with commas needs no escaping.
        var uri = $"{HttpAdresi(relayUrl)}{RelayProtocol.DurumPath}" +
                  $"?{RelayProtocol.IdQuery}={string.Join(',', liste)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.TryAddWithoutValidation(RelayProtocol.TokenHeader, token);
        req.Headers.TryAddWithoutValidation(RelayProtocol.LisansHeader, lisans);
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) { throw new RelayException(0, HataMesaji(0), ex); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        { throw new RelayException(0, "Relay sunucusu yanıt vermedi (zaman aşımı).", ex); }
        // Disposes the response on both the error and success paths.
        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
                throw new RelayException((int)resp.StatusCode, HataMesaji((int)resp.StatusCode));
            // A JSON body of null gives an empty list rather than null.
            return await resp.Content.ReadFromJsonAsync<List<RelayDurumInfo>>(RelayProtocol.Json, ct)
                   .ConfigureAwait(false) ?? [];
        }
    }

    /// <summary>ws(s):// adresini durum API'si (düz HTTP) için http(s):// adresine çevirir.</summary>
    public static string HttpAdresi(string relayUrl)
    {
        relayUrl = relayUrl.TrimEnd('/');
        if (relayUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            return "https://" + relayUrl[6..];
        if (relayUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            return "http://" + relayUrl[5..];
        return relayUrl;
    }

    /// <summary>HTTP kodundan kullanıcı mesajı — teknik detay kullanıcıya yansımaz.</summary>
    public static string HataMesaji(int httpStatus) => httpStatus switch
    {
        0    => "Relay sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edin.",
        401  => "Relay kimliği kabul etmedi (Viewer lisansı geçersiz ya da lisans kontrolü yapılamadı).",
        403  => "Relay sunucusu bu bağlantıyı kabul etmedi.",
        404  => "Bu ID'ye sahip bilgisayar şu an çevrimiçi değil (XDesk kapalı ya da ID hatalı).",
        409  => "Bu XDesk ID'si şu an başka bir bilgisayarda kullanılıyor.",
        429  => "Çok fazla deneme yapıldı. Birkaç dakika sonra tekrar deneyin.",
        503  => "Relay lisans sunucusuna ulaşamadı. Biraz sonra tekrar deneyin.",
        _    => $"Relay bağlantı hatası (HTTP {httpStatus}).",
    };

    /// <summary>Relay kapanış kodundan kullanıcı mesajı; bilinmeyen kodda null.</summary>
    public static string? KapanisMesaji(int? kod) => kod switch
    {
        RelayProtocol.CloseCodes.ZamanAsimi    => "Uzak bilgisayardaki XDesk yanıt vermedi.",
        RelayProtocol.CloseCodes.HedefCevrimdisi => "Uzak bilgisayardaki XDesk bağlantısı yok.",
        RelayProtocol.CloseCodes.Bosta         => "Uzun süre işlem yapılmadığı için bağlantı kapatıldı.",
        RelayProtocol.CloseCodes.SunucuKapaniyor => "Relay sunucusu yeniden başlıyor; birazdan tekrar deneyin.",
        RelayProtocol.CloseCodes.AjanDegisti   => "Bu bilgisayar başka bir yerden yeniden bağlandı.",
        RelayProtocol.CloseCodes.YanitYok      => "Relay bağlantısı yanıt vermedi.",
        _ => null,
    };
}
