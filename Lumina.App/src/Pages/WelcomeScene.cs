/*
 * Builds a welcome vignette once in the constructor, and each Loop pass replays it. A squircle
 * fades and scales in, a star outline traces itself, the white star fill and five accent sparkles
 * fade in, four capability chips pop in, and the fill fades out again. Fields keep the shapes
 * between passes so Loop can reset and re-animate them without rebuilding anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lumina.App.Ui;
using Shapes = System.Windows.Shapes;

namespace Lumina.App.Pages;

/// <summary>
/// A stylised mini-Lumina: squircle → star outline → filled star with sparkles,
/// then the capability pills pop in below. Looped while the page is open.
/// </summary>
internal sealed class WelcomeScene : Scene
{
    /// <summary>
    /// Star and Square are drawn inside the 100-unit inner canvas; Sparkle is drawn at its own
    /// smaller size.
    /// </summary>
    private const string Star = "M 50,14 Q 50,50 86,50 Q 50,50 50,86 Q 50,50 14,50 Q 50,50 50,14 Z";
    private const string Square = "M 30,2 H 70 Q 98,2 98,30 V 70 Q 98,98 70,98 H 30 Q 2,98 2,70 V 30 Q 2,2 30,2 Z";
    private const string Sparkle = "M 10,0 Q 10,10 20,10 Q 10,10 10,20 Q 10,10 0,10 Q 10,10 10,0 Z";

    private readonly Canvas art;
    private readonly Shapes.Path square, starLine, starFill;
    private readonly List<Shapes.Path> sparkles = [];
    private readonly StackPanel chips;

    public WelcomeScene()
    {
        art = new Canvas { Width = 300, Height = 220, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 26, 0, 0) };
        var accent = Anim.AccentColor;
        // The inner canvas is scaled 1.3 about its centre, so its 100 units render as 130 while
        // layout keeps it at (100,40). Its centre sits at x 150, which is half of the 300-wide art
        // canvas.
        var mid = new Canvas { Width = 100, Height = 100, RenderTransform = new ScaleTransform(1.3, 1.3), RenderTransformOrigin = new Point(0.5, 0.5) };
        Canvas.SetLeft(mid, 100);
        Canvas.SetTop(mid, 40);
        // The light end is the accent ×1.35, capped at 255, and the dark end is the accent ÷1.5.
        // For example, a red channel of 200 gives 255 and 133.
        square = new Shapes.Path
        {
            Data = Geometry.Parse(Square),
            Fill = new LinearGradientBrush(
                Color.FromRgb((byte)Math.Min(255, accent.R * 1.35), (byte)Math.Min(255, accent.G * 1.35),
                              (byte)Math.Min(255, accent.B * 1.35)),
                Color.FromRgb((byte)(accent.R / 1.5), (byte)(accent.G / 1.5), (byte)(accent.B / 1.5)), 45),
            Opacity = 0,
        };
        starLine = Anim.Stroke(Star, Brushes.White, 3);
        starFill = new Shapes.Path { Data = Geometry.Parse(Star), Fill = Brushes.White, Opacity = 0 };
        // Children are added in this order, so the outline is drawn over the fill, which is drawn
        // over the squircle.
        mid.Children.Add(square);
        mid.Children.Add(starFill);
        mid.Children.Add(starLine);
        art.Children.Add(mid);

        // Each tuple is left, top and scale. The scale has no centre, so each sparkle grows from
        // its top-left corner and stays anchored at its canvas position.
        foreach (var (x, y, w) in new[] { (52.0, 40.0, 1.0), (232, 30, 0.8), (244, 150, 1.2), (40, 160, 0.7), (150, 2, 0.6) })
        {
            var s = new Shapes.Path { Data = Geometry.Parse(Sparkle), Fill = Theme.Brush(accent), Opacity = 0,
                RenderTransform = new ScaleTransform(w, w) };
            Canvas.SetLeft(s, x);
            Canvas.SetTop(s, y);
            sparkles.Add(s);
            art.Children.Add(s);
        }
        Children.Add(art);

        chips = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 22),
        };
        foreach (var (label, icon) in new[] { ("Suggestions", "keyboard"), ("Autocorrect", "check"),
                                              ("Grammar", "grammar"), ("Lumina AI", "ai") })
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal };
            chip.Children.Add(new TextBlock { Text = Theme.Icons[icon], FontFamily = Theme.IconFont,
                FontSize = 12, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            chip.Children.Add(new TextBlock { Text = label, FontSize = 13 });
            chips.Children.Add(new Border
            {
                Child = chip, CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 6, 13, 6),
                Margin = new Thickness(5, 0, 5, 0),
                Background = Theme.Brush(Colors.White, 0.08), BorderBrush = Theme.Brush(Colors.White, 0.12),
                BorderThickness = new Thickness(1), Opacity = 0,
            });
        }
        Children.Add(chips);
    }

    protected override async Task Loop(CancellationToken ct)
    {
        // Resets fades from the previous pass, dropping the animations that still hold their end
        // values; the star outline and sparkles are re-animated below instead, so they need no
        // reset.
        square.BeginAnimation(UIElement.OpacityProperty, null);
        starFill.BeginAnimation(UIElement.OpacityProperty, null);
        square.Opacity = 0;
        starFill.Opacity = 0;
        foreach (Border b in chips.Children) { b.BeginAnimation(UIElement.OpacityProperty, null); b.Opacity = 0; }

        // squircle pops in
        var sqScale = new ScaleTransform(0.7, 0.7, 50, 50);
        // The centre (50,50) makes the squircle grow from the middle of the inner canvas.
        square.RenderTransform = sqScale;
        square.BeginAnimation(UIElement.OpacityProperty, Anim.To(1, 500));
        sqScale.BeginAnimation(ScaleTransform.ScaleXProperty, Anim.To(1, 700, Anim.Back));
        sqScale.BeginAnimation(ScaleTransform.ScaleYProperty, Anim.To(1, 700, Anim.Back));

        Anim.DrawOn(starLine, 1100, 250);   // star outline traces itself
        // The fill starts after a fixed 1200 ms wait, whatever timing the outline animation
        // actually has.
        await Anim.Delay(1200, ct);
        starFill.BeginAnimation(UIElement.OpacityProperty, Anim.To(1, 420));
        // Sparkles start 180 ms apart, so the fifth starts at 720 ms and ends at 1220 ms. Each
        // animation starts explicitly from 0, which is why they need no reset. These animations
        // are not awaited, so the chips pop in while the sparkles are still fading in.
        for (int i = 0; i < sparkles.Count; i++)
            sparkles[i].BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 0.85, TimeSpan.FromMilliseconds(500))
            {
                BeginTime = TimeSpan.FromMilliseconds(i * 180),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });

        // Four chips, 140 ms apart, take about 560 ms. A whole pass lasts roughly 1200 + 560 +
        // 5200 + 300 ≈ 7.3 s.
        foreach (Border chip in chips.Children)
        {
            Anim.Pop(chip, 380, from: 0.7);
            await Anim.Delay(140, ct);
        }
        await Anim.Delay(5200, ct);
        // Only the fill fades out. The squircle and chips keep their end values until the reset at
        // the start of the next pass.
        starFill.BeginAnimation(UIElement.OpacityProperty, Anim.To(0, 300));
        await Anim.Delay(300, ct);
    }
}
