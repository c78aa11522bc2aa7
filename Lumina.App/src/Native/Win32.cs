/*
 * Wraps user32 and kernel32 through P/Invoke: raw declarations and constants sit beside small
 * helpers that fill the native structs, make one call and, where a call can fail, often return "",
 * null or 0 instead of throwing. Structs use sequential or explicit layout to mirror their native
 * counterparts, and those with a cbSize field get it from Marshal.SizeOf before the call.
 * Synthetic keyboard input flows one way: Key builds a tagged INPUT, Tap adds a down/up pair,
 * SendEdit, SendChord and SendLeft compose a list, and Send submits it in a single SendInput call.
 */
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
    /// <summary>
    /// ReleaseCapture, WM_NCLBUTTONDOWN and HTCAPTION are the parts of the usual drag idiom: with
    /// capture released, a WM_NCLBUTTONDOWN carrying HTCAPTION makes Windows handle a client-area
    /// press as a press on the title bar.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool ReleaseCapture();
    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HTCAPTION = 2;
    public const int MA_NOACTIVATE = 3;

    /// <summary>
    /// Callback shape for both low-level hooks; the delegate given to SetWindowsHookEx must stay
    /// referenced while the hook is installed, because native code keeps only a function pointer
    /// the garbage collector cannot see.
    /// </summary>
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
    [DllImport("user32.dll")] public static extern bool DestroyIcon(nint hIcon);
    /// <summary>
    /// SetLastError lets a caller read Marshal.GetLastWin32Error after CreateMutex, which is how an
    /// already existing named mutex is told apart from a new one.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint CreateMutex(nint attr, bool owner, string name);

    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    /// <summary>
    /// Both plain and SYS variants are needed because a key pressed while Alt is held arrives as
    /// WM_SYSKEYDOWN/WM_SYSKEYUP instead of WM_KEYDOWN/WM_KEYUP.
    /// </summary>
    public const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    public const int WM_LBUTTONUP = 0x202;
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_LAYERED = 0x00080000;
    public const uint LWA_ALPHA = 0x2;
    public static readonly nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;

    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        /// <summary>
        /// dwExtraInfo carries whatever the sender put in its INPUT, so keys injected by this class
        /// arrive here with OwnInput.
        /// </summary>
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(nint h, ref MONITORINFO info);
    /// <summary>
    /// The 32-character inline device name is part of the native size, so it must stay for
    /// Marshal.SizeOf to give the cbSize GetMonitorInfo expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFO { public uint cbSize; public RECT rcMonitor, rcWork; public uint flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }
    /// <summary>
    /// A point on no monitor maps to the nearest one, so any coordinate yields a monitor handle.
    /// </summary>
    const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>Work area (excludes taskbar) of the monitor containing the given screen point.</summary>
    public static RECT MonitorWorkArea(int x, int y)
    {
        var h = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
        var mi = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(h, ref mi);
        return mi.rcWork;
    }

    /// <summary>Make a window tool-windowed (no taskbar/alt-tab) and no-activate so it floats without stealing focus.</summary>
    public static void MakeNoActivateTopmost(nint hwnd)
    {
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        // The new bits are ORed into the current extended style, so existing bits survive; a tool
        // window stays off the taskbar and Alt+Tab, and a no-activate window is not brought
        // forward when clicked.
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        // Only the z-order changes: SWP_NOMOVE and SWP_NOSIZE make the zero position and size
        // ignored, and SWP_NOACTIVATE leaves focus where it was.
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Set per-window opacity (0–255) via LWA_ALPHA.</summary>
    public static void SetAlpha(nint hwnd, byte alpha)
    {
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        // SetLayeredWindowAttributes works only on a window that already has WS_EX_LAYERED, so the
        // style is added first.
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_LAYERED);
        // With LWA_ALPHA alone the colour key is ignored; 0 is fully transparent and 255 opaque,
        // so 128 draws at about half opacity.
        SetLayeredWindowAttributes(hwnd, 0, alpha, LWA_ALPHA);
    }

    /// <summary>
    /// Coordinates are screen pixels, not WPF device-independent units; SWP_NOSIZE keeps the
    /// current size, so the zero width and height are ignored.
    /// </summary>
    public static void MoveWindowPhys(nint hwnd, int x, int y) =>
        SetWindowPos(hwnd, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);

    // ----- windows, processes, caret, input state -----

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, System.Text.StringBuilder sb, int max);
    [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
    [DllImport("user32.dll")] static extern bool ClientToScreen(nint h, ref POINT pt);
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(nint h, uint flags, System.Text.StringBuilder sb, ref uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] public static extern nint WindowFromPoint(POINT pt);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")] public static extern short GetKeyState(int vk);
    [DllImport("user32.dll")] static extern nint GetKeyboardLayout(uint thread);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, System.Text.StringBuilder sb, int size, uint flags, nint layout);
    [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, INPUT[] inputs, int size);

    public const uint GA_ROOT = 2;
    public const uint LLKHF_INJECTED = 0x10;

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData, flags, time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// rcCaret is relative to hwndCaret's client area, which is why CaretRectWin32 converts each
    /// corner.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct GUITHREADINFO { public uint cbSize, flags; public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; public RECT rcCaret; }
    [StructLayout(LayoutKind.Sequential)] struct LASTINPUTINFO { public uint cbSize, dwTime; }
    [StructLayout(LayoutKind.Sequential)] struct INPUT { public uint type; public INPUTUNION u; }
    /// <summary>
    /// Explicit offsets overlay the mouse and keyboard records as the native union does; the mouse
    /// record is the larger, so it fixes the INPUT size passed to SendInput, which fails on a
    /// mismatched size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    [StructLayout(LayoutKind.Sequential)] struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    public static uint PidOf(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid;
    }

    /// <summary>The process's file name, e.g. "chrome.exe"; "" when it can't be read.</summary>
    public static string ExeName(uint pid)
    {
        var h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
        if (h == 0) return "";
        try
        {
            var sb = new System.Text.StringBuilder(1024);
            // size goes in as the buffer capacity in characters and comes back as the length
            // written.
            uint size = (uint)sb.Capacity;
            // Only the file part of the full image path is kept, so a path ending in
            // \Tools\editor.exe gives editor.exe.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? Path.GetFileName(sb.ToString()) : "";
        }
        finally { CloseHandle(h); }
    }

    public static string WindowTitle(nint hwnd)
    {
        var sb = new System.Text.StringBuilder(512);
        // nMaxCount includes the terminating null, so titles longer than 511 characters come back
        // cut short.
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static (int X, int Y) CursorPos()
    {
        GetCursorPos(out var p);
        return (p.X, p.Y);
    }

    /// <summary>The Win32 caret of a GUI thread (0: the foreground one) in screen pixels; null when it has none.</summary>
    public static RECT? CaretRectWin32(uint thread = 0)
    {
        var info = new GUITHREADINFO { cbSize = (uint)Marshal.SizeOf<GUITHREADINFO>() };
        // Both a failed call and a thread with no caret window give null.
        if (!GetGUIThreadInfo(thread, ref info) || info.hwndCaret == 0) return null;
        var tl = new POINT { X = info.rcCaret.Left, Y = info.rcCaret.Top };
        var br = new POINT { X = info.rcCaret.Right, Y = info.rcCaret.Bottom };
        // A 2×18 caret at client (100, 40) in a window whose client origin is at screen (500, 300)
        // becomes Left 600, Top 340, Right 602, Bottom 358.
        ClientToScreen(info.hwndCaret, ref tl);
        ClientToScreen(info.hwndCaret, ref br);
        return new RECT { Left = tl.X, Top = tl.Y, Right = br.X, Bottom = br.Y };
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down right now; the low bit is ignored.
    /// </summary>
    public static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>Milliseconds since the last input anywhere.</summary>
    public static uint IdleMs()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // Both tick counts are unsigned 32-bit, so the subtraction stays correct when the counter
        // wraps about every 49.7 days; a failed call gives 0.
        return GetLastInputInfo(ref info) ? (uint)Environment.TickCount - info.dwTime : 0;
    }

    /// <summary>The character a key gives under the foreground window's layout, or null.</summary>
    public static string? KeyText(uint vk, uint scan, bool shift, bool altGr)
    {
        // The key state starts all zero, so only the modifiers passed in and Caps Lock take part;
        // the real state of every other key is ignored.
        var state = new byte[256];
        // 0x80 marks a key as down: 0x10 is Shift, and AltGr is given as Ctrl (0x11) plus Alt
        // (0x12), which is how Windows layouts see it.
        if (shift) state[0x10] = 0x80;
        if (altGr) state[0x11] = state[0x12] = 0x80;
        // Caps Lock (0x14) is copied as its toggle bit only, the low bit of GetKeyState.
        state[0x14] = (byte)(GetKeyState(0x14) & 1);
        // The layout comes from the foreground window's thread, so the character matches that
        // app's input language rather than this process's.
        var layout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), out _));
        var sb = new System.Text.StringBuilder(8);
        // Flag 4 leaves the keyboard state alone, so dead keys still work in the app.
        int n = ToUnicodeEx(vk, scan, state, sb, sb.Capacity, 4, layout);
        // ToUnicodeEx returns the count of characters written, a negative value for a dead key and
        // 0 for a key with no character, so dead keys and silent keys both give null.
        return n > 0 ? sb.ToString(0, n) : null;
    }

    /// <summary>Marks input Lumina sends itself, so its own hook lets it pass.</summary>
    public static readonly nint OwnInput = 0x4C554D;

    /// <summary>
    /// Type 1 is keyboard input; every key built here carries OwnInput in dwExtraInfo, which a
    /// low-level keyboard hook reads from KBDLLHOOKSTRUCT.
    /// </summary>
    private static INPUT Key(ushort vk, ushort scan, uint flags) =>
        new() { type = 1, u = new INPUTUNION { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags, dwExtraInfo = OwnInput } } };

    private static void Send(List<INPUT> inputs)
    {
        // An empty list makes no call; otherwise all events go in one SendInput, which inserts
        // them as an unbroken sequence so real input cannot land between them.
        if (inputs.Count > 0) SendInput((uint)inputs.Count, [.. inputs], Marshal.SizeOf<INPUT>());
    }

    private static void Tap(List<INPUT> list, ushort vk, uint flags = 0)
    {
        list.Add(Key(vk, 0, flags));
        // Flag 2 is the key-up bit, so each tap is a press then a release with the same other
        // flags.
        list.Add(Key(vk, 0, flags | 2));
    }

    /// <summary>Erases <paramref name="backspaces"/> characters, then types text and trailing (\n as Enter).</summary>
    public static void SendEdit(int backspaces, string text, string trailing)
    {
        var list = new List<INPUT>();
        for (int i = 0; i < backspaces; i++) Tap(list, 0x08);
        foreach (var c in text + trailing)
        {
            // Skipping \r makes a \r\n line break send one Enter instead of two.
            if (c == '\r') continue;
            if (c == '\n') { Tap(list, 0x0D); continue; }
            // Each UTF-16 unit is sent as its own press and release, so a character outside the
            // basic plane goes as two surrogate units; backspaces 2, text "hi" and trailing "\n"
            // give 4 + 4 + 2 = 10 events.
            list.Add(Key(0, c, 4));     // KEYEVENTF_UNICODE
            list.Add(Key(0, c, 4 | 2));
        }
        Send(list);
    }

    /// <summary>A modifier held around one key, e.g. Ctrl+C.</summary>
    public static void SendChord(int modVk, int keyVk)
    {
        // Order is modifier down, key down, key up, modifier up, so Ctrl+C (0x11, 0x43) becomes
        // four events.
        var list = new List<INPUT> { Key((ushort)modVk, 0, 0) };
        Tap(list, (ushort)keyVk);
        list.Add(Key((ushort)modVk, 0, 2));
        Send(list);
    }

    /// <summary>Left arrow <paramref name="n"/> times, with Shift held to select.</summary>
    public static void SendLeft(int n, bool select = false)
    {
        var list = new List<INPUT>();
        // Shift is pressed once before the arrows and released after them: n = 3 with select gives
        // 1 + 6 + 1 = 8 events, and n of 0 or less sends no arrows.
        if (select) list.Add(Key(0x10, 0, 0));
        // KEYEVENTF_EXTENDEDKEY: the arrow key, which Shift selects with, not the keypad's 4.
        for (int i = 0; i < n; i++) Tap(list, 0x25, 1);
        if (select) list.Add(Key(0x10, 0, 2));
        Send(list);
    }
}
