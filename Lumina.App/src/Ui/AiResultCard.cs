/*
 * Builds its layout once and then switches between states through ShowWorking, ShowError and
 * ShowResult, each changing text, colour and visibility on the same controls. ShowResult stores
 * the text in result, which both buttons use, so Replace and Copy act on the last result shown
 * rather than on the body box. ShowError changes neither the title nor the buttons, so after
 * ShowWorking the buttons stay collapsed and the error appears under the current title.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.Core;

namespace Lumina.App.Ui;

/// <summary>
/// The floating card that carries an AI result. Rewrites show the replacement text with an explicit
/// "Replace selection" / Copy choice and never touch the editor unless the user confirms — AI earns
/// trust by proposing, not by silently rewriting.
/// </summary>
public sealed class AiResultCard : GlassPopup
{
    public event Action<string>? Replace;

    private readonly TextBlock title, status;
    private readonly TextBox body;
    private readonly Button replace, copy;
    private string result = "";

    public AiResultCard() : base(16)
    {
        title = new TextBlock { FontFamily = Theme.DisplayFont, FontSize = 17, FontWeight = FontWeights.SemiBold };
        status = new TextBlock { FontSize = 12, Foreground = Theme.Brush(Theme.TextFaint), Margin = new Thickness(0, 2, 0, 0) };

        var panel = new StackPanel { Width = 440, Margin = new Thickness(18, 14, 18, 16) };

        // Header: the brand eyebrow, a close badge on its right.
        var header = new DockPanel();
        var close = new Button { Content = Theme.Icons["close"], FontFamily = Theme.IconFont, FontSize = 10, Tag = "flat", Width = 26, Height = 26, Padding = new Thickness(0) };
        close.Click += (_, _) => Dismiss();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var head = new StackPanel();
        head.Children.Add(new TextBlock
        {
            Text = "LUMINA AI", FontSize = 10.5, FontWeight = FontWeights.Bold,
            Foreground = Theme.Brush(Theme.Pro),
        });
        head.Children.Add(title);
        head.Children.Add(status);
        header.Children.Add(head);
        panel.Children.Add(header);

        body = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            MaxHeight = 320, FontSize = 14, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 10, 12, 10),
        };
        panel.Children.Add(body);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        replace = new Button { Content = "Replace selection", Tag = "primary", Margin = new Thickness(0, 0, 8, 0) };
        copy = new Button { Content = "Copy" };
        // The card starts hiding before subscribers run, and they receive the stored result.
        replace.Click += (_, _) => { Dismiss(); Replace?.Invoke(result); };
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the failure is
            // swallowed and the label stays "Copy".
            try { System.Windows.Clipboard.SetText(result); copy.Content = "Copied"; } catch { }
        };
        actions.Children.Add(replace);
        actions.Children.Add(copy);
        panel.Children.Add(actions);

        Content = panel;
    }

    public void ShowWorking(string label)
    {
        title.Text = label;
        status.Text = "Working…";
        body.Text = "";
        body.Visibility = Visibility.Collapsed;
        replace.Visibility = copy.Visibility = Visibility.Collapsed;
    }

    public void ShowError(string error)
    {
        status.Text = "Couldn't finish";
        body.Text = error;
        // The error colour stays on the body until ShowResult sets it back to the normal text
        // brush.
        body.Foreground = Theme.Brush(Theme.Bad);
        body.Visibility = Visibility.Visible;
    }

    /// <param name="remainingToday">AI actions left today; a negative value hides the count.</param>
    public void ShowResult(string label, string original, string text, bool canReplace, int remainingToday)
    {
        result = text;
        title.Text = label;
        // 3 gives "3 AI actions left today" and 0 gives "0 AI actions left today", while -1 shows
        // the review hint instead.
        status.Text = remainingToday >= 0 ? $"{remainingToday} AI actions left today" : "Review before using it";
        body.Text = text;
        body.Foreground = Theme.Brush(Theme.Text);
        body.Visibility = Visibility.Visible;
        // Without canReplace only Copy is offered; Copy's label is reset in case an earlier result
        // left it reading "Copied".
        replace.Visibility = canReplace ? Visibility.Visible : Visibility.Collapsed;
        copy.Visibility = Visibility.Visible;
        copy.Content = "Copy";
    }
}
