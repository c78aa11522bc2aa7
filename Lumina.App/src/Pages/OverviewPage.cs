/*
 * Builds the home page of the settings window. It shows a status card with a master on/off switch,
 * four statistic tiles, quick toggles for suggestions, autocorrect and grammar, an optional
 * getting-started card, and links to other pages. The constructor builds the layout once. Refresh
 * later rewrites the status texts and tile values from the shared settings S, the controller's
 * engine and dictionary state, and Ctrl.Stats(). Navigation goes through SettingsWindow.ShowPage
 * with string keys such as "pass", "playground" and "game". A marker file in the user directory
 * records that the tour card was hidden, so it stays hidden on later launches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.App.Native;
using Lumina.App.Ui;
using Page = Lumina.App.Ui.Page;
using Lumina.Core;

namespace Lumina.App.Pages;

public sealed class OverviewPage : Page
{
    private readonly TextBlock statusTitle = new()
    {
        FontFamily = Theme.DisplayFont, FontSize = 21, FontWeight = FontWeights.SemiBold
    };

    private readonly TextBlock statusDetail = new()
    {
        FontSize = 13, Foreground = Theme.Brush(Theme.TextDim), TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 0)
    };

    /// <summary>
    /// Master switch. Its IsChecked mirrors S.Enabled and is set again on every Refresh, so other
    /// changes to the setting show up here too.
    /// </summary>
    private readonly CheckBox master;
    /// <summary>
    /// Tiles keyed by the statistic names that Refresh looks up in Ctrl.Stats(). Each key must
    /// match a stats key, or that tile shows the default value.
    /// </summary>
    private readonly Dictionary<string, StatTile> tiles;

    public OverviewPage(Controller ctrl, SettingsWindow window) : base(ctrl, "Welcome back",
        "Smarter typing and proofreading in every app on Windows.")
    {
        master = new CheckBox { Style = (Style)Application.Current.Resources["Switch"], IsChecked = S.Enabled };
        master.Click += (_, _) =>
        {
            // IsChecked is a nullable bool, so comparing with true treats the indeterminate state
            // as off.
            S.Enabled = master.IsChecked == true;
            Save();
            // Refreshing right after the save makes the title and detail follow the new flag at
            // once, instead of waiting for the next outside refresh.
            Refresh();
        };

        // Two columns: the text stack takes the remaining width, and the switch column sizes to
        // its content.
        var grid = new Grid { Margin = new Thickness(22, 16, 22, 16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(statusTitle);
        stack.Children.Add(statusDetail);
        grid.Children.Add(stack);
        master.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(master, 1);
        grid.Children.Add(master);
        Body.Children.Add(new Card().Add(grid));

        tiles = new()
        {
            ["words"] = new(Theme.Icons["keyboard"], "Words typed with Lumina", "#7C8CFF"),
            ["saved"] = new(Theme.Icons["play"], "Keystrokes saved", "#30D158"),
            ["fixes"] = new(Theme.Icons["check"], "Typos fixed instantly", "#FF9F0A"),
            ["grammar_fixes"] = new(Theme.Icons["grammar"], "Grammar fixes applied", "#BF5AF2")
        };
        // UniformGrid4 puts a 12-pixel gap column before every tile after the first, so the four
        // tiles end up in seven columns.
        var ug = new UniformGrid4();
        foreach (var t in tiles.Values)
        {
            ug.Add(t);
        }

        ug.Margin = new Thickness(0, 12, 0, 0);
        Body.Children.Add(ug);

        Body.Children.Add(Links.PassPromo(() => window.ShowPage("pass")));

        // The tour card appears only while the marker file written by its dismiss button is
        // absent.
        if (!File.Exists(TourDismissedFile))
        {
            Body.Children.Add(TourCard(window));
        }

        if (!S.Onboarded)
        {
            // For a user not yet onboarded, the onboarding window opens when this page loads. The
            // handler is never removed.
            Loaded += (_, _) => OnboardingWindow.ShowFor(window, S);
        }

        Body.Children.Add(Section("Quick controls"));
        // Each ToggleRow gets a getter and a setter lambda over S, so the row reads and writes the
        // shared settings directly.
        Body.Children.Add(new Card()
            .Add(ToggleRow("Word suggestions", KeysHint(S), () => S.Suggestions,
                v => S.Suggestions = v, "keyboard", "#7C8CFF"))
            .Add(ToggleRow("Autocorrect", "Fix typos as you press space. Press Backspace once to undo.",
                () => S.Autocorrect, v => S.Autocorrect = v, "check", "#FF9F0A"))
            .Add(ToggleRow("Grammar checking", "Review each sentence after you finish it.",
                () => S.Grammar, v => S.Grammar = v, "grammar", "#BF5AF2")));

        // The tip is built from inline runs so that the two page names can be clickable hyperlinks
        // inside one wrapped paragraph.
        var tip = Hint("");
        tip.Inlines.Add(new System.Windows.Documents.Run("Tip: open the "));
        var playgroundLink = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("Playground"))
        {
            Foreground = Theme.Brush(Theme.Info)
        };
        playgroundLink.Click += (_, _) => window.ShowPage("playground");
        tip.Inlines.Add(playgroundLink);
        tip.Inlines.Add(new System.Windows.Documents.Run(" to try everything without leaving this window, or warm up in "));
        var gameLink = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("Typing practice"))
        {
            Foreground = Theme.Brush(Theme.Info)
        };
        gameLink.Click += (_, _) => window.ShowPage("game");
        tip.Inlines.Add(gameLink);
        tip.Inlines.Add(new System.Windows.Documents.Run("."));
        Body.Children.Add(tip);
    }

    /// <summary>
    /// Builds the suggestions hint from the key settings. When PickModifier is non-empty it names
    /// that modifier's combinations for choices 2 and 3. When PickModifier is empty it names
    /// NextChoiceKey alone, giving "… accepts, X moves to the others."
    /// </summary>
    internal static string KeysHint(Settings s)
    {
        var acc = KeySpec.Format(s.AcceptKey);
        var rest = s.PickModifier.Length > 0
            ? $"{KeySpec.Format(KeySpec.Pick(s.PickModifier, 2))} / {KeySpec.Format(KeySpec.Pick(s.PickModifier, 3))} pick the others"
            : $"{KeySpec.Format(s.NextChoiceKey)} moves to the others";
        return $"Complete words and predict the next one. {acc} accepts, {rest}.";
    }

    /// <summary>
    /// Only the existence of this file matters; the dismiss button writes it with empty content.
    /// </summary>
    private static string TourDismissedFile => Path.Combine(Paths.UserDir(), "tour.dismissed");

    /// <summary>
    /// Four columns: icon, text filling the remaining width, the tour button, and the dismiss
    /// button.
    /// </summary>
    private Border TourCard(SettingsWindow window)
    {
        var grid = new Grid { Margin = new Thickness(18, 12, 10, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = Theme.Icons["sparkle"], FontFamily = Theme.IconFont, FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
            Foreground = Theme.Brush(Theme.Info)
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "Getting started", FontSize = 14, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock
        {
            Text = "A one-minute animated tour of suggestions, fixes, AI and Lumina Pass.",
            FontSize = 12.5, Foreground = Theme.Brush(Theme.TextDim), TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var open = new Button { Content = "Take the tour", Margin = new Thickness(10, 0, 6, 0) };
        open.Click += (_, _) => OnboardingWindow.ShowFor(window, S);
        Grid.SetColumn(open, 2);
        grid.Children.Add(open);

        var card = new Border
        {
            Style = (Style)Application.Current.Resources["Card"], Margin = new Thickness(0, 12, 0, 0), Child = grid
        };
        var dismiss = new Button
        {
            Content = new TextBlock { Text = Theme.Icons["close"], FontFamily = Theme.IconFont, FontSize = 10 },
            Tag = "flat", Width = 28, Height = 28, Padding = new Thickness(0), ToolTip = "Hide this"
        };
        dismiss.Click += (_, _) =>
        {
            // An IOException while writing the marker is swallowed. The card still disappears for
            // this session but returns on the next launch.
            try { File.WriteAllText(TourDismissedFile, ""); } catch (IOException) { }
            // The lambda captures card, which is assigned before any click can happen, so it
            // removes exactly this card from Body.
            Body.Children.Remove(card);
        };
        Grid.SetColumn(dismiss, 3);
        grid.Children.Add(dismiss);
        return card;
    }

    public override void Refresh()
    {
        // The page counts as running only when the setting is on and the engine is not paused.
        var running = S.Enabled && !Ctrl.Engine.Paused;
        master.IsChecked = S.Enabled;
        statusTitle.Text = running ? "Lumina is on" : S.Enabled ? "Lumina is paused" : "Lumina is off";
        // Conditions are checked in priority order: off, paused, dictionary loading, hook
        // inactive, then normal. For example, enabled and unpaused with a ready dictionary but
        // HookOk false shows the title "is on" with the hook message.
        statusDetail.Text = !S.Enabled
            ? "Turn it on to get suggestions and corrections everywhere you type."
            : Ctrl.Engine.Paused ? "Paused with your shortcut. Press it again to resume."
            : !Ctrl.Lex.Ready.IsSet ? "Loading dictionary…"
            : !Ctrl.Engine.HookOk ? "Keyboard hook not active yet…"
            : "Watching for typing system-wide. Passwords and private windows are always skipped.";

        var stats = Ctrl.Stats();
        foreach (var (key, tile) in tiles)
        {
            // A key absent from the stats falls back to the default value rather than throwing.
            tile.SetValue(stats.GetValueOrDefault(key));
        }
    }
}

/// <summary>Four equal-width stat tiles in a row with fixed gaps.</summary>
public sealed class UniformGrid4 : Grid
{
    /// <summary>
    /// Each element gets a new star-sized column. After the first element, a fixed 12-pixel column
    /// is inserted ahead of it, so elements land in columns 0, 2, 4 and 6.
    /// </summary>
    public void Add(System.Windows.UIElement e)
    {
        if (Children.Count > 0)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        }

        ColumnDefinitions.Add(new ColumnDefinition());
        SetColumn(e, ColumnDefinitions.Count - 1);
        Children.Add(e);
    }
}
