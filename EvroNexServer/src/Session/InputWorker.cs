using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Principal;
using EvroNex.Core;
using EvroNex.Core.Protocol;
using static EvroNex.Server.Native.Win32;

namespace EvroNex.Server.Session;

/// <summary>Girdi olaylarını tek iş parçacığında, kuyruktaki sırayla SendInput'a verir.</summary>
internal sealed class InputWorker : IDisposable
{
    /// <summary>
    /// SendSAS gets its user flag set whenever the process is not running as SYSTEM. A failed
    /// identity lookup also counts as not SYSTEM.
    /// </summary>
    private static readonly bool SasAsUser = !IsSystem();

    private static bool IsSystem()
    {
        try { using var id = WindowsIdentity.GetCurrent(); return id.IsSystem; }
        catch { return false; }
    }

    /// <summary>
    /// The queue holds at most 1024 items. TryAdd without a timeout returns false when it is full,
    /// so extra events are dropped and the posting thread never blocks.
    /// </summary>
    private readonly BlockingCollection<Item> _queue = new(new ConcurrentQueue<Item>(), 1024);
    private readonly CancellationToken _ct;
    private readonly Func<Rectangle> _bounds;
    private readonly Thread _thread;

    /// <summary>
    /// Pressed keys and buttons are tracked so ReleaseAll can lift anything still held when the
    /// loop ends.
    /// </summary>
    private readonly HashSet<(ushort Vk, ushort Scan, bool Ext)> _keysDown = new();
    private readonly HashSet<MouseAction> _buttonsDown = new();

    public InputWorker(Func<Rectangle> bounds, CancellationToken ct)
    {
        _bounds = bounds;
        _ct = ct;
        _thread = new Thread(Run) { IsBackground = true, Name = "RXC Input" };
        _thread.Start();
    }

    public void Post(MouseInput m) => TryPost(new(Kind.Mouse, Mouse: m));
    public void Post(KeyInput k) => TryPost(new(Kind.Key, Key: k));
    public void PostSas() => TryPost(new(Kind.Sas));

    /// <summary>
    /// Posting after CompleteAdding or Dispose is silently ignored.
    /// </summary>
    private void TryPost(Item item) { try { _queue.TryAdd(item); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } }

    private void Run()
    {
        long lastSync = 0;
        try
        {
            DesktopSwitcher.Sync();
            // After CompleteAdding, the remaining queued items are still replayed before the loop
            // ends.
            foreach (var item in _queue.GetConsumingEnumerable(_ct))
            {
                long now = Environment.TickCount64;
                // DesktopSwitcher.Sync runs once before the first item, then at most once every
                // 250 ms.
                if (now - lastSync > 250) { DesktopSwitcher.Sync(); lastSync = now; }

                if (item.Kind == Kind.Sas)
                {
                    try { SendSAS(SasAsUser); }
                    catch (Exception e) { RxcLog.Warn($"Ctrl+Alt+Del gönderilemedi (SendSAS): {e.Message}"); }
                    continue;
                }

                var input = item.Kind == Kind.Key ? BuildKey(item.Key) : BuildMouse(item.Mouse);
                // A return of 0 means no event was inserted. The desktop is resynced and the event
                // is retried once, and a second failure is ignored.
                if (input != null && SendInput(1, [input.Value], InputSize) == 0)
                {
                    DesktopSwitcher.Sync();
                    lastSync = now;
                    SendInput(1, [input.Value], InputSize);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // This runs on cancellation and on normal completion, so held keys and buttons are
            // released before the desktop is released.
            ReleaseAll();
            DesktopSwitcher.Release();
        }
    }

    private INPUT? BuildMouse(MouseInput m)
    {
        var b = _bounds();
        if (b.Width <= 0 || b.Height <= 0) return null;

        // Coordinates are relative to the monitor and clamped into it. With X=1920 and Width=1920,
        // an m.X of 5000 becomes 3839.
        var ax = b.X + Math.Clamp(m.X, 0, b.Width - 1);
        var ay = b.Y + Math.Clamp(m.Y, 0, b.Height - 1);

        int vl = GetSystemMetrics(SM_XVIRTUALSCREEN), vt = GetSystemMetrics(SM_YVIRTUALSCREEN);
        // The minimum of 2 keeps the (vw - 1) divisor above zero.
        int vw = Math.Max(2, GetSystemMetrics(SM_CXVIRTUALSCREEN)), vh = Math.Max(2, GetSystemMetrics(SM_CYVIRTUALSCREEN));

        // MOVE is always set, so clicks and wheel events first place the pointer at the given
        // position.
        uint flags = MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK | MOUSEEVENTF_MOVE;
        uint data = 0;

        switch (m.Action)
        {
            case MouseAction.Move: break;
            case MouseAction.LeftDown: flags |= MOUSEEVENTF_LEFTDOWN; break;
            case MouseAction.LeftUp: flags |= MOUSEEVENTF_LEFTUP; break;
            case MouseAction.RightDown: flags |= MOUSEEVENTF_RIGHTDOWN; break;
            case MouseAction.RightUp: flags |= MOUSEEVENTF_RIGHTUP; break;
            case MouseAction.MiddleDown: flags |= MOUSEEVENTF_MIDDLEDOWN; break;
            case MouseAction.MiddleUp: flags |= MOUSEEVENTF_MIDDLEUP; break;
            // Casting a negative delta keeps its bit pattern, so -120 becomes 0xFFFFFF88 and is
            // read back as signed.
            case MouseAction.Wheel: flags |= MOUSEEVENTF_WHEEL; data = (uint)m.Data; break;
            case MouseAction.HWheel: flags |= MOUSEEVENTF_HWHEEL; data = (uint)m.Data; break;
            // Yan düğmeler Data: 1 = X1, 2 = X2
            case MouseAction.XDown: flags |= MOUSEEVENTF_XDOWN; data = m.Data == 2 ? XBUTTON2 : XBUTTON1; break;
            case MouseAction.XUp: flags |= MOUSEEVENTF_XUP; data = m.Data == 2 ? XBUTTON2 : XBUTTON1; break;
            // Unknown actions produce no input and are not tracked.
            default: return null;
        }

        TrackButton(m.Action);
        return new INPUT
        {
            type = INPUT_MOUSE,
            U = new InputUnion
            {
                mi = new MOUSEINPUT
                {
                    dx = (int)Math.Round((ax - vl) * 65535.0 / (vw - 1)),
                    dy = (int)Math.Round((ay - vt) * 65535.0 / (vh - 1)),
                    mouseData = data,
                    dwFlags = flags
                }
            }
        };
    }

    private void TrackButton(MouseAction a)
    {
        switch (a)
        {
            // The matching Up action is stored, which ReleaseAll later sends. X buttons are not
            // tracked.
            case MouseAction.LeftDown: _buttonsDown.Add(MouseAction.LeftUp); break;
            case MouseAction.RightDown: _buttonsDown.Add(MouseAction.RightUp); break;
            case MouseAction.MiddleDown: _buttonsDown.Add(MouseAction.MiddleUp); break;
            case MouseAction.LeftUp: case MouseAction.RightUp: case MouseAction.MiddleUp: _buttonsDown.Remove(a); break;
        }
    }

    private INPUT? BuildKey(KeyInput k)
    {
        bool up = (k.Flags & KeyFlags.Up) != 0, ext = (k.Flags & KeyFlags.Extended) != 0;
        // An event with both codes zero is neither sent nor tracked.
        if (k.ScanCode == 0 && k.VirtualKey == 0) return null;

        var key = (k.VirtualKey, k.ScanCode, ext);
        // The key identity includes vk, scan code and extended flag, so an Up with a different
        // combination leaves the entry in place.
        if (up) _keysDown.Remove(key); else _keysDown.Add(key);
        return MakeKey(k.VirtualKey, k.ScanCode, ext, up);
    }

    private static INPUT MakeKey(ushort vk, ushort scan, bool ext, bool up)
    {
        uint flags = 0;
        if (up) flags |= KEYEVENTF_KEYUP;
        if (ext) flags |= KEYEVENTF_EXTENDEDKEY;

        KEYBDINPUT ki = default;
        // When a scan code is present, the virtual key is left at zero and only the scan code is
        // sent.
        if (scan != 0) { flags |= KEYEVENTF_SCANCODE; ki.wScan = scan; }
        else ki.wVk = vk;

        ki.dwFlags = flags;
        return new INPUT { type = INPUT_KEYBOARD, U = new InputUnion { ki = ki } };
    }

    /// <summary>Bağlantı kesilirken basık kalmış olabilecek her şeyi bırakıyoruz.</summary>
    private void ReleaseAll()
    {
        try
        {
            foreach (var (vk, scan, ext) in _keysDown)
                SendInput(1, [MakeKey(vk, scan, ext, up: true)], InputSize);
            _keysDown.Clear();

            foreach (var a in _buttonsDown)
            {
                uint f = a switch { MouseAction.LeftUp => MOUSEEVENTF_LEFTUP, MouseAction.RightUp => MOUSEEVENTF_RIGHTUP, _ => MOUSEEVENTF_MIDDLEUP };
                // Without ABSOLUTE or MOVE, the release leaves the pointer where it is.
                var input = new INPUT { type = INPUT_MOUSE, U = new InputUnion { mi = new MOUSEINPUT { dwFlags = f } } };
                SendInput(1, [input], InputSize);
            }
            _buttonsDown.Clear();
        }
        catch { }
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        // The wait is capped at 2 s so Dispose cannot hang on a stuck SendInput. A thread still
        // running after that keeps using the queue, so it is disposed only once the thread ended.
        if (_thread.Join(2000)) _queue.Dispose();
    }

    enum Kind : byte { Mouse, Key, Sas }
    private static readonly int InputSize = Marshal.SizeOf<INPUT>();
    readonly record struct Item(Kind Kind, MouseInput Mouse = default, KeyInput Key = default);
}
