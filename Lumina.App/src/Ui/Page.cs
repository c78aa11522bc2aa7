/*
 * Builds the shared base for settings pages in WPF: a scrollable vertical body headed by a title
 * and subtitle, plus helpers that assemble rows, switches, segmented pickers and cards. Derived
 * pages append these to Body. Switch and picker handlers write through caller-supplied setters and
 * then call Save, which persists the Settings reached through the Controller and asks it to apply
 * them. Styles are fetched by key from the application's resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.Core;

namespace Lumina.App.Ui;

/// <summary>Base page: stable spacing and shared section/row builders.</summary>
public abstract class Page : UserControl
{
    protected readonly Controller Ctrl;
    /// <summary>
    /// The constructor wraps Body in a ScrollViewer, so everything a derived page adds later
    /// scrolls together with the header.
    /// </summary>
    protected readonly StackPanel Body = new() { Margin = new Thickness(34, 26, 34, 34) };
    /// <summary>
    /// S is read through Ctrl on every access, so it always reflects the Settings object the
    /// controller holds at that moment.
    /// </summary>
    protected Settings S => Ctrl.S;

    protected Page(Controller ctrl, string title, string subtitle)
    {
        Ctrl = ctrl;
        Body.Children.Add(new TextBlock { Text = title, Style = (Style)Application.Current.Resources["H1"] });
        Body.Children.Add(new TextBlock
        {
            Text = subtitle, Style = (Style)Application.Current.Resources["Dim"],
            FontSize = 13.5, Margin = new Thickness(0, 4, 0, 6)
        });
        Content = new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    /// <summary>
    /// Refresh and Recolor do nothing here; derived pages override them when they need to redraw.
    /// </summary>
    public virtual void Refresh() { }

    public virtual void Recolor() { }

    /// <summary>
    /// Settings are persisted first and only then applied through the controller.
    /// </summary>
    protected void Save() { S.Save(); Ctrl.ApplySettings(); }

    // ---- shared builders ----

    protected static TextBlock Section(string text) => new()
        { Text = text.ToUpperInvariant(), Style = (Style)Application.Current.Resources["Section"] };

    protected static TextBlock Hint(string text) => new()
    {
        Text = text, Style = (Style)Application.Current.Resources["Dim"], FontSize = 12.5,
        Margin = new Thickness(4, 8, 4, 0)
    };

    /// <summary>
    /// Three columns: an auto-sized icon chip, star-sized text and an auto-sized control. With an
    /// empty icon, column 0 stays empty at zero width while the text still sits in column 1.
    /// </summary>
    protected static Grid Row(string title, string desc, UIElement control, string icon = "", string color = "#7C8CFF")
    {
        var g = new Grid { Margin = new Thickness(14, 11, 14, 11), MinHeight = 34 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (icon.Length > 0)
        {
            var chip = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 12, 0),
                Background = Theme.Brush(color, 0.90),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = Theme.Icons.GetValueOrDefault(icon, icon),
                    FontFamily = Theme.IconFont, FontSize = 14, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            g.Children.Add(chip);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Medium });
        if (desc.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = desc, Style = (Style)Application.Current.Resources["Dim"],
                FontSize = 12.5, Margin = new Thickness(0, 2, 12, 0)
            });
        Grid.SetColumn(text, 1);
        g.Children.Add(text);

        // Only a FrameworkElement is placed; any other UIElement is not added to the row.
        if (control is FrameworkElement el) { el.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(el, 2); g.Children.Add(el); }
        return g;
    }

    /// <summary>A boolean setting as a switch row.</summary>
    protected Grid ToggleRow(string title, string desc, Func<bool> get, Action<bool> set, string icon = "", string color = "#7C8CFF")
    {
        var sw = new CheckBox { Style = (Style)Application.Current.Resources["Switch"], IsChecked = get() };
        // The comparison with true turns a null (indeterminate) state into false before it reaches
        // the setter.
        sw.Click += (_, _) => { set(sw.IsChecked == true); Save(); };
        return Row(title, desc, sw, icon, color);
    }

    /// <summary>A segmented picker over (value, label) options.</summary>
    protected Grid SegRow(string title, string desc, (string value, string label)[] options,
                          Func<string> get, Action<string> set, string icon = "", string color = "#7C8CFF")
    {
        var host = new Border
        {
            Background = Theme.Brush(Colors.White, 0.07),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(2)
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        host.Child = panel;

        // Reads get() afresh on each call and highlights the button whose DataContext equals the
        // current value; if no option matches, every button stays transparent.
        void Refresh()
        {
            // The cast to Button holds because the loop below adds only buttons to this panel.
            foreach (Button c in panel.Children)
            {
                var on = (string)c.DataContext == get();
                c.Background = on ? (Brush)Application.Current.Resources["AccentBrush"] : Brushes.Transparent;
                c.Foreground = on ? Brushes.White : Theme.Brush(Theme.TextDim, 1);
            }
        }

        foreach (var (value, label) in options)
        {
            var b = new Button { Content = label, DataContext = value, Padding = new Thickness(12, 5, 12, 5), BorderThickness = new Thickness(0), FontSize = 12.5 };
            // After storing and saving, Refresh repaints so the clicked button becomes the
            // highlighted one.
            b.Click += (_, _) => { set(value); Save(); Refresh(); };
            panel.Children.Add(b);
        }
        // The first paint happens here, so the current value is shown before any click.
        Refresh();
        return Row(title, desc, host, icon, color);
    }

    /// <summary>A card: rounded panel of rows separated by hairlines.</summary>
    protected sealed class Card : Border
    {
        private readonly StackPanel rows = new();
        public Card() { Style = (Style)Application.Current.Resources["Card"]; Child = rows; }
        public Card Add(UIElement row)
        {
            // A hairline goes in only before the second and later rows; three rows yield two
            // separators.
            if (rows.Children.Count > 0)
                rows.Children.Add(new Border
                {
                    Height = 1, Background = Theme.Brush(Theme.Hairline, 1),
                    Margin = new Thickness(14, 0, 14, 0)
                });
            rows.Children.Add(row);
            // Returning the card lets calls to Add be chained.
            return this;
        }
    }
}
