using System.Runtime.InteropServices;
using Lumina.App.Native;
using Lumina.App.Ui;
using Lumina.Core;

namespace Lumina.App.Engine;

/// <summary>
/// The global keyboard and mouse hooks. Installed on the UI thread, whose dispatcher pumps their
/// messages, so the tracker is only ever used from that thread. The hook callbacks stay thin:
/// what a key does is the tracker's plain code; edits are sent at once, and events go out
/// through <c>post</c>, after the hook has returned.
/// </summary>
public sealed class KeyboardEngine
{
    public const int Ctrl = 1, Alt = 2, Shift = 4, Win = 8;

    private readonly Settings s;
    private readonly Tracker tracker;
    private readonly ContextTracker ctx;
    private readonly UiaWorker uia;
    private readonly Action<Action> post;
    // Kept in fields so the garbage collector never takes the delegates Windows calls.
    private readonly Win32.LowLevelProc kbProc, mouseProc;
    private nint kbHook, mouseHook, lastHwnd;
    private readonly List<string> log = [];
    private bool voiceDown;
    private (int Mods, int Vk) accept, next, prev, dismiss, grammar, rewrite, summarize, pause, voice;
    private int pickMods = -1;

    public event Action<View?>? ViewChanged;
    public event Action<string, Dictionary<string, object?>>? Event;
    public event Action<string>? Hotkey;
    public event Action<int, int>? Clicked;
    public event Action? WindowChanged;
    public event Action<string>? Voice;

    /// <summary>While set, only the pause hotkey works.</summary>
    public bool Paused { get; set; }
    /// <summary>Signed out: the engine does nothing.</summary>
    public bool Locked { get; set; }
    public bool Running { get; private set; }
    public bool HookOk => kbHook != 0 && mouseHook != 0;
    public DateTime LastEvent { get; private set; } = DateTime.UtcNow;

    public IEnumerable<string> Log
    {
        get { lock (log) return [.. log]; }
    }

    public KeyboardEngine(Settings s, Tracker t, ContextTracker ctx, UiaWorker uia, Action<Action> post)
    {
        this.s = s;
        tracker = t;
        this.ctx = ctx;
        this.uia = uia;
        this.post = post;
        kbProc = KeyboardProc;
        mouseProc = MouseProc;
    }

    private void Note(string line)
    {
        lock (log)
        {
            log.Add($"{DateTime.Now:HH:mm:ss} {line}");
            if (log.Count > 50) log.RemoveAt(0);
        }
    }

    public void Start()
    {
        if (Running) return;
        var mod = Win32.GetModuleHandle(null);
        kbHook = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, kbProc, mod, 0);
        mouseHook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, mouseProc, mod, 0);
        Running = true;
        LastEvent = DateTime.UtcNow;
        Note(HookOk ? "hooks installed" : $"hook failed (error {Marshal.GetLastWin32Error()})");
    }

    public void Stop()
    {
        if (!Running) return;
        if (kbHook != 0) Win32.UnhookWindowsHookEx(kbHook);
        if (mouseHook != 0) Win32.UnhookWindowsHookEx(mouseHook);
        kbHook = mouseHook = 0;
        Running = false;
        Note("hooks removed");
    }

    /// <summary>Windows drops a hook that answered too slowly; this puts it back.</summary>
    public void Restart()
    {
        Stop();
        Start();
        Note("restarted");
    }

    public void ReloadHotkeys()
    {
        accept = ParseHotkey(s.AcceptKey);
        next = ParseHotkey(s.NextChoiceKey);
        prev = ParseHotkey(s.PrevChoiceKey);
        dismiss = ParseHotkey(s.DismissKey);
        grammar = ParseHotkey(s.GrammarHotkey);
        rewrite = ParseHotkey(s.RewriteHotkey);
        summarize = ParseHotkey(s.SummarizeHotkey);
        pause = ParseHotkey(s.PauseHotkey);
        voice = ParseHotkey(s.VoiceKey);
        pickMods = string.IsNullOrEmpty(s.PickModifier) ? -1 : ParseHotkey(s.PickModifier + "+1").Mods;
    }

    private static readonly Dictionary<string, int> Vks = new()
    {
        ["space"] = 0x20, ["enter"] = 0x0D, ["esc"] = 0x1B, ["tab"] = 0x09, ["backspace"] = 0x08,
        ["up"] = 0x26, ["down"] = 0x28, ["left"] = 0x25, ["right"] = 0x27, ["home"] = 0x24, ["end"] = 0x23,
        ["pageup"] = 0x21, ["pagedown"] = 0x22, ["delete"] = 0x2E, ["insert"] = 0x2D,
        ["`"] = 0xC0, ["-"] = 0xBD, ["="] = 0xBB, ["["] = 0xDB, ["]"] = 0xDD, ["\\"] = 0xDC,
        [";"] = 0xBA, ["'"] = 0xDE, [","] = 0xBC, ["."] = 0xBE, ["/"] = 0xBF,
    };

    /// <summary>"ctrl+alt+g" → (modifier bits, virtual key). Vk 0: not a usable shortcut.</summary>
    public static (int Mods, int Vk) ParseHotkey(string spec)
    {
        var parts = KeySpec.Parts(spec);
        int mods = (parts.Contains("ctrl") ? Ctrl : 0) | (parts.Contains("alt") ? Alt : 0)
                 | (parts.Contains("shift") ? Shift : 0) | (parts.Contains("win") ? Win : 0);
        var key = parts.LastOrDefault(p => p is not ("ctrl" or "alt" or "shift" or "win"));
        int vk = key switch
        {
            null => 0,
            { Length: 1 } when key[0] is >= 'a' and <= 'z' => 'A' + key[0] - 'a',
            { Length: 1 } when key[0] is >= '0' and <= '9' => key[0],
            ['f', .. var n] when int.TryParse(n, out var f) && f is >= 1 and <= 24 => 0x70 + f - 1,
            _ => Vks.GetValueOrDefault(key),
        };
        return (vk == 0 ? 0 : mods, vk);
    }

    private static int Mods() =>
        (Win32.KeyDown(0x11) ? Ctrl : 0) | (Win32.KeyDown(0x12) ? Alt : 0) | (Win32.KeyDown(0x10) ? Shift : 0)
        | (Win32.KeyDown(0x5B) || Win32.KeyDown(0x5C) ? Win : 0);

    private static int ModBit(int vk) => vk switch
    {
        0x11 or 0xA2 or 0xA3 => Ctrl,
        0x12 or 0xA4 or 0xA5 => Alt,
        0x10 or 0xA0 or 0xA1 => Shift,
        0x5B or 0x5C => Win,
        _ => 0,
    };

    private static bool IsModifier(int vk) => vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5 or 0x5B or 0x5C or 0x14;

    private nint KeyboardProc(int code, nint wParam, nint lParam)
    {
        LastEvent = DateTime.UtcNow;
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<Win32.KBDLLHOOKSTRUCT>(lParam);
            bool down = wParam is Win32.WM_KEYDOWN or Win32.WM_SYSKEYDOWN;
            // Input Lumina sent itself comes back through the hook and passes untouched.
            if (k.dwExtraInfo != Win32.OwnInput && OnKey((int)k.vkCode, k.scanCode, down, Mods()))
                return 1;
        }
        return Win32.CallNextHookEx(kbHook, code, wParam, lParam);
    }

    private nint MouseProc(int code, nint wParam, nint lParam)
    {
        LastEvent = DateTime.UtcNow;
        if (code >= 0 && wParam == Win32.WM_LBUTTONUP && !Locked)
        {
            var m = Marshal.PtrToStructure<Win32.MSLLHOOKSTRUCT>(lParam);
            // Clicks on Lumina's own windows (the pill, the card, the badge) are theirs to handle.
            var root = Win32.GetAncestor(Win32.WindowFromPoint(m.pt), Win32.GA_ROOT);
            if (Win32.PidOf(root) != ctx.OwnPid)
            {
                tracker.Reset();
                uia.ExpireFocus();
                post(() => Clicked?.Invoke(m.pt.X, m.pt.Y));
                EmitView();
            }
        }
        return Win32.CallNextHookEx(mouseHook, code, wParam, lParam);
    }

    /// <summary>One key. True swallows it.</summary>
    private bool OnKey(int vk, uint scan, bool down, int mods)
    {
        if (Locked) return false;
        if (!down)
        {
            // Hold to talk: letting go of the key (or its modifier) stops the recording.
            if (voiceDown && (vk == voice.Vk || (ModBit(vk) & voice.Mods) != 0))
            {
                voiceDown = false;
                post(() => Voice?.Invoke("stop"));
            }
            return false;
        }
        if (voiceDown)
        {
            if (vk == 0x1B)
            {
                voiceDown = false;
                post(() => Voice?.Invoke("cancel"));
            }
            // Auto-repeat of the held key, and Esc, stay with Lumina.
            return vk == 0x1B || vk == voice.Vk;
        }
        if ((mods, vk) == pause) { post(() => Hotkey?.Invoke("pause")); return true; }
        if (Paused) return Untracked();
        if (IsModifier(vk))
        {
            if (vk is 0x10 or 0xA0 or 0xA1) uia.ExpireFocus();
            return false;
        }

        var c = ctx.Get();
        if (c.Hwnd != lastHwnd)
        {
            lastHwnd = c.Hwnd;
            tracker.Reset();
            post(() => WindowChanged?.Invoke());
            EmitView();
        }
        if (!c.Allowed) return Untracked();
        var pw = ctx.PasswordState();
        if (pw == "unknown") uia.RequestFocus();
        if (pw == "yes") return Untracked();

        var combo = (mods, vk);
        foreach (var (key, name) in new[] { (grammar, "grammar"), (rewrite, "rewrite"), (summarize, "summarize") })
            if (combo == key) { post(() => Hotkey?.Invoke(name)); return true; }
        if (combo == voice && s.VoiceTyping)
        {
            voiceDown = true;
            post(() => Voice?.Invoke("start"));
            return true;
        }
        if (!s.Enabled) return Untracked();

        if (tracker.View is { } v)
        {
            if (combo == accept) { Apply(tracker.OnAccept()); return true; }
            if (combo == next || combo == prev) { tracker.Move(combo == next ? 1 : -1); EmitView(); return true; }
            if (combo == dismiss) { tracker.Dismiss(); EmitView(); return true; }
            if (pickMods >= 0 && mods == pickMods && vk is >= '1' and <= '9' && vk - '1' < v.Items.Count)
            {
                tracker.Select(vk - '1');
                Apply(tracker.OnAccept());
                return true;
            }
        }
        return Apply(Type(vk, scan, mods));
    }

    /// <summary>A key that passes without the tracker: it forgets the line, which no longer matches the text.</summary>
    private bool Untracked()
    {
        if (tracker.Line.Length > 0 || tracker.View != null) { tracker.Reset(); EmitView(); }
        return false;
    }

    /// <summary>What a plain key does to the tracker.</summary>
    private SpanEdit? Type(int vk, uint scan, int mods)
    {
        bool altGr = (mods & (Ctrl | Alt)) == (Ctrl | Alt);
        if (vk == 0x08 && (mods & ~Ctrl) == 0) return tracker.Backspace(ctrl: mods == Ctrl);
        if (vk == 0x0D && mods is 0 or Shift) return tracker.Type('\n');
        var text = (mods & ~Shift) == 0 || altGr ? Win32.KeyText((uint)vk, scan, (mods & Shift) != 0, altGr) : null;
        if (text is not { Length: 1 } || char.IsControl(text[0]))
        {
            // Navigation, shortcuts and anything else move the caret or the text out of sight.
            tracker.Reset();
            return null;
        }
        return tracker.Type(text[0]);
    }

    /// <summary>
    /// Sends an edit the tracker made at once, from inside the hook, so it lands before any key
    /// typed after this one; true when there is one (the key is swallowed).
    /// </summary>
    private bool Apply(SpanEdit? edit)
    {
        Exec(edit);
        return edit != null;
    }

    /// <summary>Carries out an edit the tracker already holds, then raises its events and shows the pill.</summary>
    public void Exec(SpanEdit? plan)
    {
        if (plan is { } e && (e.Backspaces > 0 || e.Text.Length > 0 || e.Trailing.Length > 0))
            Win32.SendEdit(e.Backspaces, e.Text, e.Trailing);
        Flush();
    }

    private void Flush()
    {
        foreach (var (kind, data) in tracker.TakeEvents())
            post(() => Event?.Invoke(kind, data));
        EmitView();
    }

    public void EmitView()
    {
        var view = tracker.View;
        post(() => ViewChanged?.Invoke(view));
    }
}
