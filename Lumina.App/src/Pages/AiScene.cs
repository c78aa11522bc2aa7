/*
 * Plays a scripted AI-assist demo on a fixed 640×280 canvas: the constructor builds every element
 * once, hidden or zero-width, and Loop drives them through one timed sequence. A highlight sweeps
 * across a paragraph, a key chord appears and is pressed, and a toolbar pops up while its hover
 * bar steps down the rows. The toolbar is then swapped for a result card whose placeholder bars
 * grow to widths kept in their Tag. Loop first clears held animations and resets widths and
 * opacities, so it does not depend on what an earlier run left behind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lumina.App.Ui;

namespace Lumina.App.Pages;

/// <summary>AI assistant: select text, a keystroke opens the floating toolbar, the
/// pick fires, and a glowing result panel writes itself in.</summary>
internal sealed class AiScene : Scene
{
    private readonly Canvas c;
    private readonly System.Windows.Shapes.Rectangle selection;
    private readonly StackPanel keys;
    private readonly List<Border> chord;
    private readonly Border palette;
    private readonly System.Windows.Shapes.Rectangle hover;
    private readonly Border result;
    /// <summary>
    /// Placeholder bars of the result card. Each keeps its final width in Tag and starts at width
    /// 0.
    /// </summary>
    private readonly List<System.Windows.Shapes.Rectangle> lines = [];

    public AiScene()
    {
        c = new Canvas { Width = 640, Height = 280, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var text = new TextBlock
        {
            Width = 300, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 20,
            Foreground = Theme.Brush(Theme.TextDim),
            Text = "The team met on Monday to review the launch plan. Everyone agreed to move the date by a week so testing can finish properly."
        };

        var accent = Anim.AccentColor;
        // Starts at width 0 and is grown to 300, the text block's width, in Loop. Its height of 58
        // spans about three 20-pixel lines.
        selection = new System.Windows.Shapes.Rectangle { Fill = Theme.Brush(accent, 0.35), Height = 58, RadiusX = 6, RadiusY = 6, Width = 0 };
        Canvas.SetLeft(selection, 14);
        Canvas.SetTop(selection, 22);
        // Added before the text, so the Canvas draws the highlight behind the words.
        c.Children.Add(selection);
        Canvas.SetLeft(text, 16);
        Canvas.SetTop(text, 20);
        c.Children.Add(text);

        (keys, chord) = KeyRow(TourKeys.Current.Rewrite);
        Canvas.SetLeft(keys, 30);
        Canvas.SetTop(keys, 150);
        c.Children.Add(keys);

        // Floating AI toolbar.
        var paletteStack = new Grid();
        // Added to the grid before the rows, so it sits behind them. At 216 wide it fits inside
        // the 230-wide card minus 6+6 padding.
        hover = new System.Windows.Shapes.Rectangle
        {
            Fill = Theme.Brush(accent, 0.32), Width = 216, Height = 30, RadiusX = 7, RadiusY = 7,
            VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Opacity = 0
        };
        paletteStack.Children.Add(hover);

        var rows = new StackPanel();
        rows.Children.Add(new TextBlock
        {
            Text = "LUMINA AI", FontSize = 10, FontWeight = FontWeights.Bold,
            Foreground = Theme.Brush(Theme.Pro), Margin = new Thickness(8, 0, 0, 6)
        });
        // Each row is 30 high, the same as the hover bar, so one hover step of 30 moves it exactly
        // one row.
        foreach (var (label, icon) in new[] {
            ("Fix grammar & spelling", "check"), ("Improve writing", "sparkle"),
            ("Make it shorter", "edit"), ("Summarize", "summary"), ("Make it formal", "person") })
        {
            rows.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Height = 30,
                Children =
                {
                    new TextBlock { Text = Theme.Icons[icon], FontFamily = Theme.IconFont, Width = 24,
                        Foreground = Theme.Brush(Theme.Pro), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) },
                    new TextBlock { Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center }
                }
            });
        }
        paletteStack.Children.Add(rows);
        // Shares left 350 with the result card, which takes its place in the same column later in
        // Loop.
        palette = GlassCard(new Border { Padding = new Thickness(6, 10, 6, 8), Child = paletteStack, Width = 230 }, 14);
        palette.Opacity = 0;
        Canvas.SetLeft(palette, 350);
        Canvas.SetTop(palette, 6);
        c.Children.Add(palette);

        // Result panel with summary lines.
        var stack = new StackPanel { Width = 250 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(new TextBlock { Text = "Summary", FontWeight = FontWeights.SemiBold, FontSize = 15 });
        head.Children.Add(new Border
        {
            Background = Theme.Brush(Theme.Pro, 0.85), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(10, 0, 0, 0),
            Child = new TextBlock { Text = "PRO", FontSize = 10.5, FontWeight = FontWeights.Bold }
        });
        stack.Children.Add(head);
        // Widths go into Tag rather than Width, so the bars can be animated from 0 up to them.
        foreach (var w in new[] { 230.0, 205, 160 })
        {
            var line = new System.Windows.Shapes.Rectangle
            {
                Fill = Theme.Brush(Colors.White, 0.32), Width = 0, Height = 8,
                RadiusX = 4, RadiusY = 4, Tag = w, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 9)
            };
            lines.Add(line);
            stack.Children.Add(line);
        }
        var copy = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 5, 12, 5),
            Background = Theme.Brush(Colors.White, 0.1),
            Child = new TextBlock { Text = "Copy", FontSize = 12.5 }
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        actions.Children.Add(copy);
        stack.Children.Add(actions);
        result = GlassCard(new Border { Padding = new Thickness(16, 14, 16, 14), Child = stack }, 14);
        result.Opacity = 0;
        Canvas.SetLeft(result, 350);
        Canvas.SetTop(result, 120);
        c.Children.Add(result);

        Children.Add(c);
    }

    protected override async Task Loop(CancellationToken ct)
    {
        // Passing null drops any held animation. Without this, the local value set on the next
        // line would stay hidden behind the last animated value.
        selection.BeginAnimation(FrameworkElement.WidthProperty, null);
        selection.Width = 0;
        foreach (var el in (UIElement[])[keys, palette, result, hover])
        {
            el.BeginAnimation(OpacityProperty, null);
            el.Opacity = 0;
        }
        foreach (var l in lines)
        {
            l.BeginAnimation(FrameworkElement.WidthProperty, null);
            l.Width = 0;
        }

        await Anim.Delay(500, ct);
        selection.BeginAnimation(FrameworkElement.WidthProperty, Anim.To(300, 700, new SineEase { EasingMode = EasingMode.EaseInOut }));
        await Anim.Delay(850, ct);

        // Keys appear first and the chord is pressed before the toolbar shows.
        Anim.Pop(keys, 300, .9);
        await Anim.Delay(300, ct);
        await PressAll(chord, ct);

        Anim.Pop(palette, 360, .86);
        await Anim.Delay(450, ct);
        // The transform starts 18 down and is rebuilt on every run, so each run begins from the
        // same offset.
        var move = new TranslateTransform(0, 18);
        hover.RenderTransform = move;
        Anim.Fade(hover, 1, 160);
        // The target is 18 + i·30, giving 48, 78 and then 108. That is three rows below the start,
        // 330 ms apart.
        for (var i = 1; i <= 3; i++)
        {
            move.BeginAnimation(TranslateTransform.YProperty, Anim.To(18 + i * 30, 240));
            await Anim.Delay(330, ct);
        }
        await Anim.Delay(250, ct);

        Anim.Fade(palette, 0, 200);
        Anim.Fade(keys, 0, 200);
        Anim.Pop(result, 360, .86);
        // Bar i starts at 250 + i·180 ms, so at 250, 430 and 610 ms. Each lasts 520 ms, so the
        // last one ends at 1130 ms.
        for (var i = 0; i < lines.Count; i++)
            lines[i].BeginAnimation(FrameworkElement.WidthProperty, new System.Windows.Media.Animation.DoubleAnimation(0, (double)lines[i].Tag!, TimeSpan.FromMilliseconds(520))
            { EasingFunction = Anim.Out, BeginTime = TimeSpan.FromMilliseconds(250 + i * 180) });

        await Anim.Delay(3600, ct);
        Anim.Fade(result, 0, 250);
        // Shrinks the highlight over 300 ms. The following 350 ms wait lets it and the 250 ms card
        // fade finish.
        selection.BeginAnimation(FrameworkElement.WidthProperty, Anim.To(0, 300));
        await Anim.Delay(350, ct);
    }
}
