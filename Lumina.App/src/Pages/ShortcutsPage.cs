/*
 * Builds a settings page on which each keyboard shortcut is a row with a key recorder, a reset
 * button and a warning line. Another row picks the modifier that is pressed with digits 1–9 to
 * choose a suggestion, and a third picks and tests the microphone. Every proposed key passes
 * through Check, which rejects invalid keys and clashes with other shortcuts or the pick modifier.
 * Accepted values are written to S, then saved, applied to the controller and redrawn by Refresh.
 * Ctrl.Engine is stopped while a recorder captures keys and is started again when capture ends or
 * the page unloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.App.Ui;
using Lumina.App.Voice;

namespace Lumina.App.Pages;

/// <summary>Every shortcut Lumina listens for: changeable, with a one-key reset.</summary>
public sealed class ShortcutsPage : Ui.Page
{
    /// <summary>
    /// Links one setting in S (through Get and Set) to its title and default spec; Global marks
    /// shortcuts that Check requires to carry a modifier.
    /// </summary>
    private sealed record Binding(
        string Title,
        string Desc,
        Func<string> Get,
        Action<string> Set,
        string Default,
        bool Global)
    {
        /// <summary>
        /// Add sets Recorder and Warning right after it registers the binding; null! covers only
        /// the gap before that.
        /// </summary>
        public KeyRecorder Recorder { get; set; } = null!;
        public TextBlock Warning { get; set; } = null!;
    }

    /// <summary>
    /// Each binding in the order Add registered it; the reset-all button, the duplicate test in
    /// Check and Refresh all walk this list.
    /// </summary>
    private readonly List<Binding> bindings = [];
    private readonly TextBlock pickLabel = new()
    {
        FontSize = 13,
        Foreground = Theme.Brush(Theme.TextDim),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 12, 0),
    };
    private readonly TextBlock pickWarning = Warn();
    private readonly StackPanel pickButtons = new() { Orientation = Orientation.Horizontal };

    /// <summary>
    /// The value goes into S.PickModifier; an empty value means "Off", and both Check and
    /// TrySetPick then skip the digit clash test.
    /// </summary>
    private static readonly (string value, string label)[] PickOptions =
    [
        ("alt", "Alt"),
        ("ctrl", "Ctrl"),
        ("ctrl+alt", "Ctrl+Alt"),
        ("", "Off"),
    ];

    public ShortcutsPage(Controller ctrl) : base(ctrl, "Shortcuts",
        "Change any key Lumina listens for. Click a shortcut, then press the new keys.")
    {
        Body.Children.Add(Section("Suggestions"));
        Card suggest = new();
        suggest.Add(Add(new Binding("Accept", "Insert the highlighted suggestion or grammar fix.",
            () => S.AcceptKey, v => S.AcceptKey = v, "tab", Global: false)));
        suggest.Add(Add(new Binding("Next choice", "Move the highlight to the next suggestion.",
            () => S.NextChoiceKey, v => S.NextChoiceKey = v, "ctrl+down", Global: false)));
        suggest.Add(Add(new Binding("Previous choice", "Move the highlight back.",
            () => S.PrevChoiceKey, v => S.PrevChoiceKey = v, "ctrl+up", Global: false)));
        // The pick-modifier row sits inside the suggestions card, between the choice keys and
        // Dismiss.
        suggest.Add(PickRow());
        suggest.Add(Add(new Binding("Dismiss", "Hide the suggestion pill.",
            () => S.DismissKey, v => S.DismissKey = v, "esc", Global: false)));
        Body.Children.Add(suggest);
        Body.Children.Add(Hint("Suggestion keys only act while the pill is showing; the rest of the "
            + "time they type normally."));

        Body.Children.Add(Section("Actions (work in every app)"));
        Card actions = new();
        actions.Add(Add(new Binding("Check grammar", "Select text anywhere and review it in a card.",
            () => S.GrammarHotkey, v => S.GrammarHotkey = v, "ctrl+alt+g", Global: true)));
        actions.Add(Add(new Binding("Lumina AI actions", "Fix, improve, shorten or change the tone of the selection.",
            () => S.RewriteHotkey, v => S.RewriteHotkey = v, "ctrl+alt+r", Global: true)));
        actions.Add(Add(new Binding("Summarize", "A short summary of the selected text.",
            () => S.SummarizeHotkey, v => S.SummarizeHotkey = v, "ctrl+alt+s", Global: true)));
        actions.Add(Add(new Binding("Pause / resume Lumina", "Works everywhere, even while paused.",
            () => S.PauseHotkey, v => S.PauseHotkey = v, "ctrl+alt+p", Global: true)));
        Body.Children.Add(actions);

        // Voice typing (Pro): hold the dictation key to speak, release to type.
        Body.Children.Add(Section("Voice typing  ·  Pro"));
        Card voice = new();
        voice.Add(ToggleRow("Voice typing",
            "Hold the key, talk, release — your words are typed where the cursor is. English and "
            + "Indian languages.",
            () => S.VoiceTyping, v => S.VoiceTyping = v, "ai", "#BF5AF2"));
        voice.Add(Add(new Binding("Hold to talk", "Keep these keys pressed while you speak; Esc cancels.",
            () => S.VoiceKey, v => S.VoiceKey = v, "ctrl+space", Global: true)));
        voice.Add(MicrophoneRow());
        Body.Children.Add(voice);

        Button reset = new() { Content = "Reset all to defaults", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
        // Writes every default straight through Set without calling Check, resets the pick
        // modifier to "alt", then commits once; Refresh afterwards shows any clash among the
        // defaults as a warning.
        reset.Click += (_, _) =>
        {
            foreach (Binding b in bindings)
            {
                b.Set(b.Default);
            }
            S.PickModifier = "alt";
            Commit();
        };
        Body.Children.Add(reset);
    }

    /// <summary>
    /// Each call returns a new collapsed line; Show makes it visible only when it has text, and the
    /// negative top margin tucks it under its row.
    /// </summary>
    private static TextBlock Warn() => new()
    {
        FontSize = 12.5,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(14, -4, 14, 10),
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Registers the binding, seeds the recorder with the current setting, wires its events to
    /// TrySet, and returns the row with its warning line beneath it.
    /// </summary>
    private UIElement Add(Binding b)
    {
        bindings.Add(b);
        b.Recorder = new KeyRecorder(b.Get());
        b.Warning = Warn();
        b.Recorder.RecordingChanged += on =>
        {
            if (on)
            {
                Ctrl.Engine.Stop();
            }
            else
            {
                Ctrl.Engine.Start();
            }
        };
        // Leaving the page must never leave the keyboard hook stopped.
        Unloaded += (_, _) =>
        {
            if (!Ctrl.Engine.Running)
            {
                Ctrl.Engine.Start();
            }
        };
        // Recorded keys and reset requests both go through TrySet, so a default is checked too and
        // is rejected if another shortcut already holds it.
        b.Recorder.Recorded += spec => TrySet(b, spec);
        b.Recorder.ResetRequested += () => TrySet(b, b.Default);

        Button reset = new()
        {
            Content = new TextBlock { Text = Theme.Icons["undo"], FontFamily = Theme.IconFont, FontSize = 12 },
            Tag = "flat",
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Reset to " + KeySpec.Format(b.Default),
        };
        reset.Click += (_, _) => TrySet(b, b.Default);

        StackPanel keys = new() { Orientation = Orientation.Horizontal };
        keys.Children.Add(b.Recorder);
        keys.Children.Add(reset);

        StackPanel stack = new();
        stack.Children.Add(Row(b.Title, b.Desc, keys));
        stack.Children.Add(b.Warning);
        return stack;
    }

    /// <summary>
    /// Fills pickButtons once from PickOptions; each button's DataContext keeps its option value so
    /// Refresh can highlight the one that matches S.PickModifier.
    /// </summary>
    private UIElement PickRow()
    {
        foreach ((string value, string label) in PickOptions)
        {
            Button b = new()
            {
                Content = label,
                DataContext = value,
                Padding = new Thickness(11, 5, 11, 5),
                BorderThickness = new Thickness(0),
                FontSize = 12.5,
            };
            b.Click += (_, _) => TrySetPick(value);
            pickButtons.Children.Add(b);
        }
        StackPanel keys = new() { Orientation = Orientation.Horizontal };
        keys.Children.Add(pickLabel);
        keys.Children.Add(new Border { Background = Theme.Brush(Colors.White, 0.07), CornerRadius = new CornerRadius(9), Padding = new Thickness(2), Child = pickButtons });

        StackPanel stack = new();
        stack.Children.Add(Row("Pick a choice", "Insert suggestion 1–9 directly with a modifier and its number.", keys));
        stack.Children.Add(pickWarning);
        return stack;
    }

    /// <summary>Why the key is rejected: reserved now, or a reason to warn about.</summary>
    private (string? reject, string? warn) Check(Binding b, string spec, string? pickMod = null)
    {
        if (!KeySpec.IsValid(spec))
        {
            return ("That key can't be used as a shortcut.", null);
        }
        List<string> parts = KeySpec.Parts(spec);
        // The last part is the key itself, so for "ctrl+down" the key is "down".
        string key = parts[^1];
        bool mod = KeySpec.HasModifier(spec);
        if (b.Global && !mod)
        {
            return ("Shortcuts that work in every app need Ctrl, Alt, Shift or Win.", null);
        }
        // Without a modifier, one-character keys, space and backspace are rejected for pill keys;
        // "tab" and "esc" pass because their names are longer than one character.
        if (!b.Global && !mod && (key.Length == 1 || key is "space" or "backspace"))
        {
            return ("That would stop you typing this key while a suggestion is showing.", null);
        }
        foreach (Binding other in bindings.Where(o => o != b))
        {
            if (KeySpec.Same(spec, other.Get()))
            {
                return ($"Already used by “{other.Title}”.", null);
            }
        }
        // With the modifier "alt", each of the nine specs KeySpec.Pick builds for digits 1–9
        // counts as taken.
        string choicePrefix = pickMod ?? S.PickModifier;
        for (int digit = 1; digit <= 9; digit++)
        {
            if (choicePrefix.Length > 0 && KeySpec.Same(spec, KeySpec.Pick(choicePrefix, digit)))
            {
                return ($"Already used by “Pick a choice” ({KeySpec.PickLabel(choicePrefix)}).", null);
            }
        }
        // Only a warning: the text names the key's common use, and the suffix depends on whether
        // the shortcut is global.
        if (KeySpec.CommonUse(spec) is { } use)
        {
            return (null, use + (b.Global ? " Lumina will take it over everywhere." : " Lumina takes it only while a suggestion is showing."));
        }
        if (!b.Global && key == "enter" && !mod)
        {
            return (null, "Enter won't start a new line while a suggestion is showing.");
        }
        return (null, null);
    }

    /// <summary>
    /// Normalizes first so that Check and the stored value see the same form; on rejection the
    /// setting is left unchanged and the warning turns red.
    /// </summary>
    private void TrySet(Binding b, string spec)
    {
        spec = KeySpec.Normalize(spec);
        (string? reject, _) = Check(b, spec);
        if (reject is not null)
        {
            Show(b.Warning, KeySpec.Format(spec) + ": " + reject, Theme.Bad);
            return;
        }
        b.Set(spec);
        Commit();
    }

    /// <summary>
    /// Refuses a modifier when any shortcut equals one of its nine digit specs; "Off" never
    /// clashes. On success the Refresh inside Commit clears pickWarning.
    /// </summary>
    private void TrySetPick(string mod)
    {
        foreach (Binding b in bindings)
        {
            for (int digit = 1; digit <= 9; digit++)
            {
                if (mod.Length > 0 && KeySpec.Same(b.Get(), KeySpec.Pick(mod, digit)))
                {
                    Show(pickWarning,
                        $"{KeySpec.PickLabel(mod)} would clash with “{b.Title}” ({KeySpec.Format(b.Get())}).",
                        Theme.Bad);
                    return;
                }
            }
        }
        S.PickModifier = mod;
        Commit();
    }

    /// <summary>
    /// Save persists S, ApplySettings passes the new keys to the controller, and Refresh redraws
    /// the page from S.
    /// </summary>
    private void Commit()
    {
        S.Save();
        Ctrl.ApplySettings();
        Refresh();
    }

    /// <summary>
    /// A null or empty text hides the line, so the same call both shows and clears a warning.
    /// </summary>
    private static void Show(TextBlock t, string? text, Color c)
    {
        t.Text = text ?? "";
        t.Foreground = Theme.Brush(c);
        t.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Reloads each recorder from S and reruns Check, so warnings reflect the current state of
    /// every shortcut; a rejection shows in Theme.Bad and takes precedence over a warning in
    /// Theme.Warn.
    /// </summary>
    public override void Refresh()
    {
        foreach (Binding b in bindings)
        {
            string spec = b.Get();
            b.Recorder.Spec = spec;
            (string? reject, string? warn) = Check(b, spec);
            Show(b.Warning, reject ?? warn, reject is not null ? Theme.Bad : Theme.Warn);
        }
        pickLabel.Text = KeySpec.PickLabel(S.PickModifier);
        Show(pickWarning, null, Theme.Bad);
        foreach (Button b in pickButtons.Children.OfType<Button>())
        {
            // Only the button whose stored value equals S.PickModifier gets the accent background
            // and white text.
            bool on = (string?)b.DataContext == S.PickModifier;
            if (on)
            {
                b.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
            }
            else
            {
                b.Background = Brushes.Transparent;
            }
            b.Foreground = on ? Brushes.White : Theme.Brush(Theme.TextDim);
        }
    }

    /// <summary>Microphone picker with a live level meter and a test that stops by itself
    /// after six seconds.</summary>
    private UIElement MicrophoneRow()
    {
        // The picker button, the level bar and the Test button share the recorder, the timer and
        // the peak level kept in these locals.
        Button mic = new() { Padding = new Thickness(12, 6, 12, 6), MinWidth = 200,
            HorizontalContentAlignment = HorizontalAlignment.Left };
        // Rebuilds the button content from S.VoiceMicrophone; an empty name is shown as "Windows
        // default".
        void Label()
        {
            string name = S.VoiceMicrophone.Length == 0 ? "Windows default" : S.VoiceMicrophone;
            StackPanel label = new() { Orientation = Orientation.Horizontal };
            label.Children.Add(new TextBlock { Text = name, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis });
            label.Children.Add(new TextBlock { Text = "  \uE70D", FontFamily = Theme.IconFont, FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Brush(Theme.TextDim) });
            mic.Content = label;
        }
        Label();
        mic.Click += (_, _) =>
        {
            // The menu is rebuilt on every click, so the device list is read fresh each time it
            // opens.
            ContextMenu menu = new() { PlacementTarget = mic };
            void Item(string header, string value)
            {
                MenuItem item = new() { Header = header, IsCheckable = true, IsChecked = S.VoiceMicrophone == value };
                // Calls Save and relabels the button instead of calling Commit, so no Refresh
                // follows a microphone change.
                item.Click += (_, _) => { S.VoiceMicrophone = value; Save(); Label(); };
                menu.Items.Add(item);
            }
            Item("Windows default", "");
            List<string> devices = VoiceRecorder.Devices();
            foreach (string name in devices)
            {
                Item(name, name);
            }
            if (devices.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "No microphones found", IsEnabled = false });
            }
            menu.Items.Add(new Separator());
            MenuItem settings = new() { Header = "Windows microphone privacy settings…" };
            settings.Click += (_, _) => Links.Open("ms-settings:privacy-microphone");
            menu.Items.Add(settings);
            menu.IsOpen = true;
        };

        // Holds the highest level reported since the last tick.
        float level = 0;
        System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(60) };
        VoiceRecorder rec = new();
        Border fill = new() { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        fill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        Border meter = new() { Width = 120, Height = 6, CornerRadius = new CornerRadius(3),
            Background = Theme.Brush(Colors.White, 0.12), Child = fill, Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center };
        Button test = new() { Content = "Test", Padding = new Thickness(14, 6, 14, 6) };
        rec.Level += l => level = Math.Max(level, l);
        timer.Tick += (_, _) =>
        {
            // Square root lifts quiet input: a level of 0.16 gives 0.4 × 1.5 = 0.6, or 72 of 120
            // pixels, and any level from about 0.444 upward fills the bar. Scaling the peak by 0.4
            // each 60 ms tick makes the bar fall back when the input goes quiet.
            fill.Width = Math.Min(1, Math.Sqrt(level) * 1.5) * 120;
            level *= 0.4f;
            // Ends the test by itself once the recorder has run for more than six seconds.
            if (rec.Elapsed > TimeSpan.FromSeconds(6))
            {
                Stop();
            }
        };
        // Used by the Test button, by the six-second limit and on unload, and it returns the
        // button to "Test".
        void Stop()
        {
            timer.Stop();
            rec.Stop(false);
            fill.Width = 0;
            test.Content = "Test";
        }
        test.Click += (_, _) =>
        {
            if (rec.Recording)
            {
                Stop();
                return;
            }
            try
            {
                rec.Start(S.VoiceMicrophone);
                test.Content = "Stop";
                timer.Start();
            }
            catch (Exception ex) when (ex is NAudio.MmException or InvalidOperationException)
            {
                Ctrl.ShowToast("Microphone unavailable", "check Windows microphone privacy settings",
                    Theme.Icons["info"], "#FFB340");
            }
        };
        // Leaving the page must not leave the microphone open.
        Unloaded += (_, _) => Stop();

        StackPanel stack = new() { Orientation = Orientation.Horizontal };
        stack.Children.Add(mic);
        stack.Children.Add(meter);
        stack.Children.Add(test);
        return Row("Microphone", "Talk while testing — the bar should move. Nothing is recorded or sent.", stack);
    }
}
