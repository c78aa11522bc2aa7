using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Lumina.Setup;

/// <summary>
/// Vector feature icons — compact line-style glyphs on a 24×24 grid, the
/// language of a system preferences window. Each one "draws itself" with a
/// staged stroke animation when it appears.
/// </summary>
internal static class Vector
{
    // Path data on a 24x24 grid.
    public const string Keyboard = "M3 7h18a1 1 0 0 1 1 1v8a1 1 0 0 1-1 1H3a1 1 0 0 1-1-1V8a1 1 0 0 1 1-1z M6 10.5h.01 M10 10.5h.01 M14 10.5h.01 M18 10.5h.01 M7.5 14h9";
    public const string GrammarCheck = "M4 6h12 M4 10h9 M4 14h5 M12 16.5l3 3l6-7";
    public const string Key = "M14.5 9.5a4 4 0 1 1-1.2 2.8 M13.3 12.3L4 21.5 M7 18.5l2 2 M9.5 16l2 2 M16.5 7.5h.01";
    public const string Lock = "M6 11h12a1 1 0 0 1 1 1v7a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1v-7a1 1 0 0 1 1-1z M8 11V8a4 4 0 0 1 8 0v3 M12 15v2";

    /// <summary>A 22pt icon (or larger) whose strokes draw themselves once.</summary>
    public static FrameworkElement DrawOn(string data, Color color, double size = 22,
                                          double delay = 0, double duration = 1.1, double thickness = 1.8)
    {
        // The path data is in 24x24 grid units, matching the Canvas below.
        var geom = Geometry.Parse(data);
        // WPF measures dash lengths in multiples of the stroke thickness, so the geometric length
        // is divided by it. One dash plus one equal gap then covers the whole outline.
        double len = Length(geom) / thickness;
        // The offset starts at the full length, so only the gap shows and the glyph is invisible
        // until the animation runs.
        var path = new Path
        {
            Data = geom,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = thickness,
            Stretch = Stretch.None,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeDashArray = new DoubleCollection { len, len },
            StrokeDashOffset = len,
        };
        // Once the glyph is loaded, animate the dash offset to reveal the line like ink.
        path.Loaded += (_, _) =>
            path.BeginAnimation(Shape.StrokeDashOffsetProperty, new DoubleAnimation(len, 0,
                TimeSpan.FromSeconds(duration))
            {
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            });

        // The Viewbox scales the 24-unit canvas to the requested size, so the path data is never
        // rescaled.
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = new Canvas { Width = 24, Height = 24, Children = { path } },
        };
    }

    /// <summary>Approximate arc length of a geometry, for the dash animation.</summary>
    private static double Length(Geometry g)
    {
        // This sums straight-line distances along a flattened copy, so curves count as short
        // chords. At 0.05 tolerance the error is small enough for a dash reveal.
        double total = 0;
        foreach (var fig in g.GetFlattenedPathGeometry(0.05, ToleranceType.Absolute).Figures)
        {
            var cur = fig.StartPoint;
            foreach (var seg in fig.Segments)
            {
                // Any other segment type contributes no length.
                var pts = seg is PolyLineSegment pl ? pl.Points
                        : seg is LineSegment ls ? new PointCollection { ls.Point }
                        : [];
                foreach (var p in pts) { total += (p - cur).Length; cur = p; }
            }
        }
        // The result is never below 1, so an empty geometry still gives a positive dash length.
        return Math.Max(1, total);
    }
}
