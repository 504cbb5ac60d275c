namespace EvroNex.Core.Protocol;

/// <summary>Viewer->Host: oturum baslat (hedef, mod). Dogrudan (viewerAddress) veya Relay (ViaRelay=true).</summary>
public sealed record SessionInitMsg(
    string ViewerAddress,      // "ip:port" (dogrudan) — Relay modunda bos gider
    string ViewerName,
    AccessLevel Access,
    bool Silent,               // true: rizaya sormadan baslat (kurumsal)
    bool ConsentRequired,      // rizaya sor (Silent yoksa)
    int ConsentTimeoutSec,
    bool ViaRelay = false,     // true: baglanti relay uzerinden
    string? VerifiedOrg = null,// kurumsal/kimlikli oturum — host'a gosterilir ("Organizasyon · Isim")
    bool Clipboard = false,    // panoyu karsi tarafa esitle
    bool SifreIle = false      // oturum sifre ile
)
{
    /// <summary>
    /// Only AccessLevel.Control grants control; every other access level gives false.
    /// </summary>
    public bool CanControl => Access == AccessLevel.Control;
    /// <summary>
    /// A null or empty VerifiedOrg shows only ViewerName; otherwise both are joined, e.g. "Org ·
    /// Ali".
    /// </summary>
    public string Who => string.IsNullOrEmpty(VerifiedOrg) ? ViewerName : $"{VerifiedOrg} · {ViewerName}";
}
