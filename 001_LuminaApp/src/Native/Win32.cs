using System.Runtime.InteropServices;

namespace Lumina.App.Native;

/// <summary>
/// The Win32 surface the native app needs: borderless always-on-top windows that never steal
/// focus, screen-area queries for positioning, global keyboard/mouse hooks, layered-window
/// alpha (so menus can fade), and a single-instance mutex. Kept in one place so WPF stays
/// a UI concern.
/// </summary>
public static class Win32
{
    [DllImport("user32.dll")] public static extern bool ReleaseCapture();
    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HTCAPTION = 2;
    public const int MA_NOACTIVATE = 3;

    public delegate nint LowLevelProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll")] public static extern int GetWindowLong(nint h, int idx);
    [DllImport("user32.dll")] public static extern int SetWindowLong(nint h, int idx, int val);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern nint SetWindowsHookEx(int idHook, LowLevelProc proc, nint hMod, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hhk, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
    [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint CreateMutex(nint attr, bool owner, string name);

    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    public const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    public const int WM_LBUTTONUP = 0x202;
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_LAYERED = 0x00080000;
    public const uint LWA_ALPHA = 0x2;
    /// <summary>
    /// -1 is the special handle meaning place the window above all non-topmost windows.
    /// </summary>
    public static readonly nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;

    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(nint h, ref MONITORINFO info);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFO { public uint cbSize; public RECT rcMonitor, rcWork; public uint flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }
    const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>Work area (excludes taskbar) of the monitor containing the given screen point.</summary>
    public static RECT MonitorWorkArea(int x, int y)
    {
        // Nearest-monitor lookup always returns a monitor, even for a point off every screen.
        var h = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
        var mi = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
        // The result is not checked; on failure rcWork stays zero.
        GetMonitorInfo(h, ref mi);
        return mi.rcWork;
    }

    /// <summary>Make a window tool-windowed (no taskbar/alt-tab) and no-activate so it floats without stealing focus.</summary>
    public static void MakeNoActivateTopmost(nint hwnd)
    {
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        // OR-ing onto the existing extended style keeps bits WPF already set.
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        // Zero position and size are ignored under NOMOVE and NOSIZE; only the z-order changes,
        // without activating.
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Set per-window opacity (0–255) via LWA_ALPHA.</summary>
    public static void SetAlpha(nint hwnd, byte alpha)
    {
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_LAYERED);
        SetLayeredWindowAttributes(hwnd, 0, alpha, LWA_ALPHA);
    }

    /// <summary>
    /// Coordinates are device pixels; handle 0 as insert-after puts the window at the top of its
    /// band, and SWP_NOZORDER is not passed.
    /// </summary>
    public static void MoveWindowPhys(nint hwnd, int x, int y) =>
        SetWindowPos(hwnd, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
}
