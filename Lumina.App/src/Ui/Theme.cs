/*
 * Turns hex strings into Colors and frozen brushes, defines a fixed palette of mostly translucent
 * whites over a dark base, and declares font fallback stacks. ApplyAccent writes new accent
 * brushes into the application resources, and controls that reference those keys dynamically (such
 * as the voice pill's bars) pick up the change. Icons maps short names to glyph strings, built
 * once when the type initializes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Lumina.App.Ui;

/// <summary>
/// Shared colors, brushes, fonts and icon glyphs. The accent is user-pickable, so every
/// accent-tinted brush is rebuilt when the user changes it.
/// </summary>
public static class Theme
{
    /// <summary>
    /// ColorConverter accepts "#RRGGBB" and "#AARRGGBB" forms; a string it cannot parse throws.
    /// </summary>
    public static Color Rgb(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public static SolidColorBrush Brush(Color c, double alpha = 1)
    {
        // Alpha scales the color's own alpha instead of replacing it, and the byte cast truncates.
        // TextDim's alpha of 158 at alpha 0.5 becomes 79, and an opaque color at 0.85 becomes 216.
        var b = new SolidColorBrush(Color.FromArgb((byte)(c.A * alpha), c.R, c.G, c.B));
        // A frozen brush is immutable, so it can be shared between controls and used from any
        // thread.
        b.Freeze();
        return b;
    }

    public static SolidColorBrush Brush(string hex, double alpha = 1) => Brush(Rgb(hex), alpha);

    public static readonly Color Text = Rgb("#F2F2F7");
    public static readonly Color TextDim = Color.FromArgb(158, 235, 235, 245);
    public static readonly Color TextFaint = Color.FromArgb(97, 235, 235, 245);
    public static readonly Color Hairline = Color.FromArgb(23, 255, 255, 255);
    public static readonly Color Surface = Color.FromArgb(14, 255, 255, 255);
    public static readonly Color SurfaceHover = Color.FromArgb(23, 255, 255, 255);
    public static readonly Color Good = Rgb("#32D74B");
    public static readonly Color Warn = Rgb("#FFB340");
    public static readonly Color Bad = Rgb("#FF6B7A");
    public static readonly Color Info = Rgb("#64D2FF");
    public static readonly Color Pro = Rgb("#BF5AF2");
    public static readonly Color Base = Color.FromArgb(255, 18, 18, 24);

    /// <summary>
    /// Each FontFamily is a comma-separated fallback list, and WPF uses the first font in it that
    /// is installed.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static readonly FontFamily UiFont = new("Segoe UI Variable Text, Segoe UI");
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");
    public static readonly FontFamily MonoFont = new("Cascadia Mono, Consolas");

    /// <summary>Apply the user's chosen accent across every accent-tinted brush in the app.</summary>
    public static void ApplyAccent(string accent)
    {
        // This needs a running Application. It replaces the resource entries rather than editing
        // the frozen brushes, which is what dynamic resource references observe.
        var r = Application.Current.Resources;
        var c = Rgb(accent);
        r["AccentColor"] = c;
        r["AccentBrush"] = Brush(c);
        r["AccentSoftBrush"] = Brush(c, 0.35);
        r["AccentHoverBrush"] = Brush(c, 0.88);
        r["SelectionBrush"] = Brush(c, 0.45);
    }

    // Segoe Fluent Icons glyphs by name.
    public static readonly IReadOnlyDictionary<string, string> Icons =
        new Dictionary<string, int>
        {
            ["home"] = 0xE80F, ["keyboard"] = 0xE765, ["grammar"] = 0xE8D2, ["memory"] = 0xE8F1,
            ["shield"] = 0xEA18, ["ai"] = 0xEA80, ["palette"] = 0xE790, ["info"] = 0xE946,
            ["play"] = 0xE768, ["pause"] = 0xE769, ["search"] = 0xE721, ["delete"] = 0xE74D,
            ["add"] = 0xE710, ["check"] = 0xE73E, ["close"] = 0xE711, ["import"] = 0xE896,
            ["export"] = 0xE898, ["edit"] = 0xE70F, ["sparkle"] = 0xEA80, ["lock"] = 0xE72E,
            ["globe"] = 0xE774, ["app"] = 0xF0E2, ["refresh"] = 0xE72C, ["undo"] = 0xE7A7,
            ["settings"] = 0xE713, ["game"] = 0xE7FC, ["trophy"] = 0xE734, ["timer"] = 0xE916,
            ["key"] = 0xE8D7, ["person"] = 0xE77B, ["vault"] = 0xE72E, ["cloud"] = 0xE753,
            ["summary"] = 0xE8A5, ["copy"] = 0xE8C8,
        }.ToDictionary(kv => kv.Key, kv => char.ConvertFromUtf32(kv.Value));
}
