/*
 * Shows suggestion candidates in a popup pill and reports which one the user picks by clicking.
 * SuggestionPopup only hosts a PillView and forwards its Chosen index; drawing, layout and hit
 * testing all live in PillView. Configure sets the accent, scale and key label and should come
 * before SetView, because SetView measures every slot with the current scale and label and
 * Configure starts no new layout. SetView computes the slot rectangles and the control size,
 * OnRender paints from those same rectangles, and the mouse handlers hit-test against them, so all
 * three share the same widths.
 */
using Lumina.Core;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Lumina.App.Ui;

/// <summary>
/// The suggestion pill: an accent dot (or a spark for next-word, phrase and line suggestions),
/// the candidates side by side, and the accept-key badge, all scaled together.
/// </summary>
public sealed class SuggestionPopup : GlassPopup
{
    /// <summary>
    /// Raised with the clicked candidate's index, or with the selected index when the accept-key
    /// badge is clicked.
    /// </summary>
    public event Action<int>? Chosen;

    private readonly PillView pill = new();
    public View View => pill.View;

    public SuggestionPopup() : base(12)
    {
        Content = pill;
        pill.Chosen += i => Chosen?.Invoke(i);
        Cursor = Cursors.Hand;
    }

    public void Configure(string accent, double scale, string acceptKey)
    {
        pill.Accent = Theme.Rgb(accent);
        pill.Scale = scale;
        // An invalid or empty accept key falls back to the label "Tab".
        pill.KeyLabel = KeySpec.IsValid(acceptKey) ? KeySpec.Format(acceptKey, compact: true) : "Tab";
    }

    /// <summary>Show a view and resize to fit; the owner places the window.</summary>
    public void SetView(View view) => pill.SetView(view);

    /// <summary>
    /// The pill body, drawn directly. Each candidate's slot width is measured at its own size
    /// and the current scale, and the accept-key pill follows the last slot.
    /// </summary>
    private sealed class PillView : FrameworkElement
    {
        public View? View;
        public event Action<int>? Chosen;
        public Color Accent = Theme.Rgb("#7C8CFF");
        public double Scale = 1.0;
        public string KeyLabel = "Tab";

        /// <summary>
        /// Slot rectangles from SetView, one per candidate or a single one in fix mode, used both
        /// for drawing and for hit testing.
        /// </summary>
        private readonly List<Rect> rects = new();
        private Rect keyRect;
        /// <summary>
        /// Width of the 1–9 number column in each slot; it is zero when there is only one
        /// candidate.
        /// </summary>
        private double numW;
        /// <summary>
        /// Index of the slot under the mouse, or -1.
        /// </summary>
        private int hover = -1;
        /// <summary>
        /// Pixels per DIP passed to FormattedText, refreshed on each SetView.
        /// </summary>
        private double dip = 1.0;

        public PillView()
        {
            MouseMove += (_, e) =>
            {
                var i = IndexAt(e.GetPosition(this));
                // Repaint only when the hovered slot changes, not on every mouse move.
                if (i != hover) { hover = i; InvalidateVisual(); }
            };
            MouseLeave += (_, _) => { hover = -1; InvalidateVisual(); };
            MouseLeftButtonDown += (_, e) =>
            {
                var p = e.GetPosition(this);
                var idx = IndexAt(p);
                // A slot click takes priority; the key badge picks the current selection, and
                // clicks elsewhere are ignored.
                if (idx >= 0) Chosen?.Invoke(idx);
                else if (keyRect.Contains(p)) Chosen?.Invoke(View?.Sel ?? 0);
            };
        }

        private FormattedText Fmt(string text, double size, FontWeight weight, Color color, bool strike = false)
        {
            // Sizes are given in points, converted to DIPs by 96/72 and then scaled; 10.8 pt at
            // scale 1 is 14.4 DIPs.
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface(Theme.UiFont, FontStyles.Normal, weight, FontStretches.Normal),
                size * Scale * 96.0 / 72.0, new SolidColorBrush(color), dip);
            if (strike) ft.SetTextDecorations(TextDecorations.Strikethrough);
            return ft;
        }
        private FormattedText Main(string t, Color c) => Fmt(t, 10.8, FontWeights.SemiBold, c);
        private FormattedText Alt(string t, Color c, bool strike = false) => Fmt(t, 10.2, FontWeights.Normal, c, strike);
        private FormattedText KeyF(string t, Color c) => Fmt(t, 8.6, FontWeights.SemiBold, c);

        /// <summary>
        /// Longer text keeps n-2 characters plus an ellipsis, so a 50-character item clipped to 40
        /// shows 38 characters and "…".
        /// </summary>
        private static string Clip(string t, int n) => t.Length <= n ? t : t[..(n - 2)] + "…";

        private (string from, string to) FixTexts()
        {
            var fix = View!.Fix;
            var re = fix.Replacement.Trim();
            // An empty replacement means the fix removes text, so the target reads "delete".
            return (Clip(fix.Original.Trim(), 40), re.Length > 0 ? Clip(re, 40) : "delete");
        }

        public void SetView(View view)
        {
            dip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
            View = view;
            var s = Scale;
            double pad = 14 * s, gap = 18 * s;
            // Spark modes reserve 20 units for the icon before the first slot, while the dot needs
            // only 4.
            double x = pad + (view.Mode is "next" or "phrase" or "line" ? 20 * s : 4 * s);
            rects.Clear();
            // Measured on "9" so every number badge gets the same width.
            numW = view.Items.Count > 1 ? KeyF("9", Colors.White).WidthIncludingTrailingWhitespace + 5 * s : 0;
            if (view.Mode == "fix")
            {
                var (from, to) = FixTexts();
                double w = Alt(from, Colors.White).WidthIncludingTrailingWhitespace
                         + Alt(" → ", Colors.White).WidthIncludingTrailingWhitespace
                         + Main(to, Colors.White).WidthIncludingTrailingWhitespace + 12 * s;
                // The fix slot covers the struck-out text, the arrow and the replacement as one
                // click target.
                rects.Add(new Rect(x - 6 * s, 5 * s, w, 30 * s));
                x += w + gap - 12 * s;
            }
            else
            {
                for (int i = 0; i < view.Items.Count; i++)
                {
                    var t = Clip(view.Items[i], 90);
                    // The selected candidate is measured in the larger bold font it is drawn with,
                    // so SetView must run again whenever Sel changes.
                    var ft = i == view.Sel ? Main(t, Colors.White) : Alt(t, Colors.White);
                    double w = ft.WidthIncludingTrailingWhitespace + 12 * s + numW;
                    rects.Add(new Rect(x - 6 * s, 5 * s, w, 30 * s));
                    // Each slot starts 6 before its text and the next begins gap-12 later, leaving
                    // 6 between slots; at scale 1 with 100-wide text and no numbers, the slot
                    // spans 12 to 124 and x moves from 18 to 136.
                    x += w + gap - 12 * s;
                }
            }
            double keyW = KeyF(KeyLabel, Colors.White).WidthIncludingTrailingWhitespace + 16 * s;
            // The key badge sits just after the last slot, and the control's width ends one pad
            // beyond it.
            keyRect = new Rect(x + 2 * s, 9 * s, keyW, 22 * s);
            Width = keyRect.Right + pad;
            Height = 40 * s;
            InvalidateVisual();
        }

        private int IndexAt(Point p)
        {
            for (int i = 0; i < rects.Count; i++) if (rects[i].Contains(p)) return i;
            return -1;
        }

        private static void DrawLeft(DrawingContext dc, FormattedText ft, Rect r)
            => dc.DrawText(ft, new Point(r.Left, r.Top + (r.Height - ft.Height) / 2));

        protected override void OnRender(DrawingContext dc)
        {
            var v = View;
            // Nothing is drawn until SetView has supplied a view.
            if (v == null) return;
            double s = Scale;
            double h = ActualHeight > 0 ? ActualHeight : 40 * s;
            // A transparent fill lets the whole area, including the gaps between slots, receive
            // mouse events.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, Width, h));

            var dim = Color.FromArgb(160, 235, 235, 245);
            var bracket = Color.FromArgb(120, 235, 235, 245);
            if (v.Mode == "fix")
            {
                dc.DrawEllipse(Theme.Brush(v.Fix.Color), null, new Point(12 * s, h / 2), 3.2 * s, 3.2 * s);
                var (from, to) = FixTexts();
                var a = rects[0];
                if (hover == 0) dc.DrawRoundedRectangle(Theme.Brush(Colors.White, 0.08), null, a, 8 * s, 8 * s);
                double px = a.Left + 6 * s;
                // The original is drawn struck through and dim, then the arrow, then the
                // replacement bright, each placed right after the width of the one before.
                foreach (var ft in new[] { Alt(from, bracket, strike: true), Alt(" → ", bracket),
                    Main(to, Color.FromArgb(245, 255, 255, 255)) })
                { DrawLeft(dc, ft, new Rect(px, a.Top, ft.WidthIncludingTrailingWhitespace + 2, a.Height)); px += ft.WidthIncludingTrailingWhitespace; }
            }
            else
            {
                if (v.Mode is "next" or "phrase" or "line")
                {
                    var sp = new FormattedText(Theme.Icons["sparkle"], System.Globalization.CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, new Typeface(Theme.IconFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                        9.5 * s * 96.0 / 72.0, new SolidColorBrush(Lighter(Accent)), dip);
                    // The spark is centred in a 22-unit-wide area that starts at 10.
                    dc.DrawText(sp, new Point(10 * s + (22 * s - sp.Width) / 2, (h - sp.Height) / 2));
                }
                else dc.DrawEllipse(new SolidColorBrush(Accent), null, new Point(12 * s, h / 2), 3.2 * s, 3.2 * s);

                for (int i = 0; i < v.Items.Count; i++)
                {
                    var r = rects[i];
                    // The selected slot never gets the hover highlight.
                    if (i == hover && i != v.Sel)
                        dc.DrawRoundedRectangle(Theme.Brush(Colors.White, 0.08), null, r, 8 * s, 8 * s);
                    var item = v.Items[i];
                    string t = Clip(item, 90);
                    var textRect = new Rect(r.Left + 6 * s + numW, r.Top, r.Width, r.Height);
                    // Number badges appear only when there are several candidates, and only the
                    // first nine get one.
                    if (numW > 0 && i < 9)
                        DrawLeft(dc, KeyF((i + 1).ToString(), Color.FromArgb((byte)(i == v.Sel ? 150 : 95), 235, 235, 245)),
                            new Rect(r.Left + 6 * s, r.Top, numW, r.Height));
                    if (i == v.Sel)
                    {
                        // In prefix mode the part already typed, matched case-insensitively, is
                        // drawn dim and the rest bright: prefix "hel" on "hello" gives a dim "hel"
                        // and a bright "lo".
                        int typed = v.Mode == "prefix" && t.StartsWith(v.Prefix, StringComparison.OrdinalIgnoreCase) ? v.Prefix.Length : 0;
                        if (typed > 0)
                        {
                            var ft = Main(t[..typed], bracket);
                            DrawLeft(dc, ft, textRect);
                            textRect.X += ft.WidthIncludingTrailingWhitespace;
                            t = t[typed..];
                        }
                        DrawLeft(dc, Main(t, Color.FromArgb(245, 255, 255, 255)), textRect);
                    }
                    else DrawLeft(dc, Alt(t, dim), textRect);
                }
            }

            // accept-key pill, sized to the current font
            dc.DrawRoundedRectangle(Theme.Brush(Colors.White, 0.086), new Pen(Theme.Brush(Colors.White, 0.235), 1), keyRect, 6 * s, 6 * s);
            var keyFt = KeyF(KeyLabel, Color.FromArgb(200, 235, 235, 245));
            dc.DrawText(keyFt, new Point(keyRect.Left + (keyRect.Width - keyFt.Width) / 2,
                keyRect.Top + (keyRect.Height - keyFt.Height) / 2));
        }

        /// <summary>
        /// Scales each channel by 1.3 and caps it at 255, so #7C8CFF becomes 161, 182, 255.
        /// </summary>
        private static Color Lighter(Color c) => Color.FromRgb(
            (byte)Math.Min(255, c.R * 1.3), (byte)Math.Min(255, c.G * 1.3), (byte)Math.Min(255, c.B * 1.3));
    }
}
