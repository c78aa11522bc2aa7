/*
 * Builds the About page: a shortcuts area, a fixed privacy card, a version line, a button that
 * opens the user data folder, and the legal footer. The constructor lays out everything once. The
 * only part that changes is the shortcut card, which Refresh rebuilds from the current key
 * settings and places into the `keys` host. Because of that, the listed keys match the settings as
 * they stood at the last Refresh call.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Lumina.App.Ui;
using Lumina.Core;

namespace Lumina.App.Pages;

public sealed class AboutPage : Ui.Page
{
    /// <summary>
    /// Host for the shortcut card. The constructor places it once, between the Shortcuts heading
    /// and the link below, and Refresh swaps its Content, so the card keeps that position.
    /// Focusable is false so keyboard focus does not stop on the empty wrapper.
    /// </summary>
    private readonly ContentControl keys = new() { Focusable = false };

    public AboutPage(Controller ctrl) : base(ctrl, "About Lumina", "System-wide autocomplete, autocorrect and grammar help that you control.")
    {

        Body.Children.Add(Section("Shortcuts"));
        Body.Children.Add(keys);
        // One place answers "what does this key do?" even the next time a key is added.
        Body.Children.Add(GrammarPage.ShortcutsLink(this));

        Body.Children.Add(Section("Privacy"));
        Body.Children.Add(new Card()
            .Add(Row("Local by default", "Dictionary, grammar rules and your memory all live on this PC (%APPDATA%\\Lumina).", null))
            .Add(Row("Never stores your text", "Only word counts and short word pairs are remembered, and you can inspect or erase them in Memory.", null))
            .Add(Row("Sensitive places are skipped", "Password fields, private windows, excluded apps and sites are never read.", null))
            .Add(Row("No telemetry", "Lumina only goes online for your account, AI on text you select, and Memory Sync if you turn it on.", null)));

        var version = typeof(App).Assembly.GetName().Version;
        Body.Children.Add(Hint(
            $"Lumina {version?.Major ?? 2}.{version?.Minor ?? 0} · native Windows app"));
        var data = new Button { Content = "Open data folder", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        data.Click += (_, _) =>
        {
            // UseShellExecute lets the shell open the folder path in its default handler. A
            // Win32Exception from the launch is swallowed, so a failed open leaves the page as it
            // was instead of failing inside the click handler.
            try { Process.Start(new ProcessStartInfo(Paths.UserDir()) { UseShellExecute = true }); }
            catch (Win32Exception) { }
        };
        Body.Children.Add(data);
        Body.Children.Add(Links.LegalFooter());
    }

    public override void Refresh()
    {
        // Local helpers: Combo draws key caps for a key spec, and Text shows a plain bold label
        // for cases where no single key spec applies.
        UIElement Combo(string spec) => Caps.For(spec);
        UIElement Text(string t) => new TextBlock
        {
            Text = t, FontWeight = FontWeights.SemiBold, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
        };

        var card = new Card();
        card.Add(Row("Accept the highlighted suggestion or grammar fix", "", Combo(S.AcceptKey)));
        // The numbered-pick row is added only when a pick modifier is set; an empty modifier hides
        // the row.
        if (S.PickModifier.Length > 0)
            card.Add(Row("Insert that numbered suggestion", "", Text(KeySpec.PickLabel(S.PickModifier))));

        // One row per direction beats a single "navigate" row that hides which key does what.
        var cycle = new StackPanel { Orientation = Orientation.Horizontal };
        cycle.Children.Add(Caps.For(S.PrevChoiceKey));
        cycle.Children.Add(new TextBlock
        {
            Text = "  /  ", VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Brush(Theme.TextFaint),
        });
        cycle.Children.Add(Caps.For(S.NextChoiceKey));
        card.Add(Row("Move the highlight to another suggestion", "", cycle));

        card.Add(Row("Dismiss the suggestion", "", Combo(S.DismissKey)));
        // Backspace is fixed here rather than read from settings.
        card.Add(Row("Right after an autocorrect: undo it and keep your spelling", "", Combo("backspace")));
        card.Add(Row("Check the selected text", "", Combo(S.GrammarHotkey)));
        card.Add(Row("Lumina AI actions on the selection", "", Combo(S.RewriteHotkey)));
        card.Add(Row("Summarize the selection with Lumina AI", "", Combo(S.SummarizeHotkey)));
        card.Add(Row("Pause / resume everywhere", "", Combo(S.PauseHotkey)));
        // Replacing Content drops the previous card, so repeated Refresh calls never stack
        // duplicate cards.
        keys.Content = card;
    }
}
