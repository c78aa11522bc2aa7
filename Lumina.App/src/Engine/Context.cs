using Lumina.App.Native;
using Lumina.Core;

namespace Lumina.App.Engine;

/// <summary>One snapshot of "what is the user doing right now".</summary>
public sealed class Context
{
    /// <summary>Browsers, for the per-site filters.</summary>
    public static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe",
        "vivaldi.exe", "arc.exe", "iexplore.exe", "chromium.exe", "zen.exe",
        "librewolf.exe", "waterfox.exe", "opera_gx.exe",
    };

    public nint Hwnd { get; init; }
    public uint Pid { get; init; }
    public string Exe { get; init; } = "";
    public string Title { get; init; } = "";
    public DateTime Ts { get; init; }
    public bool Allowed { get; set; } = true;
    public string Reason { get; set; } = "";
    public string Url { get; set; } = "";
    public bool IsBrowser => Browsers.Contains(Exe);

    public override string ToString() =>
        $"Context(exe={Exe}, title={Title}, allowed={Allowed}, reason={Reason}, url={Url})";
}

/// <summary>
/// Decides whether Lumina may act right now. Reads only window/app signals,
/// never the keys themselves. The checks: is Lumina's own window in
/// front, is the focused field a password / PIN / TOTP box (via UIA), is
/// the app or site excluded.
/// </summary>
public sealed class ContextTracker
{
    private static readonly TimeSpan PwFresh = TimeSpan.FromSeconds(6);

    private readonly Settings s;
    private readonly UiaWorker uia;

    public ContextTracker(Settings settings, UiaWorker uia)
    {
        s = settings;
        this.uia = uia;
        Cur = new Context();
        OwnPid = (uint)Environment.ProcessId;
        FieldReason = "";
    }

    public Context Cur { get; private set; }
    public uint OwnPid { get; }

    /// <summary>Why the last field check was positive, for the diagnostics line.</summary>
    public string FieldReason { get; private set; }

    /// <summary>
    /// A modal Settings window stealing focus must not pause Lumina mid-recording.
    /// </summary>
    public bool AllowSelf { get; set; }

    /// <summary>The current context, cached for ~350 ms per window handle.</summary>
    public Context Get()
    {
        var hwnd = Win32.GetForegroundWindow();
        var c = Cur;
        // Reuses the snapshot only while the same window stays in front and it is under 350 ms
        // old. Any change of window forces a fresh check.
        if (hwnd == c.Hwnd && DateTime.UtcNow - c.Ts < TimeSpan.FromMilliseconds(350))
            return c;
        return Refresh(hwnd);
    }

    /// <summary>Re-evaluate against the given (or current) foreground window.</summary>
    public Context Refresh(nint hwnd = 0)
    {
        if (hwnd == 0)
            hwnd = Win32.GetForegroundWindow();
        uint pid = hwnd != 0 ? Win32.PidOf(hwnd) : 0;
        string exe = pid != 0 ? Win32.ExeName(pid) : "";
        string title = hwnd != 0 ? Win32.WindowTitle(hwnd) : "";
        var c = new Context { Hwnd = hwnd, Pid = pid, Exe = exe, Title = title, Ts = DateTime.UtcNow };
        string low = title.ToLowerInvariant();

        // Compares app names case-insensitively with or without ".exe", so "chrome" in the list
        // matches "chrome.exe".
        static string Bare(string h) =>
            h.ToLowerInvariant().EndsWith(".exe") ? h[..^4].ToLowerInvariant() : h.ToLowerInvariant();

        // The order matters: own window, then no window, then excluded app, then title keywords,
        // then sites. Only the first match sets Reason.
        if (pid == OwnPid && !AllowSelf)
        {
            c.Allowed = false;
            c.Reason = "Lumina itself";
        }
        else if (hwnd == 0)
        {
            c.Allowed = false;
            c.Reason = "no window";
        }
        else if (s.ExcludedApps.Select(Bare).Contains(Bare(exe)))
        {
            c.Allowed = false;
            c.Reason = $"{exe} is on your excluded apps list";
        }
        else
        {
            bool titleBlocked = false;
            if (s.IgnorePrivateWindows)
            {
                // Empty keywords are skipped, because an empty string would be contained in every
                // title and block everything.
                string? hit = s.TitleKeywords.FirstOrDefault(k => k.Length > 0 && low.Contains(k.ToLowerInvariant()));
                if (hit is not null)
                {
                    c.Allowed = false;
                    c.Reason = $"window title contains \"{hit}\"";
                    titleBlocked = true;
                }
            }
            if (!titleBlocked && s.ExcludedSites.Count > 0 && c.IsBrowser)
            {
                string url = "";
                if (uia is not null && uia.Available)
                {
                    // A cached URL older than 2.5 s still gets used this time while a new lookup
                    // is queued. A window with no cached URL falls back to matching sites against
                    // the title alone.
                    bool have = uia.Urls.TryGetValue(hwnd, out var u);
                    if (!have || DateTime.UtcNow - u.Ts > TimeSpan.FromSeconds(2.5))
                        uia.RequestUrl(hwnd);
                    if (have) url = u.Url;
                }
                c.Url = url;
                // The URL and the title are searched together, so a site also matches when only
                // the tab title names it.
                string hay = (url + " " + low).ToLowerInvariant();
                string? hit = s.ExcludedSites.FirstOrDefault(site =>
                    site.Length > 0 && hay.Contains(site.ToLowerInvariant()));
                if (hit is not null)
                {
                    c.Allowed = false;
                    c.Reason = $"site {hit} is blocked";
                }
            }
        }

        Cur = c;
        return c;
    }

    /// <summary>"yes" | "no" | "unknown" — whether the focused field is sensitive.</summary>
    public string PasswordState()
    {
        // Without UI Automation nothing is known about the field.
        if (uia is null || !uia.Available)
            return "unknown";
        var focus = uia.Focus;
        var age = DateTime.UtcNow - focus.Ts;
        // A sensitive or short field result stays in force for up to 60 s after the focus reading.
        // Past the 6 s freshness window an ordinary field becomes "unknown" rather than "no".
        if (s.IgnorePasswordFields && focus.Sensitive.Length > 0 && age < TimeSpan.FromSeconds(60))
        {
            FieldReason = focus.Sensitive;
            return "yes";
        }
        if (s.SkipShortFields && focus.ShortField && age < TimeSpan.FromSeconds(60))
        {
            FieldReason = "search / address / recipient field";
            return "yes";
        }
        FieldReason = "";
        return age < PwFresh ? "no" : "unknown";
    }
}
