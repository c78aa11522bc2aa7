/*
 * Three settings pages, for AI, appearance and grammar, that build their controls once in the
 * constructor and fill the parts that change in Refresh. Each control reads its value through a
 * getter on S and writes through a setter. Save is called on focus loss, on a swatch change or
 * after a slider settles. The AI and grammar pages share one static link to the Shortcuts page.
 * Controller supplies the AI client, popup, account and store that the pages read and change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Lumina.App.Native;
using Lumina.App.Ui;
using Page = Lumina.App.Ui.Page;
using Lumina.Core;
using static Lumina.App.Ui.Page;
using static Lumina.App.Ui.Theme;

namespace Lumina.App.Pages;

/// <summary>AI — cloud with Pro, or a local model.</summary>
public sealed class AiPage : Page
{
    /// <summary>
    /// Only one of these two panels is visible at a time, chosen in Refresh from S.AiSource.
    /// </summary>
    private readonly StackPanel cloudBox = new(), localBox = new();
    /// <summary>
    /// Filled in Refresh from the account state, because the plan can still be loading when the
    /// page is built.
    /// </summary>
    private readonly TextBlock allowance = new()
    { FontSize = 13, Foreground = Brush(TextDim), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock result = new()
    { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
      TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Its content is replaced with a new card on every Refresh, so the listed hotkeys follow the
    /// current settings.
    /// </summary>
    private readonly ContentControl actions = new() { Focusable = false };

    public AiPage(Controller ctrl)
        : base(ctrl, "Lumina AI", "Fix, improve, shorten, summarize or change the tone of any text you select, in any app.")
    {
        Body.Children.Add(new Border
        {
            Background = Brush(Pro, .12), BorderBrush = Brush(Pro, .28), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 4, 0, 4),
            Child = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13,
                Text = "Efficient by design: the offline engine handles suggestions, autocorrect and grammar instantly, and AI is used only when you ask. Only the text you select is sent — never anything from excluded apps, private windows or password fields.",
            },
        });

        Body.Children.Add(Section("Where AI runs"));
        Body.Children.Add(new Card().Add(SegRow("AI source",
            "Lumina AI is part of Pro. A local model runs on your own hardware.",
            new[] { ("lumina", "Lumina AI"), ("local", "Local model") },
            () => S.AiSource, v =>
            {
                S.AiSource = v;
                // Refresh is queued on the dispatcher instead of called directly, so it runs after
                // this setter and the segmented row's own handling have returned.
                Dispatcher.BeginInvoke(new Action(Refresh));
            }, "ai", "#BF5AF2")));

        var accountBtn = new Button { Content = "Account & Pro" };
        accountBtn.Click += (_, _) =>
            (Window.GetWindow(this) as SettingsWindow)?.ShowPage("account");
        Card cloud = new Card().Add(Row("Lumina AI", "", accountBtn, "cloud", "#BF5AF2"));

        cloud.Add(new Border { Padding = new Thickness(14, 4, 14, 12), Child = allowance });
        cloudBox.Children.Add(cloud);
        Body.Children.Add(cloudBox);

        Card local = new();
        local.Add(ToggleRow("Enable the local model",
            "Your own chat-completions endpoint on this PC or network.",
            () => S.LlmEnabled, v => S.LlmEnabled = v, "ai", "#BF5AF2"));
        (Func<string> Get, Action<string> Set, string Label, string Placeholder, bool Secret)[] localRows =
        {
            (() => S.LlmEndpoint, v => S.LlmEndpoint = v, "Endpoint", "http://localhost:11434/v1", false),
            (() => S.LlmModel, v => S.LlmModel = v, "Model", "model name", false),
            (() => S.LlmApiKey, v => S.LlmApiKey = v, "API key", "optional for local models", true),
        };
        // Each row's closures use that row's own getter and setter, because a C# foreach variable
        // is new on each pass.
        foreach (var r in localRows)
        {
            Control box;
            // The API key row uses a PasswordBox so the key is masked. The other rows use plain
            // text boxes.
            if (r.Secret)
            {
                var pb = new PasswordBox { Width = 300, Password = r.Get() };
                // The value is trimmed and saved only when focus leaves the box, not on each
                // keystroke.
                pb.LostFocus += (_, _) => { r.Set(pb.Password.Trim()); Save(); };
                box = pb;
            }
            else
            {
                var tb = new TextBox { Width = 300, Text = r.Get() };
                tb.LostFocus += (_, _) => { r.Set(tb.Text.Trim()); Save(); };
                box = tb;
            }
            local.Add(Row(r.Label, "", Placeholder.Wrap(box, r.Placeholder), "", "#7C8CFF"));
        }
        local.Add(ToggleRow("Whole-line suggestions",
            "Pauses after a few words and offers to finish the sentence (local model only).",
            () => S.LlmLineSuggestions, v => S.LlmLineSuggestions = v));
        var test = new Button { Content = "Test connection" };
        // The button is disabled while the test is awaited, so a second click can't start an
        // overlapping test.
        test.Click += async (_, _) =>
        {
            result.Text = "Testing…";
            result.Foreground = Brush(TextDim);
            test.IsEnabled = false;
            var (ok, message) = await Ctrl.Ai.TestAsync();
            test.IsEnabled = true;
            // Long messages are cut to their first 120 characters, so a 300-character error shows
            // only characters 0 to 119 after the ✗ mark.
            result.Text = (ok ? "✓ Connected — " : "✗ ") +
                          (message.Length > 120 ? message[..120] : message);
            result.Foreground = Brush(ok ? Good : Bad);
        };
        localBox.Children.Add(local.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(14, 10, 14, 12),
            Children = { test, result },
        }));

        Body.Children.Add(localBox);

        Body.Children.Add(Section("AI actions"));
        Body.Children.Add(actions);
        Body.Children.Add(GrammarPage.ShortcutsLink(this));
        Body.Children.Add(Hint("Every result opens in a preview card first: Replace selection, Copy, or close it. Nothing changes until you choose."));
    }

    public override void Refresh()
    {
        Card card = new();
        // Summarize shows the summarize hotkey. Every other task shares the rewrite hotkey and
        // adds a "pick the action" step.
        foreach (var (task, (name, symbol)) in AiClient.Labels)
            card.Add(Row(name,
                task == AiTask.Summarize ? "Select text, press the shortcut." : "Select text, press the shortcut, pick the action.",
                Caps.For(task == AiTask.Summarize ? S.SummarizeHotkey : S.RewriteHotkey), symbol, "#BF5AF2"));
        actions.Content = card;

        // Only the exact value "lumina" shows the cloud panel. Any other value shows the local
        // model panel.
        bool cloudChosen = S.AiSource == "lumina";
        cloudBox.Visibility = cloudChosen ? Visibility.Visible : Visibility.Collapsed;
        localBox.Visibility = cloudChosen ? Visibility.Collapsed : Visibility.Visible;

        var account = Ctrl.Account;
        // The states are checked in order: signed out gives the sign-in prompt, a null Plan means
        // the plan is still being fetched, then Pro shows the remaining daily count, and anything
        // else shows the upgrade hint.
        allowance.Text = account.SignedIn
            ? account.Plan is null
                ? "Checking your plan…"
                : account.Plan.Pro
                    ? $"{account.Plan.AiLeftToday} of {account.Plan.AiDailyLimit} AI actions left today. The allowance refreshes every day."
                    : "Lumina AI is part of Pro. Upgrade or start a trial from Account & Pro."
            : "Sign in to your Lumina account to use cloud AI. New accounts can start a free Pro trial.";
    }
}

/// <summary>Appearance — accent colour, popup size, opacity, preview, system behaviour.</summary>
public sealed class AppearancePage : Page
{
    /// <summary>
    /// setAccent is called after the setting is saved, so the caller can apply the new colour at
    /// once.
    /// </summary>
    public AppearancePage(Controller ctrl, Action<string> setAccent)
        : base(ctrl, "Appearance", "Make it yours.")
    {
        var swatches = new Swatches(S.Accent);
        swatches.Changed += c =>
        {
            S.Accent = c;
            Save();
            setAccent(c);
        };
        Card card = new Card().Add(Row("Accent colour", "Used for highlights, toggles and the suggestion dot.", swatches));
        card.Add(SegRow("Suggestion position",
            "Follow the caret, or dock a bar at the bottom of the screen (more reliable in apps that hide their caret).",
            new[] { ("caret", "Near caret"), ("dock", "Docked") },
            () => S.PopupPosition, v => S.PopupPosition = v));
        // The slider works in percent while the setting holds a fraction. A scale of 1.1 shows as
        // 110, and a drag to 123.4 is rounded to 123 and stored as 1.23.
        card.Add(Row("Popup size", "", Slider(80, 140, S.PopupScale * 100, v => S.PopupScale = v / 100)));
        card.Add(Row("Popup opacity", "", Slider(55, 100, S.PopupOpacity * 100, v => S.PopupOpacity = v / 100)));
        card.Add(ToggleRow("Animations", "Fades and the pulsing indicator.", () => S.Animations, v => S.Animations = v));

        Body.Children.Add(card);

        var preview = new Button { Content = "Preview the suggestion pill", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        preview.Click += (_, _) => ShowPreview();
        Body.Children.Add(preview);

        Body.Children.Add(Section("System"));
        Body.Children.Add(new Card()
            .Add(ToggleRow("Start with Windows", "Lumina lives in the system tray.", () => S.StartWithWindows,
                v => { S.StartWithWindows = v; Controller.SetStartup(v); }, "play", "#30D158"))
            .Add(ToggleRow("Start minimized to the tray", "", () => S.StartHidden, v => S.StartHidden = v)));
    }

    private Slider Slider(double min, double max, double value, Action<double> set)
    {
        // Value is set before the ValueChanged handler is attached, so building the page neither
        // writes nor saves anything.
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, Width = 200 };
        // A drag persists once it settles.
        var debounce = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(250) };
        // The timer stops itself, so each settled drag saves only once.
        debounce.Tick += (_, _) => { debounce.Stop(); Save(); };
        // The setter runs on every change, but each change restarts the 250 ms timer, so Save runs
        // only after the value has stayed still that long.
        slider.ValueChanged += (_, e) =>
        {
            set(Math.Round(e.NewValue));
            debounce.Stop();
            debounce.Start();
        };
        return slider;
    }

    private void ShowPreview()
    {
        var popup = Ctrl.Popup;
        // Fixed sample data, so the pill can be shown without any real typing context.
        popup.SetView(new View("prefix", ["suggestion", "suggested", "suggest"], 0, "sugg", null));
        popup.Present();
        var (x, y) = Win32.CursorPos();
        // The pointer position stands in for a caret as a 2 by 24 rectangle, so the pill appears
        // beside the mouse.
        popup.Place(new Win32.RECT { Left = x, Top = y, Right = x + 2, Bottom = y + 24 }, "below",
            8, "left");
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3200) };
        // One tick dismisses the preview after 3.2 seconds and stops the timer, so it fires once.
        timer.Tick += (_, _) => { timer.Stop(); popup.Dismiss(); };
        timer.Start();
    }
}

/// <summary>Grammar — toggle, categories, behaviour, muted rules.</summary>
public sealed class GrammarPage : Page
{
    /// <summary>
    /// Extended selection lets several muted rules be selected and un-muted in one click.
    /// </summary>
    private readonly ListBox muted = new() { Height = 120, SelectionMode = SelectionMode.Extended };
    private readonly ContentControl checkKey = new() { Focusable = false };

    public GrammarPage(Controller ctrl)
        : base(ctrl, "Grammar", "Proofreading with explanations, entirely on your PC.")
    {
        Body.Children.Add(new Card()
            .Add(ToggleRow("Check my writing", "Looks for grammar, spelling, punctuation and wordiness.",
                () => S.Grammar, v => S.Grammar = v, "grammar", "#BF5AF2"))
            .Add(ToggleRow("Review each sentence when I finish it", "Runs after . ! or ?",
                () => S.GrammarOnSentenceEnd, v => S.GrammarOnSentenceEnd = v))
            .Add(ToggleRow("Suggest the fix right by the text", "Tab applies it, keep typing to leave it.",
                () => S.GrammarInline, v => S.GrammarInline = v))
            .Add(ToggleRow("Show the floating indicator", "The ring that shows how many suggestions are waiting.",
                () => S.GrammarBadge, v => S.GrammarBadge = v, "sparkle", "#FF6B7A")));

        Body.Children.Add(Section("What to look for"));
        Card categories = new();
        Dictionary<string, string> descriptions = new()
        {
            ["grammar"] = "Agreement, confusable words, verb forms, capitalization.",
            ["spelling"] = "Words that are not in the dictionary or your personal memory.",
            ["punctuation"] = "Spacing, repeated marks, missing question marks.",
            ["clarity"] = "Shorter ways to say the same thing.",
        };
        // A category missing from S.GrammarCategories counts as on, and a category without a
        // description gets an empty one.
        foreach (var (key, (name, _)) in GrammarInfo.Categories)
            categories.Add(ToggleRow(name, descriptions.GetValueOrDefault(key, ""),
                () => S.GrammarCategories.GetValueOrDefault(key, true),
                v => S.GrammarCategories = new Dictionary<string, bool>(S.GrammarCategories) { [key] = v }));
        Body.Children.Add(categories);

        Body.Children.Add(Section("Shortcuts"));
        Body.Children.Add(new Card().Add(Row("Check selection",
            "Select text anywhere, press the shortcut, and review it in a card.",
            checkKey)));
        Body.Children.Add(ShortcutsLink(this));

        Body.Children.Add(Section("Muted rules"));
        StackPanel mutedPanel = new() { Margin = new Thickness(14, 10, 14, 12) };
        mutedPanel.Children.Add(muted);
        var unmute = new Button { Content = "Un-mute selected", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        unmute.Click += (_, _) => Unmute();
        mutedPanel.Children.Add(unmute);
        Body.Children.Add(new Card().Add(mutedPanel));
    }

    /// <summary>Opens the Shortcuts page from any AI or grammar page.</summary>
    internal static TextBlock ShortcutsLink(FrameworkElement from)
    {
        var link = new Hyperlink(new Run("Change shortcuts…"))
        { Foreground = Brush(Theme.Info) };
        // The window is found when the link is clicked, not when it is built. If the element isn't
        // hosted in a SettingsWindow, the click does nothing.
        link.Click += (_, _) => (Window.GetWindow(from) as SettingsWindow)?.ShowPage("shortcuts");
        return new TextBlock { Margin = new Thickness(4, 8, 0, 0), FontSize = 12.5, Inlines = { link } };
    }

    public override void Refresh()
    {
        checkKey.Content = Caps.For(S.GrammarHotkey);

        muted.Items.Clear();
        List<(string, string)> entries;
        // The ignore list is copied and sorted under the store's lock, so the list box is filled
        // without holding the lock.
        lock (Ctrl.Store.Sync)
            entries = Ctrl.Store.GIgnores
                .OrderBy(x => x.Item1).ThenBy(x => x.Item2).ToList();
        foreach (var (rule, offending) in entries)
        {
            // A rule without a display entry falls back to its raw identifier.
            string label = GrammarInfo.Info.TryGetValue(rule, out var info) ? info.Item2 : rule;
            muted.Items.Add(new ListBoxItem
            {
                Content = label + (offending.Length > 0 ? "  ·  “" + offending + "”" : "  ·  all occurrences"),
                Tag = (rule, offending),
            });
        }
        // The placeholder item is disabled and has no Tag, so it can't be selected for un-muting.
        if (entries.Count == 0)
            muted.Items.Add(new ListBoxItem
            {
                Content = "No muted rules. Use “Never flag this” on a grammar card to mute one.",
                IsEnabled = false,
                Foreground = Brush(Theme.TextFaint),
            });
    }

    private void Unmute()
    {
        // The selection is copied first because Refresh clears and refills the list. The tuple
        // stored in Tag is read back through ITuple, and any item without a matching pair is
        // skipped.
        foreach (var item in muted.SelectedItems.Cast<ListBoxItem>().ToList())
            if (item.Tag is ITuple { Length: 2 } t && t[0] is string rule && t[1] is string offending)
                Ctrl.Store.UnignoreGrammar(rule, offending);
        Refresh();
    }
}
