using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lumina.App.Ui;

/// <summary>
/// The Lumina mark — a rounded gradient tile with a four-pointed star — drawn as WPF geometry,
/// then converted into the .NET Icon Windows' notification area wants.
/// </summary>
public static class AppIcon
{
    public static void Paint(DrawingContext dc, Rect r, Color accent)
    {
        var tile = new LinearGradientBrush(Lighten(accent, 1.35), Darken(accent, 1.5), new Point(0, 0), new Point(1, 1));
        // Corner radius is 28% of the tile width.
        dc.DrawRoundedRectangle(tile, null, r, r.Width * 0.28, r.Width * 0.28);

        double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, s = r.Width * 0.27;
        static Point P(double x, double y) => new(x, y);
        var star = new StreamGeometry();
        using (var ctx = star.Open())
        {
            // Four curves through corner points at the centre pull each edge inward, giving the
            // pinched four-point star; s is its tip radius.
            ctx.BeginFigure(new Point(cx, cy - s), isFilled: true, isClosed: true);
            ctx.QuadraticBezierTo(P(cx, cy), P(cx + s, cy), true, true);
            ctx.QuadraticBezierTo(P(cx, cy), P(cx, cy + s), true, true);
            ctx.QuadraticBezierTo(P(cx, cy), P(cx - s, cy), true, true);
            ctx.QuadraticBezierTo(P(cx, cy), P(cx, cy - s), true, true);
        }
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(245, 255, 255, 255)), null, star);
    }

    /// <summary>Render the mark into a bitmap source for previews and icon export.</summary>
    public static BitmapSource Render(int size, Color accent)
    {
        var visual = new DrawingVisual();
        // A 4% inset on each side keeps the rounded edges off the bitmap border.
        using (var dc = visual.RenderOpen()) Paint(dc, new Rect(size * 0.04, size * 0.04, size * 0.92, size * 0.92), accent);
        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    /// <summary>Build the notification-area icon; <paramref name="paused"/> drops colour for the pause state.</summary>
    public static System.Drawing.Icon Make(string accent, bool paused = false)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(Render(32, paused ? Theme.Rgb("#8E8E93") : Theme.Rgb(accent))));
        using var ms = new MemoryStream();
        enc.Save(ms);
        ms.Position = 0;
        using var bmp = new System.Drawing.Bitmap(ms);
        // An icon made from GetHicon's handle does not own it, so an owned copy is returned and
        // the handle destroyed.
        nint hicon = bmp.GetHicon();
        using var shared = System.Drawing.Icon.FromHandle(hicon);
        var icon = (System.Drawing.Icon)shared.Clone();
        Lumina.App.Native.Win32.DestroyIcon(hicon);
        return icon;
    }

    private static Color Lighten(Color c, double f) =>
        Color.FromRgb((byte)Math.Min(255, c.R * f), (byte)Math.Min(255, c.G * f), (byte)Math.Min(255, c.B * f));
    /// <summary>
    /// Dividing by f of at least 1 never exceeds 255, so no clamp is needed here, unlike Lighten.
    /// </summary>
    private static Color Darken(Color c, double f) => Color.FromRgb((byte)(c.R / f), (byte)(c.G / f), (byte)(c.B / f));
}
