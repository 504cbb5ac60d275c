using System.Runtime.InteropServices;
using EvroNex.Core.Protocol;
using static EvroNex.Server.Native.Win32;

namespace EvroNex.Server.Session;

/// <summary>
/// Monitörleri numaralandırıp önce birincil, sonra konuma göre sıralar.
/// </summary>
internal static class MonitorEnum
{
    public static MonitorInfo[] GetAll()
    {
        var raw = new List<(Rectangle Rect, bool Primary)>();
        // Returning true continues the enumeration. Monitors whose info cannot be read are
        // skipped.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, _, _, _) =>
        {
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>(), szDevice = "" };
            if (GetMonitorInfo(h, ref mi)) raw.Add((mi.rcMonitor.ToRectangle(), (mi.dwFlags & MONITORINFOF_PRIMARY) != 0));
            return true;
        }, IntPtr.Zero);
        // This fallback entry is marked primary so the list always has one.
        if (raw.Count == 0) // Numaralandırma boşsa sanal ekranın tamamı kullanılır
        {
            var r = new Rectangle(GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
                                  Math.Max(1, GetSystemMetrics(SM_CXVIRTUALSCREEN)), Math.Max(1, GetSystemMetrics(SM_CYVIRTUALSCREEN)));
            raw.Add((r, true));
        }
        // The order is primary first, then left to right, then top to bottom. Indices follow this
        // order, so they shift whenever the layout changes.
        return raw
            .OrderByDescending(m => m.Primary).ThenBy(m => m.Rect.X).ThenBy(m => m.Rect.Y)
            .Select((m, i) => new MonitorInfo(i, $"Ekran {i + 1}{(m.Primary ? " (birincil)" : "")} · {m.Rect.Width}×{m.Rect.Height}", 
                    m.Rect.X, m.Rect.Y, m.Rect.Width, m.Rect.Height, m.Primary))
            .ToArray();
    }

    /// <summary>İki monitör dizilimi aynı mı?</summary>
    public static bool SameLayout(MonitorInfo[] a, MonitorInfo[] b) =>
        a.Length == b.Length && a.Zip(b).All(p => p.First == p.Second);
}
