using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Lumina.App.Native;

namespace Lumina.App.Ui;

/// <summary>
/// Borderless, always-on-top popup that never takes focus, drawn as a dark glass surface. It fades
/// in and out and positions itself next to an anchor rectangle within the monitor's work area.
/// </summary>
public class GlassPopup : Window
{
    private readonly Border shell;
    /// <summary>
    /// True only while a fade-out is running; Present clears it so a pending fade's Completed
    /// handler won't hide a re-shown popup.
    /// </summary>
    private bool hiding;

    public nint Hwnd { get; private set; }
    /// <summary>
    /// Just under fully opaque; Present fades to this value.
    /// </summary>
    public double TargetOpacity { get; set; } = 0.96;
    public bool Animations { get; set; } = true;

    public GlassPopup(double radius = 14)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Together with the no-activate style set on SourceInitialized, keeps focus and the caret
        // in the app the user is typing in.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Focusable = false;
        UseLayoutRounding = true;

        shell = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            Background = GlassFill(),
            BorderBrush = new LinearGradientBrush(Color.FromArgb(70, 255, 255, 255), Color.FromArgb(22, 255, 255, 255), 90),
            Margin = new Thickness(10),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45 },
        };
        // Sets the Window's own content; the new Content property below redirects callers into the
        // shell instead.
        base.Content = shell;

        // The native handle exists only from SourceInitialized, so styles and Hwnd are set here;
        // Place does nothing before that.
        SourceInitialized += (_, _) =>
        {
            Hwnd = new WindowInteropHelper(this).Handle;
            Win32.MakeNoActivateTopmost(Hwnd);
        };
    }

    private static Brush GlassFill()
    {
        var fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(246, 40, 40, 50), 0));
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(244, 26, 26, 33), 0.45));
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(242, 20, 20, 26), 1));
        fill.Freeze();
        return fill;
    }

    /// <summary>The popup's content, hosted inside the glass shell.</summary>
    public new object Content
    {
        get => shell.Child;
        // Throws on a non-UIElement value, since a Border child must be an element.
        set => shell.Child = (UIElement)value;
    }

    /// <summary>Show the popup, fading it in when animations are on.</summary>
    public void Present()
    {
        hiding = false;
        // Clearing any running animation makes a local Opacity assignment take effect and cancels
        // a fade-out in progress.
        BeginAnimation(OpacityProperty, null);
        if (!IsVisible)
        {
            Opacity = Animations ? 0 : TargetOpacity;
            Show();
        }
        // The 0.02 tolerance skips a needless re-fade when already visible near full opacity.
        if (Animations && Opacity < TargetOpacity - 0.02)
        {
            var fade = new DoubleAnimation(Opacity, TargetOpacity, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            BeginAnimation(OpacityProperty, fade);
            return;
        }
        Opacity = TargetOpacity;
    }

    /// <summary>Hide the popup, fading it out when animations are on.</summary>
    public void Dismiss()
    {
        if (!IsVisible || hiding) return;
        if (!Animations)
        {
            Hide();
            return;
        }
        hiding = true;
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(110));
        fade.Completed += (_, _) =>
        {
            if (hiding)
            {
                BeginAnimation(OpacityProperty, null);
                Hide();
                hiding = false;
            }
        };
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Position the popup beside <paramref name="anchor"/> (screen pixels), flipping above or below
    /// when it would leave the work area, and clamping it inside the monitor.
    /// </summary>
    public void Place(Win32.RECT anchor, string prefer = "below", int gap = 8, string align = "left")
    {
        // Forces a layout pass so ActualWidth and ActualHeight reflect the current content before
        // measuring.
        UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(this);
        // The 10 matches the shell's Margin; the popup is offset by it so the visible glass, not
        // the shadow, lines up with the anchor. At 150% scaling this is 15 pixels.
        int margin = (int)(10 * dpi.DpiScaleX); // the shell's shadow margin, in device pixels
        int width = (int)(ActualWidth * dpi.DpiScaleX);
        int height = (int)(ActualHeight * dpi.DpiScaleY);
        int centerX = (anchor.Left + anchor.Right) / 2;
        var work = Win32.MonitorWorkArea(centerX, (anchor.Top + anchor.Bottom) / 2);
        // The width holds both margins, so centring it already centres the visible glass.
        int x = align == "left" ? anchor.Left - margin : centerX - width / 2;
        gap = (int)(gap * dpi.DpiScaleY);
        int y = prefer == "below" ? anchor.Bottom + gap - margin : anchor.Top - height - gap + margin;
        // Flipped if it overflows the bottom, then flipped back if that overflows the top; the
        // clamp below handles what still fits neither way.
        if (y + height > work.Bottom) y = anchor.Top - height - gap + margin;
        if (y < work.Top) y = anchor.Bottom + gap - margin;
        // Keeps the visible surface 6 pixels inside the work area while the transparent margin may
        // hang outside.
        x = Math.Max(work.Left - margin + 6, Math.Min(x, work.Right - width + margin - 6));
        y = Math.Max(work.Top - margin + 6, Math.Min(y, work.Bottom - height + margin - 6));
        if (Hwnd != 0) Win32.MoveWindowPhys(Hwnd, x, y);
    }
}
