using EvroNex.Core.Protocol;

namespace EvroNex.Server.Relay;

/// <summary>Relay ajanının bağlantı durumu.</summary>
internal enum RelayDurum { Baglaniyor, Hazir, Cevrimdisi, IdCakismasi, Reddedildi, Durdu }

/// <summary>Relay üzerinden gelen girişin sonucu; relay'e "sonuc" olarak bildirilir.</summary>
internal sealed record RelayGirisSonucu(AccessLevel Erisim, bool SifreIle, bool Basarili);
