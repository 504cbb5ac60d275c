namespace EvroNex.Core.Protocol;

/// <summary>Host tarafindaki tek bir monitor (goruntulenebilir ekran) bilgisi.</summary>
public sealed record MonitorInfo(int Index, string Name, int X, int Y, int Width, int Height, bool Primary);

/// <summary>Host->Viewer: ekran(lar) boyutu + tum monitor listesi + aktif monitor.</summary>
public sealed record ScreenInfoMsg(int Width, int Height, int MonitorIndex, MonitorInfo[] Monitors);
