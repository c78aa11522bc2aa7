/*
 * Plays a looping scripted typing animation inside a bordered control. A DispatcherTimer calls
 * Next, which runs one step of a list of (delay, action) pairs. Those steps type characters, swap
 * a misspelling for a word that flashes green, pop up a three-word suggestion pill, move its
 * highlight, accept a word and then clear everything. All of this goes through the shared fields
 * typed, flash and step, and Render rebuilds the text line from typed and flash after each change.
 * Loading the control resets it and starts the timer, and unloading stops the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Lumina.Setup;

/// <summary>
/// A small live demo for the features page: a faux text line that types
/// itself — misspelling "the", then Lumina correcting it and offering
/// "Thanks" the moment we type "tha". Loops gently.
/// </summary>
internal sealed class TypingDemo : Border
{
    private static readonly Color Accent = Color.FromRgb(124, 140, 255);
    private static readonly Color Good = Color.FromRgb(50, 215, 75);
    private static readonly Brush Faint = new SolidColorBrush(
        Color.FromArgb(0x6E, 0xEB, 0xEB, 0xF5));

    private readonly TextBlock line = new()
    {
        FontSize = 17,
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
        Foreground = Brushes.White,
    };
    private readonly Border caret = new()
    {
        Width = 2, Height = 20,
        Background = new SolidColorBrush(Accent),
        Margin = new Thickness(1, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Border pill;
    /// <summary>
    /// The three suggestion TextBlocks are kept here so Highlight can restyle them in place.
    /// </summary>
    private readonly TextBlock[] choices = new TextBlock[3];

    private string typed = "";
    /// <summary>
    /// Index of the next script entry to run.
    /// </summary>
    private int step;
    /// <summary>
    /// The Run currently drawn in the flash colour, or null when nothing is highlighted.
    /// </summary>
    private Run? flash;
    /// <summary>
    /// Each Delay is the wait before its own action runs, because Next sets the interval for the
    /// following entry right after running the current one.
    /// </summary>
    private readonly List<(int Delay, Action Do)> script = [];
    private readonly System.Windows.Threading.DispatcherTimer timer = new();

    public TypingDemo()
    {
        CornerRadius = new CornerRadius(14);
        Background = new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF));
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
        BorderThickness = new Thickness(1);
        Padding = new Thickness(18, 14, 18, 14);
        // A fixed height keeps the control from growing when the pill appears under the text.
        Height = 118;

        var textRow = new StackPanel { Orientation = Orientation.Horizontal };
        textRow.Children.Add(line);
        textRow.Children.Add(caret);

        // Suggestions pill that sprouts under the word.
        var pillContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 7, 12, 7),
        };
        pillContent.Children.Add(new Ellipse
        {
            Width = 6, Height = 6, Fill = new SolidColorBrush(Accent),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        string[] words = ["Thanks", "Thank", "Thailand"];
        for (int i = 0; i < 3; i++)
        {
            pillContent.Children.Add(new TextBlock
            {
                Text = (i + 1).ToString(),
                FontSize = 10.5, Foreground = Faint,
                Margin = new Thickness(i == 0 ? 0 : 12, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            choices[i] = new TextBlock
            {
                Text = words[i], FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            pillContent.Children.Add(choices[i]);
        }
        pillContent.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x46, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 1, 7, 2), Margin = new Thickness(14, 0, 0, 0),
            Child = new TextBlock
            {
                Text = "Tab", FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(0xC8, 0xEB, 0xEB, 0xF5)),
            },
        });

        // The pill starts invisible at 92% scale and anchors its scale at the top-left corner, so
        // the pop grows out from under the start of the line.
        pill = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x22, 0x22, 0x2C)),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x32, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 12, 0, 0),
            Child = pillContent,
            Opacity = 0,
            // Scale-pop on open.
            RenderTransformOrigin = new Point(0, 0),
            RenderTransform = new ScaleTransform(0.92, 0.92),
        };

        var stack = new StackPanel();
        stack.Children.Add(textRow);
        stack.Children.Add(pill);
        Child = stack;

        // The script. Keeping this alongside the UI makes tweaking easy.
        const string word = "i think teh ";
        foreach (char ch in word)
            script.Add((85, () => Type(ch)));
        script.Add((900, () => { }));                // pause after the correction
        foreach (char ch in "tha")                   // start typing toward "Thanks"
            script.Add((110, () => Type(ch)));
        script.Add((120, ShowPill));                 // prediction appears
        script.Add((700, () => Highlight(1)));       // selection moves to "Thank"
        script.Add((500, () => Highlight(0)));
        script.Add((700, AcceptTab));                // accept "Thanks"
        script.Add((2200, Reset));

        // Ticks arrive on the UI thread, so each script action can touch the visuals directly.
        timer.Tick += (_, _) => Next();
        // Reset and a rewound script run on every load, so a reloaded control starts over from a
        // blank line.
        Loaded += (_, _) => { Reset(); step = 0; timer.Start(); };
        // Stopping the timer here keeps the script from running while the control is off screen.
        Unloaded += (_, _) => timer.Stop();
    }

    private void Next()
    {
        script[step].Do();
        // The modulo wraps step back to 0 after the last entry, so the script repeats forever.
        step = (step + 1) % script.Count;
        timer.Interval = TimeSpan.FromMilliseconds(script[step].Delay);
    }

    private void Render()
    {
        line.Inlines.Clear();
        int idx = flash is null ? -1 : typed.IndexOf(flash.Text, StringComparison.Ordinal);
        if (idx < 0) line.Inlines.Add(new Run(typed));
        else
        {
            line.Inlines.Add(new Run(typed[..idx]));
            // Clearing first detaches the reused flash Run, so it can be added again with its
            // colour animation still running.
            line.Inlines.Add(flash!);
            line.Inlines.Add(new Run(typed[(idx + flash!.Text.Length)..]));
        }
    }

    private void Type(char ch)
    {
        typed += ch;
        // This applies only when the whole line is exactly "i ", so the first word is capitalized
        // just once, after the space.
        if (typed == "i ") typed = "I ";
        // This is checked after every character, but it matches only once the space after "teh"
        // arrives; [..^4] drops those four characters.
        if (typed.EndsWith("teh ")) // live grammar fix
        {
            typed = typed[..^4] + "the ";
            Flash("the");
        }
        Render();
    }

    private void Flash(string word)
    {
        // Each flash gets a new brush, so its animation runs apart from any earlier flash.
        var brush = new SolidColorBrush(Good);
        flash = new Run(word) { Foreground = brush, FontWeight = FontWeights.SemiBold };
        // The correction flashes green, then settles into normal text.
        brush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(Good, Colors.White, TimeSpan.FromMilliseconds(1100))
            { BeginTime = TimeSpan.FromMilliseconds(500) });
    }

    private void ShowPill()
    {
        Highlight(0);
        // With only a target value, the opacity animates from its current value to 1, and it keeps
        // that end value until Reset removes the animation.
        pill.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
        var scale = (ScaleTransform)pill.RenderTransform;
        // The explicit start of 0.92 restarts the pop on every loop even though the scale stays at
        // 1 after Reset; BackEase overshoots slightly past 1 before settling.
        var anim = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(220))
        { EasingFunction = new BackEase { Amplitude = 0.4 } };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private void Highlight(int sel)
    {
        for (int i = 0; i < 3; i++)
        {
            // An index outside 0 to 2 leaves every choice in the normal style.
            choices[i].FontWeight = i == sel ? FontWeights.SemiBold : FontWeights.Normal;
            choices[i].Foreground = i == sel ? Brushes.White
                : new SolidColorBrush(Color.FromArgb(0x96, 0xEB, 0xEB, 0xF5));
        }
    }

    private void AcceptTab()
    {
        typed = typed[..^3] + "Thanks "; // replaces the typed "tha"
        flash = null;
        Flash("Thanks");
        Render();
        // The fade to 0 holds its end value, which is why Reset later has to clear it.
        pill.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(140)));
    }

    private void Reset()
    {
        typed = ""; flash = null;
        Render();
        // Removing the animation lets the local value set on the next line take effect, because a
        // held animated value would otherwise override it.
        pill.BeginAnimation(OpacityProperty, null); // drop the holds
        pill.Opacity = 0;
    }
}
