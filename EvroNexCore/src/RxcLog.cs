/*
 * Appends timestamped, level-tagged lines to a per-day text file in the folder set by Init; before
 * Init, writes are dropped, and any failure is swallowed.
 */
namespace EvroNex.Core;

/// <summary>
/// Günlük: klasörde her gün için bir düz metin dosyası. Hiçbir zaman hata fırlatmaz
/// (ajan yazma izni olmadan çalışabilir).
/// </summary>
public static class RxcLog
{
    private static readonly Lock _lock = new();
    private static string? _dir;
    private static string _name = "rxc";

    public static void Init(string dir, string name)
    {
        // A failed create is ignored; later writes then fail quietly in Write.
        try { Directory.CreateDirectory(dir); } catch { }
        _dir = dir;
        _name = name;
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        if (_dir == null) return;
        // One timestamp feeds both the file name and the line, so they agree across midnight.
        var now = DateTime.Now;
        try
        {
            lock (_lock)
                File.AppendAllText(Path.Combine(_dir, $"{_name}-{now:yyyyMMdd}.log"),
                    $"{now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
