/*
 * Provides a text box in which the typing engine acts on this app's own window, plus a card of
 * examples that Refresh rebuilds from the current key settings. While the box has focus, the
 * controller allows its own window, takes caret positions from Caret instead of the system, and
 * starts with a reset tracker. Leave undoes this when focus goes or the page is hidden.
 */
using System.Windows;
using System.Windows.Controls;
using Lumina.App.Native;
using Lumina.App.Ui;
using Page = Lumina.App.Ui.Page;

namespace Lumina.App.Pages;

public sealed class PlaygroundPage : Page
{
    private readonly TextBox edit;
    private readonly ContentControl tips;

    public PlaygroundPage(Controller ctrl) : base(ctrl, "Playground",
        "Everything here works exactly like it does in other apps. Try the examples below.")
    {
        edit = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 220, FontSize = 17,
            Padding = new Thickness(14, 12, 14, 12), VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        tips = new ContentControl { Focusable = false };

        // The casts rely on Placeholder.Wrap returning a panel whose second child is the hint
        // TextBlock.
        var wrap = Placeholder.Wrap(edit, "Start typing here…");
        // Reposition the hint for multi-line editing
        ((TextBlock)wrap.Children[1]).VerticalAlignment = VerticalAlignment.Top;
        ((TextBlock)wrap.Children[1]).Margin = new Thickness(16, 13, 0, 0);
        ((TextBlock)wrap.Children[1]).FontSize = 17;
        Body.Children.Add(new Card().Add(new Border { Padding = new Thickness(10), Child = wrap }));
        Body.Children.Add(Section("Try this"));
        Body.Children.Add(tips);

        edit.GotKeyboardFocus += (_, _) =>
        {
            Ctrl.Ctxt.AllowSelf = true;
            Ctrl.CaretOverride = Caret;
            // Resetting the tracker on entry drops any typing context gathered while another
            // window had focus.
            Ctrl.Tracker.Reset();
        };
        edit.LostKeyboardFocus += (_, _) => Leave();
        // Clear our exemption when the page is left
        IsVisibleChanged += (_, _) =>
        {
            // Leave can run both here and on focus loss. It assigns fixed values rather than
            // toggling them, so running it twice leaves the same flags.
            if (!IsVisible)
            {
                Leave();
            }
        };
    }

    /// <summary>
    /// Uses the same key wording as OverviewPage.KeysHint but without the surrounding sentence. The
    /// card is rebuilt on each call so changed keys show up.
    /// </summary>
    public override void Refresh()
    {
        var acc = KeySpec.Format(S.AcceptKey);
        var next = S.PickModifier.Length > 0
            ? $"{KeySpec.Format(KeySpec.Pick(S.PickModifier, 2))} / {KeySpec.Format(KeySpec.Pick(S.PickModifier, 3))}"
            : KeySpec.Format(S.NextChoiceKey);
        var card = new Card()
            .Add(Row("Autocorrect", "Type  “i recieve teh mesage tommorow ”  - then press Backspace right after a fix to undo it.", null, "", "#7C8CFF"))
            .Add(Row("Suggestions", $"Type  “tha”  and press {acc} to complete, or {next} for the other choices. Words you use often rise to the top.", null, "", "#7C8CFF"))
            .Add(Row("Grammar", "Type  “She dont like it. Their going to the park. ”  - press " + acc + " to take the fix, or click the glowing ring.", null, "", "#7C8CFF"))
            .Add(Row("Shortcuts", "Type  “omw ”  after adding it in Memory → Corrections & shortcuts to expand it into a phrase.", null, "", "#7C8CFF"));
        tips.Content = card;
    }

    private void Leave()
    {
        Ctrl.Ctxt.AllowSelf = false;
        Ctrl.CaretOverride = null;
        Ctrl.Tracker.Reset();
        Ctrl.Popup.Dismiss();
    }

    /// <summary>
    /// Returns null when the box lacks keyboard focus or has no presentation source, because
    /// PointToScreen needs the element to be connected to one.
    /// </summary>
    private Win32.RECT? Caret()
    {
        // Use our own caret position rather than Windows'.
        if (!edit.IsKeyboardFocused || PresentationSource.FromVisual(edit) == null)
        {
            return null;
        }

        var r = edit.GetRectFromCharacterIndex(edit.CaretIndex);
        // An empty rectangle for the caret index gives null rather than a meaningless screen
        // position.
        if (r.IsEmpty)
        {
            return null;
        }

        var tl = edit.PointToScreen(r.TopLeft);
        var br = edit.PointToScreen(r.BottomRight);
        // A caret rectangle can have no width, so Right is forced at least one pixel past Left.
        // For example, tl.X 100.4 and br.X 100.4 give Right = (int)101.4 = 101 and Left = 100.
        return new Win32.RECT { Left = (int)tl.X, Top = (int)tl.Y, Right = (int)Math.Max(br.X, tl.X + 1), Bottom = (int)br.Y };
    }
}
