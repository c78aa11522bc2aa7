/*
 * Builds and starts WPF property animations for the tour scenes: eased slides and fades on opacity
 * and a TranslateTransform, a scale pop, and a stroke-drawing effect that measures a path's
 * flattened length and animates its dash offset from that length down to zero. The slide helpers
 * reuse an element's existing TranslateTransform, so a slide-in and a later slide-out act on one
 * transform, while Pop replaces the render transform outright. The accent brush and colour are
 * looked up in application resources on every read, with a fixed fallback when the resource is
 * absent.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Lumina.App.Ui;
using Path = System.Windows.Shapes.Path;

namespace Lumina.App.Pages;

/// <summary>Common motion utilities shared by every tour scene.</summary>
internal static class Anim
{
    /// <summary>
    /// Out is the default easing for To, SlideIn and SlideOut; Back overshoots the target slightly
    /// before settling, and an amplitude of 0.45 keeps that overshoot small.
    /// </summary>
    public static readonly IEasingFunction Out = new CubicEase { EasingMode = EasingMode.EaseOut };
    public static readonly IEasingFunction Back = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.45 };

    /// <summary>
    /// No From value is set, so the animation starts from the property's current animated value and
    /// a Fade issued mid-animation continues smoothly.
    /// </summary>
    public static DoubleAnimation To(double to, int ms, IEasingFunction? ease = null) =>
        new(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease ?? Out };

    public static Task Delay(int ms, CancellationToken ct) => Task.Delay(ms, ct);

    /// <summary>
    /// Any other kind of render transform, such as the ScaleTransform set by Pop, is replaced and
    /// lost.
    /// </summary>
    private static TranslateTransform Shift(UIElement e)
    {
        if (e.RenderTransform is TranslateTransform t) return t;
        t = new TranslateTransform();
        e.RenderTransform = t;
        return t;
    }

    /// <summary>
    /// The element moves from dx to its resting position while fading from 0 to 1, so a positive dx
    /// enters from the right; explicit From values restart both animations from scratch.
    /// </summary>
    public static void SlideIn(UIElement e, double dx, int ms = 380)
    {
        var t = Shift(e);
        t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(dx, 0, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Out });
        e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Out });
    }

    /// <summary>
    /// done runs only when the 260 ms translate completes, and by then the 220 ms fade has already
    /// made the element invisible.
    /// </summary>
    public static void SlideOut(UIElement e, double dx, Action done)
    {
        var t = Shift(e);
        var a = new DoubleAnimation(0, dx, TimeSpan.FromMilliseconds(260)) { EasingFunction = Out };
        a.Completed += (_, _) => done();
        t.BeginAnimation(TranslateTransform.XProperty, a);
        e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220)));
    }

    public static void Fade(UIElement e, double to, int ms = 220) =>
        e.BeginAnimation(UIElement.OpacityProperty, To(to, ms));

    /// <summary>
    /// The origin sits near the top-left corner, so the element grows out of that corner; opacity
    /// finishes first, at 360 * 2 / 3 = 240 ms with the defaults.
    /// </summary>
    public static void Pop(FrameworkElement e, int ms = 360, double from = 0.86)
    {
        var s = new ScaleTransform(from, from);
        e.RenderTransformOrigin = new Point(0.1, 0);
        e.RenderTransform = s;
        e.Visibility = Visibility.Visible;
        s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(from, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Back });
        s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(from, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Back });
        e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms * 2 / 3)));
    }

    /// <summary>Approximate arc length of a stroked geometry (flattened to polylines).</summary>
    public static double Length(Geometry g)
    {
        // Distances between consecutive flattened points are summed, and a closed figure also adds
        // its closing edge. For example, a figure starting at (0,0) with a line to (3,4) adds 5.
        // Segment types other than polyline and line contribute nothing.
        double len = 0;
        foreach (var fig in g.GetFlattenedPathGeometry().Figures)
        {
            var p = fig.StartPoint;
            foreach (var seg in fig.Segments)
            {
                var pts = seg is PolyLineSegment pl ? pl.Points
                        : seg is LineSegment l ? new PointCollection { l.Point }
                        : new PointCollection();
                foreach (var q in pts)
                {
                    len += (q - p).Length;
                    p = q;
                }
            }
            if (fig.IsClosed) len += (fig.StartPoint - p).Length;
        }
        return len;
    }

    /// <summary>Stroke-draw a path over <paramref name="ms"/> by animating its dash offset.</summary>
    public static void DrawOn(Path p, int ms, int delay = 0)
    {
        // Dash lengths are in multiples of stroke thickness, so the geometry length is divided by
        // it, with a floor of 0.1 to avoid dividing by zero, plus 1 for margin: length 200 at
        // thickness 2 gives 101. A single dash and gap that are each this long start with the gap
        // showing, then the dash reveals the stroke as the offset reaches 0.
        double len = Length(p.Data) / Math.Max(0.1, p.StrokeThickness) + 1;
        p.StrokeDashArray = new DoubleCollection { len, len };
        p.StrokeDashOffset = len;
        p.BeginAnimation(Shape.StrokeDashOffsetProperty,
            new DoubleAnimation(len, 0, TimeSpan.FromMilliseconds(ms))
            {
                BeginTime = TimeSpan.FromMilliseconds(delay),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
    }

    /// <summary>
    /// Round joins and caps keep the ends of a partially drawn stroke soft.
    /// </summary>
    public static Path Stroke(string data, Brush brush, double thickness) => new()
    {
        Data = Geometry.Parse(data), Stroke = brush, StrokeThickness = thickness,
        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
    };

    /// <summary>Runtime accent as a Brush, resolved from App resources.</summary>
    public static Brush AccentBrush =>
        Application.Current.TryFindResource("AccentBrush") as Brush ?? Theme.Brush("#7C8CFF");

    /// <summary>
    /// Like AccentBrush, this is resolved on each read so it follows runtime accent changes; a
    /// missing resource or a non-Color value uses the fallback.
    /// </summary>
    public static Color AccentColor =>
        Application.Current.TryFindResource("AccentColor") is Color c ? c : Theme.Rgb("#7C8CFF");
}
