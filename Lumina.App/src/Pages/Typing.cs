/*
 * Builds the Typing settings page and two reusable controls. ListEditor keeps an editable list of
 * strings in its list box, rejects blank and case-insensitive duplicate entries, and raises
 * Changed with a fresh copy of the list after each add or remove. StatTile shows a large number or
 * text between an icon and a caption, with its gradient and icon tint derived from one color
 * string. TypingPage stacks sections and cards of rows, each wired to a getter and setter on S,
 * and Refresh re-reads the accept key into a display-only row.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Lumina.App.Ui;
using Lumina.Core;
using Page = Lumina.App.Ui.Page;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;
using SelectionMode = System.Windows.Controls.SelectionMode;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Lumina.App.Pages;

public sealed class ListEditor : StackPanel
{
    /// <summary>
    /// Subscribers receive a new list built from the list box, so changing it does not affect the
    /// editor. Remove raises this even when nothing was selected.
    /// </summary>
    public event Action<List<string>>? Changed;

    /// <summary>
    /// Extended selection lets one Remove click drop several items at once.
    /// </summary>
    private readonly ListBox list = new()
    {
        SelectionMode = SelectionMode.Extended
    };

    private readonly TextBox edit = new();

    public ListEditor(
        IEnumerable<string> items,
        string placeholder,
        Func<string>? picker = null,
        double height = 150)
    {
        Margin = new Thickness(14, 10, 14, 12);
        list.Height = height;

        foreach (var s in items)
            list.Items.Add(s);

        Children.Add(list);

        var bar = new DockPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            LastChildFill = true
        };

        var add = new Button
        {
            Content = "Add",
            Tag = "primary",
            Margin = new Thickness(8, 0, 0, 0)
        };

        add.Click += (_, _) => AddFromBox();

        var remove = new Button
        {
            Content = "Remove",
            Margin = new Thickness(8, 0, 0, 0)
        };

        remove.Click += (_, _) => Remove();

        // DockPanel places right-docked children from the right edge inward in the order they are
        // added. Remove ends up rightmost, then the optional picker, then Add. The wrapped text
        // box is added last with no dock, so LastChildFill stretches it across the remaining
        // space.
        DockPanel.SetDock(remove, Dock.Right);
        bar.Children.Add(remove);

        if (picker != null)
        {
            var pick = new Button
            {
                Content = "Pick running app…",
                Margin = new Thickness(8, 0, 0, 0)
            };

            pick.Click += (_, _) =>
            {
                // An empty result counts as nothing picked and adds nothing. Anything else still
                // goes through AddItem's trimming and duplicate check.
                var s = picker();

                if (s.Length > 0)
                    AddItem(s);
            };

            DockPanel.SetDock(pick, Dock.Right);
            bar.Children.Add(pick);
        }

        DockPanel.SetDock(add, Dock.Right);
        bar.Children.Add(add);

        // Enter in the box behaves the same as clicking Add, including clearing the box.
        edit.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
                AddFromBox();
        };

        bar.Children.Add(Placeholder.Wrap(edit, placeholder));
        Children.Add(bar);
    }

    /// <summary>
    /// Builds a new list on every read. The cast holds because only the constructor and AddItem put
    /// items into the list box, and both add strings.
    /// </summary>
    public List<string> Items =>
        list.Items.Cast<string>().ToList();

    /// <summary>
    /// Trims before checking, so " Foo " is stored as "Foo". It is rejected if it is empty after
    /// trimming or if "foo" already exists, since the comparison ignores case. Changed fires only
    /// when an item was actually added.
    /// </summary>
    public void AddItem(string text)
    {
        text = text.Trim();

        if (text.Length > 0 &&
            !Items.Any(t => t.Equals(text, StringComparison.OrdinalIgnoreCase)))
        {
            list.Items.Add(text);
            Changed?.Invoke(Items);
        }
    }

    /// <summary>
    /// The box is cleared even when AddItem rejected the text as blank or as a duplicate.
    /// </summary>
    private void AddFromBox()
    {
        AddItem(edit.Text);
        edit.Clear();
    }

    private void Remove()
    {
        // The selection is copied first because removing items from the list box also changes
        // SelectedItems, which cannot be enumerated while it is being modified.
        foreach (var o in list.SelectedItems.Cast<string>().ToList())
            list.Items.Remove(o);

        Changed?.Invoke(Items);
    }
}

public sealed class StatTile : Border
{
    private readonly TextBlock value = new()
    {
        FontFamily = Theme.DisplayFont,
        FontSize = 30,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 6, 0, 2)
    };

    public StatTile(string glyph, string caption, string color)
    {
        var c = Theme.Rgb(color);

        CornerRadius = new CornerRadius(16);
        BorderThickness = new Thickness(1);
        BorderBrush = Theme.Brush(Colors.White, 0.10);
        // Both stops use the base color's RGB with alpha 70 fading to 14 along a 45-degree
        // gradient, so the tile is a faint wash of the color.
        Background = new LinearGradientBrush(
            Color.FromArgb(70, c.R, c.G, c.B),
            Color.FromArgb(14, c.R, c.G, c.B),
            45);

        Padding = new Thickness(16, 12, 16, 12);
        MinHeight = 104;

        var panel = new StackPanel();

        // The icon is the base color brightened by 1.5 per channel and clamped to 255. For
        // example, a channel of 124 becomes 186, and 200 would reach 300 and is capped at 255.
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = Theme.IconFont,
            FontSize = 17,
            Foreground = Theme.Brush(
                Color.FromRgb(
                    (byte)Math.Min(255, c.R * 1.5),
                    (byte)Math.Min(255, c.G * 1.5),
                    (byte)Math.Min(255, c.B * 1.5)))
        });

        panel.Children.Add(value);

        panel.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 12.5,
            Foreground = Theme.Brush(Color.FromArgb(150, 235, 235, 245)),
            TextWrapping = TextWrapping.Wrap
        });

        Child = panel;
        // Starts the value text at "0" so a new tile never shows blank.
        SetValue(0);
    }

    /// <summary>
    /// N0 gives group separators and no decimals in the current culture. Under en-US, 1234567 shows
    /// as "1,234,567".
    /// </summary>
    public void SetValue(long v) =>
        value.Text = v.ToString("N0");

    public void SetText(string v) =>
        value.Text = v;
}

public sealed class TypingPage : Page
{
    /// <summary>
    /// Not focusable, so keyboard focus skips this display. It stays empty until Refresh fills it
    /// from S.AcceptKey.
    /// </summary>
    private readonly ContentControl acceptKey = new() { Focusable = false };

    public override void Refresh()
    {
        acceptKey.Content = Caps.For(S.AcceptKey);
    }

    public TypingPage(Controller ctrl)
        : base(ctrl, "Typing", "How suggestions and autocorrect behave.")
    {
        Body.Children.Add(Section("Suggestions"));

        // The numeric segmented rows use digit strings as tags. The getter turns the stored int
        // into a string to match a tag, and the setter int.Parses the chosen tag back. Rows given
        // no icon or color pass an empty string or omit those arguments.
        Body.Children.Add(new Card()
            .Add(ToggleRow(
                "Word suggestions",
                "Show completions while you type a word.",
                () => S.Suggestions,
                v => S.Suggestions = v,
                "keyboard",
                "#7C8CFF"))

            .Add(ToggleRow(
                "Predict the next word",
                "After a space, suggest what usually comes next.",
                () => S.NextWord,
                v => S.NextWord = v,
                "sparkle",
                "#BF5AF2"))

            .Add(ToggleRow(
                "Phrase memory",
                "Offer whole phrases you type often (“thanks for your help”).",
                () => S.PhraseMemory,
                v => S.PhraseMemory = v,
                "memory",
                "#64D2FF"))

            .Add(SegRow(
                "Start suggesting after",
                "Letters typed before the first suggestion appears.",
                new (string Tag, string Label)[]
                {
                    ("1", "1"),
                    ("2", "2"),
                    ("3", "3")
                },
                () => S.MinChars.ToString(),
                v => S.MinChars = int.Parse(v),
                "",
                "#7C8CFF"))

            .Add(SegRow(
                "Choices shown",
                "How many alternatives the pill displays. Numbered choices can be picked directly (see Shortcuts).",
                new (string Tag, string Label)[]
                {
                    ("1", "1"),
                    ("2", "2"),
                    ("3", "3"),
                    ("4", "4")
                },
                () => S.MaxCandidates.ToString(),
                v => S.MaxCandidates = int.Parse(v),
                "",
                "#7C8CFF"))

            .Add(Row(
                "Accept with",
                "The key that inserts the highlighted suggestion.",
                acceptKey,
                "check",
                "#30D158"))

            .Add(ToggleRow(
                "Add a space after accepting",
                "Lets you chain Tab, Tab, Tab through a phrase.",
                () => S.SpaceAfterAccept,
                v => S.SpaceAfterAccept = v)));

        // Sits between the Suggestions and Autocorrect sections, next to the choice-count row that
        // mentions Shortcuts.
        Body.Children.Add(GrammarPage.ShortcutsLink(this));

        Body.Children.Add(Section("Autocorrect"));

        Body.Children.Add(new Card()
            .Add(ToggleRow(
                "Autocorrect typos",
                "Replaces a misspelled word when you press space or punctuation.",
                () => S.Autocorrect,
                v => S.Autocorrect = v,
                "check",
                "#FF9F0A"))

            .Add(SegRow(
                "Confidence",
                "Careful only fixes obvious typos; Bold fixes more.",
                new (string Tag, string Label)[]
                {
                    ("conservative", "Careful"),
                    ("balanced", "Balanced"),
                    ("aggressive", "Bold")
                },
                () => S.Aggressiveness,
                v => S.Aggressiveness = v))

            .Add(ToggleRow(
                "Backspace undoes a correction",
                "One Backspace right after a fix restores what you typed, and Lumina remembers not to change it again.",
                () => S.BackspaceUndo,
                v => S.BackspaceUndo = v,
                "undo",
                "#FFB340"))

            .Add(ToggleRow(
                "Capitalize sentences",
                "Start sentences and lines with a capital letter.",
                () => S.AutoCapitalize,
                v => S.AutoCapitalize = v))

            .Add(ToggleRow(
                "Fix “i” → “I”",
                "Also handles i'm, i'll, i've and i'd.",
                () => S.FixStandaloneI,
                v => S.FixStandaloneI = v)));

        Body.Children.Add(Section("Languages you type in English letters"));

        var langs = new Card();

        // Adds one toggle per entry in Romanized.LangNames, in that collection's order. Each
        // lambda captures its own code because a foreach variable is fresh on each iteration.
        foreach (var (code, name) in Romanized.LangNames)
        {
            // The description shows up to the first five lexicon words joined by middle dots. It
            // is empty when no lexicon exists for the code.
            var sample = Romanized.Lexicons.TryGetValue(code, out var words)
                ? "e.g. " + string.Join(" · ", words.Take(5))
                : "";

            langs.Add(ToggleRow(
                name,
                sample,
                () => S.Languages.Contains(code),
                on =>
                {
                    // The setter removes the code and then re-appends it only when switched on, so
                    // repeated toggling never duplicates it. It assigns a new list rather than
                    // changing the current one. For example, with ["a", "b"], turning "a" off
                    // gives ["b"], and turning it back on gives ["b", "a"].
                    var cur = S.Languages.Where(x => x != code).ToList();
                    if (on) cur.Add(code);
                    S.Languages = cur;
                },
                ""));
        }

        // This toggle sits in the same card, after every language row.
        langs.Add(ToggleRow(
            "Protect these words from autocorrect",
            "Makes autocorrect extra careful so words like “nahi” or “accha” are never changed into English.",
            () => S.MixedSafe,
            v => S.MixedSafe = v));

        Body.Children.Add(langs);

        // Plain hint text placed below the languages card.
        Body.Children.Add(Hint(
            "Suggestions follow your own usage: words you type often in any language are learned and rise to the top. Grammar and spelling help stays English-only and skips these words."));

        Body.Children.Add(Section("Learning"));

        // Labels such as "Once" or "2×" are display text only. The tags "1", "2", "3" and "5" are
        // what gets parsed into LearnThreshold and RejectThreshold.
        Body.Children.Add(new Card()
            .Add(ToggleRow(
                "Learn from what I type",
                "Remembers words and phrases (never full text) to personalise suggestions.",
                () => S.Learn,
                v => S.Learn = v,
                "memory",
                "#64D2FF"))

            .Add(ToggleRow(
                "Learn my corrections",
                "If you fix the same typo by hand twice, it will be fixed automatically from then on.",
                () => S.LearnCorrections,
                v => S.LearnCorrections = v))

            .Add(SegRow(
                "Treat a new word as known after",
                "Times you must type an unknown word before it stops being corrected.",
                new (string Tag, string Label)[]
                {
                    ("2", "2×"),
                    ("3", "3×"),
                    ("5", "5×")
                },
                () => S.LearnThreshold.ToString(),
                v => S.LearnThreshold = int.Parse(v)))

            .Add(SegRow(
                "Stop correcting a word after I undo it",
                "Undos needed before Lumina leaves the word alone.",
                new (string Tag, string Label)[]
                {
                    ("1", "Once"),
                    ("2", "Twice"),
                    ("3", "3×")
                },
                () => S.RejectThreshold.ToString(),
                v => S.RejectThreshold = int.Parse(v))));
    }
}
