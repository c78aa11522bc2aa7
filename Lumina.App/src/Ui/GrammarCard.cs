/*
 * Shows a popup card for one grammar issue at a time from a list, with a category header, the
 * struck-through original and its replacement, an explanation, an optional example and action
 * buttons. The card never edits the list: Accept, Ignore, Never and AddWord only report the
 * current index, and changes reach the card only through another ShowIssues call. Render rebuilds
 * every part from issues[i] and closes the card when the list is empty.
 */
using Lumina.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
namespace Lumina.App.Ui;

/// <summary>Plain-English grammar card: what's wrong, why, one-click fix.</summary>
public sealed class GrammarCard : GlassPopup
{
    private List<Issue> issues = [];
    /// <summary>
    /// Index of the issue on display; ShowIssues and Go keep it inside the list, and every action
    /// event reports it.
    /// </summary>
    private int i;
    /// <summary>
    /// Replacement sent by the Accept button, reset to the issue's main Replacement on each Render.
    /// </summary>
    private string chosen = "";
    private readonly Border dot = new() { Width = 10, Height = 10, CornerRadius = new(5), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock cat = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush(Theme.TextDim), Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock pos = new() { FontSize = 11, Foreground = Theme.Brush(Theme.TextFaint), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button prevB;
    private readonly Button nextB;
    private readonly TextBlock title = new() { FontFamily = Theme.DisplayFont, FontSize = 19, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock diff = new() { FontSize = 15, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock msg = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush(Theme.TextDim) };
    private readonly WrapPanel alts = new();
    private readonly TextBlock why = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock example = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
    private readonly Border evidence;
    private readonly Button btnAdd;
    private readonly Button btnNever;

    public event Action<int, string>? Accept;
    public event Action<int>? Ignore, Never, AddWord;
    public event Action? Closed;

    public GrammarCard() : base(16)
    {
        var panel = new StackPanel { Width = 380, Margin = new(18, 14, 18, 16) };

        // header
        var header = new DockPanel { LastChildFill = false };
        header.Children.Add(dot);
        header.Children.Add(cat);
        var close = IconButton(Theme.Icons["close"], icon: true);
        close.Click += (_, _) => CloseCard();
        DockPanel.SetDock(close, Dock.Right);
        nextB = IconButton("›");
        nextB.Click += (_, _) => Go(1);
        DockPanel.SetDock(nextB, Dock.Right);
        DockPanel.SetDock(pos, Dock.Right);
        prevB = IconButton("‹");
        prevB.Click += (_, _) => Go(-1);
        DockPanel.SetDock(prevB, Dock.Right);
        // Right-docked children stack leftward in the order added, so the header reads ‹ 1 of 3 ›
        // with the close button at the far right.
        header.Children.Add(close);
        header.Children.Add(nextB);
        header.Children.Add(pos);
        header.Children.Add(prevB);
        panel.Children.Add(header);

        title.Margin = new(0, 10, 0, 10);
        panel.Children.Add(title);
        panel.Children.Add(new Border
        {
            Background = Theme.Brush(Colors.White, 0.06),
            CornerRadius = new(10),
            Padding = new(13, 11, 13, 11),
            Child = diff
        });
        msg.Margin = new(0, 10, 0, 6);
        panel.Children.Add(msg);
        panel.Children.Add(alts);

        var ev = new StackPanel();
        ev.Children.Add(new TextBlock { Text = "WHY  ·  EVIDENCE", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Theme.Brush(Theme.Info), Margin = new(0, 0, 0, 4) });
        ev.Children.Add(why);
        example.Margin = new(0, 4, 0, 0);
        ev.Children.Add(example);
        evidence = new Border
        {
            Background = Theme.Brush(Theme.Info, 0.07),
            BorderBrush = Theme.Brush(Theme.Info, 0.16),
            BorderThickness = new(1),
            CornerRadius = new(10),
            Padding = new(12, 9, 12, 10),
            Margin = new(0, 8, 0, 0),
            Child = ev
        };
        panel.Children.Add(evidence);

        // actions
        var actions = new DockPanel { LastChildFill = false, Margin = new(0, 12, 0, 0) };
        var accept = new Button { Content = "Accept", Tag = "primary", Margin = new(0, 0, 8, 0) };
        // Handlers read i and chosen at click time, so they always refer to the issue currently
        // shown.
        accept.Click += (_, _) => Accept?.Invoke(i, chosen);
        var ignore = new Button { Content = "Ignore" };
        ignore.Click += (_, _) => Ignore?.Invoke(i);
        btnNever = new Button { Content = "Never flag this", Tag = "flat" };
        btnNever.Click += (_, _) => Never?.Invoke(i);
        DockPanel.SetDock(btnNever, Dock.Right);
        btnAdd = new Button { Content = "Add to dictionary", Tag = "flat" };
        btnAdd.Click += (_, _) => AddWord?.Invoke(i);
        DockPanel.SetDock(btnAdd, Dock.Right);
        actions.Children.Add(accept);
        actions.Children.Add(ignore);
        actions.Children.Add(btnNever);
        actions.Children.Add(btnAdd);
        panel.Children.Add(actions);

        Content = panel;
    }

    private static Button IconButton(string text, bool icon = false) => new()
    {
        Content = text,
        Tag = "flat",
        Width = 26,
        Height = 26,
        Padding = new(0),
        FontFamily = icon ? Theme.IconFont : Theme.UiFont,
        FontSize = icon ? 10 : 14
    };

    public void ShowIssues(List<Issue> list)
    {
        issues = list;
        // Keeps the position across refreshes but clamps it to the new list: at index 4 with a new
        // list of 3 it moves to 2, and an empty list gives 0, after which Render closes the card.
        i = Math.Min(i, Math.Max(0, issues.Count - 1));
        Render();
    }

    private void Go(int d)
    {
        if (issues.Count == 0) return;
        // Wraps in both directions; C# % can return a negative value, hence adding Count: going
        // back from 0 with 3 issues gives ((-1 % 3) + 3) % 3 = 2.
        i = ((i + d) % issues.Count + issues.Count) % issues.Count;
        Render();
    }

    private static Run R(string t, Color c, bool strike = false, bool bold = false)
    {
        Run r = new(t) { Foreground = Theme.Brush(c) };
        if (strike) r.TextDecorations = System.Windows.TextDecorations.Strikethrough;
        if (bold) r.FontWeight = FontWeights.SemiBold;
        return r;
    }

    private void Render()
    {
        if (issues.Count == 0) { CloseCard(); return; }
        var it = issues[i];
        (string t, string c) = GrammarInfo.Categories.TryGetValue(it.Category, out var category) ? category : ("Suggestion", "#7C8CFF");
        dot.Background = Theme.Brush(c);
        cat.Text = t.ToUpperInvariant();
        pos.Text = $"{i + 1} of {issues.Count}";
        // With one issue there is nothing to step to, so both arrows are hidden.
        prevB.Visibility = nextB.Visibility = issues.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        title.Text = it.Title;
        chosen = it.Replacement;

        diff.Inlines.Clear();
        diff.Inlines.Add(R(it.CtxBefore, Theme.TextFaint));
        // A whitespace-only original or replacement would be invisible, so it is drawn as ␣; an
        // empty replacement is shown as (remove) instead.
        diff.Inlines.Add(R(it.Original.Trim().Length > 0 ? it.Original : "␣", Theme.Bad, strike: true));
        diff.Inlines.Add(R("  →  ", Theme.TextFaint));
        diff.Inlines.Add(it.Replacement.Length == 0
            ? R("(remove)", Theme.Good)
            : R(it.Replacement.Trim().Length > 0 ? it.Replacement : "␣", Theme.Good, bold: true));
        diff.Inlines.Add(R(it.CtxAfter, Theme.TextFaint));
        msg.Text = it.Message;

        // Rules without an entry leave the explanation blank, but the evidence box's visibility
        // depends only on the example.
        why.Text = GrammarInfo.Info.TryGetValue(it.Rule, out var info) ? info.Why : "";
        (string bad, string good) = it.Example;
        example.Inlines.Clear();
        // When the example's bad text is empty, neither line is added and the box is hidden.
        if (bad.Length > 0)
        {
            example.Inlines.Add(R("✗ " + bad, Theme.Bad));
            example.Inlines.Add(new LineBreak());
            example.Inlines.Add(R("✓ " + good, Theme.Good));
        }
        evidence.Visibility = bad.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        alts.Children.Clear();
        // At most three alternatives get buttons; clicking one accepts that text directly without
        // changing chosen.
        foreach (var a in it.Alternatives.Take(3))
        {
            var b = new Button { Content = a, Padding = new(10, 3, 10, 3), Margin = new(0, 0, 6, 6) };
            b.Click += (_, _) => Accept?.Invoke(i, a);
            alts.Children.Add(b);
        }

        // Exactly one of the two secondary actions shows: spelling issues offer the dictionary,
        // and all other rules offer Never flag this.
        btnAdd.Visibility = it.Rule == "spelling" ? Visibility.Visible : Visibility.Collapsed;
        btnNever.Visibility = it.Rule != "spelling" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Both the close button and an empty list end here, so Closed fires once per close request.
    /// </summary>
    public void CloseCard() { Dismiss(); Closed?.Invoke(); }
}
