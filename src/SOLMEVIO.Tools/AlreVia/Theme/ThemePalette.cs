using System;
using System.Drawing;
using System.Linq;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>
/// Light/dark UI palette. These are UI colours only.
/// </summary>
public sealed record ThemePalette
{
    /// <summary>
    /// Unpacks 0xRRGGBB with alpha fixed at 255, and bits above 24 are ignored: 0x123456 gives R
    /// 0x12, G 0x34, B 0x56.
    /// </summary>
    private static Color C(int rgb) => Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    public required ThemeMode Mode { get; init; }
    public required Color Bg { get; init; }          // form / window background
    public required Color Panel { get; init; }       // panels, controls, inputs
    public required Color Input { get; init; }
    public required Color Ink { get; init; }         // primary text
    public required Color Muted { get; init; }       // secondary text
    public required Color Line { get; init; }        // borders / dividers / tables
    public required Color Sel { get; init; }         // accent border
    public required Color SelBg { get; init; }       // selection / hover fill
    public required Color OnSel { get; init; }       // text placed on Sel
    public required Color Ok { get; init; }
    public required Color OkBg { get; init; }
    public required Color Warn { get; init; }
    public required Color WarnBg { get; init; }
    public required Color Bad { get; init; }
    public required Color BadBg { get; init; }
    public required Color Link { get; init; }
    public required Color LinkActive { get; init; }
    public required Color LinkVisited { get; init; }

    /// <summary>The accent applied by <see cref="WithAccent"/>; <c>null</c> means "mono".</summary>
    public Color? Accent { get; init; }

    /// <summary>The palette for a mode.</summary>
    public static ThemePalette For(ThemeMode mode) => mode == ThemeMode.Dark ? Dark : Light;

    /// <summary>
    /// Shared instances: WithAccent returns copies via `with`, so these two are never altered.
    /// </summary>
    public static ThemePalette Light { get; } = new()
    {
        Mode = ThemeMode.Light,
        Bg = C(0xF6F7F9), Panel = C(0xFFFFFF), Input = C(0xFFFFFF),
        Ink = C(0x1C2128), Muted = C(0x5B6573), Line = C(0xD5DAE1),
        Sel = C(0x1F6FEB), SelBg = C(0xDBE9FF), OnSel = C(0xFFFFFF),
        Ok = C(0x1A7F37), OkBg = C(0xDAFBE1), Warn = C(0x9A6700), WarnBg = C(0xFFF2CC),
        Bad = C(0xCF222E), BadBg = C(0xFFE1E3),
        Link = C(0x0969DA), LinkActive = C(0x0550AE), LinkVisited = C(0x8250DF),
    };

    public static ThemePalette Dark { get; } = new()
    {
        Mode = ThemeMode.Dark,
        Bg = C(0x0F1318), Panel = C(0x171C23), Input = C(0x171C23),
        Ink = C(0xE6EAF0), Muted = C(0x97A2B1), Line = C(0x2B333E),
        Sel = C(0x58A6FF), SelBg = C(0x16335C), OnSel = C(0x0F1318),
        Ok = C(0x3FB950), OkBg = C(0x12361F), Warn = C(0xE3B341), WarnBg = C(0x43360F),
        Bad = C(0xFF7B72), BadBg = C(0x4A1D20),
        Link = C(0x58A6FF), LinkActive = C(0x79C0FF), LinkVisited = C(0xBC8CFF),
    };

    /// <summary>Colour for a text role.</summary>
    public Color Of(TextRole role) => role switch
    {
        TextRole.Muted => Muted,
        TextRole.Ok => Ok,
        TextRole.Warn => Warn,
        TextRole.Bad => Bad,
        TextRole.Link => Link,
        _ => Ink,
    };

    /// <summary>
    /// A copy of this palette whose accent-class colours (Sel, SelBg, OnSel, Link, LinkActive) are derived
    /// from <paramref name="accent"/>, shifted toward Ink just far enough to stay readable on every surface.
    /// </summary>
    public ThemePalette WithAccent(Color accent)
    {
        accent = Color.FromArgb(255, accent); // opaque: a translucent accent would composite against the panel and lie about its own contrast
        // Link text must reach 4.5:1 against all three surfaces, while Sel only needs the 3:1 used
        // for non-text elements.
        var link = EnsureContrast(accent, 4.5, Bg, Panel, Input);
        var sel = EnsureContrast(accent, 3.0, Bg, Panel, Input);
        // The weight of sel in the fill; the loop below lowers it by 0.02 until Ink reaches 7:1,
        // or until the fill is plain Panel.
        float soft = Mode == ThemeMode.Dark ? 0.30f : 0.16f;  // mix toward the panel
        var selBg = Mix(sel, Panel, soft);
        while (soft > 0f && Contrast(Ink, selBg) < 7.0) selBg = Mix(sel, Panel, soft -= 0.02f); // AAA floor
        // the light candidate is checked too: a bright accent defeats BOTH Ink and Dark.Bg
        var onSel = Contrast(Color.White, sel) >= Contrast(Dark.Bg, sel) ? Color.White : Dark.Bg;
        if (Contrast(onSel, sel) < 4.5)  // no readable pairing from either family: the relative winner still loses
            onSel = Contrast(Color.White, sel) >= Contrast(Color.Black, sel) ? Color.White : Color.Black;
        // The `with` copy keeps Mode and every status colour. LinkActive is 25% Ink and 75% link.
        return this with { Accent = accent, Sel = sel, SelBg = selBg, OnSel = onSel, Link = link, LinkActive = Mix(Ink, link, 0.25f) };
    }

    /// <summary>
    /// Returns c moved the least distance toward Ink that meets min against every colour in backs.
    /// </summary>
    private Color EnsureContrast(Color c, double min, params Color[] backs)
    {
        // t is the weight of Ink: 0 leaves c unchanged, and each step moves it 5% toward Ink.
        for (float t = 0f; t <= 1.0; t += 0.05f)
        {
            var candidate = Mix(Ink, c, t);
            if (backs.All(b => Contrast(candidate, b) >= min)) return candidate;   // minimum that passes
        }
        return Ink; // nothing passes: fall back to the ink itself
    }

    /// <summary>Linear RGB blend: <paramref name="t"/> is the weight of <paramref name="a"/>.</summary>
    public static Color Mix(Color a, Color b, float t)
    {
        // Clamping stops weights slightly outside 0..1 from extrapolating past either colour. The
        // result is always opaque.
        t = Math.Clamp(t, 0f, 1f);
        return Color.FromArgb(
            (int)Math.Round(b.R + (a.R - b.R) * t),
            (int)Math.Round(b.G + (a.G - b.G) * t),
            (int)Math.Round(b.B + (a.B - b.B) * t));
    }

    /// <summary>WCAG 2.x contrast ratio.</summary>
    public static double Contrast(Color a, Color b)
    {
        // Converts an sRGB channel to linear light.
        static double Lin(byte v) { double f = v / 255.0; return f <= 0.03928 ? f / 12.92 : Math.Pow((f + 0.055) / 1.055, 2.4); }
        static double L(Color c) => 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
        double la = L(a), lb = L(b), hi = Math.Max(la, lb), lo = Math.Min(la, lb);
        // The ratio is symmetric and runs from 1 for identical colours to 21 for black on white.
        return (hi + 0.05) / (lo + 0.05);
    }
}
