/*
 * Shows a popup pill for voice input. While listening it has a colored dot, an elapsed-time label,
 * a scrolling waveform and a hint; while transcribing it shows only the dot and a label. Recent
 * input levels are kept in a fixed ring buffer. Listening clears the buffer and restores the
 * listening layout, Update writes one level, advances the write position, sets the timer and
 * redraws, and Transcribing hides the waveform and timer. Render draws the stored levels oldest to
 * newest, left to right.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lumina.App.Ui;

/// <summary>State HUD pill for voice input — a live microphone waveform while listening, a label while working.</summary>
public sealed class VoicePill : GlassPopup
{
    private const int Bars = 28;
    private readonly Rectangle[] bars = new Rectangle[Bars];
    private readonly float[] levels = new float[Bars];
    /// <summary>
    /// The next slot to write, which is also the oldest stored sample.
    /// </summary>
    private int head;
    private readonly Ellipse dot = new()
    {
        Width = 9, Height = 9, Fill = Theme.Brush("#FF453A"), Margin = new Thickness(0, 0, 10, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock timer = new()
    {
        FontSize = 12.5, FontFamily = Theme.MonoFont, Width = 38,
        Foreground = Theme.Brush(Theme.TextDim), VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock hint = new()
    {
        FontSize = 11.5, Foreground = Theme.Brush(Theme.TextFaint),
        Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly StackPanel wave = new()
    {
        Orientation = Orientation.Horizontal, Height = 26, VerticalAlignment = VerticalAlignment.Center,
    };

    public VoicePill() : base(14)
    {
        for (int i = 0; i < Bars; i++)
        {
            bars[i] = new Rectangle
            {
                Width = 3, Height = 3, RadiusX = 1.5, RadiusY = 1.5,
                Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            // A resource reference rather than a fixed brush, so the bars follow later accent
            // changes made through Theme.ApplyAccent.
            bars[i].SetResourceReference(Shape.FillProperty, "AccentBrush");
            wave.Children.Add(bars[i]);
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 8, 14, 8) };
        row.Children.Add(dot);
        row.Children.Add(timer);
        row.Children.Add(wave);
        row.Children.Add(hint);
        Content = row;
    }

    public void Listening(string releaseHint)
    {
        // Clearing the history keeps the previous session's waveform from showing when a new one
        // starts.
        Array.Clear(levels);
        head = 0;
        Render();
        dot.Fill = Theme.Brush("#FF453A");
        wave.Visibility = Visibility.Visible;
        timer.Text = "0:00";
        hint.Margin = new Thickness(12, 0, 0, 0);
        hint.Text = releaseHint;
    }

    public void Transcribing()
    {
        // The current AccentBrush is read once, so unlike the bars the dot keeps this brush until
        // it is next set.
        dot.Fill = (Brush)System.Windows.Application.Current.Resources["AccentBrush"];
        wave.Visibility = Visibility.Collapsed;
        timer.Text = "";
        // With the waveform gone the hint sits flush; Listening puts its gap back.
        hint.Margin = new Thickness(0);
        hint.Text = "Transcribing…";
    }

    public void Update(float level, TimeSpan elapsed)
    {
        levels[head] = level;
        head = (head + 1) % Bars;
        // 75 seconds shows "1:15". Minutes do not wrap at the hour, so 65 minutes shows "65:00".
        timer.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        Render();
    }

    private void Render()
    {
        for (int i = 0; i < Bars; i++)
        {
            // i = 0 reads the oldest sample at head and i = 27 reads the newest, so new levels
            // enter on the right.
            float v = levels[(head + i) % Bars];
            // Heights range from 3 to 24. A level of 0.25 gives sqrt 0.5 × 1.6 = 0.8, so 3 + 16.8
            // = 19.8. Any level of about 0.39 or more hits the cap.
            bars[i].Height = 3 + Math.Min(1, Math.Sqrt(v) * 1.6) * 21; // sqrt maps quiet speech to a visible bar
            // Opacity rises from 0.45 at the leftmost bar to about 0.98 at the rightmost, fading
            // older samples.
            bars[i].Opacity = 0.45 + 0.55 * i / Bars;
        }
    }
}
