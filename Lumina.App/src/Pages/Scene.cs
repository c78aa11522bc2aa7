/*
 * Base for looping vignette animations laid out on a Grid: a subclass implements one pass in Loop,
 * and Run repeats that pass until the token is cancelled. Static helpers build the shared pieces:
 * glass cards, keycap rows with "+" separators, suggestion pills with an accept-key hint, and the
 * nested Field text box with its caret. Keycaps made by KeyRow are animated by PressAll and Press,
 * and Field.TypeInto steps the visible text one character at a time, so scenes can script key
 * presses and typing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Lumina.App.Ui;

namespace Lumina.App.Pages;

/// <summary>A looping vignette animation.</summary>
internal abstract class Scene : Grid
{
    protected abstract Task Loop(CancellationToken ct);

    public async Task Run(CancellationToken ct)
    {
        // The token is checked before each pass. A TaskCanceledException raised by an awaited
        // delay inside Loop is swallowed, so cancelling ends Run normally instead of faulting the
        // returned task.
        try { while (!ct.IsCancellationRequested) await Loop(ct); } catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Rounded frame with a faint white border, a dark gradient at 60 degrees and a soft drop
    /// shadow. Pill uses it with radius 12 to frame its content.
    /// </summary>
    protected static Border GlassCard(UIElement child, double radius = 14) => new()
    {
        CornerRadius = new CornerRadius(radius),
        BorderThickness = new Thickness(1),
        BorderBrush = Theme.Brush(Colors.White, 0.16),
        Background = new LinearGradientBrush(
            Color.FromArgb(250, 44, 44, 56), Color.FromArgb(250, 26, 26, 33), 60),
        Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45 },
        Child = child,
    };

    // -- keycaps ---------------------------------------------------------------

    protected static Border KeyCap(string text) => new()
    {
        CornerRadius = new CornerRadius(7),
        BorderThickness = new Thickness(1, 1, 1, 3),
        BorderBrush = Theme.Brush(Colors.White, 0.22),
        Background = Theme.Brush(Colors.White, 0.10),
        Padding = new Thickness(10, 4, 10, 4),
        Margin = new Thickness(0, 0, 6, 0),
        Child = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold },
        RenderTransformOrigin = new Point(0.5, 0.5),
    };

    protected static (StackPanel panel, List<Border> keys) KeyRow(string spec)
    {
        // The row starts fully transparent, so the calling scene has to fade it in.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Opacity = 0 };
        var keys = new List<Border>();
        foreach (var k in KeySpec.Labels(spec))
        {
            // A "+" separator goes in only before the second and later caps. For three labels the
            // panel gets five children, but keys holds only the three caps, so PressAll never
            // touches the separators.
            if (keys.Count > 0)
                panel.Children.Add(new TextBlock
                {
                    Text = "+", VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0), Foreground = Theme.Brush(Theme.TextFaint),
                });
            var b = KeyCap(k);
            keys.Add(b);
            panel.Children.Add(b);
        }
        return (panel, keys);
    }

    /// <summary>
    /// Each press starts without being awaited, and the next one starts 110 ms later, so presses
    /// overlap. For three keys the last press starts at 220 ms and lasts 260 ms, so WhenAll
    /// finishes at about 480 ms.
    /// </summary>
    protected static async Task PressAll(List<Border> keys, CancellationToken ct)
    {
        var pressed = new List<Task>();
        foreach (var k in keys)
        {
            pressed.Add(Press(k, ct));
            await Anim.Delay(110, ct);
        }
        await Task.WhenAll(pressed);
    }

    protected static async Task Press(Border key, CancellationToken ct)
    {
        // Each press sets a fresh transform, replacing any earlier one. The 0.5,0.5 origin set in
        // KeyCap makes the cap shrink about its centre.
        var scale = new ScaleTransform(1, 1);
        key.RenderTransform = scale;
        key.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(90)) { AutoReverse = true });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(90)) { AutoReverse = true });
        await Anim.Delay(260, ct);
        key.Background = Theme.Brush(Colors.White, 0.10);
    }

    /// <summary>A pill listing suggestions (or a fix) with the accept key hint.</summary>
    protected static Border Pill(string[] items, int sel, Color dot, Run[]? fixRuns = null)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 8, 10, 8),
        };
        panel.Children.Add(new Ellipse
        {
            Width = 7, Height = 7, Fill = Theme.Brush(dot), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });

        // When fixRuns is given, items and sel are ignored and the runs are shown as a single
        // text.
        if (fixRuns != null)
        {
            var t = new TextBlock { FontSize = 15, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0) };
            t.Inlines.AddRange(fixRuns);
            panel.Children.Add(t);
        }
        else
            for (int i = 0; i < items.Length; i++)
            {
                var t = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
                // Number prefixes appear only when there is more than one item. The selected
                // number gets alpha 150 and the others 95; if sel is outside the array, no item is
                // highlighted.
                if (items.Length > 1)
                    t.Inlines.Add(new Run((i + 1) + " ") { FontSize = 11, Foreground = Theme.Brush(Color.FromArgb((byte)(i == sel ? 150 : 95), 235, 235, 245)) });
                t.Inlines.Add(new Run(items[i])
                {
                    FontSize = 15, FontWeight = i == sel ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = Theme.Brush(i == sel ? Colors.White : Color.FromArgb(160, 235, 235, 245)),
                });
                panel.Children.Add(t);
            }

        // The accept-key badge always comes last, with its text taken from
        // TourKeys.Current.Accept.
        panel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
            BorderBrush = Theme.Brush(Colors.White, 0.24), Background = Theme.Brush(Colors.White, 0.09),
            Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = KeySpec.Format(TourKeys.Current.Accept, true), FontSize = 11.5,
                FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush(Color.FromArgb(200, 235, 235, 245)) },
        });
        return GlassCard(panel, 12);
    }

    /// <summary>A text field with a caret and styled runs (e.g. an inline diff).</summary>
    protected sealed class Field : Border
    {
        public readonly TextBlock Text = new() { FontSize = 21, VerticalAlignment = VerticalAlignment.Center };
        private readonly System.Windows.Shapes.Rectangle caret = new()
        {
            Width = 2, Height = 26, Margin = new Thickness(1, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, RadiusX = 1, RadiusY = 1,
        };

        public Field(double width)
        {
            Width = width;
            Height = 62;
            CornerRadius = new CornerRadius(12);
            BorderThickness = new Thickness(1);
            BorderBrush = Theme.Brush(Colors.White, 0.12);
            Background = Theme.Brush(Colors.White, 0.06);
            Padding = new Thickness(18, 0, 18, 0);
            caret.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AccentBrush");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(Text);
            panel.Children.Add(caret);
            Child = panel;
        }

        /// <summary>
        /// A null colour falls back to Theme.Text, and Line turns on strikethrough. Old inlines are
        /// cleared first, so each call replaces the whole text.
        /// </summary>
        public void Set(params (string Text, Color? Color, bool Line)[] runs)
        {
            Text.Inlines.Clear();
            foreach (var (text, color, line) in runs)
            {
                var r = new Run(text) { Foreground = Theme.Brush(color ?? Theme.Text) };
                if (line) r.TextDecorations = TextDecorations.Strikethrough;
                Text.Inlines.Add(r);
            }
        }

        public void Plain(string t) => Set((t, null, false));

        public double CaretX()
        {
            // Forces layout so that ActualWidth reflects text set just before the call. The result
            // is an x offset from the field's left edge: the left padding plus the current text
            // width.
            UpdateLayout();
            return Padding.Left + Text.ActualWidth;
        }

        public async Task TypeInto(string prefix, string add, CancellationToken ct, int ms = 85)
        {
            // Shows prefix plus a slice that grows by one character per step, so an empty add
            // returns at once. A space adds 40 ms: "ab c" at the default 85 waits 85, 85, 125 and
            // 85 ms.
            for (int i = 1; i <= add.Length; i++)
            {
                Plain(prefix + add[..i]);
                await Anim.Delay(ms + (add[i - 1] == ' ' ? 40 : 0), ct);
            }
        }
    }
}
