/*
 * Runs a typing test page: the constructor builds the header chips, mode and amount pickers, live
 * stats row, typing box with caret overlay and results view, then starts the first test. NewTest
 * builds a TypingSession from a GameConfig and words from WordSource and hands it to the
 * TypingSurface. Text and key events from the surface feed that session, and a 100 ms timer
 * advances it so timed runs can end without input. When the session finishes, ShowResults records
 * stats and swaps in the results view. While the page is visible, the timer runs and a per-frame
 * render hook glides and blinks the caret.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lumina.App.Game;
using Lumina.App.Ui;
using Page = Lumina.App.Ui.Page;

namespace Lumina.App.Pages;

/// <summary>Lumina Type — a typing game that doubles as practice with your learned rules.</summary>
public sealed class TypingGamePage : Page
{
    /// <summary>
    /// Amount choices per mode: seconds for Time, counts for the others. The header shows a Time
    /// amount with an "s" suffix.
    /// </summary>
    static readonly Dictionary<GameMode, int[]> Amounts = new() { [GameMode.Time] = [15, 30, 60, 120], [GameMode.Words] = [10, 25, 50, 100], [GameMode.Sentences] = [1, 3, 5], [GameMode.MyWords] = [10, 25, 50] };

    /// <summary>
    /// Started at construction and never reset. Now reads it, so session timestamps and lastKeyAt
    /// share one time base and can be subtracted.
    /// </summary>
    readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    readonly Random rng = new();
    readonly TypingStats stats = TypingStats.Load();
    /// <summary>
    /// Drives Tick while a session is running. It is started and stopped along with page
    /// visibility.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    readonly TypingSurface surface = new();
    /// <summary>
    /// The caret is drawn on its own canvas above the surface and is not hit-testable, so clicks
    /// fall through to the typing box.
    /// </summary>
    readonly Rectangle caret = new() { Width = 2.5, RadiusX = 1.25, RadiusY = 1.25, IsHitTestVisible = false };
    readonly Canvas caretLayer = new() { IsHitTestVisible = false, ClipToBounds = false };
    readonly Border focusHint;
    readonly Grid typingArea = new();
    readonly StackPanel testView = new();
    readonly ResultsView results;
    readonly StackPanel amountBar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 0) };
    readonly ToggleButtonLite punct = new("Punctuation"), numbers = new("Numbers");
    readonly TextBlock bigClock = new() { FontFamily = Theme.DisplayFont, FontSize = 30, FontWeight = FontWeights.SemiBold, MinWidth = 90 };
    readonly TextBlock liveWpm = new(), liveRaw = new(), liveAcc = new();
    readonly TextBlock bestLabel = new() { FontSize = 13, Foreground = Theme.Brush(Theme.TextDim), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock streakLabel = new() { FontSize = 13, Foreground = Theme.Brush(Theme.TextDim), VerticalAlignment = VerticalAlignment.Center };
    readonly Sparkline spark = new() { Width = 140, Height = 34, Margin = new Thickness(10, 0, 0, 0) };

    GameMode mode;
    int amount = 30;
    /// <summary>
    /// Assigned by the constructor's NewTest call before any handler can read it.
    /// </summary>
    TypingSession session = null!;
    /// <summary>
    /// An X of NaN tells AnimateCaret to snap to the target instead of gliding there.
    /// </summary>
    Point caretPos;
    /// <summary>
    /// Zero means no frame has been seen yet, so the first frame assumes a 16 ms step.
    /// </summary>
    TimeSpan lastFrame;
    double lastKeyAt;  // wall seconds; cancels the caret blink while typing

    double Now => clock.Elapsed.TotalSeconds;

    public TypingGamePage(Controller ctrl)
        : base(ctrl, "Typing practice", "Warm up, build speed and accuracy. Tab restarts, Esc gives you new words.")
    {
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        chips.Children.Add(Chip(Theme.Icons["trophy"], bestLabel, "#FFD60A"));
        chips.Children.Add(Chip(Theme.Icons["timer"], streakLabel, "#FF9F0A"));
        var recent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        recent.Children.Add(new TextBlock { Text = "Recent", FontSize = 12, Foreground = Theme.Brush(Theme.TextFaint), VerticalAlignment = VerticalAlignment.Center });
        recent.Children.Add(spark);
        chips.Children.Add(recent);
        Body.Children.Add(chips);

        // mode tabs with an amount row that changes per mode, plus options
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        var modeTabs = new TabStrip("Time", "Words", "Sentences", "My words");
        // The cast relies on tab order matching the GameMode values. A new mode picks its second
        // amount, with the index clamped for short lists: Time gives 30 and Sentences gives 3. The
        // bar is then rebuilt so its highlight follows the new amount.
        modeTabs.SelectedChanged += i => { mode = (GameMode)i; amount = Amounts[mode][Math.Min(1, Amounts[mode].Length - 1)]; BuildAmounts(); NewTest(); };
        row.Children.Add(Pill(modeTabs));
        row.Children.Add(Pill(amountBar));
        var opts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 0) };
        // Either toggle changes Config, so a fresh test is generated.
        punct.Changed += NewTest; numbers.Changed += NewTest;
        opts.Children.Add(punct); opts.Children.Add(numbers);
        row.Children.Add(opts);
        Body.Children.Add(row);

        // live clock + numbers
        var top = new Grid { Margin = new Thickness(4, 0, 4, 6) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bigClock.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        top.Children.Add(bigClock);
        var nums = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (tb, label) in new[] { (liveWpm, "wpm"), (liveRaw, "raw"), (liveAcc, "acc") })
        {
            var s = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 0, 0, 0) };
            tb.FontSize = 18; tb.FontWeight = FontWeights.SemiBold;
            s.Children.Add(tb);
            s.Children.Add(new TextBlock { Text = " " + label, FontSize = 13, Foreground = Theme.Brush(Theme.TextFaint), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2) });
            nums.Children.Add(s);
        }
        Grid.SetColumn(nums, 2);
        top.Children.Add(nums);
        testView.Children.Add(top);

        // typing surface + caret overlay
        caretLayer.Children.Add(caret);
        caret.SetResourceReference(Shape.FillProperty, "AccentBrush");
        typingArea.Children.Add(surface);
        typingArea.Children.Add(caretLayer);
        var typingBox = new Border
        {
            Background = Theme.Brush(Colors.White, 0.035),
            BorderBrush = Theme.Brush(Theme.Hairline),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(26, 22, 26, 22),
            Child = typingArea,
        };
        // Clicking anywhere in the box, padding included, focuses the surface. GotKeyboardFocus
        // then hides the hint.
        typingBox.MouseLeftButtonDown += (_, _) => surface.Focus();
        testView.Children.Add(typingBox);

        // focus hint shown over the text whenever the game isn't capturing keys
        focusHint = new Border
        {
            Background = Theme.Brush(Color.FromArgb(255, 20, 20, 26), 0.78),
            CornerRadius = new CornerRadius(12),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = Theme.Icons["keyboard"] + "   Click here or press any key to start", FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Brush(Theme.Text) },
        };
        ((TextBlock)focusHint.Child).Inlines.Clear();
        ((TextBlock)focusHint.Child).Inlines.Add(new System.Windows.Documents.Run(Theme.Icons["keyboard"]) { FontFamily = Theme.IconFont });
        ((TextBlock)focusHint.Child).Inlines.Add(new System.Windows.Documents.Run("   Click here or press any key to start"));
        focusHint.MouseLeftButtonDown += (_, _) => surface.Focus();
        // Added last to the same grid cell, so it covers both the text and the caret.
        typingArea.Children.Add(focusHint);

        var hint = new TextBlock { Margin = new Thickness(4, 12, 0, 0), FontSize = 12.5, Foreground = Theme.Brush(Theme.TextFaint) };
        hint.Text = "Tab  restart      Esc  new words      Ctrl+Backspace  delete word";
        testView.Children.Add(hint);

        results = new ResultsView();
        // Restart reuses the current words; Next generates new ones.
        results.Restart += () => NewTest(sameWords: true);
        results.Next += () => NewTest();
        results.Visibility = Visibility.Collapsed;

        Body.Children.Add(testView);
        Body.Children.Add(results);

        surface.TextInputReceived += OnText;
        surface.PreviewKeyDown += OnKey;
        surface.GotKeyboardFocus += (_, _) => focusHint.Visibility = Visibility.Collapsed;
        surface.LostKeyboardFocus += (_, _) => UpdateFocusHint();
        // Nothing to do here because AnimateCaret reads CaretTarget on every frame.
        surface.CaretTargetChanged += () => { }; // caret retargets next frame

        // Tunnels before the surface's own handler. While results are shown, Tab repeats the same
        // words and Enter or Esc start new ones. Otherwise a stray key pulls focus back to the
        // surface, unless it came from a TextBox.
        PreviewKeyDown += (_, e) =>
        {
            if (results.IsVisible)
            {
                if (e.Key == Key.Tab) { NewTest(sameWords: true); e.Handled = true; }
                else if (e.Key is Key.Return or Key.Escape) { NewTest(); e.Handled = true; }
                return;
            }
            if (!surface.IsKeyboardFocused && e.OriginalSource is not TextBox) surface.Focus();
        };
        timer.Tick += (_, _) => Tick();
        // Unhooking the timer and the render callback when hidden stops per-frame caret work
        // off-screen. Focus is queued at Input priority so it runs after the higher-priority
        // layout and render work already pending.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                timer.Start();
                CompositionTarget.Rendering += AnimateCaret;
                Dispatcher.BeginInvoke(() => surface.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                timer.Stop();
                CompositionTarget.Rendering -= AnimateCaret;
            }
        };
        // The amount bar needs mode and amount, and NewTest needs the toggles and results view
        // built above.
        BuildAmounts();
        NewTest();
    }

    /// <summary>
    /// Rounded translucent background shared by the tab strip and the amount bar.
    /// </summary>
    static Border Pill(UIElement content) => new() { Background = Theme.Brush(Colors.White, 0.06), CornerRadius = new CornerRadius(11), Padding = new Thickness(3), Child = content, Margin = new Thickness(0, 0, 0, 6) };

    /// <summary>
    /// Header badge: a coloured icon-font glyph next to a label that UpdateHeader rewrites.
    /// </summary>
    static Border Chip(string icon, TextBlock text, string color)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock { Text = icon, FontFamily = Theme.IconFont, FontSize = 13, Foreground = Theme.Brush(color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        stack.Children.Add(text);
        return new Border { Background = Theme.Brush(Colors.White, 0.06), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 7, 14, 7), Margin = new Thickness(0, 0, 10, 0), Child = stack };
    }

    void BuildAmounts()
    {
        amountBar.Children.Clear();
        foreach (var n in Amounts[mode])
        {
            var b = new System.Windows.Controls.Button
            {
                Content = mode == GameMode.Time ? $"{n}s" : n.ToString(),
                Padding = new Thickness(12, 6, 12, 6),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 2, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Theme.Brush(n == amount ? Theme.Text : Theme.TextDim),
                FontWeight = n == amount ? FontWeights.SemiBold : FontWeights.Normal,
            };
            if (n == amount) b.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AccentSoftBrush");
            var value = n;
            // The value copy gives each lambda its own amount. The whole bar is rebuilt so only
            // the clicked button is highlighted.
            b.Click += (_, _) => { amount = value; BuildAmounts(); NewTest(); };
            amountBar.Children.Add(b);
        }
    }

    /// <summary>
    /// Sentences mode ignores both toggles, so flipping them there still yields the same mode and
    /// flags.
    /// </summary>
    GameConfig Config => new(mode, amount, punct.IsOn && mode != GameMode.Sentences, numbers.IsOn && mode != GameMode.Sentences);

    /// <summary>Words built from the user's own rules and accepted words — most encountered first, with rule corrections mixed in.</summary>
    List<string> MyWords()
    {
        List<string> mine;
        List<string> rules;
        var store = Ctrl.Store;
        // Both queries run under the store's lock, and ToList materialises the results before the
        // lock is released.
        lock (store.Sync)
        {
            // Keeps letter-only words of three or more characters that were counted at least
            // twice. It takes the 150 most frequent and lowercases them.
            mine = store.Words.Where(kv => kv.Key.Length >= 3 && kv.Key.All(char.IsLetter) && kv.Value.Count >= 2)
                .OrderByDescending(kv => kv.Value.Count).Take(150).Select(kv => kv.Key.ToLowerInvariant()).ToList();
            // Corrections from rules whose Source is not "user", letter-only and at least three
            // letters. They are deduplicated and capped at 100.
            rules = store.Rules.Values.Where(r => r.Source != "user" && r.Corrected.Length >= 3 && r.Corrected.All(char.IsLetter))
                .Select(r => r.Corrected.ToLowerInvariant()).Distinct().Take(100).ToList();
        }
        // The rule list is appended twice, so each correction appears twice in the pool. For
        // example, 150 words and 100 rules give 350 entries.
        return [.. mine, .. rules, .. rules];
    }

    void NewTest() => NewTest(sameWords: false);

    void NewTest(bool sameWords)
    {
        var cfg = Config;
        var mine = cfg.Mode == GameMode.MyWords ? MyWords() : null;
        // Words are reused only if a session exists and its Config equals the current one;
        // otherwise they are regenerated. In Time mode the session may have grown its list, so
        // only the first 120 words are replayed.
        var words = sameWords && session != null && session.Config == cfg
            ? session.Words.Take(cfg.Mode == GameMode.Time ? 120 : session.Words.Count).ToList()
            : WordSource.Generate(cfg, rng, mine);

        // The lambda lets the session ask WordSource for n more words with the same config, random
        // source and pool.
        session = new TypingSession(cfg, words, n => WordSource.Generate(cfg, rng, mine, n));
        surface.Session = session;
        results.Visibility = Visibility.Collapsed;
        testView.Visibility = Visibility.Visible;
        // Forces the caret to snap to the new text rather than slide from the old run's position.
        caretPos = new Point(double.NaN, 0);
        UpdateHeader();
        UpdateLive();
        UpdateFocusHint();
        Dispatcher.BeginInvoke(() => surface.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    void UpdateFocusHint() =>
        focusHint.Visibility = surface.IsKeyboardFocused || !IsVisible ? Visibility.Collapsed : Visibility.Visible;

    void OnText(string text)
    {
        // Input after the finish is dropped. Control characters such as tab or backspace that
        // arrive as text are filtered out, and each character is stamped with the current time.
        if (session.Finished) return;
        foreach (var c in text)
            if (!char.IsControl(c))
                session.Type(c, Now);
        // Restarts the 0.6 s window in which the caret stays solid.
        lastKeyAt = Now;
        surface.InvalidateVisual();
        UpdateLive();
        // Typing the last character of a word- or sentence-based run ends it here, without waiting
        // for Tick.
        if (session.Finished) ShowResults();
    }

    void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Back:
                // Holding Ctrl deletes a whole word, as the hint line advertises.
                session.Backspace(Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
                lastKeyAt = Now;
                surface.InvalidateVisual();
                UpdateLive();
                e.Handled = true;
                break;
            // Marked handled so Tab restarts the test instead of moving focus.
            case Key.Tab:
                NewTest(sameWords: true);
                e.Handled = true;
                break;
            case Key.Escape:
                NewTest();
                e.Handled = true;
                break;
        }
    }

    void Tick()
    {
        // Idle before the first key and after the finish. A timed run running out is detected
        // through session.Tick.
        if (!session.Started || session.Finished) return;
        session.Tick(Now);
        UpdateLive();
        if (session.Finished) ShowResults();
    }

    void UpdateLive()
    {
        var s = session;
        if (s.Config.Mode == GameMode.Time)
            bigClock.Text = ((int)Math.Ceiling(s.Clock(Now))).ToString();
        else
            bigClock.Text = $"{Math.Min(s.Current, s.Words.Count)}/{s.Words.Count}";
        // Speeds and accuracy show dashes until the first keystroke starts the session.
        if (!s.Started) { liveWpm.Text = liveRaw.Text = "–"; liveAcc.Text = "–"; return; }
        var (wpm, raw) = s.Speeds(Now);
        liveWpm.Text = Math.Round(wpm).ToString(System.Globalization.CultureInfo.InvariantCulture);
        liveRaw.Text = Math.Round(raw).ToString(System.Globalization.CultureInfo.InvariantCulture);
        liveAcc.Text = Math.Round(s.Accuracy) + "%";
    }

    void ShowResults()
    {
        var cfg = session.Config;
        var result = session.Result(Now);
        // Captured before Record so the results view can compare the run against the previous
        // best.
        var prevBest = stats.BestFor(cfg);
        // Runs shorter than 5 seconds skip Record entirely through the short-circuit and never
        // count as a new best.
        bool newBest = result.Seconds >= 5 && stats.Record(cfg, result, DateTime.Now);
        // A second rounded best is kept only when the run beats it with accuracy of at least 75%.
        // For example, 81.6 wpm at 90% stores 82.
        if (result.Wpm > S.TypingGameBestWpm && result.Accuracy >= 75) { S.TypingGameBestWpm = (int)Math.Round(result.Wpm); S.Save(); }
        testView.Visibility = Visibility.Collapsed;
        results.Visibility = Visibility.Visible;
        results.Show(cfg, result, newBest, prevBest);
        UpdateHeader();
        // Focus moves to the page, so the page's preview handler now drives Tab, Enter and Esc.
        Focus();
    }

    void UpdateHeader()
    {
        var best = stats.BestFor(Config);
        // Both the record lookup and the label follow the current pickers, not the finished run.
        bestLabel.Text = best != null ? $"Best {Math.Round(best.Value)} wpm · {Config.Label}" : "No record yet · " + Config.Label;
        int streak = stats.Streak(DateTime.Now);
        streakLabel.Text = streak == 0 ? "Start a streak today" : $"{streak}-day streak";
        // The sparkline shows the wpm of the last 20 recorded runs at most.
        spark.Values = stats.History.TakeLast(20).Select(h => h.Wpm).ToList();
    }

    void AnimateCaret(object? s, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // The frame step is clamped to 0–0.1 s, so a stalled frame cannot fling the caret across
        // the text.
        double dt = lastFrame == TimeSpan.Zero ? 0.016 : Math.Clamp((now - lastFrame).TotalSeconds, 0, 0.1);
        lastFrame = now;
        var target = surface.CaretTarget;
        caret.Height = surface.LineHeight * 0.62;
        // Snaps on the first frame after NaN or when the target jumps more than 2.5 line heights
        // vertically. Smaller moves, such as to the next line, glide.
        if (double.IsNaN(caretPos.X) || Math.Abs(target.Y - caretPos.Y) > surface.LineHeight * 2.5)
        {
            caretPos = target; // new line — snap
        }
        else
        {
            // The exponential easing is frame-rate independent. At 60 fps dt is about 0.0167,
            // giving a rate of about 0.373; at 30 fps the rate is about 0.607, which equals two 60
            // fps steps (1 − 0.627²).
            double rate = 1 - Math.Exp(-dt * 28);
            caretPos = new Point(caretPos.X + (target.X - caretPos.X) * rate, caretPos.Y + (target.Y - caretPos.Y) * rate);
        }
        // Shifting by about half the 2.5 width centres the bar on the target. The 0.19 top offset
        // plus the 0.62 height leaves equal 0.19 margins, centring it vertically in the line.
        Canvas.SetLeft(caret, caretPos.X - 1);
        Canvas.SetTop(caret, caretPos.Y + surface.LineHeight * 0.19);
        // typing keeps the caret solid; a pause brings the blink back
        double elapsed = Now - lastKeyAt;
        // Hidden when unfocused or finished and solid for 0.6 s after a key. After that it pulses
        // between 0.1 and 1 with a 1.05 s period, starting from full opacity.
        caret.Opacity = !surface.IsKeyboardFocused || session.Finished ? 0
            : elapsed < 0.6 ? 1
            : 0.55 + 0.45 * Math.Cos((elapsed - 0.6) * Math.PI * 2 / 1.05);
    }

    /// <summary>
    /// Re-reads stats for the chips, such as the streak and recent history.
    /// </summary>
    public override void Refresh() => UpdateHeader();

    /// <summary>
    /// The surface paints its own text, so a repaint picks up the new colours.
    /// </summary>
    public override void Recolor() => surface.InvalidateVisual();

    /// <summary>Compact text-button toggle — ToggleButton looks just like Button until checked, so this paints its own on/off states.</summary>
    private sealed class ToggleButtonLite : System.Windows.Controls.Button
    {
        public bool IsOn { get; private set; }
        public event Action? Changed;
        public ToggleButtonLite(string label)
        {
            // Uses the Button style resource keyed by the Button type, so the toggle matches the
            // other buttons apart from its own on/off painting.
            SetResourceReference(FrameworkElement.StyleProperty, typeof(System.Windows.Controls.Button));
            Content = label;
            Padding = new Thickness(12, 6, 12, 6);
            Margin = new Thickness(0, 0, 6, 6);
            Paint();
            // The state flips before repainting, so Changed listeners building the next Config
            // read the new IsOn.
            Click += (_, _) => { IsOn = !IsOn; Paint(); Changed?.Invoke(); };
        }

        private void Paint()
        {
            // When on, a dynamic accent brush follows theme changes. When off, assigning a fixed
            // brush replaces that resource reference.
            if (IsOn) SetResourceReference(Control.BackgroundProperty, "AccentSoftBrush");
            else Background = Theme.Brush(Colors.White, 0.06);
            Foreground = Theme.Brush(IsOn ? Theme.Text : Theme.TextDim);
        }
    }
}
