using System.Runtime.InteropServices;
using Lumina.App.Ui;
using Lumina.App.Native;
using Lumina.App.Engine;
using Lumina.Core;

namespace Lumina.App;

public sealed class Controller
{
    public Settings S { get; }
    public Store Store { get; }
    public Lexicon Lex { get; }
    public ContextTracker Ctxt { get; }
    public Tracker Tracker { get; }
    public KeyboardEngine Engine { get; }
    public GrammarChecker Checker { get; }
    public AiClient Ai { get; }
    public Account Account { get; }
    public Session? Session { get; private set; }

    /// <summary>When set, popups anchor here instead of the focused
    /// window's caret.</summary>
    public Func<Win32.RECT?>? CaretOverride { get; set; }

    public event Action? Changed;
    public event Action? LexiconReady;

    public UiaWorker Uia { get; } = new();
    public readonly SuggestionPopup Popup = new();
    public readonly Toast Toast = new();
    public readonly GrammarCard Card = new();
    public readonly AiPalette AiMenu = new();
    public readonly AiResultCard AiCard = new();
    public readonly VoicePill VoicePill = new();

    private readonly Voice.VoiceRecorder recorder = new();
    private readonly System.Windows.Threading.DispatcherTimer voiceTick =
        new() { Interval = TimeSpan.FromMilliseconds(50) };
    private float voiceLevel;
    private bool voiceBusy;

    private DateTime lastChange = DateTime.UtcNow;
    private readonly System.Windows.Threading.DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private (int X, int Y, DateTime Ts)? lastClick;
    private int lastSeqSeen = -1;
    private int ticks;
    private string aiSelection = "";

    public Controller()
    {
        S = Settings.Load();
        Store = new Store();
        Lex = new Lexicon(Store, S);
        Ctxt = new ContextTracker(S, Uia);
        Tracker = new Tracker(S, Store, Lex);
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        Engine = new KeyboardEngine(S, Tracker, Ctxt, Uia, a => dispatcher.BeginInvoke(a));
        Checker = new GrammarChecker(new LexiconForGrammar(Lex), new StoreForGrammar(Store), new SettingsForGrammar(S));
        Account = new Account(S);
        Ai = new AiClient(S, () => Account.Token);

        Engine.ViewChanged += OnView;
        Engine.Event += OnEvent;
        Engine.Hotkey += OnHotkey;
        Engine.Clicked += OnClick;
        Engine.WindowChanged += OnWindowChanged;
        Popup.Chosen += OnChosen;
        Badge.Clicked += OpenCard;
        Card.Accept += ApplyIssue;
        Card.Ignore += IgnoreIssue;
        Card.Never += NeverIssue;
        Card.AddWord += AddWordIssue;
        AiMenu.Picked += RunAiTask;
        AiCard.Replace += text => PasteSelection(text, keepSelected: false);
        Engine.Voice += OnVoice;
        // Keeps the peak level since the last 50 ms tick. The tick displays it and resets it to
        // zero.
        recorder.Level += l => voiceLevel = Math.Max(voiceLevel, l);
        recorder.LimitReached += () => System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new Action(() => OnVoice("stop")));
        voiceTick.Tick += (_, _) =>
        {
            VoicePill.Update(voiceLevel, recorder.Elapsed);
            voiceLevel = 0;
        };
        tick.Tick += (_, _) => Periodic();
        badgeTimer.Tick += (_, _) => { badgeTimer.Stop(); Badge.Dismiss(); };
        ApplySettings();
    }

    public readonly Badge Badge = new();
    private readonly System.Windows.Threading.DispatcherTimer badgeTimer = new() { Interval = TimeSpan.FromSeconds(25) };

    public void Start()
    {
        Uia.Start();
        // The lexicon loads off the UI thread, and LexiconReady is raised back on the dispatcher.
        Task.Run(() =>
        {
            Lex.Load();
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() => LexiconReady?.Invoke()));
        });
        Engine.Start();
        tick.Start();
    }

    public void Shutdown()
    {
        tick.Stop();
        Engine.Stop();
        Uia.Shutdown();
        S.Save();
        Store.Close();
    }

    public void ApplySettings()
    {
        Theme.ApplyAccent(S.Accent);
        Popup.Configure(S.Accent, S.PopupScale, S.AcceptKey);
        foreach (var p in new GlassPopup[] { Popup, Toast, Card, AiMenu, AiCard })
        {
            p.Animations = S.Animations;
            // Popup opacity is kept between 0.5 and 1.0 whatever the setting holds.
            p.TargetOpacity = Math.Clamp(S.PopupOpacity, 0.5, 1.0);
        }
        Engine.ReloadHotkeys();
        // Languages are refreshed only after the lexicon has finished loading.
        if (Lex.Ready.IsSet) Lex.RefreshLanguages();
        if (Popup.View != null && Popup.IsVisible) Popup.SetView(Popup.View);
        Changed?.Invoke();
    }
    public void NotifyChanged() => Changed?.Invoke();

    // ----- placement -----

    public Win32.RECT AnchorRect()
    {
        if (S.PopupPosition == "dock")
        {
            var (cursorX, cursorY) = Win32.CursorPos();
            var mon = Win32.MonitorWorkArea(cursorX, cursorY);
            // In dock mode the anchor is a zero-width point at the horizontal centre of the
            // cursor's monitor, 130 px above the bottom of its work area.
            int centerX = (mon.Left + mon.Right) / 2;
            return new Win32.RECT { Left = centerX, Top = mon.Bottom - 130, Right = centerX, Bottom = mon.Bottom - 130 };
        }
        // Anchor priority: explicit override, then the Win32 caret, then a UI Automation caret
        // under 2.5 s old, then a click under 90 s old, then the mouse position.
        if (CaretOverride?.Invoke() is { } over) return over;
        if (Win32.CaretRectWin32() is { } c) return c;
        if (Uia.Caret is { } uc && DateTime.UtcNow - Uia.CaretTs < TimeSpan.FromSeconds(2.5)) return uc;
        if (lastClick is { } lc && DateTime.UtcNow - lc.Ts < TimeSpan.FromSeconds(90))
            return new Win32.RECT { Left = lc.X, Top = lc.Y, Right = lc.X + 2, Bottom = lc.Y + 22 };
        var (x, y) = Win32.CursorPos();
        return new Win32.RECT { Left = x, Top = y, Right = x + 2, Bottom = y + 22 };
    }

    private void Place(GlassPopup w, string prefer = "below") =>
        w.Place(AnchorRect(), prefer: prefer, align: S.PopupPosition == "dock" ? "center" : "left");

    // ----- live suggestions -----

    private void OnView(View? view)
    {
        lastChange = DateTime.UtcNow;
        if (view == null || view.Items.Count == 0 || !S.Enabled)
        {
            Popup.Dismiss();
            return;
        }
        Popup.SetView(view);
        Popup.Present();
        Place(Popup);
        // When no Win32 caret is found, a UI Automation caret lookup is requested. The popup is
        // placed again 90 ms later, only if it is still showing.
        if (CaretOverride == null && Win32.CaretRectWin32(0) == null)
        {
            Uia.RequestCaret();
            DelayThen(90, () => { if (Popup.IsVisible) Place(Popup); });
        }
    }

    private static void DelayThen(int ms, Action a)
    {
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); a(); };
        t.Start();
    }

    private void OnChosen(int idx)
    {
        if (Tracker.View == null) return;
        Tracker.Select(idx);
        Engine.Exec(Tracker.OnAccept());
    }

    private void OnEvent(string kind, Dictionary<string, object?> d)
    {
        // Missing keys read as "" for strings and -1 for ints. A value that is not an int also
        // reads as -1.
        static string Str(Dictionary<string, object?> d, string k) => d.TryGetValue(k, out var v) ? v?.ToString() ?? "" : "";
        static int Int(Dictionary<string, object?> d, string k) => d.TryGetValue(k, out var v) && v is int i ? i : -1;
        switch (kind)
        {
            case "fix":
                ShowToast("Fixed", Str(d, "original") + " → " + Str(d, "corrected"), Theme.Icons["check"], "#32D74B");
                break;
            case "undo":
                if (d.TryGetValue("kept_rule", out var keptObj) && keptObj is true)
                    ShowToast("Undone", "shortcut kept", Theme.Icons["undo"], "#FFB340");
                else
                    ShowToast("Kept as typed", "won't change “" + Str(d, "original") + "” again", Theme.Icons["undo"], "#FFB340");
                Changed?.Invoke();
                break;
            case "learned_rule":
                ShowToast("Learned", Str(d, "original") + " → " + Str(d, "corrected"), Theme.Icons["memory"], "#64D2FF", 2800);
                Changed?.Invoke();
                break;
            case "sentence_end":
                if (S.Grammar && S.GrammarOnSentenceEnd && Str(d, "text").Trim().Length > 0)
                {
                    RunCheck(Str(d, "text"), Int(d, "offset"));
                    OfferFix(Int(d, "seq"));
                }
                break;
            case "grammar_fix":
                OnInlineFix(Int(d, "start"), Str(d, "original"), Str(d, "replacement"), Int(d, "seq"));
                break;
        }
    }

    // ----- toast / badge -----

    public void ShowToast(string text, string sub = "", string glyph = "", string color = "#7C8CFF", int ms = 2000)
    {
        Toast.ShowMessage(text, sub, glyph, color, ms);
        Toast.Present();
        Place(Toast, "above");
    }

    // ----- global input -----

    private void OnClick(int x, int y)
    {
        lastClick = (x, y, DateTime.UtcNow);
        Popup.Dismiss();
        if (Card.IsVisible) Card.CloseCard();
        AiMenu.Dismiss();
        Badge.Dismiss();
    }

    private void OnWindowChanged()
    {
        Popup.Dismiss();
        Badge.Dismiss();
        if (Card.IsVisible) Card.CloseCard();
    }

    // ----- grammar -----

    public void RunCheck(string text, int offset, string mode = "typed", string? backup = null)
    {
        // Trailing text is checked only for typed sentences that do not start at offset 0.
        var issues = Checker.Check(text, checkTrailing: mode == "typed" && offset > 0);
        if (issues.Count == 0)
        {
            if (mode == "selection") ShowToast("Looks good", "no issues found", Theme.Icons["check"], "#32D74B");
            Session = null;
            Badge.Dismiss();
            return;
        }
        Session = new Session(text, offset, issues, mode, backup);
        ShowBadge();
    }

    /// <summary>Typed sentence: offer the top issue as a tap-to-fix suggestion.</summary>
    private void OfferFix(int seq)
    {
        if (Session is not { Mode: "typed" } s || !S.GrammarInline) return;
        // Issues whose replacement equals the original offer nothing to apply, so they are
        // skipped.
        var issue = s.Issues.FirstOrDefault(i => i.Replacement != i.Original);
        if (issue == null) return;
        var color = GrammarInfo.Categories.TryGetValue(issue.Category, out var c) ? c.Color : "#FF6B7A";
        if (Tracker.SetFixSuggestion(s.Offset + issue.Start, issue.Original, issue.Replacement, color, seq))
            Engine.EmitView();
    }

    /// <summary>A fix suggestion was accepted; apply it and offer the next issue.</summary>
    private void OnInlineFix(int start, string original, string replacement, int seq)
    {
        if (Session is not { Mode: "typed" } s) return;
        // The accepted fix is matched by its absolute position (session offset plus issue start)
        // and its original text. A stale or unmatched fix is ignored.
        var issue = s.Issues.FirstOrDefault(i => s.Offset + i.Start == start && i.Original == original);
        if (issue == null) return;
        AfterFix(s, issue, replacement);
        OfferFix(seq);
    }

    private void ShowBadge()
    {
        if (Session is not { } s || !S.GrammarBadge) return;
        var cat = s.Issues[0].Category;
        var color = GrammarInfo.Categories.TryGetValue(cat, out var c) ? c.Color : "#FF6B7A";
        Badge.SetCount(s.Issues.Count, color);
        Badge.Present();
        PlaceBadge();
        // Restarting the timer gives the badge a fresh 25 s before it hides itself.
        badgeTimer.Stop();
        badgeTimer.Start();
    }

    private void PlaceBadge()
    {
        // Prefer the focused text field's bottom-right — correct even while
        // another app has the foreground.
        var f = Uia.Focus;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(Badge);
        // The field rectangle is used only if it is under 30 s old, wider than 120 px, and owned
        // by the foreground process.
        if (f.Rect is { } r
            && DateTime.UtcNow - f.Ts < TimeSpan.FromSeconds(30)
            && r.Right - r.Left > 120
            && f.Pid == Win32.PidOf(Win32.GetForegroundWindow()))
        {
            // The 46-unit inset is scaled to physical pixels. At 150% DPI it becomes 69 px from
            // the field's right and bottom edges.
            int pad = (int)(46 * dpi.DpiScaleX);
            Badge.PlacePhys(r.Right - pad, r.Bottom - pad);
        }
        else
        {
            var a = AnchorRect();
            Badge.PlacePhys(a.Left, a.Bottom + (int)(10 * dpi.DpiScaleY));
        }
    }

    public void OpenCard()
    {
        if (Session == null) return;
        Card.ShowIssues(Session.Issues);
        Card.Present();
        Win32.GetWindowRect(Badge.Hwnd, out var b);
        Card.Place(b, "above", 10);
    }

    private void Drop(Func<Issue, bool> pred)
    {
        if (Session == null) return;
        Session.Issues = Session.Issues.Where(i => !pred(i)).ToList();
        if (Session.Issues.Count == 0)
        {
            Card.CloseCard();
            Badge.Dismiss();
            Session = null;
            return;
        }
        Card.ShowIssues(Session.Issues);
        ShowBadge();
    }

    private void IgnoreIssue(int idx)
    {
        if (Session is { } s && idx >= 0 && idx < s.Issues.Count)
        {
            var it = s.Issues[idx];
            Drop(i => ReferenceEquals(i, it));
        }
    }

    private void NeverIssue(int idx)
    {
        if (Session is not { } s || idx < 0 || idx >= s.Issues.Count) return;
        var it = s.Issues[idx];
        Store.IgnoreGrammar(it.Rule);
        ShowToast("Rule muted", "manage in Grammar settings", Theme.Icons["shield"], "#FFB340");
        Drop(i => i.Rule == it.Rule);
        Changed?.Invoke();
    }

    private void AddWordIssue(int idx)
    {
        if (Session is not { } s || idx < 0 || idx >= s.Issues.Count) return;
        var it = s.Issues[idx];
        var word = it.Original.Trim();
        // A word is stored lower-cased when it is all lower case or lower case after its first
        // letter, so "Hello" is pinned as "hello". Mixed forms such as "NASA" are kept as typed.
        Store.PinWord(word == word.ToLowerInvariant() || Py.IsLower(word[1..]) ? word.ToLowerInvariant() : word);
        ShowToast("Added to dictionary", word, Theme.Icons["memory"], "#64D2FF");
        // Drops every spelling issue for the same word, ignoring case, not just the clicked one.
        Drop(i => i.Rule == "spelling" && i.Original.Equals(word, StringComparison.OrdinalIgnoreCase));
        Changed?.Invoke();
    }

    private void ApplyIssue(int idx, string replacement)
    {
        if (Session is not { } s || idx < 0 || idx >= s.Issues.Count) return;
        var it = s.Issues[idx];
        if (s.Mode == "typed")
        {
            var edit = Tracker.MakeSpanEdit(s.Offset + it.Start, it.Original, replacement);
            // A null edit means the tracked text no longer holds the original at that position.
            // The session is abandoned rather than editing the wrong characters.
            if (edit == null)
            {
                ShowToast("Text has changed", "type the sentence again to re-check", Theme.Icons["refresh"], "#FFB340");
                Card.CloseCard();
                Badge.Dismiss();
                Session = null;
                return;
            }
            Win32.SendEdit(edit.Backspaces, edit.Text, edit.Trailing);
        }
        else
        {
            // In selection mode the whole selection is re-pasted with the fix applied.
            var newText = s.Text[..it.Start] + replacement + s.Text[it.End..];
            PasteSelection(newText, keepSelected: true); // leave it selected for Undo
        }
        AfterFix(s, it, replacement);
    }

    private void AfterFix(Session sess, Issue it, string replacement)
    {
        // Text changes shift later offsets, so the session text is rewritten and fully re-checked
        // rather than adjusting the remaining issues.
        sess.Text = sess.Text[..it.Start] + replacement + sess.Text[it.End..];
        Store.Inc("grammar_fixes");
        sess.Issues = Checker.Check(sess.Text, checkTrailing: sess.Mode == "typed" && sess.Offset > 0);
        if (sess.Issues.Count == 0)
        {
            Card.CloseCard();
            Badge.Dismiss();
            Session = null;
            ShowToast("All fixed", "", Theme.Icons["check"], "#32D74B");
        }
        else
        {
            Card.ShowIssues(sess.Issues);
            ShowBadge();
        }
        Changed?.Invoke();
    }

    // ----- hotkeys & clipboard -----

    public void OnHotkey(string name)
    {
        switch (name)
        {
            case "pause":
                Engine.Paused = !Engine.Paused;
                if (Engine.Paused) Popup.Dismiss();
                ShowToast(Engine.Paused ? "Lumina paused" : "Lumina resumed", "",
                    Theme.Icons[Engine.Paused ? "pause" : "play"], "#FFB340");
                Changed?.Invoke();
                break;
            case "grammar":
                WaitKeysUp(() => GrabSelection(text =>
                {
                    if (text != null)
                    {
                        RunCheck(text, 0, mode: "selection", backup: aiClipBackup);
                        if (Session != null) OpenCard();
                    }
                    else
                    {
                        var line = Tracker.Line.Length > 0 ? Tracker.Line.Split('\n')[^1] : "";
                        if (line.Trim().Length > 0)
                        {
                            // Offset of the last line within the tracked text. With Trimmed 0,
                            // Line "ab\ncd" (length 5) and last line "cd" (length 2), the offset
                            // is 3.
                            RunCheck(line, Tracker.Trimmed + Tracker.Line.Length - line.Length);
                            if (Session != null) OpenCard();
                        }
                        else
                            ShowToast("Select some text first", "then press the shortcut again", Theme.Icons["info"], "#64D2FF", 2600);
                    }
                }));
                break;
            case "rewrite":
                WaitKeysUp(() => GrabSelection(text =>
                {
                    if (text == null) ShowToast("Select some text first", "then press the shortcut again", Theme.Icons["info"], "#64D2FF", 2600);
                    else
                    {
                        aiSelection = text;
                        AiMenu.Present();
                        Place(AiMenu);
                    }
                }));
                break;
            case "summarize":
                WaitKeysUp(() => GrabSelection(text =>
                {
                    if (text == null) ShowToast("Select some text first", "then press the shortcut again", Theme.Icons["info"], "#64D2FF", 2600);
                    else { aiSelection = text; RunAiTask(AiTask.Summarize); }
                }));
                break;
        }
    }

    /// <summary>Fires while the hotkey's own keys (e.g. Ctrl held for Ctrl+;)
    /// are physically down — a synthesized C then lands on Ctrl+C and copies
    /// nothing. So wait for the keys to release before injecting (cap ~1.5 s).</summary>
    private static void WaitKeysUp(Action fn, int tries = 0)
    {
        // Waits 30 ms per try for up to 50 tries, about 1.5 s. After the cap, fn runs anyway even
        // if a key is still held.
        int[] keys = { 0x11, 0x12, 0x10, 0x47, 0x52, 0x53 };
        if (keys.Any(Win32.KeyDown) && tries < 50) DelayThen(30, () => WaitKeysUp(fn, tries + 1));
        else fn();
    }

    private string aiClipBackup = "";

    /// <summary>Copy the focused app's selection, restoring the old clipboard.</summary>
    private void GrabSelection(Action<string?> done)
    {
        string old = SafeClipboardText();
        // The clipboard sequence number changes on every write, even when the same text is copied
        // twice. Comparing it is how a real copy is told apart from stale clipboard contents.
        uint seq0 = Win32.GetClipboardSequenceNumber();
        Win32.SendChord(0x11, 0x43);
        DelayThen(170, () =>
        {
            uint seqA = Win32.GetClipboardSequenceNumber();
            string copied = SafeClipboardText();
            // The pre-copy clipboard is recorded whether or not anything was copied. The grammar
            // hotkey hands it to the selection session as its backup.
            aiClipBackup = old;
            // Any copy, even of whitespace alone, overwrote the clipboard, so the old text goes back.
            // An empty old clipboard is not written back, so the copied selection stays on the
            // clipboard in that case.
            if (seqA != seq0 && old.Length > 0) SafeSetClipboard(old);
            // A copy that leaves the sequence number unchanged, or yields only whitespace, counts
            // as no selection and reports null.
            if (seqA != seq0 && copied.Trim().Length > 0) done(copied);
            else done(null);
        });
    }

    private static string SafeClipboardText()
    {
        try { return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; }
        catch { return ""; }
    }

    private static void SafeSetClipboard(string text)
    {
        try { System.Windows.Clipboard.SetText(text); } catch { }
    }

    private void PasteSelection(string text, bool keepSelected = false)
    {
        var backup = SafeClipboardText();
        SafeSetClipboard(text);
        Win32.SendChord(0x11, 0x56);
        // The selection length is measured with CRLF folded to a single character. For example,
        // "a\r\nb" gives n = 3.
        int n = text.Replace("\r\n", "\n").Length;
        DelayThen(220, () =>
        {
            // Re-selects the pasted text by moving left n characters with selection, so the fix
            // stays selected.
            if (keepSelected) Win32.SendLeft(n, select: true);
            // The old clipboard is put back a further 250 ms later, about 470 ms after the paste
            // chord. This gives the target app time to read the pasted text first.
            if (backup.Length > 0) DelayThen(250, () => SafeSetClipboard(backup));
        });
    }

    private async void RunAiTask(AiTask task)
    {
        AiMenu.Dismiss();
        if (!Ai.Ready)
        {
            ShowToast(Ai.UsesCloud ? "Sign in for AI" : "AI is off",
                      Ai.UsesCloud ? "Settings → Account" : "set it up in Settings → AI",
                      Theme.Icons["ai"], "#BF5AF2", 2800);
            return;
        }
        // The selection is copied before the await, because another hotkey can replace aiSelection
        // while the request runs.
        var original = aiSelection;
        AiCard.ShowWorking(AiClient.Labels[task].Label);
        AiCard.Present();
        Place(AiCard);
        var result = await Ai.RunAsync(task, original);
        if (!result.Ok)
        {
            AiCard.ShowError(result.Error);
            return;
        }
        // Summaries are shown only and cannot replace the selection.
        AiCard.ShowResult(AiClient.Labels[task].Label, original, result.Text, canReplace: task != AiTask.Summarize,
                          remainingToday: result.RemainingToday);
        Place(AiCard);
    }

    // ----- voice typing -----

    private async void OnVoice(string what)
    {
        switch (what)
        {
            case "start":
                if (voiceBusy)
                {
                    ShowToast("Still transcribing", "one moment…", Theme.Icons["ai"], "#BF5AF2", 1500);
                    return;
                }
                if (!Account.SignedIn)
                {
                    ShowToast("Voice typing is part of Pro", "sign in to start your free trial",
                              Theme.Icons["person"], "#BF5AF2", 3000);
                    return;
                }
                if (Account.Plan is { Pro: false })
                {
                    ShowToast("Voice typing is part of Pro", "start your free trial in Settings → Account",
                              Theme.Icons["person"], "#BF5AF2", 3200);
                    return;
                }
                if (!Voice.VoiceRecorder.HasMicrophone)
                {
                    ShowToast("No microphone found", "plug one in and try again", Theme.Icons["info"], "#FFB340", 2800);
                    return;
                }
                Popup.Dismiss();
                try { recorder.Start(S.VoiceMicrophone); }
                catch (Exception ex) when (ex is NAudio.MmException or InvalidOperationException)
                {
                    ShowToast("Microphone unavailable", "check Windows privacy settings for the microphone",
                              Theme.Icons["info"], "#FFB340", 3500);
                    return;
                }
                VoicePill.Listening("Release " + KeySpec.Format(S.VoiceKey) + " to type  ·  Esc cancels");
                VoicePill.Present();
                Place(VoicePill, "above");
                voiceTick.Start();
                break;
            case "stop":
                // A stop without an active recording, such as after a cancel or a limit stop, is
                // ignored.
                if (!recorder.Recording) break;
                voiceTick.Stop();
                var seconds = recorder.Elapsed.TotalSeconds;
                var wav = recorder.Stop(keep: true);
                if (wav == null)
                {
                    VoicePill.Dismiss();
                    ShowToast("Hold to talk", "keep " + KeySpec.Format(S.VoiceKey) + " pressed while you speak",
                              Theme.Icons["info"], "#64D2FF", 2400);
                    break;
                }
                VoicePill.Transcribing();
                var target = Win32.GetForegroundWindow();
                var field = Uia.Focus.Name;
                // Blocks a new recording from starting while this transcription is in flight. It
                // is reset in finally even if the request throws.
                voiceBusy = true;
                AiResult res;
                try
                {
                    res = await Ai.TranscribeAsync(wav, seconds);
                }
                finally
                {
                    voiceBusy = false;
                    VoicePill.Dismiss();
                }
                if (!res.Ok) { ShowToast("Voice typing", res.Error, Theme.Icons["info"], "#FFB340", 3200); break; }
                if (res.Text.Length == 0) { ShowToast("Didn't catch that", "try again a little closer to the mic", Theme.Icons["info"], "#64D2FF", 2400); break; }
                // The window and field are captured before the transcription await. If either
                // changed while waiting, typing would land in the wrong place, so the text goes to
                // the clipboard instead.
                if (Win32.GetForegroundWindow() != target || Uia.Focus.Name != field)
                {
                    SafeSetClipboard(res.Text);
                    ShowToast("Copied your dictation", "you moved the cursor — paste it where you want it",
                              Theme.Icons["copy"], "#64D2FF", 3200);
                    break;
                }
                // "Wednesday 2026" → "Wednesday 2026 " — leave the cursor ready for the
                // next word, and no stray space when the model already ended in one.
                var text = res.Text + (char.IsWhiteSpace(res.Text[^1]) ? "" : " ");
                Win32.SendEdit(0, text, "");
                // Tells the tracker about the injected text so its model of the line matches what
                // was typed.
                Tracker.Absorb(text);
                Store.Inc("voice_words", res.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
                break;
            case "cancel":
                voiceTick.Stop();
                recorder.Stop(keep: false);
                VoicePill.Dismiss();
                break;
        }
    }

    // ----- periodic -----

    private void Periodic()
    {
        ticks++;
        // With a 600 ms tick, diagnostics are written once at about 6 s and once at about 18 s.
        if (ticks is 10 or 30) WriteDiagnostics();

        if (S.LlmLineSuggestions && Ai.Ready && !Ai.UsesCloud && !busyAi)
        {
            var idle = DateTime.UtcNow - lastChange;
            // An inline line suggestion is requested only once per Seq. The user must be idle for
            // over 0.9 s, mid-line after a space, with no word in progress and no open view. The
            // sentence must have at least 3 words, the context must allow it, and the engine must
            // not be paused.
            if (Tracker.Seq != lastSeqSeen && idle > TimeSpan.FromSeconds(0.9) && Tracker.Word.Length == 0
                && Tracker.Line.EndsWith(' ') && Tracker.View == null
                && Tracker.Line[Tracker.SentStart..].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3
                && Ctxt.Cur.Allowed && !Engine.Paused)
            {
                lastSeqSeen = Tracker.Seq;
                // The seq captured at request time travels with the result, so the suggestion is
                // tied to the text it was asked for.
                int seq = Tracker.Seq;
                // Sends at most the last 400 characters. A 1000-character line sends characters
                // 600 to 999, and a 50-character line is sent whole.
                var ctx = Tracker.Line[^Math.Min(400, Tracker.Line.Length)..];
                // busyAi is set before the task starts and cleared in finally. This means a failed
                // or throwing request never blocks later suggestions.
                busyAi = true;
                Task.Run(async () =>
                {
                    AiResult res;
                    try { res = await Ai.RunAsync(AiTask.InlineNextLine, ctx); }
                    finally { busyAi = false; }
                    if (res.Ok)
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        { if (Tracker.SetLineSuggestion(res.Text, seq)) Engine.EmitView(); });
                });
            }
        }

        // Restarts the keyboard engine when the user was active in the last 1.2 s but the engine
        // has seen no event for 6 s.
        if (Engine.Running && Win32.IdleMs() < 1200 && DateTime.UtcNow - Engine.LastEvent > TimeSpan.FromSeconds(6) && !Engine.Paused)
            Engine.Restart();
    }

    private bool busyAi;

    private void WriteDiagnostics()
    {
        try
        {
            File.WriteAllText(Path.Combine(Paths.UserDir(), "diagnostics.txt"),
                $"hook_ok={Engine.HookOk} running={Engine.Running} lexicon_ready={Lex.Ready.IsSet}\n" +
                $"uia_available={Uia.Available} focus_gen={Uia.Focus.Gen}\ncontext={Ctxt.Cur}\n" +
                $"log={string.Join(" | ", Engine.Log.TakeLast(3))}");
        }
        catch (IOException) { }
    }

    public Dictionary<string, long> Stats() =>
        new[] { "words", "saved", "fixes", "undos", "accepts", "grammar_fixes" }
            .ToDictionary(k => k, k => Store.Stat(k));

    // ----- startup -----

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void SetStartup(bool on)
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true);
        // A missing Run key leaves startup unchanged without an error.
        if (k == null) return;
        // The path is quoted so a path containing spaces survives, and --hidden is passed when
        // started by Windows.
        if (on) k.SetValue("Lumina", "\"" + Environment.ProcessPath + "\" --hidden");
        else k.DeleteValue("Lumina", throwOnMissingValue: false);
    }

    public static bool StartupEnabled()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return k?.GetValue("Lumina") != null;
    }
}
