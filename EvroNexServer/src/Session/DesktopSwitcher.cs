using EvroNex.Server.Native;

namespace EvroNex.Server.Session;

/// <summary>
/// Görünen etkin masaüstünü (Default, Winlogon, Screen-saver vb.) takip edip
/// çağıran iş parçacığını ona bağlar; böylece giriş ekranı gibi masaüstleri
/// de yakalanabilir.
///
/// Çağrı: yakalama iş parçacığının her turunda <see cref="Sync"/>.
/// </summary>
internal static class DesktopSwitcher
{
    /// <summary>
    /// The state is per thread. Release must run on the same thread that called Sync.
    /// </summary>
    [ThreadStatic] private static nint _current;
    [ThreadStatic] private static string? _currentName;

    /// <summary>
    /// Etkin masaüstü değiştiyse çağıran iş parçacığını ona bağlar.
    /// True: masaüstü değişti VE önceden bağlı bir masaüstü vardı — çağıran
    /// önbelleğe alınmış ekranı geçersiz saymalıdır. İlk bağlanmada false.
    /// </summary>
    public static bool Sync()
    {
        nint desktop = Win32.OpenInputDesktop(0, false, 0x01FF);
        if (desktop == nint.Zero)
        {
            return false; // bu iş parçacığı giriş masaüstü erişimine sahip değil
        }
        string name = GetName(desktop);
        // Compared by name, because each OpenInputDesktop call returns a new handle even for the
        // same desktop.
        if (_currentName != null && name == _currentName)
        {
            Win32.CloseDesktop(desktop);
            return false;
        }
        if (!Win32.SetThreadDesktop(desktop))
        {
            Win32.CloseDesktop(desktop);
            return false; // daha sonra, bir sonraki turda yeniden dener
        }
        // The old handle is closed only after SetThreadDesktop succeeds, so a failed switch leaves
        // the thread on its previous desktop.
        if (_current != nint.Zero)
        {
            Win32.CloseDesktop(_current);
        }
        // On the very first bind there is no cached screen to invalidate, so this returns false.
        bool handoff = _currentName != null;
        _current = desktop;
        _currentName = name;
        return handoff;
    }

    /// <summary>Çağıran iş parçacığının masaüstü tutamacını serbest bırakır.</summary>
    public static void Release()
    {
        if (_current != nint.Zero)
        {
            Win32.CloseDesktop(_current);
            _current = nint.Zero;
        }
        _currentName = null;
    }

    private static string GetName(nint desktop)
    {
        char[] chars = new char[128];
        // The buffer size is passed in bytes: 128 chars × 2 = 256.
        return Win32.GetUserObjectInformation(desktop, Win32.UOI_NAME, chars, chars.Length * sizeof(char), out _)
            ? new string(chars).TrimEnd('\0')
            : "";
    }
}
