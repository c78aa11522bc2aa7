/*
 * Plays a looping grammar-fix demo on a fixed 620 by 260 canvas: a text field, an accept-key row,
 * a check mark and a numbered badge are built once and start hidden. Each pass of Loop first
 * resets that state and then types the sentence, flags its first word, and shows a suggestion pill
 * near the caret. It then presses the accept keys, swaps in the corrected word and draws the
 * check. The pill is the only element created per pass, so it is kept in a field for the next pass
 * to remove.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Lumina.App.Ui;

namespace Lumina.App.Pages;

/// <summary>
/// A grammar correction: the wrong word is flagged, a suggestion pill offers the fix, and the accept key applies it.
/// </summary>
internal sealed class GrammarScene : Scene
{
    const string Check = "M 4,14 L 11,21 L 26,5";

    private readonly Canvas c;
    private readonly Field field;
    private readonly (StackPanel el, List<Border> keys) tab;
    private readonly System.Windows.Shapes.Path check;
    private readonly Border ring;
    /// <summary>
    /// Not readonly because each pass builds a new pill and removes the previous one.
    /// </summary>
    private Border pill;

    public GrammarScene()
    {
        c = new Canvas { Width = 620, Height = 260, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        field = new Field(560);
        // tab.el is the visible key row; tab.keys are pressed one by one through PressAll.
        tab = KeyRow(TourKeys.Current.Accept);

        Canvas.SetLeft(field, 30); Canvas.SetTop(field, 50);
        c.Children.Add(field);
        tab.el.Opacity = 0;
        Canvas.SetLeft(tab.el, 470); Canvas.SetTop(tab.el, 200);
        c.Children.Add(tab.el);

        check = Anim.Stroke(Check, Theme.Brush(Theme.Good), 3.5);
        check.Opacity = 0;
        Canvas.SetLeft(check, 540); Canvas.SetTop(check, 66);
        c.Children.Add(check);

        var badge = new Grid { Width = 34, Height = 34 };
        badge.Children.Add(new Ellipse { Fill = Theme.Brush(Color.FromArgb(235, 26, 26, 32)) });
        badge.Children.Add(new Ellipse { Stroke = Theme.Brush(Theme.Bad), StrokeThickness = 2.4, Margin = new Thickness(4) });
        badge.Children.Add(new TextBlock { Text = "1", FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        ring = new Border { Child = badge, Opacity = 0 };
        Canvas.SetLeft(ring, 552); Canvas.SetTop(ring, 100);
        c.Children.Add(ring);

        Children.Add(c);
    }

    protected override async Task Loop(CancellationToken ct)
    {
        // Undoes whatever the previous pass left showing, so Loop can repeat from a clean state.
        tab.el.Opacity = 0; check.Opacity = 0; ring.Opacity = 0;
        if (pill != null) c.Children.Remove(pill);
        field.Plain("");
        await Anim.Delay(500, ct);
        await field.TypeInto("", "Their going home. ", ct, 80);
        // Re-renders the typed text as two runs so only "Their" takes the Theme.Bad color.
        field.Set(("Their", Theme.Bad, true), (" going home. ", null, false));

        Anim.Pop(ring, 300, 0.6);
        await Anim.Delay(250, ct);
        pill = Pill([], 0, Theme.Bad,
        [
            new Run("their") { Foreground = Theme.Brush(Color.FromArgb(120, 235, 235, 245)), TextDecorations = TextDecorations.Strikethrough },
            new Run("  →  ") { Foreground = Theme.Brush(Color.FromArgb(120, 235, 235, 245)) },
            new Run("they're") { FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
        ]);
        // Adds the field's canvas left of 30 to the caret position, then shifts 40 left; a caret
        // at 200 puts the pill at 190.
        Canvas.SetLeft(pill, 30 + field.CaretX() - 40);
        Canvas.SetTop(pill, 120);
        c.Children.Add(pill);
        Anim.Pop(pill, 360, 0.86);
        await Anim.Delay(1000, ct);

        Anim.Pop(tab.el, 280, 0.9);
        await Anim.Delay(250, ct);
        await PressAll(tab.keys, ct);
        Anim.Fade(pill, 0, 160);
        Anim.Fade(ring, 0, 200);
        field.Set(("They're", Theme.Good, false), (" going home. ", null, false));
        // Opacity must be restored before DrawOn, since the reset hid the check.
        check.Opacity = 1; Anim.DrawOn(check, 450, 0);
        await Anim.Delay(900, ct);

        // Replaces the colored runs with plain text for the closing hold.
        field.Plain("They're going home. ");
        Anim.Fade(tab.el, 0, 220);
        await Anim.Delay(2600, ct);
        Anim.Fade(check, 0, 220);
        await Anim.Delay(250, ct);
    }
}
