/*
 * Small WPF controls built entirely in code for settings pages: a colour swatch row, keycap
 * capsules, a shortcut recorder, text tabs, a list-based table and an empty-field hint overlay.
 * Each keeps a little state and repaints its children from it, taking colours from Theme. User
 * actions leave through events such as Changed, Recorded, ResetRequested, RecordingChanged and
 * SelectedChanged. Shortcut strings are split into capsule labels by KeySpec.Labels and built from
 * key events by KeySpec.FromEvent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lumina.Core;
using Lumina.App.Ui;

namespace Lumina.App.Pages;

/// <summary>Row of round colour swatches; clicking one selects it and raises Changed.</summary>
public sealed class Swatches : StackPanel
{
    public static readonly string[] Palette =
        { "#7C8CFF", "#0A84FF", "#64D2FF", "#30D158", "#FFD60A",
          "#FF9F0A", "#FF6B7A", "#BF5AF2", "#FF375F" };
    /// <summary>
    /// Hex string of the selected swatch; it may match none of the palette, in which case no ring
    /// is shown.
    /// </summary>
    private string current;
    public event Action<string>? Changed;

    public Swatches(string current)
    {
        this.current = current;
        Orientation = Orientation.Horizontal;
        Paint();
    }

    private void Paint()
    {
        Children.Clear();
        foreach (string c in Palette)
        {
            // The comparison ignores case, so "#7c8cff" still marks the first swatch as selected.
            bool on = c.Equals(current, StringComparison.OrdinalIgnoreCase);
            // The outer 26-pixel circle carries a white ring only when selected; its 2-pixel
            // padding leaves a gap around the inner colour dot of radius 10.
            var dot = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Margin = new Thickness(3, 0, 3, 0), Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(on ? 2 : 0),
                BorderBrush = Theme.Brush(System.Windows.Media.Colors.White, 0.9),
                Padding = new Thickness(2),
                Background = System.Windows.Media.Brushes.Transparent,
                Child = new Border { CornerRadius = new CornerRadius(10),
                    Background = Theme.Brush(c) }
            };
            // A click rebuilds the whole row so the ring moves, then raises Changed with the
            // chosen hex string.
            dot.MouseLeftButtonUp += (_, _) => { current = c; Paint(); Changed?.Invoke(c); };
            Children.Add(dot);
        }
    }
}

/// <summary>Physical-key capsules. Shortcuts read as keycaps, never rendered prose.</summary>
public static class Caps
{
    public static Border Cap(string label)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1, 1, 1, 2),
            BorderBrush = Theme.Brush(System.Windows.Media.Colors.White, 0.20),
            Background = Theme.Brush(System.Windows.Media.Colors.White, 0.09),
            Padding = new Thickness(8, 2, 8, 2),
            MinWidth = 26,
            Child = new TextBlock { Text = label, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                                    HorizontalAlignment = HorizontalAlignment.Center }
        };
    }

    public static StackPanel For(IEnumerable<string> labels)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (string l in labels)
        {
            // A plus sign goes before every capsule except the first, so labels Ctrl, Shift, K
            // become Ctrl + Shift + K.
            if (sp.Children.Count > 0)
                sp.Children.Add(new TextBlock { Text = "+", Margin = new Thickness(5, 0, 5, 0),
                    Foreground = Theme.Brush(Theme.TextFaint), VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(Cap(l));
        }
        return sp;
    }

    /// <summary>
    /// Converts a stored shortcut string into labels through KeySpec.Labels and lays them out as
    /// above.
    /// </summary>
    public static StackPanel For(string spec) => For(KeySpec.Labels(spec));
}

/// <summary>The app's one hotkey field. Click to arm, press the shortcut, Backspace resets
/// to the shipped default, Esc cancels. Shows the shortcut as capsules while idle and a
/// prompt while listening.</summary>
public sealed class KeyRecorder : Border
{
    private bool recording;
    private string spec;
    public event Action<string>? Recorded;
    public event Action? ResetRequested;
    public event Action<bool>? RecordingChanged;
    /// <summary>
    /// Holds either the capsules or the prompt; not focusable, so keyboard focus stays on the
    /// recorder itself.
    /// </summary>
    private readonly ContentControl caps = new() { Focusable = false };

    public KeyRecorder(string spec)
    {
        this.spec = spec;
        Focusable = true;
        FocusVisualStyle = null;
        Cursor = System.Windows.Input.Cursors.Hand;
        MinWidth = 150; MinHeight = 34;
        CornerRadius = new CornerRadius(9);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(8, 3, 8, 3);
        ToolTip = "Click, then press the new shortcut. Esc cancels, Backspace restores the default.";
        caps.HorizontalAlignment = HorizontalAlignment.Center;
        Child = caps;
        // A click arms recording; losing keyboard focus disarms it, so clicking elsewhere cancels
        // without raising Recorded.
        MouseLeftButtonUp += (_, _) => Start();
        LostKeyboardFocus += (_, _) => Stop();
        Paint();
    }

    public string Spec
    {
        get => spec;
        set { spec = value; Paint(); }
    }

    private void Start()
    {
        if (recording) return;
        recording = true;
        // Both logical and keyboard focus are taken so the following key presses reach
        // OnPreviewKeyDown here.
        Focus();
        System.Windows.Input.Keyboard.Focus(this);
        RecordingChanged?.Invoke(true);
        Paint();
    }

    private void Stop()
    {
        if (!recording) return;
        recording = false;
        RecordingChanged?.Invoke(false);
        Paint();
    }

    private void Paint()
    {
        if (recording)
        {
            // A resource reference keeps the border following AccentBrush if that resource changes
            // while recording.
            SetResourceReference(BorderBrushProperty, "AccentBrush");
            Background = Theme.Brush(System.Windows.Media.Colors.White, 0.10);
            caps.Content = new TextBlock { Text = "Press keys…", FontSize = 13,
                Foreground = Theme.Brush(Theme.TextDim), VerticalAlignment = VerticalAlignment.Center };
        }
        else
        {
            // Assigning a brush directly replaces the resource reference set while recording.
            BorderBrush = Theme.Brush(Theme.Hairline);
            Background = Theme.Brush(System.Windows.Media.Colors.White, 0.04);
            caps.Content = Caps.For(spec);
        }
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (!recording)
        {
            // While idle only Enter and Space are handled, arming from the keyboard; other keys
            // pass through untouched.
            if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space)
            {
                Start();
                e.Handled = true;
            }
            return;
        }
        // While recording, every key is swallowed so shortcuts do not act on the window.
        e.Handled = true;
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        System.Windows.Input.Key key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // A modifier pressed alone keeps recording; the shortcut is taken on the first
        // non-modifier key.
        if (key is System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
            or System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
            or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
            or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
            return;
        // Escape and Backspace are special only with no modifier held; with a modifier they go to
        // KeySpec like any key.
        bool bare = System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None;
        if (bare && key == System.Windows.Input.Key.Escape) { Stop(); return; }
        if (bare && key == System.Windows.Input.Key.Back) { Stop(); ResetRequested?.Invoke(); return; }
        string? spec = KeySpec.FromEvent(e);
        // A key KeySpec cannot express leaves recording armed.
        if (spec == null) return;
        // Recording stops before Recorded fires, so handlers see the recorder idle and showing the
        // old spec until they set Spec.
        Stop();
        Recorded?.Invoke(spec);
    }
}

/// <summary>Text tabs: quiet by default, highlighted when selected (not accent-filled).</summary>
public sealed class TabStrip : StackPanel
{
    private readonly List<System.Windows.Controls.Button> buttons = new();
    public int Selected { get; private set; }
    public event Action<int>? SelectedChanged;

    public TabStrip(params string[] labels)
    {
        Orientation = Orientation.Horizontal;
        for (int i = 0; i < labels.Length; i++)
        {
            // A fresh copy per pass, since the loop variable is shared by every click handler.
            int idx = i;
            var b = new System.Windows.Controls.Button
            {
                Content = labels[i],
                Padding = new Thickness(16, 7, 16, 7),
                Margin = new Thickness(0, 0, 4, 0),
                BorderThickness = new Thickness(0)
            };
            b.Click += (_, _) => Select(idx);
            buttons.Add(b);
            Children.Add(b);
        }
        // The first tab starts selected and styled; SelectedChanged fires here, before any caller
        // can subscribe.
        Select(0);
    }

    public void Select(int i)
    {
        Selected = i;
        for (int k = 0; k < buttons.Count; k++)
        {
            // Only the selected button gets the light fill and full-strength text; the rest turn
            // transparent and dim.
            buttons[k].Background = k == i ? Theme.Brush(System.Windows.Media.Colors.White, 0.12)
                                           : System.Windows.Media.Brushes.Transparent;
            buttons[k].Foreground = k == i ? Theme.Brush(Theme.Text) : Theme.Brush(Theme.TextDim);
        }
        // Raised on every call, including reselecting the tab already selected.
        SelectedChanged?.Invoke(i);
    }
}

/// <summary>Minimal table: a header row over a multi-select list. SetRows clears and refills;
/// rows carry a tag for stable selection.</summary>
public sealed class SimpleTable : StackPanel
{
    private readonly System.Windows.Controls.ListBox list;
    private readonly double[] widths;

    public SimpleTable(string[] headers, double[] widths)
    {
        this.widths = widths;
        // Header cells are all left-aligned and not dimmed; their style comes from the header
        // flag.
        var head = MakeRow(headers.Select(h => (h, false, false)).ToArray(), header: true);
        head.Margin = new Thickness(12, 0, 12, 4);
        Children.Add(head);
        list = new System.Windows.Controls.ListBox
        {
            SelectionMode = System.Windows.Controls.SelectionMode.Extended,
            MinHeight = 260,
            MaxHeight = 360
        };
        Children.Add(list);
    }

    private Grid MakeRow((string text, bool right, bool dim)[] cells, bool header = false)
    {
        var g = new Grid();
        for (int c = 0; c < cells.Length; c++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition
                { Width = widths[c] == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(widths[c]) });
            var tb = new TextBlock
            {
                Text = cells[c].text, TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = cells[c].right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                FontSize = header ? 11 : 13,
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = header ? Theme.Brush(Theme.TextFaint)
                           : cells[c].dim ? Theme.Brush(System.Windows.Media.Color.FromArgb(140, 235, 235, 245))
                                          : Theme.Brush(Theme.Text),
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(tb, c);
            g.Children.Add(tb);
        }
        return g;
    }

    public void SetRows(IEnumerable<(string key, (string text, bool right, bool dim)[] cells)> rows)
    {
        // Clearing drops the current selection, so callers must read SelectedKeys before
        // refilling.
        list.Items.Clear();
        foreach (var (key, cells) in rows)
        {
            // The row key goes in Tag, and SelectedKeys reads it back from there.
            var item = new System.Windows.Controls.ListBoxItem { Content = MakeRow(cells), Tag = key,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            list.Items.Add(item);
        }
    }

    public List<string> SelectedKeys
        => list.SelectedItems.Cast<System.Windows.Controls.ListBoxItem>()
               .Select(i => (string)i.Tag!).ToList();
}

/// <summary>Dimmed hint text laid over any input while it is empty.</summary>
public static class Placeholder
{
    public static Grid Wrap(System.Windows.Controls.Control box, string text)
    {
        var hint = new TextBlock
        {
            Text = text, IsHitTestVisible = false,
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Brush(Theme.TextFaint), FontSize = 13
        };
        // Only TextBox and PasswordBox can be empty here; any other control keeps the hint hidden.
        void Update()
        {
            bool empty = box switch
            {
                System.Windows.Controls.TextBox t => t.Text.Length == 0,
                System.Windows.Controls.PasswordBox p => p.Password.Length == 0,
                _ => false
            };
            hint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }
        // Only the matching change event is hooked, so the hint follows typing and code-set text.
        if (box is System.Windows.Controls.TextBox tb) tb.TextChanged += (_, _) => Update();
        if (box is System.Windows.Controls.PasswordBox pb) pb.PasswordChanged += (_, _) => Update();
        var g = new Grid();
        g.Children.Add(box);
        // The hint is added after the box so it draws on top; IsHitTestVisible false lets clicks
        // reach the box.
        g.Children.Add(hint);
        // Sets the first state, so a box that already holds text starts with the hint hidden.
        Update();
        return g;
    }
}
