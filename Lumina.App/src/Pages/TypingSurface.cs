using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Lumina.App.Game;
using Lumina.App.Ui;

namespace Lumina.App.Pages;

/// <summary>
/// Custom-drawn typing text, three lines tall. The lines scroll around the
/// current word, and the caret position is reported instead of drawn here.
/// </summary>
public sealed class TypingSurface : FrameworkElement
{
    /// <summary>
    /// Glyphs are drawn at this fixed size, so the surface height and every wrapped line depend on
    /// it; 1.65 leaves room above and below each line.
    /// </summary>
    const double FontSize = 27;
    public double LineHeight => FontSize * 1.65;

    static readonly Typeface Face = new(Theme.UiFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    /// <summary>
    /// Keyed by character and style, because each style bakes its own brush into the FormattedText.
    /// Entries are never evicted and keep the DPI of their first use.
    /// </summary>
    readonly Dictionary<(char, int), FormattedText> cache = [];
    /// <summary>
    /// Indexed by the style value in OnRender: 0 correct, 1 wrong, 2 extra, 3 pending, 4 skipped
    /// letters of a past word. Order matters.
    /// </summary>
    readonly Brush[] brushes =
    [
        Theme.Brush(Theme.Text),
        Theme.Brush(Theme.Bad),
        Theme.Brush(Color.FromArgb(0x96, 0xFF, 0x6B, 0x7A)),
        Theme.Brush(Color.FromArgb(0x5C, 0xEB, 0xEB, 0xF5)),
        Theme.Brush(Color.FromArgb(0x78, 0xEB, 0xEB, 0xF5)),
    ];
    readonly Pen errorLine = new(Theme.Brush(Theme.Bad, 0.75), 1.6);

    public TypingSurface()
    {
        Focusable = true;
        FocusVisualStyle = null;
        // Exactly three lines tall, matching the three rows OnRender draws.
        Height = LineHeight * 3;
        Cursor = Cursors.IBeam;
        MouseLeftButtonDown += (_, _) => Focus();
    }

    /// <summary>Raised with text delivered by Windows text input.</summary>
    public event Action<string>? TextInputReceived;

    public TypingSession? Session { get { return field; } set { field = value; InvalidateVisual(); } }

    /// <summary>Where the caret should sit, in surface coordinates.</summary>
    public Point CaretTarget { get; private set; }
    public event Action? CaretTargetChanged;

    /// <summary>Forwards composed text input to listeners.</summary>
    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        if (e.Text.Length > 0)
        {
            // Marked handled only when text arrived, so empty compositions still go on to other
            // handlers.
            TextInputReceived?.Invoke(e.Text);
            e.Handled = true;
        }
        base.OnTextInput(e);
    }

    FormattedText Glyph(char c, int style)
    {
        if (!cache.TryGetValue((c, style), out var f))
        {
            f = new FormattedText(c.ToString(), CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, Face, FontSize, brushes[style], VisualTreeHelper.GetDpi(this).PixelsPerDip);
            cache[(c, style)] = f;
        }
        return f;
    }
    /// <summary>
    /// Widths always come from style 0, so wrapping does not shift when a letter changes colour.
    /// </summary>
    double W(char c) => Glyph(c, 0).WidthIncludingTrailingWhitespace;

    protected override void OnRender(DrawingContext dc)
    {
        // Transparent hit-testing: without a background only the glyphs get clicks,
        // and the focusing click must land anywhere on the surface.
        dc.DrawRectangle(Brushes.Transparent, null, new(0, 0, ActualWidth, ActualHeight));
        var s = Session;
        if (s is null || ActualWidth <= 0) return;

        // Wrap words into lines (same widths as drawn below).
        double maxW = ActualWidth, spaceW = W(' ');
        var lines = new List<(int from, int to)>();
        int lineFrom = 0; double lineW = 0;
        var wordW = new double[s.Words.Count];
        for (int i = 0; i < s.Words.Count; i++)
        {
            // Only past and current words count their typed text; later entries in Typed are
            // ignored even if present.
            var typed = i <= s.Current && i < s.Typed.Count ? s.Typed[i] : "";
            // Extra letters widen the word, so a long overrun can push it onto the next line.
            double ww = s.Words[i].Sum(W) + (typed.Length > s.Words[i].Length ? typed[s.Words[i].Length..].Sum(W) : 0);
            wordW[i] = ww;
            // A word is only moved down when the line already holds something, so a word wider
            // than the surface still gets a line of its own.
            if (lineW > 0 && lineW + ww > maxW) { lines.Add((lineFrom, i)); lineFrom = i; lineW = 0; }
            lineW += ww + spaceW;
        }
        lines.Add((lineFrom, s.Words.Count));
        // Clamped so a finished session still finds the last line instead of returning -1.
        var cur = Math.Min(s.Current, s.Words.Count - 1);
        int curLine = lines.FindIndex(l => cur >= l.from && cur < l.to);
        // Keeps the current line second from the top where possible. With 5 lines and curLine 4,
        // top is min(3, 2) = 2, so rows 2 to 4 show.
        int top = Math.Max(0, Math.Min(curLine - 1, lines.Count - 3));

        // Where the caret goes; stays at the origin if the current word isn't drawn.
        var target = new Point(0, 0);

        for (int row = top; row < Math.Min(lines.Count, top + 3); row++)
        {
            double ly = (row - top) * LineHeight;
            double x = 0;
            // Centres the glyph box vertically in its line using the height of 'x'.
            double y = ly + (LineHeight - Glyph('x', 0).Height) / 2;
            for (int wi = lines[row].from; wi < lines[row].to; wi++)
            {
                string word = s.Words[wi];
                bool past = wi < s.Current, curr = wi == s.Current;
                // Assumes Typed holds an entry for every index up to Current while Current is
                // inside Words.
                string typed = past || curr ? s.Typed[wi] : "";
                double wordStart = x;
                for (int i = 0; i < Math.Max(word.Length, typed.Length); i++)
                {
                    // The caret goes before the next letter to type.
                    if (curr && i == typed.Length) target = new Point(x, ly);
                    char ch = i < word.Length ? word[i] : typed[i];
                    int style = i < typed.Length && i < word.Length
                        ? (typed[i] == word[i] ? 0 : 1)
                        : i < typed.Length ? 2 : past ? 4 : 3;
                    var ft = Glyph(ch, style);
                    dc.DrawText(ft, new Point(x, y));
                    x += ft.WidthIncludingTrailingWhitespace;
                }
                // Once the whole word is typed, the caret sits after its last letter.
                if (curr && typed.Length >= Math.Max(word.Length, typed.Length)) target = new Point(x, ly);
                if (past && typed != word)
                    dc.DrawLine(errorLine, new Point(wordStart, y + FontSize * 1.2), new Point(x, y + FontSize * 1.2));
                x += spaceW;
            }
        }
        // Past the last word the caret moves below the last visible row.
        if (s.Current >= s.Words.Count) target = new Point(0, Math.Min(lines.Count - top, 3) * LineHeight);
        // Raised only on change, because OnRender runs often and listeners would otherwise move
        // the caret every frame.
        if (target != CaretTarget)
        {
            CaretTarget = target;
            CaretTargetChanged?.Invoke();
        }
    }
}
