/*
 * Shows a borderless, draggable tour window that steps through a fixed list of chapters, each
 * pairing a title, body copy and an animated scene. Buttons and keys all navigate through Go,
 * which slides the old scene out and the new one in, fills the copy with hotkey names from
 * TourKeys.Current, rebuilds the progress dots and starts the scene under a fresh cancellation
 * token. ShowFor sets TourKeys.Current before the window is created, because Fill reads it each
 * time a step is shown. Closing the window cancels the running scene.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Lumina.App.Ui;
using Lumina.Core;

namespace Lumina.App.Pages;

/// <summary>
/// Guided tour in five chapters, each living in a stage that slides between steps.
/// The copy names the hotkeys as configured in the user's settings.
/// </summary>
public sealed class OnboardingWindow : Window
{
    /// <summary>
    /// Every occurrence of each placeholder is replaced. With a pick modifier set, {others} names
    /// the modifier combinations for choices 2 and 3; with an empty modifier it names the
    /// next-choice key instead.
    /// </summary>
    private static string Fill(string text)
    {
        var k = TourKeys.Current;
        var others = k.PickMod.Length > 0
            ? $"{KeySpec.Format(KeySpec.Pick(k.PickMod, 2), true)} or {KeySpec.Format(KeySpec.Pick(k.PickMod, 3), true)} the others"
            : $"{KeySpec.Format(k.Next, true)} moves to the others";
        return text
            .Replace("{accept}", KeySpec.Format(k.Accept, true))
            .Replace("{others}", others)
            .Replace("{rewrite}", KeySpec.Format(k.Rewrite, true));
    }

    /// <summary>
    /// A null settings object falls back to a default Settings instance. The window is attached to
    /// an owner only when that owner is visible; otherwise it keeps the constructor's
    /// screen-centred placement. It is shown without blocking.
    /// </summary>
    public static void ShowFor(Window? owner, Settings? settings = null)
    {
        var s = settings ?? new Settings();
        TourKeys.Current = new TourKeys(s.AcceptKey, s.PickModifier, s.NextChoiceKey, s.RewriteHotkey);
        var w = new OnboardingWindow();
        if (owner is not null && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        w.Show(); w.Activate();
    }

    /// <summary>
    /// ClipToBounds hides scenes while they slide 40 px beyond the stage edges.
    /// </summary>
    private readonly Grid stage = new() { Height = 300, ClipToBounds = true };
    private readonly TextBlock title = new()
    {
        FontFamily = Theme.DisplayFont, FontSize = 26, FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
    };
    private readonly TextBlock body = new()
    {
        FontSize = 14.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        Foreground = Theme.Brush(Theme.TextDim), MaxWidth = 560, Margin = new Thickness(0, 8, 0, 0),
    };
    private readonly StackPanel dots = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button back = new() { Content = "Back", Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button next = new() { Content = "Next", Tag = "primary", MinWidth = 120 };
    private readonly StackPanel textBox = new(); // title + body animate as one block

    /// <summary>
    /// step starts at -1 so the Go(0) call on Loaded is not rejected as a move to the current step;
    /// lastNav timestamps the last navigation for keyboard debouncing.
    /// </summary>
    private Scene? scene;
    private CancellationTokenSource? cts;
    private DateTime lastNav = DateTime.MinValue;
    private int step = -1;

    /// <summary>
    /// Make builds a new scene on each visit, so returning to a step replays its animation from the
    /// start.
    /// </summary>
    private static readonly (string Title, string Body, Func<Scene> Make)[] Steps =
    {
        ("Welcome to Lumina",
         "Suggestions, autocorrect and grammar help in every app you type in. " +
         "It runs on your PC and learns how you write.",
         () => new WelcomeScene()),

        ("Type less, fix typos instantly",
         "Typos are fixed when you press space (Backspace undoes it). Words appear as you " +
         "type: {accept} takes the first, {others}.",
         () => new TypingScene()),

        ("Grammar fixes right by your text",
         "Finish a sentence and the fix appears in the pill. Press {accept} to apply it, " +
         "or just keep typing to leave it.",
         () => new GrammarScene()),

        ("Lumina AI on any text",
         "Select text anywhere and press {rewrite} to fix, improve, shorten, summarize or " +
         "change its tone. Results open as a preview first.",
         () => new AiScene()),

        ("Meet Lumina Pass",
         "A zero-knowledge password manager with passkeys. Your vault is encrypted on this " +
         "PC before it's backed up, and the browser extension fills logins for you. Included in Pro.",
         () => new PassScene()),
    };

    private OnboardingWindow()
    {
        Title = "Welcome to Lumina"; Width = 780; Height = 590;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // WPF allows AllowsTransparency only with WindowStyle None; the transparent background
        // lets the rounded card's margin and drop shadow show around it.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;

        var root = new Grid { Margin = new Thickness(28, 18, 28, 24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Skip tour, in its own row above the stage
        var skip = new Button { Content = "Skip tour", Tag = "flat",
            HorizontalAlignment = HorizontalAlignment.Right };
        skip.Click += (_, _) => Close();
        root.Children.Add(skip);

        // Stage card
        var stageCard = new Border
        {
            CornerRadius = new CornerRadius(18), BorderBrush = Theme.Brush(Theme.Hairline), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 0, 0),
            Background = new RadialGradientBrush(
                Color.FromArgb(40, 0x7C, 0x8C, 0xFF), Color.FromArgb(8, 255, 255, 255))
                { RadiusX = 0.8, RadiusY = 0.9 },
        };
        stageCard.SetResourceReference(TagProperty, "AccentColor");
        stageCard.Child = stage;
        Grid.SetRow(stageCard, 1); root.Children.Add(stageCard);

        // Copy
        textBox.Margin = new Thickness(0, 20, 0, 0);
        textBox.Children.Add(title); textBox.Children.Add(body);
        Grid.SetRow(textBox, 2); root.Children.Add(textBox);

        // Dots + nav
        var dock = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Right-docked children stack inward in the order added, placing next at the far right
        // with back beside it, and the dots fill the remaining space on the left.
        DockPanel.SetDock(next, Dock.Right); DockPanel.SetDock(back, Dock.Right);
        dock.Children.Add(next); dock.Children.Add(back); dock.Children.Add(dots);
        Grid.SetRow(dock, 3); root.Children.Add(dock);

        // On the first step this asks for step -1, which Go ignores.
        back.Click += (_, _) => Go(step - 1);
        next.Click += (_, _) => Advance();

        // Card chrome around the content
        var card = new Border
        {
            CornerRadius = new CornerRadius(20), BorderThickness = new Thickness(1), Margin = new Thickness(12),
            BorderBrush = new LinearGradientBrush(Color.FromArgb(80, 255, 255, 255), Color.FromArgb(20, 255, 255, 255), 90),
            Background = new LinearGradientBrush(Color.FromArgb(252, 0x24, 0x24, 0x2E), Color.FromArgb(252, 0x12, 0x12, 0x18), 60),
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.5 },
            Child = root,
        };
        Content = card;

        MouseLeftButtonDown += (_, e) =>
        {
            // Presses whose original source is a Button are not turned into drags; DragMove throws
            // if the mouse button is already up, and that exception is swallowed.
            if (e.OriginalSource is Button) return;
            try { DragMove(); } catch (InvalidOperationException) { /* released mid-press */ }
        };

        PreviewKeyDown += (_, e) =>
        {
            // Auto-repeat keys and presses within 250 ms of the last navigation are ignored, so
            // rapid input cannot stack overlapping slides; button clicks also reset this timer
            // through Go.
            if (e.IsRepeat || (DateTime.UtcNow - lastNav).TotalMilliseconds < 250) return;
            if (e.Key is Key.Right or Key.Enter) Advance();
            else if (e.Key == Key.Left && step > 0) Go(step - 1);
            else if (e.Key == Key.Escape) Close(); else return;
            // Only keys that acted are marked handled; the others fall through unchanged.
            e.Handled = true;
        };

        // Cancelling stops any pending timed steps of the current scene once the window is gone.
        Closed += (_, _) => cts?.Cancel();
        Loaded += (_, _) => Go(0);
    }

    private void Advance()
    {
        // On the last step, Next and Enter close the window instead of advancing.
        if (step == Steps.Length - 1) { Close(); return; }
        Go(step + 1);
    }

    private void Go(int i)
    {
        // Out-of-range indices and the current step are no-ops, so repeated requests cause no
        // re-animation.
        if (i < 0 || i >= Steps.Length || i == step) return;
        lastNav = DateTime.UtcNow;

        // Direction is taken from the previous step before it is overwritten; the first call, from
        // -1, slides in from the right.
        int dir = i > step ? 1 : -1;
        step = i;
        // The previous scene's token is cancelled before the new one is created, so the outgoing
        // scene stops its choreography while it slides away.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        var ct = cts.Token;

        // Swap scenes with a directional slide. The old scene slides out while the new one enters
        // the stage from the other side, so the tour reads as travelling forward/back.
        var old = scene;
        scene = Steps[i].Make();
        stage.Children.Add(scene);
        Anim.SlideIn(scene, dx: 40 * dir, ms: 380);
        if (old is not null)
        {
            // The old scene stays in the stage until its slide completes, so both scenes are
            // briefly visible together.
            Anim.SlideOut(old, dx: -40 * dir, done: () => stage.Children.Remove(old));
        }

        title.Text = Steps[i].Title;
        body.Text = Fill(Steps[i].Body);
        Anim.SlideIn(textBox, dx: 14 * dir, ms: 260);

        // Hidden rather than collapsed, so the nav keeps its width
        back.Visibility = i == 0 ? Visibility.Hidden : Visibility.Visible;
        // The last step's button reads "Get started" because Advance closes the window from there.
        next.Content = i == Steps.Length - 1 ? "Get started" : "Next";

        // The dots are rebuilt on every move: the current dot is widened to 26 px and bound to the
        // live accent brush, while the others stay dim.
        dots.Children.Clear();
        for (int k = 0; k < Steps.Length; k++)
        {
            var dot = new Border
            {
                Height = 8, Width = k == i ? 26 : 8, CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 6, 0), Background = Theme.Brush(Colors.White, 0.2),
            };
            if (k == i) dot.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            dots.Children.Add(dot);
        }

        // Start the scene's own choreography
        scene.Run(ct);
    }
}

/// <summary>The hotkeys the tour copy names, taken from the user's settings.</summary>
internal sealed record TourKeys(string Accept, string PickMod, string Next, string Rewrite)
{
    /// <summary>
    /// This default set is used until ShowFor replaces it; being static, it is shared by every tour
    /// window.
    /// </summary>
    public static TourKeys Current { get; set; } = new("tab", "alt", "ctrl+down", "ctrl+alt+r");
}
