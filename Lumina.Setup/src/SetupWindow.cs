/*
 * Builds and runs a borderless, animated setup wizard window that either installs or removes the
 * program. The constructor assembles the frame once: a background layer, a brand column, and a
 * right pane whose `stage` shows one screen at a time. Each `Show*` method builds a fresh screen
 * and hands it to `Step`, which swaps it in with an animation and redraws the step dots. The
 * install and removal screens read the switch fields, run `Installer` on a worker task, and send
 * progress back through `Report` to the shared bar, percent and status controls. Which screen
 * appears first depends on the uninstall flag and two preview command-line switches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Lumina.Setup;

/// <summary>
/// Screens are rebuilt on every visit, but the option switches, the browser selection and the
/// progress controls are fields. That keeps their values across Back and forward moves and lets
/// `Report` reach the bar whichever progress panel is showing.
/// </summary>
public sealed class SetupWindow : Window
{
    private static readonly Color Accent = Color.FromRgb(124, 140, 255);
    private static readonly Color Violet = Color.FromRgb(191, 90, 242);
    private static readonly Color Good = Color.FromRgb(50, 215, 75);
    private static readonly Brush Dim = new SolidColorBrush(Color.FromArgb(158, 235, 235, 245));
    private static readonly Brush Faint = new SolidColorBrush(Color.FromArgb(100, 235, 235, 245));
    private static readonly FontFamily UiFont = new("Segoe UI Variable Text, Segoe UI");
    private static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Holds the current screen; `Step` is the only place that replaces its content.
    /// </summary>
    private readonly ContentControl stage = new();
    /// <summary>
    /// Step indicator under the stage; `Step` clears and refills it on every screen change.
    /// </summary>
    private readonly StackPanel dots = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly bool uninstall;
    /// <summary>
    /// Null until the browser screen first opens; after that, detection is reused on every later
    /// visit.
    /// </summary>
    private List<Browser>? detected;

    /// <summary>
    /// Defaults: start with Windows on, desktop shortcut off, password extension off, launch after
    /// finishing on, wipe data on removal off. Each visit to a screen puts these same instances in
    /// new rows, so a choice survives going back and forth.
    /// </summary>
    private readonly CheckBox optStartup = Switch(true);
    private readonly CheckBox optDesktop = Switch(false);
    private readonly CheckBox optPass = Switch(false);
    private readonly CheckBox optLaunch = Switch(true);
    private readonly CheckBox optWipe = Switch(false);

    /// <summary>
    /// One bar shared by the install and removal progress panels. `ProgressPanel` resets its width
    /// to 0 and re-parents it into a new track.
    /// </summary>
    private readonly Border barFill = new() { CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
    private readonly TextBlock status = new() { Foreground = Dim, FontSize = 13, Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock percent = new() { FontSize = 40, FontWeight = FontWeights.SemiBold, FontFamily = DisplayFont };
    /// <summary>
    /// Fallback track width used by `Report` until the track's first SizeChanged supplies the real
    /// width.
    /// </summary>
    private double barWidth = 360;
    /// <summary>
    /// Ids of the browsers chosen for the extension. It is only passed to the installer when
    /// `optPass` is checked.
    /// </summary>
    private readonly HashSet<string> passBrowsers = new();

    /// <summary>
    /// `uninstall` picks the removal flow; otherwise the command line may jump straight to a
    /// preview screen, and the default is the welcome screen.
    /// </summary>
    public SetupWindow(bool uninstall)
    {
        this.uninstall = uninstall;
        Title = uninstall ? "Remove Lumina" : "Lumina Setup";
        Width = 820;
        Height = 520;
        // No system chrome plus transparency lets the rounded outer border and its drop shadow
        // show against the desktop. The 16 px margin on that border leaves room for the shadow.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = UiFont;
        Foreground = Brushes.White;
        Icon = Logo.Render(64);

        // The angle argument 0 runs the gradient left to right, from the accent colour to the
        // violet colour.
        barFill.Background = new LinearGradientBrush(Accent, Violet, 0);

        // Layers stack in insertion order: base gradient, three blurred glows, a dark translucent
        // veil over them, then the content grid on top.
        var grid = new Grid { ClipToBounds = true };
        grid.Children.Add(new Rectangle { Fill = new LinearGradientBrush(Color.FromRgb(26, 26, 36), Color.FromRgb(13, 13, 19), 70) });
        grid.Children.Add(Glow(Accent, 420, -120, -140, 0));
        grid.Children.Add(Glow(Violet, 360, 520, 260, 1.7));
        grid.Children.Add(Glow(Color.FromRgb(100, 210, 255), 260, 300, -160, 3.1));
        grid.Children.Add(new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(70, 10, 10, 14)) });

        // Fixed 300 px brand column on the left; the second column takes the rest of the width.
        var content = new Grid { Margin = new Thickness(0) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        content.ColumnDefinitions.Add(new ColumnDefinition());

        content.Children.Add(BrandPanel());

        var right = new DockPanel { Margin = new Thickness(36, 28, 36, 26) };
        var closeButton = new Button
        {
            Content = "\uE711",
            FontFamily = IconFont,
            FontSize = 11,
            Style = FlatButton(),
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Closing here, or with Escape, works from any screen.
        closeButton.Click += (_, _) => Close();
        DockPanel.SetDock(closeButton, Dock.Top);
        right.Children.Add(closeButton);
        // DockPanel docks children in order. The close button takes the top edge, the dots take
        // the bottom, and `stage`, added last, fills what remains.
        DockPanel.SetDock(dots, Dock.Bottom);
        right.Children.Add(dots);
        right.Children.Add(stage);
        Grid.SetColumn(right, 1);
        content.Children.Add(right);

        grid.Children.Add(content);

        // Outer border draws the 1 px fading edge and the window shadow. The inner border, with a
        // radius 1 smaller, sits inside that 1 px edge and clips the background layers.
        Content = new Border
        {
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            BorderBrush = new LinearGradientBrush(
                Color.FromArgb(80, 255, 255, 255), Color.FromArgb(18, 255, 255, 255), 90),
            Child = new Border
            {
                CornerRadius = new CornerRadius(19),
                ClipToBounds = true,
                Child = grid,
                Background = Brushes.Black,
            },
            Margin = new Thickness(16),
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.55 },
        };

        // ClipToBounds clips to a rectangle, so the rounded clip is set after layout, once
        // ActualWidth and ActualHeight are known. Its radius of 19 matches the inner border.
        Loaded += (_, _) =>
        {
            grid.Clip = new RectangleGeometry(new Rect(0, 0, grid.ActualWidth, grid.ActualHeight), 19, 19);
        };
        // Lets the user drag the chromeless window from any empty area.
        MouseLeftButtonDown += (_, e) =>
        {
            // Presses whose source is itself a button or switch are left alone, so clicking them
            // does not start a drag.
            if (e.OriginalSource is Button or CheckBox)
            {
                return;
            }

            // DragMove throws InvalidOperationException when the left button is no longer down; a
            // missed drag is simply ignored.
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };

        // Removal mode skips every install screen and the preview switches.
        if (uninstall)
        {
            ShowRemove();
            return;
        }

        // Preview switches jump to a screen without running an install. `--preview-done` is
        // checked first, so it wins if both are given.
        string[] preview = Environment.GetCommandLineArgs();
        if (preview.Contains("--preview-done"))
        {
            ShowDone();
            return;
        }
        if (preview.Contains("--preview-browsers"))
        {
            ShowBrowsers();
            return;
        }

        ShowWelcome();
    }

    /// <summary>
    /// Static left column: logo with an accent glow, name, tagline and the version from
    /// `Installer.Version`. It is built once and never changes between steps.
    /// </summary>
    private static UIElement BrandPanel()
    {
        var brand = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(44, 0, 0, 0) };
        var mark = new Image
        {
            Source = Logo.Render(192),
            Width = 88,
            Height = 88,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        mark.Effect = new DropShadowEffect { Color = Accent, BlurRadius = 40, ShadowDepth = 0, Opacity = 0.7 };
        brand.Children.Add(mark);
        brand.Children.Add(new TextBlock
        {
            Text = "Lumina",
            FontFamily = DisplayFont,
            FontSize = 40,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 0),
        });
        brand.Children.Add(new TextBlock
        {
            Text = "Write faster. Fix less.\nEverywhere you type.",
            Foreground = Dim,
            FontSize = 15,
            LineHeight = 22,
            Margin = new Thickness(0, 6, 0, 0),
        });
        brand.Children.Add(new TextBlock
        {
            Text = "Version " + Installer.Version,
            Foreground = Faint,
            FontSize = 12,
            Margin = new Thickness(0, 26, 0, 0),
        });
        return brand;
    }

    /// <summary>
    /// Makes one soft coloured blob. The `phase` value only nudges the position, by 8 px in x and 5
    /// px in y per unit: the violet glow at phase 1.7 lands at (520 + 13.6, 260 + 8.5) = (533.6,
    /// 268.5). It ignores hit tests so it never takes clicks meant for the content.
    /// </summary>
    private static Ellipse Glow(Color color, double size, double x, double y, double phase)
    {
        return new Ellipse
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Fill = new RadialGradientBrush(Color.FromArgb(150, color.R, color.G, color.B),
                Color.FromArgb(0, color.R, color.G, color.B)),
            Effect = new BlurEffect { Radius = 60 },
            IsHitTestVisible = false,
            RenderTransform = new TranslateTransform(x + phase * 8, y + phase * 5),
        };
    }

    /// <summary>
    /// Shows `content` as step `index` of `count`. The active dot is 22 px wide and the others are
    /// 7 px. An `index` equal to or above `count` leaves no dot highlighted.
    /// </summary>
    private void Step(int index, int count, UIElement content)
    {
        dots.Children.Clear();
        for (int i = 0; i < count; i++)
        {
            dots.Children.Add(new Border
            {
                Width = i == index ? 22 : 7,
                Height = 7,
                CornerRadius = new CornerRadius(3.5),
                Margin = new Thickness(0, 0, 6, 0),
                Background = i == index ? new SolidColorBrush(Accent) : new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
            });
        }

        // A new screen starts transparent and 18 px to the right. It fades in over 260 ms and
        // eases left to 0 over 300 ms. Elements that are not FrameworkElements are shown without
        // animation.
        if (content is FrameworkElement fe)
        {
            fe.Opacity = 0;
            var slide = new TranslateTransform(18, 0);
            fe.RenderTransform = slide;
            fe.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }

        stage.Content = content;
    }

    /// <summary>
    /// First install step. Its wording and the primary button depend on whether
    /// `Installer.IsInstalled` reports an existing install.
    /// </summary>
    private void ShowWelcome()
    {
        var panel = new DockPanel();

        var body = new StackPanel();
        body.Children.Add(H(Installer.IsInstalled ? "Update Lumina" : "Welcome to Lumina"));
        body.Children.Add(Sub(Installer.IsInstalled
            ? "A newer version is ready. Your learned words and settings stay exactly as they are."
            : "Your writing assistant for every app on Windows: it completes, corrects and learns how you write."));

        // Staggers the icon animations: the three features start at 0.25, 0.60 and 0.95 seconds.
        double delay = 0.25;
        foreach ((string icon, string title, string text) in new[]
        {
            (Vector.Keyboard, "Smart suggestions", "Tab to accept, Alt+2 / Alt+3 for the others."),
            (Vector.GrammarCheck, "Grammar fixes in place", "See why, accept with Tab, or keep typing."),
            (Vector.Lock, "Private by default", "Works offline. Your text never leaves your PC."),
        })
        {
            body.Children.Add(Feature(icon, title, text, delay));
            delay += 0.35;
        }

        panel.Children.Add(body);

        // Options leads to the options screen; the primary button starts the install directly with
        // the current switch values.
        var actions = Buttons(
            ("Options", false, new Action(ShowOptions)),
            (Installer.IsInstalled ? "Update" : "Install", true, new Action(StartInstall))
        );
        DockPanel.SetDock(actions, Dock.Bottom);
        // Inserting at index 0 puts the buttons ahead of `body`, so they dock to the bottom and
        // `body`, as the last child, fills the space above.
        panel.Children.Insert(0, actions);

        // Legal footnote above the buttons.
        var legal = new TextBlock
        {
            Foreground = Faint,
            FontSize = 11.5,
            Margin = new Thickness(0, 0, 0, 14),
            TextWrapping = TextWrapping.Wrap,
        };
        // The links open through `Open`, which ignores a missing browser handler.
        legal.Inlines.Add("By installing you agree to the ");
        var terms = new Hyperlink(new Run("terms")) { Foreground = new SolidColorBrush(Accent) };
        terms.Click += (_, _) => Open("https://lumina.example/terms");
        legal.Inlines.Add(terms);
        legal.Inlines.Add(" and ");
        var privacy = new Hyperlink(new Run("privacy policy")) { Foreground = new SolidColorBrush(Accent) };
        privacy.Click += (_, _) => Open("https://lumina.example/privacy");
        legal.Inlines.Add(privacy);
        legal.Inlines.Add(". Installs for your account only — no admin rights needed.");
        DockPanel.SetDock(legal, Dock.Bottom);
        // Inserted at index 0 after the buttons, so this block is now the first child and is the
        // first to claim the bottom edge.
        panel.Children.Insert(0, legal);

        Step(0, 4, panel);
    }

    /// <summary>
    /// Second step. The switches are the shared fields, so values set here stay set after Back and
    /// are read later by `StartInstall`.
    /// </summary>
    private void ShowOptions()
    {
        var panel = new DockPanel();

        var body = new StackPanel();
        body.Children.Add(H("Make it yours"));
        body.Children.Add(Sub("You can change all of this later in Lumina's settings."));
        body.Children.Add(OptionRow("Start with Windows", "Always ready, quietly in the tray (recommended).", optStartup));
        body.Children.Add(OptionRow("Desktop shortcut", "Open Lumina's settings from your desktop.", optDesktop));
        // `pro: true` gives this row the gradient styling, the key badge and the tag.
        body.Children.Add(OptionRow("Lumina Pass", "Passwords + passkeys, end-to-end encrypted, synced and backed up. Adds the browser extension. Free in your Pro trial.", optPass, pro: true));
        body.Children.Add(new TextBlock
        {
            Text = "Installs to  " + Installer.InstallDir,
            Foreground = Faint,
            FontSize = 11.5,
            Margin = new Thickness(2, 16, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        panel.Children.Add(body);

        // With the password option on, the primary button goes to the browser screen first, which
        // stays on step index 1. Otherwise it installs at once.
        var actions = Buttons(
            ("Back", false, new Action(ShowWelcome)),
            (Installer.IsInstalled ? "Update" : "Install", true, new Action(() =>
            {
                if (optPass.IsChecked == true)
                {
                    ShowBrowsers();
                }
                else
                {
                    StartInstall();
                }
            }))
        );
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Insert(0, actions);

        Step(1, 4, panel);
    }

    /// <summary>
    /// Lets the user pick browsers for the extension. Detection runs once and is cached in
    /// `detected`.
    /// </summary>
    private void ShowBrowsers()
    {
        detected ??= BrowserExtension.Detect();
        // When the set is empty on entry, including after every box was unchecked or Skip cleared
        // it, all detected browsers are selected again.
        if (passBrowsers.Count == 0)
        {
            passBrowsers.UnionWith(detected.Select(b => b.Id));
        }

        var panel = new DockPanel();

        var body = new StackPanel();
        body.Children.Add(H("Lumina Pass extension"));
        body.Children.Add(Sub(detected.Count > 0
            ? "Choose the browsers to add it to — pick as many as you like. Each browser asks you to confirm."
            : "No supported browser was found. You can add the extension any time from lumina.example/pass."));

        // A few rows stay inline; a long list scrolls rather than growing past the window.
        // Defaults to checked: someone who opted into a password extension usually has a
        // second browser they forgot about, and a browser left unprotected is no protection.
        var list = new StackPanel();
        // The install button is created after the rows, so it is filled in at 403. The handlers
        // only run on a user toggle, after that assignment, because each switch gets its initial
        // state before its handlers are attached.
        Button? install = null;
        foreach (Browser browser in detected)
        {
            CheckBox check = Switch(passBrowsers.Contains(browser.Id));
            check.Checked += (_, _) =>
            {
                passBrowsers.Add(browser.Id);
                // Checking any box means at least one browser is chosen, so install is re-enabled.
                // Unchecking keeps it enabled only while some remain.
                install!.IsEnabled = true;
            };
            check.Unchecked += (_, _) =>
            {
                passBrowsers.Remove(browser.Id);
                install!.IsEnabled = passBrowsers.Count > 0;
            };

            // A browser counts as automatic only when it exposes an extensions key and the install
            // folder, resolved to a full path, holds the extension package. Only the description
            // text changes.
            bool automatic = browser.ExtensionsKey is not null && BrowserExtension.HasPackage(System.IO.Path.GetFullPath(Installer.InstallDir));
            list.Children.Add(OptionRow(
                browser.Name,
                automatic ? "Added automatically — the browser asks you to turn it on."
                          : "Opens the Lumina Pass extension page in this browser to add it.",
                check));
        }

        // Up to three rows go in directly. From four on, the list sits in a scroller capped at 236
        // px.
        body.Children.Add(detected.Count > 3
            ? new ScrollViewer { Content = list, MaxHeight = 236, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            : list);
        panel.Children.Add(body);

        // Skip clears the selection and unchecks the password option, so `StartInstall` passes no
        // browsers.
        var actions = Buttons(
            ("Back", false, new Action(ShowOptions)),
            ("Skip", false, new Action(() =>
            {
                passBrowsers.Clear();
                optPass.IsChecked = false;
                StartInstall();
            })),
            (Installer.IsInstalled ? "Update" : "Install", true, new Action(StartInstall))
        );
        // `Buttons` adds buttons in argument order, so the last child is the primary install
        // button.
        install = (Button)actions.Children[^1];
        // Install is disabled only when browsers were found but none is selected. With nothing
        // detected it stays enabled and installs without the extension.
        install.IsEnabled = detected.Count == 0 || passBrowsers.Count > 0;

        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Insert(0, actions);

        Step(1, 4, panel);
    }

    /// <summary>
    /// Builds a progress screen around the shared `percent`, `barFill` and `status` controls. It
    /// resets them to 0% and "Getting ready…" so a retry or removal starts from an empty bar.
    /// </summary>
    private UIElement ProgressPanel(string title)
    {
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { H(title) },
        };

        percent.Text = "0%";
        panel.Children.Add(percent);

        var track = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)),
            Margin = new Thickness(0, 14, 0, 0),
        };
        barFill.Width = 0;
        barFill.Effect = new DropShadowEffect { Color = Accent, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9 };
        track.Child = barFill;
        // Keeps `barWidth` equal to the track's laid-out width, so `Report` can turn a fraction
        // into pixels.
        track.SizeChanged += (_, e) => barWidth = e.NewSize.Width;
        panel.Children.Add(track);

        status.Text = "Getting ready…";
        panel.Children.Add(status);

        return panel;
    }

    /// <summary>
    /// Takes a (fraction, message) pair, with the fraction expected from 0 to 1. The percent is
    /// truncated: 0.426 shows "42%" and 0.999 shows "99%". The bar animates over 220 ms to
    /// `barWidth` × fraction, for example 360 × 0.42 = 151.2 px before layout has updated the
    /// width.
    /// </summary>
    private void Report((double, string) r)
    {
        status.Text = r.Item2;
        percent.Text = $"{(int)(r.Item1 * 100)}%";
        barFill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(barWidth * r.Item1, TimeSpan.FromMilliseconds(220)));
    }

    /// <summary>
    /// Async void, run from a button click. Exceptions from the install are caught below, so they
    /// reach the error screen instead of the dispatcher.
    /// </summary>
    private async void StartInstall()
    {
        Step(2, 4, ProgressPanel(Installer.IsInstalled ? "Updating Lumina" : "Installing Lumina"));

        // Options are read here on the UI thread, before the worker starts, and are not read again
        // during the install.
        bool autostart = optStartup.IsChecked == true;
        bool shortcut = optDesktop.IsChecked == true;
        // Nothing selected means no extension at all, which is what an unchecked "Pass" box
        // always meant: the installer registers none for an empty set.
        IReadOnlyCollection<string> which = optPass.IsChecked == true ? passBrowsers.ToArray() : [];
        // The installer is never asked to launch; launching is left to the Finish button on the
        // last screen.
        var options = new InstallOptions(autostart, shortcut, which, LaunchAfter: false);
        // Created on the UI thread, so Progress<T> posts each report back to it and `Report` can
        // touch the controls.
        var progress = new Progress<(double, string)>(Report);

        try
        {
            await Task.Run(() => Installer.Install(options, progress));
            // A short pause lets the last 220 ms bar animation finish before the done screen
            // replaces it.
            await Task.Delay(350);
            ShowDone();
        }
        catch (Exception ex)
        {
            // Only the exception message is shown; "Try again" goes back through `StartInstall`.
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Final install step, also reachable directly with `--preview-done`.
    /// </summary>
    private void ShowDone()
    {
        var panel = new DockPanel();

        var body = new StackPanel();
        var check = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Color.FromArgb(40, Good.R, Good.G, Good.B)),
            Child = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = IconFont,
                FontSize = 28,
                Foreground = new SolidColorBrush(Good),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.4, 0.4),
        };
        // One animation object drives both scale axes, growing the badge from 40% to full size.
        // BackEase with amplitude 0.5 overshoots slightly before settling.
        var pop = new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = new BackEase { Amplitude = 0.5 } };
        ((ScaleTransform)check.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        ((ScaleTransform)check.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, pop);

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        // The badge is first built at 64 px and then shrunk to 44 px, with radius 22 and a 20 pt
        // glyph, to sit inline beside the heading.
        check.Width = check.Height = 44;
        check.CornerRadius = new CornerRadius(22);
        ((TextBlock)check.Child).FontSize = 20;
        header.Children.Add(check);
        var title = H("Lumina is ready");
        title.Margin = new Thickness(14, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        body.Children.Add(header);

        body.Children.Add(Sub("Start typing anywhere. Press Tab to accept a suggestion, or Alt+2 / Alt+3 for the others."));

        // A live demo of what to expect, so the user learns the keys by watching them work.
        body.Children.Add(new TypingDemo { Margin = new Thickness(0, 0, 0, 12) });

        // An empty description makes `OptionRow` show only the title line.
        body.Children.Add(OptionRow("Launch Lumina now", "", optLaunch));

        panel.Children.Add(body);

        // Finish reads `optLaunch` at click time, so unticking the switch here stops the launch.
        var actions = Buttons(("Finish", true, new Action(() =>
        {
            if (optLaunch.IsChecked == true)
            {
                Installer.Launch();
            }
            Close();
        })));
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Insert(0, actions);

        Step(3, 4, panel);
    }

    /// <summary>
    /// Replaces the stage with the message and two buttons, drawn as step 2 of 4 in both flows.
    /// </summary>
    private void ShowError(string message, Action? retry = null)
    {
        var panel = new DockPanel();
        var body = new StackPanel();
        body.Children.Add(H("Something went wrong"));
        body.Children.Add(Sub(message));
        panel.Children.Add(body);

        // Try again calls StartInstall again, which rebuilds the progress panel and reads the
        // current options; a failed removal goes back to its own screen instead.
        var actions = Buttons(("Close", false, new Action(Close)), ("Try again", true, retry ?? StartInstall));
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Insert(0, actions);

        Step(2, 4, panel);
    }

    /// <summary>
    /// Removal confirmation, the first of two steps. The worker runs only after the primary button
    /// is pressed.
    /// </summary>
    private void ShowRemove()
    {
        var panel = new DockPanel();

        var body = new StackPanel();
        body.Children.Add(H("Remove Lumina?"));
        body.Children.Add(Sub("Lumina will stop running and be removed from this PC."));
        body.Children.Add(OptionRow("Also delete my Lumina memory", "Learned words, corrections, shortcuts and settings. Leave off to keep them for a reinstall.", optWipe));
        panel.Children.Add(body);

        // An async lambda converted to Action runs as async void; its own try/catch keeps failures
        // on the error screen.
        var actions = Buttons(
            ("Keep Lumina", false, new Action(Close)),
            ("Remove", true, new Action(async () =>
            {
                Step(1, 2, ProgressPanel("Removing Lumina"));
                // Removal also runs on a worker, reporting through the same Report method as the
                // install. The switch is read and the progress made here on the UI thread.
                bool wipe = optWipe.IsChecked == true;
                var progress = new Progress<(double, string)>(Report);
                try
                {
                    await Task.Run(() => Installer.Uninstall(wipe, progress));
                    // Leaves the full bar visible for half a second, then closes the window with
                    // no done screen.
                    await Task.Delay(500);
                    Close();
                }
                catch (Exception ex)
                {
                    // Passing `ShowRemove` as the retry makes "Try again" return to this
                    // confirmation instead of starting an install.
                    ShowError(ex.Message, ShowRemove);
                }
            }))
        );
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Insert(0, actions);

        Step(0, 2, panel);
    }

    /// <summary>
    /// Screen heading. It returns TextBlock, not UIElement, so callers such as `ShowDone` can
    /// adjust its margin and alignment.
    /// </summary>
    private static TextBlock H(string text, double top = 0) => new()
    {
        Text = text,
        FontFamily = DisplayFont,
        FontSize = 28,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, top, 0, 0),
    };

    /// <summary>
    /// Wrapped body text under a heading; its 18 px bottom margin separates it from the rows that
    /// follow.
    /// </summary>
    private static TextBlock Sub(string text) => new()
    {
        Text = text,
        Foreground = Dim,
        FontSize = 14,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 21,
        Margin = new Thickness(0, 8, 0, 18),
    };

    /// <summary>
    /// One welcome feature line: an icon in a tinted 36 px tile in a 48 px column, and a title with
    /// a one-line description. `delay` is passed through so each icon starts animating at its own
    /// time.
    /// </summary>
    private static UIElement Feature(string pathData, string title, string text, double delay)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        grid.Children.Add(new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Color.FromArgb(46, Accent.R, Accent.G, Accent.B)),
            Child = Vector.DrawOn(pathData, Color.FromRgb(169, 180, 255), 20, delay: delay, duration: 1.8),
        });

        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeights.SemiBold });
        label.Children.Add(new TextBlock { Text = text, Foreground = Dim, FontSize = 12.5 });
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        return grid;
    }

    /// <summary>
    /// Wraps a switch in a clickable card with a title and optional description. Plain rows use two
    /// columns, text and switch. Pro rows insert a 44 px badge column at index 0, which moves the
    /// text to column 1 and the switch to column 2.
    /// </summary>
    private static UIElement OptionRow(string title, string text, CheckBox toggle, bool pro = false)
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 8),
            Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
            BorderThickness = new Thickness(1),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (pro)
        {
            // Pro options get the gradient treatment so they read as "premium" at a glance.
            row.BorderBrush = new LinearGradientBrush(
                Color.FromArgb(200, Accent.R, Accent.G, Accent.B),
                Color.FromArgb(200, Violet.R, Violet.G, Violet.B), 0);
            row.Background = new LinearGradientBrush(
                Color.FromArgb(40, Accent.R, Accent.G, Accent.B),
                Color.FromArgb(28, Violet.R, Violet.G, Violet.B), 0);

            // The badge has no column set, so it lands in the new column 0.
            grid.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = new GridLength(44) });
            var badge = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush(Accent, Violet, 45),
                Child = Vector.DrawOn(Vector.Key, Colors.White, 18, delay: 0.3, duration: 2),
            };
            grid.Children.Add(badge);
        }

        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (pro)
        {
            Grid.SetColumn(label, 1);
        }
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold });
        if (pro)
        {
            titleRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new LinearGradientBrush(Accent, Violet, 0),
                Child = new TextBlock { Text = "PRO", FontSize = 10, FontWeight = FontWeights.Bold },
            });
        }
        label.Children.Add(titleRow);
        // An empty string skips the description line entirely.
        if (text.Length > 0)
        {
            label.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = Dim,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 12, 0),
            });
        }
        grid.Children.Add(label);

        Grid.SetColumn(toggle, pro ? 2 : 1);
        grid.Children.Add(toggle);
        row.Child = grid;

        // A click anywhere on the row flips the switch. Clicks on the switch itself are skipped so
        // the toggle does not happen twice. The press is handled, so the window does not start a
        // drag that would swallow the release.
        row.MouseLeftButtonDown += (_, e) => e.Handled = true;
        row.MouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is not CheckBox)
            {
                // `!= true` turns both false and null into true, so an indeterminate switch
                // becomes checked on the first row click.
                toggle.IsChecked = toggle.IsChecked != true;
            }
        };
        return row;
    }

    /// <summary>
    /// Builds a right-aligned row of buttons in argument order. Each has a 10 px left gap, a 110 px
    /// minimum width and a fixed 40 px height. Primary ones get the gradient style.
    /// </summary>
    private static StackPanel Buttons(params (string Text, bool Primary, Action Click)[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 18),
        };

        foreach ((string text, bool primary, Action click) in buttons)
        {
            var button = new Button
            {
                Content = text,
                Style = primary ? PrimaryButton() : FlatButton(),
                Margin = new Thickness(10, 0, 0, 0),
                MinWidth = 110,
                Height = 40,
            };
            // Each button calls its own tuple's Action; the loop variable is new on every pass, so
            // each handler keeps its own action.
            button.Click += (_, _) => click();
            panel.Children.Add(button);
        }

        return panel;
    }

    /// <summary>
    /// Both styles are made lazily on first use and then shared by every button in the window.
    /// </summary>
    private static Style? primaryStyle;
    private static Style? flatStyle;

    private static Style PrimaryButton() => primaryStyle ??=
        MakeButtonStyle(new LinearGradientBrush(Accent, Violet, 0), Brushes.White, glow: 1);

    private static Style FlatButton() => flatStyle ??=
        MakeButtonStyle(new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)), Brushes.White, glow: 0);

    /// <summary>
    /// Replaces the button template with a single rounded border named "bd". Hover, press and
    /// disabled states only change that border's opacity, to 0.88, 0.7 and 0.35. Disabled is added
    /// last, so when several apply it takes precedence and a disabled button stays dim under the
    /// pointer.
    /// </summary>
    private static Style MakeButtonStyle(Brush bg, Brush fg, double glow)
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.ForegroundProperty, fg));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Setters.Add(new Setter(Control.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(20, 0, 20, 0)));
        // Null removes the dashed keyboard focus rectangle.
        style.Setters.Add(new Setter(Control.FocusVisualStyleProperty, null));

        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "bd");
        border.SetValue(Border.BackgroundProperty, bg);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        // Binds the border's padding to the button's own Padding, so the style's 20 px side
        // padding reaches the content.
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        if (glow > 0)
        {
            border.SetValue(UIElement.EffectProperty, new DropShadowEffect
            {
                Color = Accent,
                BlurRadius = 18,
                ShadowDepth = 0,
                Opacity = 0.55,
            });
        }

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88, "bd"));
        template.Triggers.Add(hover);
        var press = new Trigger { Property = Button.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7, "bd"));
        template.Triggers.Add(press);
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.35, "bd"));
        template.Triggers.Add(disabled);

        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// Each call builds its own template instance, so every switch has its own visual tree.
    /// </summary>
    private static CheckBox Switch(bool on)
    {
        // A CheckBox with a custom template reads as a toggle (like macOS), carries its own
        // IsChecked state, and raises Checked/Unchecked — which is all the form code needs.
        var box = new CheckBox
        {
            IsChecked = on,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            FocusVisualStyle = null,
        };

        var template = new ControlTemplate(typeof(CheckBox));
        var root = new FrameworkElementFactory(typeof(Grid));
        // The 46 × 26 root has a transparent background so the whole area takes clicks, not just
        // the knob.
        root.SetValue(WidthProperty, 46.0);
        root.SetValue(HeightProperty, 26.0);
        root.SetValue(BackgroundProperty, Brushes.Transparent);

        var track = new FrameworkElementFactory(typeof(Border), "track");
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        track.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)));

        var knob = new FrameworkElementFactory(typeof(Ellipse), "knob");
        knob.SetValue(WidthProperty, 20.0);
        knob.SetValue(HeightProperty, 20.0);
        knob.SetValue(Shape.FillProperty, Brushes.White);
        knob.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        // Unchecked, the 20 px knob sits 3 px from the left. Checked, the trigger moves it to 23
        // px, since 46 − 20 − 3 = 23, leaving the same 3 px gap on the right.
        knob.SetValue(MarginProperty, new Thickness(3, 0, 0, 0));

        root.AppendChild(track);
        root.AppendChild(knob);
        template.VisualTree = root;

        // IsChecked is a ToggleButton property, which CheckBox inherits. The trigger's setters
        // target the named template parts.
        var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new LinearGradientBrush(Accent, Violet, 0), "track"));
        checkedTrigger.Setters.Add(new Setter(MarginProperty, new Thickness(23, 0, 0, 0), "knob"));
        template.Triggers.Add(checkedTrigger);

        box.Template = template;
        return box;
    }

    /// <summary>
    /// UseShellExecute hands the address to the system's default handler; without it Process.Start
    /// would try to run it as an executable. Only Win32Exception is caught here.
    /// </summary>
    private static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // No browser to open, which is fine.
        }
    }
}
