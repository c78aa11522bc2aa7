using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Lumina.App.Pages;
using Lumina.App.Ui;
using Page = Lumina.App.Ui.Page;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Lumina.App.Pages;

/// <summary>
/// Draws the typing-speed chart: a dashed raw line, a filled and solid line for kept characters,
/// and red dots where fixes happened. Rates are plotted at four times their value, so the axis
/// labels show the scaled figure.
/// </summary>
public sealed class SpeedChart : FrameworkElement
{
    public List<(double T, double Chars, double Raw, int Fixes)> Samples
    {
        get => samples;
        set
        {
            samples = value;
            InvalidateVisual();
        }
    }

    private List<(double T, double Chars, double Raw, int Fixes)> samples = new();

    private static Geometry Smooth(IReadOnlyList<Point> pts)
    {
        var g = new StreamGeometry();

        using (var sg = g.Open())
        {
            // With no points the figure is never begun, and an empty frozen geometry is returned.
            if (pts.Count == 0)
                return g;

            sg.BeginFigure(pts[0], false, false);

            for (var i = 0; i < pts.Count - 1; i++)
            {
                var p0 = pts[Math.Max(0, i - 1)];
                var p1 = pts[i];
                var p2 = pts[i + 1];
                var p3 = pts[Math.Min(pts.Count - 1, i + 2)];

                // Catmull-Rom tangents turned into cubic Bezier control points; at either end the
                // missing neighbour is replaced by the end point itself, so the curve still passes
                // through every sample.
                var c1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                var c2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);

                sg.BezierTo(c1, c2, p2, true, true);
            }
        }

        g.Freeze();
        return g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;

        var faint = Theme.Brush(Theme.TextFaint);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        FormattedText Text(string t) => new(
            t,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            11,
            faint,
            dpi);

        // Below 34 pixels of width there is no room past the label gutter, so the hint text is
        // shown instead.
        if (samples.Count == 0 || w <= 34)
        {
            dc.DrawText(
                Text("Type for a few seconds to see your speed chart."),
                new Point(34, h / 2 - 8));

            return;
        }

        // A single sample is placed against a time origin of zero rather than its own time, so the
        // span is not zero.
        var minT = samples.Count > 1 ? samples[0].T : 0;
        // Keeps at least half a second of span, so X never divides by zero.
        var maxT = Math.Max(minT + .5, samples[^1].T);

        // Adds 15% headroom, then rounds up to a multiple of ten in rate units, with a floor of
        // five. For example, a peak of 90 gives 90 × 1.15 / 4 = 25.875, rounded to 30, so the top
        // is 120.
        var maxRate = Math.Max(5,
            Math.Ceiling(
                samples.Max(s => Math.Max(s.Chars, s.Raw)) * 1.15 / 4 / 10) * 10);

        var maxY = maxRate * 4;

        // Leaves 34 pixels on the left for labels and 6 on the right. Y leaves 8 pixels on top and
        // 22 at the bottom for the time labels.
        double X(double t) => 34 + (w - 34 - 6) * (t - minT) / (maxT - minT);
        double Y(double v) => 8 + (h - 8 - 22) * (1 - v / maxY);

        var grid = new Pen(Theme.Brush(Colors.White, 0.06), 1);

        for (var i = 0; i <= 4; i++)
        {
            var v = maxY * i / 4;

            dc.DrawLine(grid, new Point(34, Y(v)), new Point(w, Y(v)));

            var ft = Text(Math.Round(v).ToString(
                System.Globalization.CultureInfo.InvariantCulture));

            dc.DrawText(ft, new Point(26 - ft.Width, Y(v) - ft.Height / 2));
        }

        foreach (var t in new[] { minT, (minT + maxT) / 2, maxT })
        {
            var ft = Text($"{Math.Round(t)}s");

            dc.DrawText(
                ft,
                new Point(
                    Math.Clamp(X(t) - ft.Width / 2, 34, Math.Max(34, w - ft.Width)),
                    h - 22 + 6));
        }

        var raw = samples.Select(s => new Point(X(s.T), Y(s.Raw))).ToList();
        var chars = samples.Select(s => new Point(X(s.T), Y(s.Chars))).ToList();

        var dash = new Pen(Theme.Brush(Colors.White, 0.22), 1.6)
        {
            DashStyle = new DashStyle(new double[] { 3, 3 }, 0)
        };

        dc.DrawGeometry(null, dash, Smooth(raw));

        var accent = Application.Current.TryFindResource("AccentColor") is Color c
            ? c
            : Theme.Rgb("#7C8CFF");

        // The fill needs two points to enclose an area. The first and last edges run down to zero
        // and are left unstroked.
        if (chars.Count > 1)
        {
            var area = new StreamGeometry();

            using (var sg = area.Open())
            {
                // This figure is closed and filled, so it forms the shaded area under the line.
                sg.BeginFigure(new Point(chars[0].X, Y(0)), true, true);
                sg.LineTo(chars[0], false, false);

                foreach (var p in chars.Skip(1))
                    sg.LineTo(p, false, true);

                sg.LineTo(new Point(chars[^1].X, Y(0)), false, false);
            }

            dc.DrawGeometry(
                new LinearGradientBrush(
                    Color.FromArgb(70, accent.R, accent.G, accent.B),
                    Color.FromArgb(0, accent.R, accent.G, accent.B),
                    90),
                null,
                area);
        }

        dc.DrawGeometry(
            null,
            new Pen(new SolidColorBrush(accent), 2.6)
            {
                LineJoin = PenLineJoin.Round
            },
            Smooth(chars));

        var fixBrush = Theme.Brush(Theme.Bad);

        foreach (var s in samples.Where(s => s.Fixes > 0))
        {
            // The dot grows with the number of fixes, but never past a radius of 5.5.
            dc.DrawEllipse(
                fixBrush,
                null,
                new Point(X(s.T), Y(s.Raw)),
                2.5 + Math.Min(3, s.Fixes),
                2.5 + Math.Min(3, s.Fixes));
        }
    }
}

/// <summary>
/// A small trend line scaled to its own minimum and maximum, with a dot on the newest value.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    public List<double> Values
    {
        get => values;
        set
        {
            values = value;
            InvalidateVisual();
        }
    }

    private List<double> values = new();

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;

        // With fewer than two values there is no slope to draw, so a flat dashed placeholder is
        // shown instead.
        if (values.Count < 2)
        {
            dc.DrawLine(
                new Pen(Theme.Brush(Colors.White, 0.12), 1.5)
                {
                    DashStyle = new DashStyle(new double[] { 2, 3 }, 0)
                },
                new Point(0, h / 2),
                new Point(w, h / 2));

            return;
        }

        var min = values.Min();
        // Forces a range of at least one, so a flat series does not divide by zero and is drawn
        // along the bottom edge.
        var max = Math.Max(values.Max(), min + 1);

        var pts = values
            .Select((v, i) => new Point(
                w * i / (values.Count - 1),
                3 + (h - 6) * (1 - (v - min) / (max - min))))
            .ToList();

        var g = new StreamGeometry();

        using (var sg = g.Open())
        {
            sg.BeginFigure(pts[0], false, false);
            sg.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }

        var accent = Application.Current.TryFindResource("AccentColor") is Color c
            ? c
            : Theme.Rgb("#7C8CFF");

        dc.DrawGeometry(
            null,
            new Pen(new SolidColorBrush(accent), 1.8)
            {
                LineJoin = PenLineJoin.Round
            },
            g);

        dc.DrawEllipse(
            new SolidColorBrush(accent),
            null,
            pts[^1],
            2.8,
            2.8);
    }
}
