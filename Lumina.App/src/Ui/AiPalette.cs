/*
 * Builds a fixed menu once: an eyebrow heading, then one flat button per entry of AiClient.Labels
 * in that collection's order, each showing the entry's icon and label. A click only raises Picked
 * with that row's task; the palette neither hides itself nor runs anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.Core;

namespace Lumina.App.Ui;

/// <summary>
/// The action menu behind the editor's ✦ AI button, in glass surface chrome. Picking a row
/// immediately runs that action.
/// </summary>
public sealed class AiPalette : GlassPopup
{
    public event Action<AiTask>? Picked;

    public AiPalette() : base(14)
    {
        var panel = new StackPanel { Margin = new Thickness(8), Width = 250 };
        panel.Children.Add(new TextBlock
        {
            Text = "LUMINA AI", FontSize = 10.5, FontWeight = FontWeights.Bold,
            Margin = new Thickness(10, 4, 0, 6), Foreground = Theme.Brush(Theme.Pro),
        });
        foreach (var (task, (label, icon)) in AiClient.Labels)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = Theme.Icons[icon], FontFamily = Theme.IconFont, FontSize = 13,
                Width = 26, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Brush(Theme.Pro),
            });
            row.Children.Add(new TextBlock { Text = label, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
            var item = new Button { Content = row, Tag = "flat", HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 8, 10, 8) };
            // Each foreach iteration has its own task variable, so every button raises its own
            // row's task, not the last one.
            item.Click += (_, _) => Picked?.Invoke(task);
            panel.Children.Add(item);
        }
        Content = panel;
    }
}
