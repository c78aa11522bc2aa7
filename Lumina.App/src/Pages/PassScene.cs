/*
 * Plays a password-vault demo on a 640×270 canvas. The constructor builds a shield-and-lock
 * graphic, a masked entry field with a badge, and a device-to-cloud link with a moving dot. Loop
 * resets them, draws the outlines, types dots and then reveals a colored secret while the shackle
 * drops shut. It then sends the dot up the link and pops a confirmation chip. Loop clears held
 * animations and restores starting opacities, text and the shackle offset first, so every run
 * starts from the same state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lumina.App.Ui;

namespace Lumina.App.Pages;

/// <summary>Passwords: a vault lock sealing a secret, then cloud sync carrying the
/// sealed secret up from the device.</summary>
internal sealed class PassScene : Scene
{
    /// <summary>
    /// WPF path markup strings, parsed by Geometry.Parse or passed to Anim.Stroke.
    /// </summary>
    private const string Shield = "M 60,6 L 108,24 V 62 Q 108,104 60,124 Q 12,104 12,62 V 24 Z";
    private const string Shackle = "M 48,62 V 48 Q 48,34 60,34 Q 72,34 72,48 V 62";
    private const string Monitor = "M 4,6 H 64 V 46 H 4 Z M 26,46 V 56 M 42,46 V 56 M 18,56 H 50";
    private const string Cloud = "M 18,44 H 58 Q 72,44 72,31 Q 72,18 58,18 Q 54,6 40,6 Q 26,6 22,18 Q 8,19 8,31 Q 8,44 18,44 Z";
    private const string KeyIcon = "M 6,10 A 5,5 0 1 1 6,10.01 M 11,10 H 22 M 18,10 V 14 M 21,10 V 13";

    private readonly Canvas c;
    private readonly System.Windows.Shapes.Path shield, shieldFill, shackle, monitor, cloud, link;
    private readonly Border lockBody, field, chip, label;
    private readonly TextBlock secret;
    private readonly System.Windows.Shapes.Ellipse packet;
    /// <summary>
    /// Starts at Y = −10, holding the shackle raised. Loop animates it to 0 to close the lock.
    /// </summary>
    private readonly TranslateTransform shackleMove;

    public PassScene()
    {
        c = new Canvas { Width = 640, Height = 270, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var accent = Anim.AccentColor;

        // Vault lock.
        secret = new TextBlock { FontSize = 20, FontFamily = Theme.MonoFont, VerticalAlignment = VerticalAlignment.Center };
        var vault = new Canvas { Width = 120, Height = 130 };
        Canvas.SetLeft(vault, 20);
        Canvas.SetTop(vault, 50);
        shieldFill = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(Shield), Fill = new LinearGradientBrush(Color.FromArgb(150, accent.R, accent.G, accent.B), Color.FromArgb(40, accent.R, accent.G, accent.B), 90),
            Opacity = 0
        };
        shield = Anim.Stroke(Shield, Theme.Brush(accent), 3);
        shackle = Anim.Stroke(Shackle, Brushes.White, 5);
        shackleMove = new TranslateTransform(0, -10);
        shackle.RenderTransform = shackleMove;
        shackle.Opacity = 0;
        lockBody = new Border
        {
            Width = 40, Height = 32, CornerRadius = new CornerRadius(7), Background = Brushes.White, Opacity = 0,
            Child = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = Theme.Brush(accent), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        Canvas.SetLeft(lockBody, 40);
        Canvas.SetTop(lockBody, 60);
        // Order sets z-order: the fill sits behind the outline, and the lock body sits on top of
        // the shackle.
        vault.Children.Add(shieldFill);
        vault.Children.Add(shield);
        vault.Children.Add(shackle);
        vault.Children.Add(lockBody);
        c.Children.Add(vault);

        field = new Border
        {
            Width = 250, Height = 50, CornerRadius = new CornerRadius(11), Opacity = 0,
            Background = Theme.Brush(Colors.White, 0.06), BorderBrush = Theme.Brush(Colors.White, 0.12), BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 0, 16, 0), Child = secret
        };
        Canvas.SetLeft(field, 175);
        Canvas.SetTop(field, 70);
        c.Children.Add(field);

        label = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 4, 10, 4), Opacity = 0,
            Background = Theme.Brush(Theme.Good, 0.16),
            Child = new TextBlock { Text = "Encrypted on this PC", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush(Theme.Good) }
        };
        Canvas.SetLeft(label, 175);
        Canvas.SetTop(label, 132);
        c.Children.Add(label);

        // Device and cloud.
        monitor = Anim.Stroke(Monitor, Theme.Brush(Theme.TextDim), 2.5);
        Canvas.SetLeft(monitor, 470);
        Canvas.SetTop(monitor, 150);
        cloud = Anim.Stroke(Cloud, Theme.Brush(Theme.Info), 2.5);
        Canvas.SetLeft(cloud, 470);
        Canvas.SetTop(cloud, 20);
        // A 72-long vertical dashed line from y 72 to 144, between the cloud and the monitor.
        link = Anim.Stroke("M 0,0 V 72", Theme.Brush(Colors.White, 0.25), 2);
        link.StrokeDashArray = [2, 3];
        Canvas.SetLeft(link, 507);
        Canvas.SetTop(link, 72);
        packet = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = Theme.Brush(Theme.Good), Opacity = 0 };
        // Left 502 plus half the 10-wide dot gives 507, centring it on the link. Top is set in
        // Loop.
        Canvas.SetLeft(packet, 502);
        c.Children.Add(link);
        c.Children.Add(monitor);
        c.Children.Add(cloud);
        c.Children.Add(packet);

        var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 7, 14, 7) };
        var keyIcon = Anim.Stroke(KeyIcon, Theme.Brush(Theme.Warn), 2);
        keyIcon.Margin = new Thickness(0, 0, 8, 0);
        keyIcon.VerticalAlignment = VerticalAlignment.Center;
        chipRow.Children.Add(keyIcon);
        chipRow.Children.Add(new TextBlock { Text = "Passkey saved", FontWeight = FontWeights.SemiBold, FontSize = 13 });
        chip = GlassCard(chipRow, 12);
        chip.Opacity = 0;
        Canvas.SetLeft(chip, 200);
        Canvas.SetTop(chip, 190);
        c.Children.Add(chip);

        Children.Add(c);
    }

    protected override async Task Loop(CancellationToken ct)
    {
        foreach (var el in (UIElement[])[shieldFill, shackle, lockBody, field, label, chip, packet])
        {
            el.BeginAnimation(OpacityProperty, null);
            el.Opacity = 0;
        }
        secret.Text = "";
        // Clears the held bounce animation so the −10 assignment takes effect again.
        shackleMove.BeginAnimation(TranslateTransform.YProperty, null);
        shackleMove.Y = -10;
        // Only these three outlines are visible from the start; the other elements fade in later.
        shield.Opacity = monitor.Opacity = cloud.Opacity = 1;
        Anim.DrawOn(shield, 900);
        Anim.DrawOn(monitor, 800, 300);
        Anim.DrawOn(cloud, 900, 500);
        await Anim.Delay(700, ct);

        shieldFill.BeginAnimation(OpacityProperty, Anim.To(1, 500));
        Anim.Fade(lockBody, 1, 300);
        Anim.Fade(shackle, 1, 300);
        Anim.Pop(field, 320, .92);

        secret.Foreground = Theme.Brush(Theme.Text);
        // Ten dots at 70 ms each, about 700 ms of masked typing.
        for (var i = 1; i <= 10; i++)
        {
            secret.Text = new string('•', i);
            await Anim.Delay(70, ct);
        }
        await Anim.Delay(300, ct);

        shackleMove.BeginAnimation(TranslateTransform.YProperty, Anim.To(0, 380, new BounceEase { Bounces = 1, Bounciness = 3 }));
        secret.Foreground = Theme.Brush(Theme.Good);
        // Eleven characters against ten dots. At i = 3 the text is "Xq7" plus seven dots; at i =
        // 11, Math.Max stops a negative count, which new string would reject.
        const string Entered = "Xq7#9Lm$2vR";
        for (var i = 1; i <= Entered.Length; i++)
        {
            secret.Text = Entered[..i] + new string('•', Math.Max(0, 10 - i));
            await Anim.Delay(45, ct);
        }
        Anim.Pop(label, 300, .9);

        await Anim.Delay(400, ct);
        // The animation moves the dot from 140 up to 66, just under the cloud, in 900 ms. The wait
        // below matches that duration.
        Canvas.SetTop(packet, 140);
        packet.Opacity = 1;
        packet.BeginAnimation(Canvas.TopProperty, new System.Windows.Media.Animation.DoubleAnimation(140, 66, TimeSpan.FromMilliseconds(900))
        { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        await Anim.Delay(900, ct);
        Anim.Fade(packet, 0, 200);
        Anim.Pop(chip, 360, .85);

        await Anim.Delay(3000, ct);
        // The vault and outlines stay visible; only the field, badge and chip fade out.
        foreach (var el in (UIElement[])[field, label, chip])
            Anim.Fade(el, 0, 250);
        await Anim.Delay(300, ct);
    }
}
