/*
 * Turns shortcut text and WPF key events into one canonical lowercase spec such as
 * "ctrl+alt+space", and turns specs back into display labels. Parts is the core parser. Normalize,
 * Format, Labels, HasModifier, PickLabel and CommonUse all go through it, so its modifier order,
 * its "control" alias and its one-key limit apply to each of them. FromEvent builds specs in the
 * same modifier order. IsValid and Same use the keyboard engine's parser instead of Parts.
 */
using Lumina.App.Engine;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lumina.App.Ui;

/// <summary>Record a keyboard shortcut and normalize it to Lumina's internal <c>ctrl+alt+space</c> form.</summary>
public static class KeySpec
{
    /// <summary>Split "ctrl+alt+shift+win+space" into ordered parts, keeping a trailing "+".</summary>
    public static List<string> Parts(string spec)
    {
        // Null becomes empty and spaces are dropped, so "Ctrl + Alt + Space" reads the same as
        // "ctrl+alt+space".
        var s = (spec ?? "").ToLowerInvariant().Replace(" ", "");
        if (s.Length == 0) return new List<string>();
        List<string> parts;
        // A spec ending in "++" names the plus key itself, which is stored as "=", the same name
        // FromEvent gives that key; "ctrl++" becomes ctrl and =.
        if (s.EndsWith("++"))
        {
            var head = s[..^2].Split('+', StringSplitOptions.RemoveEmptyEntries);
            parts = [.. head, "="];
        }
        else
        {
            parts = [.. s.Split('+', StringSplitOptions.RemoveEmptyEntries)];
        }
        // Modifiers come out in ModOrder order whatever order they were typed in, each at most
        // once, and "control" counts as ctrl; "space+alt+control" yields ctrl, alt, space.
        var ordered = ModOrder.Where(m => parts.Contains(m) || (m == "ctrl" && parts.Contains("control"))).ToList();
        // Only the first non-modifier part is kept, so "ctrl+a+b" yields ctrl and a.
        var rest = parts.Where(p => !ModOrder.Contains(p) && p != "control").Take(1);
        return [.. ordered, .. rest];
    }

    public static string Normalize(string spec) => string.Join("+", Parts(spec));

    /// <summary>
    /// Validity is decided by the engine's parser, not by Parts: a spec counts as valid when the
    /// second value that parser returns is nonzero.
    /// </summary>
    public static bool IsValid(string spec) => KeyboardEngine.ParseHotkey(spec).Item2 != 0;

    public static bool HasModifier(string spec) => Parts(spec).Any(p => ModOrder.Contains(p));

    /// <summary>
    /// Compares the engine's parse results, so different spellings of one shortcut match, and two
    /// invalid specs never do.
    /// </summary>
    public static bool Same(string a, string b) => IsValid(a) && IsValid(b)
        && KeyboardEngine.ParseHotkey(a) == KeyboardEngine.ParseHotkey(b);

    /// <summary>
    /// Names in Pretty get their friendly text or arrow; anything else, such as "f5" or "a", is
    /// upper-cased to "F5" or "A".
    /// </summary>
    private static string Label(string part)
    {
        if (Pretty.TryGetValue(part, out var p)) return p;
        if (part.Length > 1 && part[0] == 'f') return part.ToUpperInvariant();
        return part.ToUpperInvariant();
    }

    /// <summary>"Ctrl + Alt + Space" for display; compact uses "ctrl+space" for the hotkey field.</summary>
    public static string Format(string spec, bool compact = false)
    {
        var parts = Parts(spec);
        // An empty spec shows as a dash; "ctrl+alt+space" gives "Ctrl + Alt + Space", or
        // "Ctrl+Alt+Space" when compact.
        return parts.Count == 0 ? "—" : string.Join(compact ? "+" : " + ", parts.Select(Label));
    }

    public static IEnumerable<string> Labels(string spec) => Parts(spec).Select(Label);

    /// <summary>The set-number modifier's prefix for display, e.g. "Ctrl + 1…9" for the default.</summary>
    public static string PickLabel(string modifier)
        => string.IsNullOrEmpty(modifier) ? "Off"
            : string.Join(" + ", Parts(modifier + "+1").SkipLast(1).Select(Label)) + " + 1…9";

    /// <summary>Full spec for set <paramref name="n"/> under a modifier, e.g. "ctrl+alt+5".</summary>
    public static string Pick(string modifier, int n) => string.IsNullOrEmpty(modifier) ? "" : $"{modifier}+{n}";

    /// <summary>A friendly note about how widely-used a recorded shortcut is, or null.</summary>
    public static string? CommonUse(string spec)
    {
        var parts = Parts(spec);
        if (parts.Count == 0) return null;
        // The key is the last part because Parts puts modifiers first; for a modifier-only spec
        // such as "ctrl+alt", the last part is a modifier instead.
        string last = parts[^1];
        var mods = parts.Take(parts.Count - 1).ToList();
        if (mods.Contains("win")) return "Windows uses most Win-key shortcuts.";
        // Each rule needs an exact modifier set, so ctrl+shift+c passes every rule and gets no
        // note, while any spec holding win is reported first.
        if (mods.SequenceEqual(["ctrl"]) && last is "c" or "v" or "x" or "z" or "a" or "s" or "f" or "n" or "o" or "p" or "r" or "y" or "w" or "t")
            return $"Ctrl+{last.ToUpperInvariant()} is used by almost every app.";
        if (mods.SequenceEqual(["alt"]) && last is "tab" or "f4" or "space" or "esc")
            return "Windows uses this combination.";
        if (mods.SequenceEqual(["ctrl", "alt"]) && last == "delete")
            return "Windows reserves Ctrl+Alt+Del.";
        if (mods.SequenceEqual(["ctrl"]) && last is "tab" or "esc")
            return "Apps and Windows use this combination.";
        return null;
    }

    /// <summary>Build a spec string from a WPF key event, or null if it is only modifier keys.</summary>
    public static string? FromEvent(KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System and IME-handled keys as Key.ImeProcessed, so the
        // real key is read from SystemKey or ImeProcessedKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        // The ranges rely on the Key enum keeping letters, digits, keypad digits and F1 to F24
        // contiguous. Keypad digits share the top-row names, the plus key is "=", and bare
        // modifiers or unlisted keys map to null.
        var name = key switch
        {
            >= Key.A and <= Key.Z => ((char)('a' + (key - Key.A))).ToString(),
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
            >= Key.F1 and <= Key.F24 => "f" + (key - Key.F1 + 1),
            Key.Space => "space",
            Key.Enter => "enter",
            Key.Escape => "esc",
            Key.Tab => "tab",
            Key.Back => "backspace",
            Key.Up => "up",
            Key.Down => "down",
            Key.Left => "left",
            Key.Right => "right",
            Key.Home => "home",
            Key.End => "end",
            Key.PageUp => "pageup",
            Key.PageDown => "pagedown",
            Key.Delete => "delete",
            Key.Insert => "insert",
            Key.OemTilde => "`",
            Key.OemMinus => "-",
            Key.OemPlus => "=",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemPipe => "\\",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemQuestion => "/",
            _ => null,
        };
        // A press of Ctrl or Shift alone yields no spec.
        if (name == null) return null;
        var mods = new List<string>();
        // Modifier state is read from the keyboard when the event is handled and added in ModOrder
        // order, so the result is already normalized.
        var m = Keyboard.Modifiers;
        if (m.HasFlag(ModifierKeys.Control)) mods.Add("ctrl");
        if (m.HasFlag(ModifierKeys.Alt)) mods.Add("alt");
        if (m.HasFlag(ModifierKeys.Shift)) mods.Add("shift");
        // The Windows key is also checked by key state, so win is caught even when the modifier
        // flags lack it.
        if (m.HasFlag(ModifierKeys.Windows) || Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) mods.Add("win");
        return string.Join("+", mods.Append(name));
    }

    /// <summary>
    /// The canonical modifier order used by Parts and HasModifier.
    /// </summary>
    private static readonly string[] ModOrder = ["ctrl", "alt", "shift", "win"];

    /// <summary>
    /// Display text for named keys and modifiers; unlisted keys fall back to upper case in Label.
    /// </summary>
    private static readonly Dictionary<string, string> Pretty = new()
    {
        ["tab"] = "Tab", ["space"] = "Space", ["enter"] = "Enter", ["esc"] = "Esc", ["backspace"] = "Backspace",
        ["up"] = "↑", ["down"] = "↓", ["left"] = "←", ["right"] = "→", ["home"] = "Home", ["end"] = "End",
        ["pageup"] = "PgUp", ["pagedown"] = "PgDn", ["delete"] = "Del", ["insert"] = "Ins",
        ["ctrl"] = "Ctrl", ["alt"] = "Alt", ["shift"] = "Shift", ["win"] = "Win",
    };
}
