/*
 * Builds a frameless, resizable settings window with a navigation sidebar on the left and a
 * content area on the right that shows one page at a time. ShowPage creates each page through Make
 * the first time its key is requested, caches it, and on every visit marks the matching sidebar
 * button as selected and refreshes the page. Tick runs from a timer while the window is visible
 * and also on the controller's Changed event; it updates the sidebar status text and refreshes the
 * overview or privacy page when one of them is showing. Closing and Escape only hide the window,
 * so the instance and its cached pages live on. Accent changes from the appearance page go through
 * SetAccent, which applies the theme colour and recolours every page created so far.
 */
namespace Lumina.App.Ui;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>Settings window · frameless glass panel with a dark sidebar and traffic lights.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Shared controller: its S settings, Engine pause state and Changed event feed the status
    /// display, and it is passed to every page.
    /// </summary>
    private readonly Controller ctrl;
    /// <summary>
    /// Sidebar buttons keyed by the same keys as Nav; ShowPage walks them to move the selection.
    /// </summary>
    private readonly Dictionary<string, NavButton> navs = [];
    /// <summary>
    /// Holds only pages that have been visited, so SetAccent recolours just these.
    /// </summary>
    private readonly Dictionary<string, Page> pages = [];
    private readonly ContentControl host = new();
    private readonly TextBlock statusPill = new();
    private readonly Border statusBox;
    /// <summary>
    /// Started and stopped by the IsVisibleChanged handler, so it ticks only while the window is
    /// shown.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// Read by Tick and OnKeyDown; it starts as "overview" to match the first ShowPage call in the
    /// constructor.
    /// </summary>
    public string Current { get; private set; } = "overview";

    /// <summary>
    /// Array order sets the sidebar order. Each key must match a case in Make. Any key with no case
    /// there, "about" included, gets an AboutPage.
    /// </summary>
    private static readonly (string key, string icon, string label)[] Nav =
    [
        ("overview", "home", "Overview"), ("playground", "play", "Playground"), ("game", "game", "Typing practice"),
        ("typing", "edit", "Typing"), ("shortcuts", "keyboard", "Shortcuts"),
        ("grammar", "grammar", "Grammar"), ("ai", "ai", "Lumina AI"), ("pass", "key", "Lumina Pass"),
        ("memory", "memory", "Memory"), ("privacy", "shield", "Apps & Sites"),
        ("account", "person", "Account & Pro"), ("appearance", "palette", "Appearance"), ("about", "info", "About"),
    ];

    public SettingsWindow(Controller ctrl)
    {
        this.ctrl = ctrl;
        // WPF allows AllowsTransparency only with WindowStyle.None; the transparent background
        // lets the rounded frame corners show through.
        Title = "Lumina"; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Width = 1080; Height = 740; MinWidth = 920; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = AppIcon.Render(64, Theme.Rgb(ctrl.S.Accent));
        // A caption height of 0 removes the system drag area, so moving the window relies on
        // TryDrag. The 7-pixel resize border keeps edge resizing.
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
        { CaptionHeight = 0, ResizeBorderThickness = new Thickness(7), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });

        var root = new Grid();
        // A fixed 236-pixel sidebar column; the second column takes the remaining width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        // ---- sidebar (traffic lights, brand, navigation, status) ----
        var side = new DockPanel { Margin = new Thickness(14, 12, 14, 14), Background = Brushes.Transparent };

        // traffic lights (close / minimize / maximize) + brand row
        var lights = new TrafficLights();
        // Close hides rather than closes, the same as OnClosing.
        lights.CloseClicked += Hide;
        lights.MinClicked += () => WindowState = WindowState.Minimized;
        lights.MaxClicked += ToggleMax;
        DockPanel.SetDock(lights, Dock.Top);
        side.Children.Add(lights);

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 14, 0, 14) };
        brand.Children.Add(new System.Windows.Controls.Image { Source = AppIcon.Render(68, Theme.Rgb(ctrl.S.Accent)), Width = 34, Height = 34 });
        brand.Children.Add(new TextBlock { Text = "Lumina", FontFamily = Theme.DisplayFont, FontSize = 21, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);

        // global status box pinned to the bottom
        statusBox = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(8),
            Background = Theme.Brush(Colors.White, 0.06), Child = statusPill,
        };
        // Added before the navigation list because a DockPanel's last child fills the leftover
        // space; docking this first pins it below the scrolling list.
        DockPanel.SetDock(statusBox, Dock.Bottom);
        side.Children.Add(statusBox);

        var navStack = new StackPanel();
        foreach (var (key, icon, label) in Nav)
        {
            // Only the "pass" entry gets a badge.
            var b = new NavButton(icon, label, badge: key == "pass" ? "NEW" : null);
            b.Click += (_, _) => ShowPage(key);
            navs[key] = b;
            navStack.Children.Add(b);
        }
        var sv = new ScrollViewer { Content = navStack, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        side.Children.Add(sv);                                   // fills the middle
        // A single press on empty sidebar space moves the window. The traffic-light dots mark
        // their own press as handled, so their clicks do not reach this handler.
        side.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 1 && e.OriginalSource is not System.Windows.Controls.Button) TryDrag(); };
        root.Children.Add(side);

        // ---- content ----
        var rightBg = new Border { Background = Theme.Brush(Colors.Black, 0.12), CornerRadius = new CornerRadius(0, 14, 14, 0), Child = host };
        Grid.SetColumn(rightBg, 1); root.Children.Add(rightBg);
        var strip = new Border { Height = 18, VerticalAlignment = VerticalAlignment.Top, Background = Brushes.Transparent };
        // An 18-pixel transparent strip along the top of the content column. It is added after
        // rightBg so it lies above it and receives the clicks. A double click toggles maximize;
        // any other press moves the window.
        strip.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) ToggleMax(); else TryDrag(); };
        Grid.SetColumn(strip, 1); root.Children.Add(strip);

        // ---- window frame: rounded border with a dark gradient fill ----
        var frame = new Border
        {
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            BorderBrush = new LinearGradientBrush(Color.FromArgb(70, 255, 255, 255), Color.FromArgb(22, 255, 255, 255), 90),
            Background = WindowFill(),
            Child = root,
        };
        Content = frame;

        tick.Tick += (_, _) => Tick();
        // Lets controller changes update the status text right away instead of waiting for the
        // next tick; Tick returns early when the window is hidden.
        ctrl.Changed += Tick;
        IsVisibleChanged += (_, _) => { if (IsVisible) tick.Start(); else tick.Stop(); };
        // Builds and selects the overview page before the window is first shown.
        ShowPage("overview");
    }

    /// <summary>
    /// A diagonal, almost opaque dark gradient. It is frozen because it never changes after
    /// creation.
    /// </summary>
    private static Brush WindowFill()
    {
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        g.GradientStops.Add(new(Color.FromArgb(252, 34, 34, 44), 0));
        g.GradientStops.Add(new(Color.FromArgb(252, 22, 22, 29), 0.5));
        g.GradientStops.Add(new(Color.FromArgb(252, 17, 17, 23), 1));
        g.Freeze(); return g;
    }

    private void TryDrag()
    {
        // DragMove throws InvalidOperationException when the left button is not down. This guard
        // and the catch below cover a press that has already been released.
        if (Mouse.LeftButton != MouseButtonState.Pressed) return;   // only drag while the button is down
        // A maximized window is not moved; the user restores it first with a double click on the
        // strip or the third dot.
        if (WindowState == WindowState.Maximized) return;
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void ToggleMax() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>Hand-rolled traffic lights (WPF has no title bar, so we draw three colored dots).</summary>
    private sealed class TrafficLights : StackPanel
    {
        public event System.Action? CloseClicked, MinClicked, MaxClicked;
        public TrafficLights()
        {
            Orientation = Orientation.Horizontal; Height = 28;

            var glyphs = new List<TextBlock>();
            Tuple<string, string>[] buttons =
            {
                new("#FF5F57", "×"), new("#FEBC2E", "–"), new("#28C840", "+"),
            };
            foreach (var t in buttons)
            {
                var (color, glyph) = (t.Item1, t.Item2);
                // Position in the fixed array: 0 is close, 1 is minimize, 2 is maximize. It sets
                // the first dot's left margin and chooses which event the dot raises.
                int idx = buttons.ToList().IndexOf(t);
                var g = new TextBlock
                {
                    Text = glyph, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Theme.Brush(Colors.Black, 0.6),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0), Visibility = Visibility.Hidden,
                };
                glyphs.Add(g);
                var dot = new Border
                {
                    Width = 13, Height = 13, CornerRadius = new CornerRadius(6.5),
                    Background = Theme.Brush(color, 1),
                    BorderBrush = Theme.Brush(Colors.Black, 0.2), BorderThickness = new Thickness(0.8),
                    Margin = new Thickness(idx == 0 ? 6 : 0, 0, 13, 0),
                    Child = g, Cursor = System.Windows.Input.Cursors.Hand,
                };
                // The press is handled here, so the sidebar does not start a window drag that
                // would swallow the release.
                dot.MouseLeftButtonDown += (_, e) => e.Handled = true;
                // The action fires on release. The event is read at that moment, so handlers
                // attached after construction are still called.
                dot.MouseLeftButtonUp += (_, _) =>
                {
                    var a = idx == 0 ? CloseClicked : idx == 1 ? MinClicked : MaxClicked;
                    a?.Invoke();
                };
                Children.Add(dot);
            }
            // The ×, – and + glyphs appear only while the pointer is over the row of dots.
            MouseEnter += (_, _) => glyphs.ForEach(g => g.Visibility = Visibility.Visible);
            MouseLeave += (_, _) => glyphs.ForEach(g => g.Visibility = Visibility.Hidden);
        }
    }

    /// <summary>Sidebar nav item.</summary>
    private sealed class NavButton : Button
    {
        /// <summary>
        /// Sole visible background of the button, because the custom template draws nothing but the
        /// content.
        /// </summary>
        private readonly Border bg = new() { CornerRadius = new CornerRadius(10) };
        private readonly TextBlock label;
        private bool selected;
        public NavButton(string icon, string text, string? badge = null)
        {
            Height = 40; Cursor = System.Windows.Input.Cursors.Hand; Background = Brushes.Transparent;
            BorderThickness = new Thickness(0); HorizontalContentAlignment = HorizontalAlignment.Stretch;

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = Theme.Icons[icon], FontFamily = Theme.IconFont, FontSize = 14.5, Width = 28, VerticalAlignment = VerticalAlignment.Center
            });
            label = new TextBlock { Text = text, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            row.Children.Add(label);
            if (badge is not null)
            {
                row.Children.Add(new Border
                {
                    Background = Theme.Brush("#30D158", 1), CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 0, 6, 1),
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = badge, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White },
                });
            }
            bg.Child = row;
            // Replaces the default button chrome with a bare ContentPresenter, so the standard
            // hover and press visuals never show and Paint alone controls the look.
            Template = MakeTemplate();
            Content = bg;
            MouseEnter += (_, _) => Paint(true); MouseLeave += (_, _) => Paint(false);
            Paint(false);
        }
        private static ControlTemplate MakeTemplate()
        {
            var t = new ControlTemplate(typeof(Button));
            t.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
            return t;
        }
        /// <summary>
        /// The setter repaints using the current hover state, so a button that is selected while
        /// under the pointer looks right at once.
        /// </summary>
        public bool IsSelected { get => selected; set { selected = value; Paint(IsMouseOver); } }
        /// <summary>
        /// A selected item binds to the AccentSoftBrush resource by reference, so its fill follows
        /// that resource if it is replaced. Unselected items get a white tint on hover and are
        /// dimmed to 0.85 opacity otherwise.
        /// </summary>
        private void Paint(bool hover)
        {
            // accent fill behind the selected item; hover tint otherwise
            if (selected)
                bg.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            else bg.Background = hover ? Theme.Brush(Colors.White, 0.08) : Brushes.Transparent;
            label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            bg.Opacity = (selected || hover) ? 1 : 0.85;
        }
    }

    public void ShowPage(string key)
    {
        // Creates the page lazily on first visit. Later visits reuse the cached instance, so its
        // state is kept.
        if (!pages.TryGetValue(key, out var p)) pages[key] = p = Make(key);
        // Exactly one button ends up selected, or none if the key is not in Nav.
        foreach (var (k, b) in navs) b.IsSelected = k == key;
        // Refresh runs on every visit, not only when the page is created.
        host.Content = p; Current = key; p.Refresh();
    }

    /// <summary>
    /// The overview page gets the window itself, and the appearance page gets SetAccent as a
    /// callback; every other page gets only the controller.
    /// </summary>
    private Page Make(string key) => key switch
    {
        "overview" => new Lumina.App.Pages.OverviewPage(ctrl, this),
        "playground" => new Lumina.App.Pages.PlaygroundPage(ctrl),
        "game" => new Lumina.App.Pages.TypingGamePage(ctrl),
        "typing" => new Lumina.App.Pages.TypingPage(ctrl),
        "grammar" => new Lumina.App.Pages.GrammarPage(ctrl),
        "ai" => new Lumina.App.Pages.AiPage(ctrl),
        "pass" => new Lumina.App.Pages.PassPage(ctrl),
        "shortcuts" => new Lumina.App.Pages.ShortcutsPage(ctrl),
        "memory" => new Lumina.App.Pages.MemoryPage(ctrl),
        "privacy" => new Lumina.App.Pages.PrivacyPage(ctrl),
        "account" => new Lumina.App.Pages.AccountPage(ctrl),
        "appearance" => new Lumina.App.Pages.AppearancePage(ctrl, SetAccent),
        _ => new Lumina.App.Pages.AboutPage(ctrl),
    };

    private void Tick()
    {
        if (!IsVisible) return;
        // Example: Enabled and paused shows "Paused" in amber. Not enabled shows "Off" in amber
        // whatever the pause state. Only enabled and not paused shows "Active" in green.
        var on = ctrl.S.Enabled && !ctrl.Engine.Paused;
        statusPill.Text = "●  " + (on ? "Active" : ctrl.S.Enabled ? "Paused" : "Off");
        statusPill.Foreground = Theme.Brush(on ? "#30D158" : "#FFB340", 1);
        // Only these two pages refresh live. The lookup succeeds whenever Current was set by
        // ShowPage.
        if ((Current == "overview" || Current == "privacy") && pages.TryGetValue(Current, out var pg)) pg.Refresh();
    }

    /// <summary>
    /// Pages not yet in the cache are not touched here.
    /// </summary>
    private void SetAccent(string color)
    {
        Theme.ApplyAccent(color);
        foreach (var p in pages.Values) p.Recolor();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape hides the window unless the typing-practice page is open or a text box has focus,
        // so those keep the key for themselves.
        if (e.Key == Key.Escape && Current != "game" && Keyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase)
            Hide();
        base.OnKeyDown(e);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is always cancelled and the window is hidden, so the same instance can be shown
        // again.
        e.Cancel = true;
        Hide();
    }
}
