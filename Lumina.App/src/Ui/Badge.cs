/*
 * Shows a small always-on-top, borderless, transparent 40×40 window with a count inside a colored
 * ring, and raises Clicked on a left click. SetCount updates the inner Ring's number and color and
 * starts its fading glow. Moving the window needs the native handle, which is only captured once
 * WPF creates the window, so PlacePhys does nothing before the first Show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Lumina.App.Native;

namespace Lumina.App.Ui;

public sealed class Badge : Window
{
    private readonly Ring ring;
    public event Action? Clicked;
    public nint Hwnd { get; private set; }
    public bool Animations { get; set; } = true;

    public Badge()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = Height = 40;
        Content = ring = new Ring();
        Cursor = Cursors.Hand;
        MouseLeftButtonDown += (_, _) => Clicked?.Invoke();
        // Hwnd stays 0 until the native window exists; this handler fills it in and passes it to
        // the Win32 helper.
        SourceInitialized += (_, _) => { Hwnd = new WindowInteropHelper(this).Handle; Win32.MakeNoActivateTopmost(Hwnd); };
    }

    public void SetCount(int n, string color)
    {
        ring.Count = n;
        ring.Color = Theme.Rgb(color);
        ring.Pulse();
    }

    public void Present() { if (!IsVisible) Show(); }
    public void Dismiss() => Hide();
    public void PlacePhys(int x, int y) { if (Hwnd != 0) Win32.MoveWindowPhys(Hwnd, x, y); }

    /// <summary>Count + glow: dark fill, accent ring, white number.</summary>
    private sealed class Ring : FrameworkElement
    {
        public Color Color = Theme.Rgb("#FF6B7A");
        public int Count;
        private double pulse;
        private readonly DispatcherTimer t = new() { Interval = TimeSpan.FromMilliseconds(30) };
        /// <summary>
        /// Each 30 ms tick lowers pulse by 0.04, clamped at 0, so a full pulse fades in about 25
        /// ticks (roughly 750 ms) and then the timer stops itself.
        /// </summary>
        public Ring() => t.Tick += (_, _) => { pulse = Math.Max(0, pulse - 0.04); if (pulse <= 0) t.Stop(); InvalidateVisual(); };
        public void Pulse() { pulse = 1; t.Start(); InvalidateVisual(); }
        protected override void OnRender(DrawingContext dc)
        {
            var c = new Point(20, 20);
            // A transparent brush, unlike no brush, makes the whole square hit-testable, so clicks
            // on the empty corners still reach the window.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 40, 40));
            if (pulse > 0)
            {
                // The glow grows as it fades: at pulse 1 the radius is 16 with alpha 110, and at
                // pulse 0.5 it is 18 with alpha 55.
                double r = 16 + 4 * (1 - pulse);
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(110 * pulse), Color.R, Color.G, Color.B)), null, c, r, r);
            }
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(235, 26, 26, 32)), new Pen(Theme.Brush(Colors.White, 0.235), 1), c, 15, 15);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color), 2.4), c, 12.5, 12.5);
            var ft = new FormattedText(Count.ToString(), System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 14, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point(c.X - ft.Width / 2, c.Y - ft.Height / 2));
        }
    }
}
