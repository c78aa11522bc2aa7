/*
 * Builds a promotional page for the password vault. It shows an animated scene with a badge and a
 * call-to-action button, then cards of feature rows and protection rows, then a legal footer. The
 * animation in art runs only while the page is visible. Each visibility change cancels the
 * previous token source and, when the page becomes visible, starts the scene again with a new
 * token. The button opens an external page through Links.Open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.App.Ui;
using Page = Lumina.App.Ui.Page;

namespace Lumina.App.Pages;

public sealed class PassPage : Page
{
    private readonly PassScene art = new();
    /// <summary>
    /// Token source for the current run of the scene. It is null until the page is first shown and
    /// is replaced each time the page is shown.
    /// </summary>
    private CancellationTokenSource? cts;

    public PassPage(Controller ctrl) : base(ctrl, "Lumina Pass",
        "Your passwords and passkeys, locked in a vault only you can open.")
    {
        var scene = new StackPanel();
        // A fixed 280-pixel frame with clipping, so the scene's drawing cannot spill over the rest
        // of the page.
        scene.Children.Add(new Border { Height = 280, Child = art, ClipToBounds = true });
        var cta = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 20)
        };
        var badge = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center, Background = Theme.Brush(Theme.Pro, 0.18),
            BorderBrush = Theme.Brush(Theme.Pro, 0.35), BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = "Included in Pro  ·  free trial", FontWeight = FontWeights.SemiBold, FontSize = 13,
                Foreground = Theme.Brush("#D9A6FF")
            }
        };
        var open = new Button { Content = "Get early access", Tag = "primary", Padding = new Thickness(20, 9, 20, 9), FontSize = 14 };
        open.Click += (_, _) => Links.Open("https://vault-app.example/pass");
        cta.Children.Add(badge);
        cta.Children.Add(open);
        scene.Children.Add(cta);

        // The radial background goes from a faint translucent green at the center to an almost
        // transparent white at the edge.
        Body.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1), BorderBrush = Theme.Brush(Theme.Hairline),
            Background = new RadialGradientBrush(Color.FromArgb(46, 48, 209, 88), Color.FromArgb(6, 255, 255, 255))
            { RadiusX = 0.8, RadiusY = 0.9 },
            Margin = new Thickness(0, 8, 0, 0), Child = scene
        });

        Body.Children.Add(Section("What you get"));
        Body.Children.Add(new Card()
            .Add(Row("Zero-knowledge vault", "Everything is encrypted on your PC with a key from your master password. We can't read it, and neither can anyone else.", null, "lock", "#30D158"))
            .Add(Row("Passkeys", "Create and use passkeys to sign in without passwords on sites that support them.", null, "key", "#FFB340"))
            .Add(Row("Autofill in your browser", "The Lumina Pass extension fills logins and saves new ones. Add it from the installer or the website.", null, "globe", "#64D2FF"))
            .Add(Row("Encrypted backup, twice", "A local encrypted copy on this PC plus an encrypted cloud backup, synced to your other devices.", null, "cloud", "#0A84FF"))
            .Add(Row("Password generator & health", "Strong unique passwords in one click, and warnings for reused or weak ones.", null, "shield", "#BF5AF2")));

        Body.Children.Add(Section("How your data is protected"));
        // These rows pass an empty icon name but still give a color.
        Body.Children.Add(new Card()
            .Add(Row("Your master password never leaves this PC", "Only an encrypted vault is ever stored or synced. Lose the master password and we can't recover the vault, by design.", null, "", "#7C8CFF"))
            .Add(Row("Strong, standard encryption", "Modern authenticated encryption with a slow, memory-hard key derivation that makes guessing very expensive.", null, "", "#7C8CFF"))
            .Add(Row("Locks itself", "The vault locks when you lock Windows or after a few minutes of inactivity.", null, "", "#7C8CFF")));

        Body.Children.Add(Links.LegalFooter());

        IsVisibleChanged += (_, _) =>
        {
            // Cancelling first ends the run driven by the previous token, whether the page is now
            // hiding or being shown again.
            cts?.Cancel();
            // Don't advance the scene while the user isn't looking at it
            if (IsVisible)
            {
                // A fresh source is needed each time because a cancelled token cannot be reset.
                cts = new CancellationTokenSource();
                art.Run(cts.Token);
            }
        };
    }
}
