/*
 * Answers questions about the focused UI Automation element, its text caret and a window's
 * address-bar URL without making callers wait. Callers post jobs with RequestFocus, RequestCaret
 * and RequestUrl, and one MTA worker thread started by Start takes them from the queue in order.
 * The worker runs the automation query and publishes the result into Focus, Caret and CaretTs, or
 * Urls. Focus reads carry a generation counter under the cv lock, so WaitFocus can block until a
 * deadline for a read queued after a given moment. Ready is set once the worker has probed whether
 * automation works.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Win32Rect = Lumina.App.Native.Win32.RECT;

namespace Lumina.App.Native;

/// <summary>Text-focus info that never blocks the caller.
/// UIA runs on ONE background MTA thread fed by a queue: callers get the last cached answer
/// immediately, and a sick app can hang the worker, never the UI or the keyboard hook.</summary>
public sealed partial class UiaWorker
{
    // ---------- worker thread & queue ----------
    private readonly System.Collections.Concurrent.BlockingCollection<(string job, nint hwnd)> q = new();
    /// <summary>
    /// Lock and monitor shared by the request methods, the worker and WaitFocus; PulseAll on it
    /// wakes focus waiters.
    /// </summary>
    private readonly object cv = new();
    private int focusGen;                 // bumped each time a focus result lands
    private int pendingFocus;             // focus reads queued and not finished, at most two
    /// <summary>
    /// True from the moment a caret job is queued until it finishes, so repeated RequestCaret calls
    /// collapse into one job.
    /// </summary>
    private bool pendingCaret;
    private System.Threading.Thread? thread;

    /// <summary>
    /// Set by the worker after its availability probe, whether the probe succeeded or not.
    /// </summary>
    public System.Threading.ManualResetEventSlim Ready { get; } = new();

    public FocusInfo Focus { get; private set; } = new();           // safe to read plainly

    /// <summary>
    /// Last address-bar text per window handle, with the UTC time it was read; an empty string is
    /// stored when no address field is found or reading fails.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentDictionary<nint, (string Url, System.DateTime Ts)> Urls { get; }
        = new();

    /// <summary>
    /// False when touching the automation root failed on the worker; focus jobs then finish with an
    /// empty record.
    /// </summary>
    public bool Available { get; private set; }
    public Win32Rect? Caret { get; private set; }                   // guarded by cv
    public System.DateTime CaretTs { get; private set; }            // guarded by cv

    public void Start()
    {
        thread = new System.Threading.Thread(Run) { Name = "lumina-uia", IsBackground = true };
        // The apartment must be chosen before Start, since it cannot be changed once the thread
        // runs.
        thread.SetApartmentState(System.Threading.ApartmentState.MTA);
        thread.Start();
    }

    /// <summary>Queue an automation read unless one is waiting behind a running one, and return
    /// the focus generation a waiter must reach to see a result newer than this call.</summary>
    public int RequestFocus()
    {
        lock (cv)
        {
            // A single pending read may already be running, taken before this call, so a second
            // one is queued behind it.
            if (pendingFocus < 2)
            {
                pendingFocus++;
                q.Add(("focus", 0));
            }
            // Each finished read raises focusGen by one and lowers pendingFocus by one, so this
            // sum names the last queued read. Example: focusGen 5 and one read pending gives
            // pendingFocus 2 and returns 7; a third call while both are pending queues nothing and
            // also returns 7.
            return focusGen + pendingFocus;
        }
    }

    /// <summary>Block (bounded) until the focus generation has reached gen.</summary>
    public bool WaitFocus(int gen, TimeSpan timeout)
    {
        // The deadline is fixed once, so early wakeups only shorten the remaining wait.
        DateTime deadline = DateTime.UtcNow + timeout;
        lock (cv)
        {
            while (focusGen < gen)
            {
                TimeSpan left = deadline - DateTime.UtcNow;
                // Monitor.Wait releases cv while waiting and returns false on timeout; the final
                // check still reports true if the generation landed at the deadline.
                if (left <= TimeSpan.Zero || !System.Threading.Monitor.Wait(cv, left))
                    return focusGen >= gen;
            }
            return true;
        }
    }

    /// <summary>Invalidate the cache (Shift, clicks) so the next read is forced.</summary>
    public void ExpireFocus() => Focus.Ts = DateTime.MinValue;

    public void RequestCaret()
    {
        lock (cv)
        {
            // Coalesces caret requests: while one is pending, further calls queue nothing.
            if (!pendingCaret)
            {
                pendingCaret = true;
                q.Add(("caret", 0));
            }
        }
    }

    /// <summary>
    /// URL jobs are not coalesced; each call queues one.
    /// </summary>
    public void RequestUrl(nint hwnd) => q.Add(("url", hwnd));

    /// <summary>
    /// Quit ends Run when its turn comes, so jobs queued before it still run and later ones are
    /// never consumed.
    /// </summary>
    public void Shutdown() => q.Add(("quit", 0));

    private void Run()
    {
        // Touching the root element is the availability probe; failure here keeps the worker alive
        // but idle.
        try { _ = AutomationElement.RootElement; Available = true; }
        catch { Available = false; }
        Ready.Set();
        foreach ((string job, nint arg) in q.GetConsumingEnumerable())
        {
            if (job == "quit") return;
            try
            {
                // Without automation, focus jobs still finish with a blank, timestamped record, so
                // waiters wake and the pending count drops.
                if (!Available) { if (job == "focus") FinishFocus(new FocusInfo { Ts = DateTime.UtcNow }); continue; }
                switch (job)
                {
                    case "focus": DoFocus(); break;
                    case "caret": DoCaret(); break;
                    case "url": DoUrl(arg); break;
                }
            }
            catch
            {
                // A failed job must release its pending slot, or RequestFocus and RequestCaret
                // would stop queueing new reads.
                if (job == "focus") FinishFocus(new FocusInfo { Ts = DateTime.UtcNow });
                else if (job == "caret") lock (cv) { pendingCaret = false; }
            }
        }
    }

    private void FinishFocus(FocusInfo info)
    {
        lock (cv)
        {
            focusGen++;
            info.Gen = focusGen;
            Focus = info;
            pendingFocus--;
            // Wakes every WaitFocus caller, each of which rechecks its own target generation.
            System.Threading.Monitor.PulseAll(cv);
        }
    }

    private void DoFocus()
    {
        FocusInfo info;
        try
        {
            AutomationElement.AutomationElementInformation f = AutomationElement.FocusedElement.Current;
            string name = f.Name ?? "";
            // A password field wins; otherwise a name matching SensitiveRe produces a reason
            // quoting at most 40 characters, so a 60-character name is cut to its first 40.
            string sensitive = f.IsPassword ? "password field"
                : SensitiveRe().IsMatch(name) ? $"field \"{name[..Math.Min(40, name.Length)]}\" looks sensitive"
                : "";
            // An empty bounding rectangle becomes a null Rect; otherwise each edge is truncated to
            // int.
            System.Windows.Rect wr = f.BoundingRectangle;
            info = new FocusInfo
            {
                Pid = (uint)f.ProcessId, IsPassword = f.IsPassword, Name = name,
                Sensitive = sensitive, ShortField = ShortFieldRe().IsMatch(name.Trim()),
                Rect = wr.IsEmpty ? null : new Win32Rect
                {
                    Left = (int)wr.Left, Top = (int)wr.Top, Right = (int)wr.Right, Bottom = (int)wr.Bottom
                }
            };
        }
        catch { info = new FocusInfo(); }
        // The timestamp is set even for a blank record from the catch, so readers can tell a
        // failed read from an old one.
        info.Ts = DateTime.UtcNow;
        FinishFocus(info);
    }

    private void DoCaret()
    {
        Win32Rect? caret = null;
        try
        {
            if (AutomationElement.FocusedElement is { } focus
                && focus.TryGetCurrentPattern(TextPattern.Pattern, out object pat)
                && pat is TextPattern tp)
            {
                TextPatternRange[] sel = tp.GetSelection();
                // Only the first selection range is used; for a collapsed selection that range is
                // the caret position.
                if (sel.Length > 0) caret = RangeCaret(sel[0]);
            }
        }
        catch { caret = null; }
        // Caret, its timestamp and the pending flag change together under cv so a caller never
        // sees one without the others.
        lock (cv) { Caret = caret; CaretTs = DateTime.UtcNow; pendingCaret = false; }
    }

    private static Win32Rect? RangeCaret(TextPatternRange rng)
    {
        System.Windows.Rect[] rects = rng.GetBoundingRectangles();
        // A non-empty range has rectangles; the caret box starts at the first one's left edge and
        // is at least 1 pixel wide.
        if (rects.Length > 0)
        {
            System.Windows.Rect rr = rects[0];
            return new Win32Rect { Left = (int)rr.Left, Top = (int)rr.Top,
                                   Right = (int)(rr.Left + Math.Max(rr.Width, 1)), Bottom = (int)rr.Bottom };
        }
        // A collapsed range may return no rectangles, so the start is moved back one character and
        // the caret becomes a 1-pixel sliver at the right edge of that character's last rectangle.
        try
        {
            var probe = rng.Clone();
            probe.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -1);
            rects = probe.GetBoundingRectangles();
            if (rects.Length > 0)
            {
                System.Windows.Rect rr = rects[^1];
                return new Win32Rect { Left = (int)rr.Right, Top = (int)rr.Top,
                                       Right = (int)rr.Right + 1, Bottom = (int)rr.Bottom };
            }
        }
        catch { }
        return null;
    }

    private void DoUrl(nint hwnd)
    {
        string url = "";
        try
        {
            // A cached address field is tried first; if reading it throws, the entry is dropped
            // and the search below runs.
            if (omnibox.TryGetValue(hwnd, out AutomationElement? el))
            {
                try { url = ((ValuePattern)el.GetCurrentPattern(ValuePattern.Pattern)).Current.Value; }
                catch { omnibox.Remove(hwnd); el = null; }
            }
            if (el == null)
            {
                AutomationElementCollection cands = AutomationElement.FromHandle(hwnd)
                    .FindAll(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
                // Only the first 60 Edit descendants are checked, by lowercase name; the first
                // match is read and cached for this window.
                for (int i = 0; i < Math.Min(cands.Count, 60); i++)
                {
                    AutomationElement c = cands[i];
                    string nm = (c.Current.Name ?? "").ToLowerInvariant();
                    if (nm.Contains("address") || nm.Contains("search or enter")
                        || nm.Contains("url") || nm.Contains("location"))
                    {
                        url = ((ValuePattern)c.GetCurrentPattern(ValuePattern.Pattern)).Current.Value;
                        omnibox[hwnd] = c;
                        break;
                    }
                }
            }
        }
        catch { }
        // A null value from the pattern is stored as an empty string.
        Urls[hwnd] = (url ?? "", DateTime.UtcNow);
    }

    /// <summary>
    /// Address-field elements found per window handle; used only inside DoUrl on the worker thread.
    /// </summary>
    private readonly Dictionary<nint, AutomationElement> omnibox = new();

    /// <summary>Never autofix inside password/secret-looking fields.</summary>
    [GeneratedRegex(@"pass(word|code|phrase)|\bpin\b|\bcvv\b|\bcvc\b|security code|card number|credit|debit|\bssn\b|social security|\botp\b|one[- ]time|verification code|2fa|routing number|account number|\biban\b|\bswift\b|secret|api key|token|aadhaar|\bpan\b number|passport", RegexOptions.IgnoreCase)]
    private static partial Regex SensitiveRe();

    /// <summary>
    /// Matches names that start with words like To, Find, Search or URL, or that name a browser
    /// address bar; DoFocus runs it on the trimmed name and stores the result as ShortField.
    /// </summary>
    [GeneratedRegex(@"^(to|cc|bcc|from|find|search|address|url|location|go to|filter|replace)\b|address and search bar|search or enter", RegexOptions.IgnoreCase)]
    private static partial Regex ShortFieldRe();
}

/// <summary>Everything the focused text control says about itself: one record per read.</summary>
public sealed class FocusInfo
{
    public uint Pid { get; init; }
    public bool IsPassword { get; init; }
    public bool ShortField { get; init; }
    public string Sensitive { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Null when the element reported an empty bounding rectangle.
    /// </summary>
    public Win32Rect? Rect { get; init; }
    /// <summary>
    /// Settable so ExpireFocus can push it to DateTime.MinValue on the current record.
    /// </summary>
    public DateTime Ts { get; set; }
    public int Gen { get; set; }   // focus generation at which this result landed
}
