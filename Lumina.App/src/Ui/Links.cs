using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Lumina.App.Ui;

/// <summary>Web and system links, the legal footer, and the Lumina Pass promotion card.</summary>
public static class Links
{
    private const string Site = "https://lumina.example";

    /// <summary>Opens a web page or an ms-settings: page through the shell; a failure is ignored.</summary>
    public static void Open(string url)
    {
        // UseShellExecute true hands the URL or ms-settings: page to the shell's default handler.
        // Without it, Process.Start would look for an executable of that name. Only Win32Exception
        // is caught, for example when no handler is registered.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }

    public static UIElement LegalFooter()
    {
        var footer = new TextBlock { FontSize = 12, Margin = new Thickness(4, 22, 0, 0), Foreground = Theme.Brush(Theme.TextFaint) };
        foreach (var (label, path) in new[] { ("Terms", "/terms"), ("Privacy", "/privacy"), ("Licences", "/licenses") })
        {
            // A separator goes before every link but the first.
            if (footer.Inlines.Count > 0) footer.Inlines.Add(new Run("  ·  "));
            var link = new Hyperlink(new Run(label)) { Foreground = Theme.Brush(Theme.TextDim) };
            link.Click += (_, _) => Open(Site + path);
            footer.Inlines.Add(link);
        }
        return footer;
    }

    /// <summary>A card inviting to Lumina Pass; its button runs <paramref name="open"/>.</summary>
    public static UIElement PassPromo(Action open)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "Lumina Pass", FontSize = 15, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock
        {
            Text = "Passwords and passkeys in a vault only you can open. Included in Pro.",
            FontSize = 12.5, Foreground = Theme.Brush(Theme.TextDim), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 12, 0),
        });
        var button = new Button { Content = "Take a look", Tag = "primary", VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => open();
        var grid = new Grid { Margin = new Thickness(16, 12, 16, 12) };
        // The first column takes the remaining width, so the text wraps while the button keeps its
        // own size.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(button, 1);
        grid.Children.Add(text);
        grid.Children.Add(button);
        return new Border { Style = (Style)Application.Current.Resources["Card"], Margin = new Thickness(0, 14, 0, 0), Child = grid };
    }
}
