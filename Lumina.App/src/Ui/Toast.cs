/*
 * Shows a one-line message with an optional icon and dim hint text, then dismisses itself when a
 * timer fires. ShowMessage fills the three text blocks, hides the empty ones and restarts the
 * timer, so a new message during a countdown gets the full delay again. Clicks raise Clicked
 * without dismissing the toast.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lumina.App.Ui;

/// <summary>A short message with an optional icon and hint text that dismisses itself after a delay.</summary>
public sealed class Toast : GlassPopup
{
    public event Action? Clicked;

    private readonly TextBlock glyph = new()
    {
        FontFamily = Theme.IconFont, FontSize = 13, Margin = new Thickness(0, 0, 10, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock text = new() { FontSize = 13.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock sub = new()
    {
        FontSize = 12.5, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Foreground = Theme.Brush(Color.FromArgb(140, 235, 235, 245)),
    };
    private readonly System.Windows.Threading.DispatcherTimer timer = new();

    public Toast() : base(12)
    {
        Content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 8, 16, 8), Children = { glyph, text, sub } };
        // The timer stops before dismissing, so it fires only once per message.
        timer.Tick += (_, _) => { timer.Stop(); Dismiss(); };
        MouseLeftButtonDown += (_, _) => Clicked?.Invoke();
    }

    public void ShowMessage(string message, string subText = "", string icon = "", string color = "#7C8CFF", int ms = 2200)
    {
        text.Text = message;
        // An empty hint or icon is collapsed so that its margin leaves no gap.
        sub.Text = subText; sub.Visibility = subText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        glyph.Text = icon; glyph.Visibility = icon.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var c = Theme.Rgb(color);
        // The icon uses a brightened accent, each channel times 1.4 and capped at 255: #7C8CFF
        // gives 173, 196, 255.
        glyph.Foreground = Theme.Brush(Color.FromRgb(
            (byte)Math.Min(255, c.R * 1.4), (byte)Math.Min(255, c.G * 1.4), (byte)Math.Min(255, c.B * 1.4)));
        timer.Interval = TimeSpan.FromMilliseconds(ms);
        // Stopping first resets the countdown of a toast that is already showing.
        timer.Stop(); timer.Start();
    }
}
