using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.App.Ui;

namespace Lumina.App.Pages;

/// <summary>
/// The live part of the tour: a sentence is typed into the field, its typo is corrected, and a fresh word is completed from a suggestion pill.
///
/// The keys are the real configured keys, so the walkthrough demonstrates the binding it was pointed at.
/// </summary>
internal sealed class TypingScene : Scene
{
    /// <summary>
    /// The scene's own canvas; every element is placed on it with absolute coordinates, and a 620
    /// by 260 frame pins the layout those coordinates assume.
    /// </summary>
    private readonly Canvas c;
    private readonly Field field;
    private readonly Border toast;
    private readonly StackPanel keys;
    private readonly List<Border> chord;
    private readonly bool picks;
    private readonly (StackPanel el, List<Border> keys) accept;
    private Border pill;

    public TypingScene()
    {
        c = new Canvas { Width = 620, Height = 260, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        field = new Field(560);
        // An empty pick modifier means the binding has no pick chord, so the scene cycles with
        // NEXT and then needs the accept key to commit.
        picks = TourKeys.Current.PickMod.Length > 0;
        accept = KeyRow(TourKeys.Current.Accept);
        (keys, chord) = KeyRow(picks ? KeySpec.Pick(TourKeys.Current.PickMod, 2) : TourKeys.Current.Next);

        Canvas.SetLeft(field, 30); Canvas.SetTop(field, 50);
        c.Children.Add(field);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 7, 14, 7) };
        row.Children.Add(new TextBlock { Text = Theme.Icons["check"], FontFamily = Theme.IconFont, Foreground = Theme.Brush(Theme.Good), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = "Fixed", FontWeight = FontWeights.SemiBold, FontSize = 13.5 });
        row.Children.Add(new TextBlock { Text = "   teh → the", FontSize = 13, Foreground = Theme.Brush(Theme.TextDim) });
        toast = GlassCard(row, 11);
        toast.Opacity = 0;
        // Beside the field rather than below it. The field is the thing your eye is on; anything under it is a second focal
        // point, and this picture has room to the right instead.
        Canvas.SetLeft(toast, 380); Canvas.SetTop(toast, 2);
        c.Children.Add(toast);

        Canvas.SetLeft(keys, 440); Canvas.SetTop(keys, 200); c.Children.Add(keys);
        // Both key rows share one spot; only one is visible at a time, since the accept row
        // appears after the other has faded.
        Canvas.SetLeft(accept.el, 440); Canvas.SetTop(accept.el, 200); c.Children.Add(accept.el);

        Children.Add(c);
    }

    void ShowPill(Border p)
    {
        if (pill != null) c.Children.Remove(pill);
        pill = p;
        // The pill tracks the caret but is clamped at 330 so it stays inside the canvas; a caret
        // at 200 gives 200, one at 400 gives 330.
        Canvas.SetLeft(p, Math.Min(30 + field.CaretX() - 30, 330));
        Canvas.SetTop(p, 120);
        c.Children.Add(p);
    }

    protected override async Task Loop(CancellationToken ct)
    {
        // Every pass resets opacity and the field first, because a cancelled or finished earlier
        // pass may have left any element showing.
        toast.Opacity = 0; keys.Opacity = 0; accept.el.Opacity = 0;
        if (pill != null) c.Children.Remove(pill);
        field.Plain("");
        await Anim.Delay(500, ct);
        await field.TypeInto("", "i think teh", ct, 85);
        await Anim.Delay(250, ct);
        field.Set(("i think ", null, false), ("teh", Theme.Bad, true));
        await Anim.Delay(320, ct);
        field.Set(("I", Theme.Good, false), (" think ", null, false), ("the", Theme.Good, false), (" ", null, false));
        Anim.Pop(toast, 360, 0.9);
        await Anim.Delay(700, ct);

        // A fresh line to exercise the NEXT trigger: "I think the" is not a prefix of anything worth completing.
        field.Plain("I think the ");
        await Anim.Delay(300, ct);
        await field.TypeInto("I think the ", "tha", ct, 85);
        var acc = Anim.AccentColor;
        ShowPill(Pill(["thanks", "thank", "that"], 0, acc));
        Anim.Pop(pill, 360, 0.86);
        await Anim.Delay(1100, ct);

        Anim.Fade(toast, 0, 220);
        Anim.Pop(keys, 300, 0.9);
        await Anim.Delay(300, ct);
        await PressAll(chord, ct);
        // Index 1 is "thank", the word written into the field below, so the highlight and the
        // result agree.
        ShowPill(Pill(["thanks", "thank", "that"], 1, acc));
        pill.Opacity = 1;
        await Anim.Delay(320, ct);

        // A pick chord commits on its own; without one the accept key must be shown pressing after
        // NEXT has moved the highlight.
        if (!picks)
        {
            Anim.Fade(keys, 0, 150);
            Anim.Pop(accept.el, 280, 0.9);
            await Anim.Delay(300, ct);
            await PressAll(accept.keys, ct);
            Anim.Fade(accept.el, 0, 220);
        }
        Anim.Fade(pill, 0, 180);
        field.Set(("I think the ", null, false), ("thank", Theme.Good, false), (" ", null, false));
        await Anim.Delay(500, ct);

        field.Plain("I think the thank ");
        await field.TypeInto("I think the thank ", "you!", ct, 85);
        // The chord row stays up while the rest of the sentence types, then fades.
        Anim.Fade(keys, 0, 220);
        await Anim.Delay(2400, ct);
    }
}
