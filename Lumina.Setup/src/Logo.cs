/*
 * Draws a rounded-square tile filled with a diagonal gradient and a four-pointed star into a
 * DrawingVisual, then rasterizes that into a frozen bitmap of size by size pixels.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lumina.Setup;

/// <summary>The Lumina mark — lavender rounded square with a four-point star.</summary>
internal static class Logo
{
    public static ImageSource Render(int size)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            double s = size;
            // The tile is inset 4% on every side; with size 100 it sits at (4, 4) and is 92 units
            // wide.
            var rect = new Rect(s * 0.04, s * 0.04, s * 0.92, s * 0.92);
            var tile = new LinearGradientBrush(Color.FromRgb(161, 182, 255),
                                               Color.FromRgb(83, 93, 170),
                                               new Point(0, 0), new Point(1, 1));
            dc.DrawRoundedRectangle(tile, null, rect, rect.Width * 0.28, rect.Width * 0.28);

            // Four-point star sparkle, off-white.
            double cx = s / 2, cy = s / 2;
            // The star's tip radius is 27% of the tile width, so with size 100 the tips lie 24.84
            // units from the centre.
            double r = rect.Width * 0.27;
            var star = new StreamGeometry();
            using (var c = star.Open())
            {
                // Using the centre as every curve's control point bows each edge inward, which
                // gives the star its thin pointed tips.
                var q = new Point(cx, cy);
                c.BeginFigure(new Point(cx, cy - r), true, true);
                c.QuadraticBezierTo(q, new Point(cx + r, cy), true, true);
                c.QuadraticBezierTo(q, new Point(cx, cy + r), true, true);
                c.QuadraticBezierTo(q, new Point(cx - r, cy), true, true);
                c.QuadraticBezierTo(q, new Point(cx, cy - r), true, true);
            }
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(245, 255, 255, 255)), null, star);
        }
        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly size pixels
        // square; the premultiplied-alpha format keeps the area outside the tile transparent.
        var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }
}
