/*
 * Carries viewer display options; Default gives starting values and Sanitize copies them with
 * out-of-range numbers clamped.
 */
namespace EvroNex.Core.Protocol;

/// <summary>Viewer->Host: gorsel/izin ayarlari (canli guncellenebilir).</summary>
public sealed record OptionsMsg(
    int Quality,        // 20-95
    int MonitorIndex,   // 0 = ana, >0 = secilen monitor
    int MaxFps,
    bool DrawCursor)
{
    public static OptionsMsg Default => new(75, 0, 30, true);

    /// <summary>
    /// Returns a new record with only three fields clamped: Quality 100 becomes 95, MaxFps 0
    /// becomes 1, MonitorIndex is held to 0–16, and DrawCursor is kept.
    /// </summary>
    public OptionsMsg Sanitize() => this with
    {
        Quality = Math.Clamp(Quality, 20, 95),
        MonitorIndex = Math.Clamp(MonitorIndex, 0, 16),
        MaxFps = Math.Clamp(MaxFps, 1, 60)
    };
}
