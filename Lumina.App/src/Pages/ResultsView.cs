/*
 * Builds a results panel: the constructor lays out the hero numbers, stat tiles, chart and buttons
 * once, and Show fills them from a finished test each time it is called. When Show reports a new
 * best, Celebrate springs the badge into view and bursts confetti from behind it. The buttons only
 * raise the Next and Restart events.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Lumina.App.Game;
using Lumina.App.Ui;

namespace Lumina.App.Pages;

/// <summary>
/// Test results: big WPM and accuracy numbers, stat tiles, a speed chart,
/// and a personal-best badge with a confetti burst.
/// </summary>
public sealed class ResultsView : StackPanel
{
    readonly TextBlock wpm, acc, mode, bestText;
    readonly Border bestBadge;
    readonly UniformGrid4 tiles = new();
    /// <summary>
    /// Holds the four stat tiles' value blocks under the keys "raw", "consistency", "chars" and
    /// "time". Show looks them up by the same strings, so a renamed key throws there.
    /// </summary>
    readonly Dictionary<string, TextBlock> values = [];
    readonly SpeedChart chart = new() { Height = 200 };
    readonly Canvas confetti;

    public event Action? Restart, Next;

    public ResultsView()
    {
        wpm = new TextBlock { FontFamily = Theme.DisplayFont, FontSize = 64, FontWeight = FontWeights.Bold, LineHeight = 64 };
        acc = new TextBlock { FontFamily = Theme.DisplayFont, FontSize = 64, FontWeight = FontWeights.Bold, LineHeight = 64 };
        mode = new TextBlock { FontSize = 13, Foreground = Theme.Brush(Theme.TextFaint) };
        bestText = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 14, Foreground = Brushes.White };
        bestBadge = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Background = new LinearGradientBrush(Theme.Rgb("#FF9F0A"), Theme.Rgb("#FF375F"), 20),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Theme.Rgb("#FF9F0A"), BlurRadius = 24, ShadowDepth = 0, Opacity = 0.6 },
            Child = bestText, RenderTransformOrigin = new Point(.5, .5),
        };
        // Hit testing is off, so the dots never take clicks meant for the badge or buttons.
        confetti = new Canvas { IsHitTestVisible = false };

        // Hero row
        var hero = new Grid();
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star-width third column takes the leftover width, which pushes the right-aligned
        // badge to the far edge.
        hero.ColumnDefinitions.Add(new ColumnDefinition());
        var wpmColumn = new StackPanel();
        wpmColumn.Children.Add(new TextBlock { Text = "WPM", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Theme.Brush(Theme.TextFaint) });
        // A resource reference rather than a fixed brush, so the WPM colour follows later changes
        // to the "AccentBrush" resource.
        wpm.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        wpmColumn.Children.Add(wpm);
        var accuracyColumn = new StackPanel { Margin = new Thickness(40, 0, 0, 0) };
        accuracyColumn.Children.Add(new TextBlock { Text = "ACCURACY", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Theme.Brush(Theme.TextFaint) });
        accuracyColumn.Children.Add(acc);
        Grid.SetColumn(accuracyColumn, 1);
        Grid.SetColumn(bestBadge, 2);
        Grid.SetColumn(confetti, 2);
        // Confetti is added before the badge and shares its column, so the badge draws on top of
        // the dots.
        hero.Children.Add(wpmColumn); hero.Children.Add(accuracyColumn); hero.Children.Add(confetti); hero.Children.Add(bestBadge);
        Children.Add(hero);

        mode.Margin = new Thickness(2, 4, 0, 16);
        Children.Add(mode);

        foreach (var (key, label) in new[] { ("raw", "Raw wpm"), ("consistency", "Consistency"), ("chars", "Characters"), ("time", "Time") })
        {
            var v = new TextBlock { FontFamily = Theme.DisplayFont, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) };
            values[key] = v;
            var box = new StackPanel();
            box.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = Theme.Brush(Theme.TextDim) });
            box.Children.Add(v);
            tiles.Add(new Border
            {
                Background = Theme.Brush(Colors.White, 0.05), BorderBrush = Theme.Brush(Theme.Hairline), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 12, 16, 12), Child = box,
            });
        }
        // The tooltip gives the order of the four counts that Show writes into this tile.
        values["chars"].ToolTip = "correct / incorrect / extra / missed";
        Children.Add(tiles);

        Children.Add(new Border
        {
            Background = Theme.Brush(Colors.White, 0.035), BorderBrush = Theme.Brush(Theme.Hairline), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 16, 18, 12), Margin = new Thickness(0, 14, 0, 0),
            Child = chart,
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var next = new Button { Content = "Next test", Tag = "primary", Margin = new Thickness(0, 0, 8, 0), MinWidth = 120 };
        // With no subscriber the click does nothing.
        next.Click += (_, _) => Next?.Invoke();
        var retry = new Button { Content = "Retry same words", MinWidth = 140 };
        retry.Click += (_, _) => Restart?.Invoke();
        row.Children.Add(next); row.Children.Add(retry);
        // This is hint text only; no key bindings are set up in this class.
        row.Children.Add(new TextBlock { Text = "Enter  next      Tab  retry", FontSize = 12.5, Foreground = Theme.Brush(Theme.TextFaint), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) });
        Children.Add(row);
    }

    public void Show(GameConfig cfg, GameResult r, bool newBest, double? prevBest)
    {
        // Math.Round rounds halves to even, so 72.5 shows as 72 and 73.5 as 74.
        wpm.Text = Math.Round(r.Wpm).ToString(CultureInfo.InvariantCulture);
        acc.Text = Math.Round(r.Accuracy) + "%";
        // The previous best appears only when one exists and this run did not beat it, for example
        // the label followed by "your best 85 wpm".
        mode.Text = cfg.Label + (prevBest is { } p && !newBest ? $"   ·   your best {Math.Round(p)} wpm" : "");
        values["raw"].Text = Math.Round(r.Raw).ToString(CultureInfo.InvariantCulture);
        values["consistency"].Text = Math.Round(r.Consistency) + "%";
        values["chars"].Text = $"{r.Correct}/{r.Incorrect}/{r.Extra}/{r.Missed}";
        // The "0.#" format keeps at most one decimal: 30.0 gives "30s" and 14.26 gives "14.3s".
        values["time"].Text = $"{r.Seconds:0.#}s";
        chart.Samples = r.Samples;
        bestBadge.Visibility = newBest ? Visibility.Visible : Visibility.Collapsed;
        // The text is set even while the badge is hidden. For example, 91.6 wpm against a best of
        // 85 gives +7, since 6.6 rounds up.
        bestText.Text = prevBest is { } b ? $"New best!  +{Math.Round(r.Wpm - b)} wpm" : "New best!  First record";
        if (newBest) Celebrate();
    }

    void Celebrate()
    {
        // Each call uses a fresh transform at 40%, so repeated celebrations restart the pop
        // instead of resuming it.
        var scale = new ScaleTransform(.4, .4);
        bestBadge.RenderTransform = scale;
        var pop = new DoubleAnimation(.4, 1, TimeSpan.FromMilliseconds(520))
        {
            EasingFunction = new ElasticEase { Oscillations = 2, Springiness = 5 },
        };
        // The same animation drives both axes, so the badge scales evenly. ElasticEase briefly
        // overshoots 1 before settling.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);

        // Removes dots left over from an earlier burst; faded dots otherwise stay in the canvas.
        confetti.Children.Clear();
        var rng = new Random();
        string[] colors = ["#FFD60A", "#FF9F0A", "#FF375F", "#64D2FF", "#30D158", "#BF5AF2"];
        // This runs at Loaded priority, after layout, so ActualWidth and ActualHeight reflect a
        // badge that has just been made visible.
        Dispatcher.BeginInvoke(() =>
        {
            // The burst starts near the badge's centre: a 400 px canvas with a 160 px badge gives
            // cx = 310. Max clamps the value to zero when the canvas is narrower.
            double cx = Math.Max(0, confetti.ActualWidth - bestBadge.ActualWidth / 2 - 10), cy = confetti.ActualHeight / 2;
            for (int i = 0; i < 28; i++)
            {
                // 28 dots cycle through 6 colours, so the first four colours get five dots each
                // and the last two get four.
                var dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = Theme.Brush(colors[i % colors.Length]) };
                Canvas.SetLeft(dot, cx); Canvas.SetTop(dot, cy);
                confetti.Children.Add(dot);
                var angle = rng.NextDouble() * Math.PI * 2;
                // Each dot travels 50 to 120 px, and each flight lasts between 700 and 1099 ms.
                var dist = 50 + rng.NextDouble() * 70;
                var dur = TimeSpan.FromMilliseconds(700 + rng.Next(400));
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                dot.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(cx, cx + Math.Cos(angle) * dist, dur) { EasingFunction = ease });
                // Vertical travel is squashed to 70% and shifted 20 px down, so the burst spreads
                // wider than tall and sags.
                dot.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(cy, cy + Math.Sin(angle) * dist * .7 + 20, dur) { EasingFunction = ease });
                // The dot fades over its whole flight but stays in the canvas until the next
                // Clear.
                dot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, dur));
            }
        }, DispatcherPriority.Loaded);
    }
}
