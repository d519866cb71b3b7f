/*
 * Checks ThemePalette with plain values and no controls: palette lookup by mode and role, colour
 * mixing, contrast ratios, and how an accent is adjusted until it is readable.
 */
using System.Drawing;
using Xunit;

namespace SOLMEVIO.Tools.WinFormsKit.Tests;

public class PaletteTests
{
    [Fact]
    public void PaletteMaths()
    {
        Assert.Same(ThemePalette.Dark, ThemePalette.For(ThemeMode.Dark));
        Assert.Same(ThemePalette.Light, ThemePalette.For(ThemeMode.Light));
        Assert.Equal(ThemePalette.Dark.Bad, ThemePalette.Dark.Of(TextRole.Bad));
        Assert.Equal(ThemePalette.Dark.Link, ThemePalette.Dark.Of(TextRole.Link));

        // The weight is the share of the first colour: 0.5 × (200,100,0) + 0.5 × black =
        // (100,50,0). A weight of -2 clamps to 0, which gives pure white.
        Assert.Equal(Color.FromArgb(100, 50, 0), ThemePalette.Mix(Color.FromArgb(200, 100, 0), Color.Black, 0.5f));
        // The weight is clamped to [0, 1].
        Assert.Equal(Color.White.ToArgb(), ThemePalette.Mix(Color.Black, Color.White, -2f).ToArgb());

        Assert.Equal(21.0, ThemePalette.Contrast(Color.Black, Color.White), 6);
        Assert.Equal(21.0, ThemePalette.Contrast(Color.White, Color.Black), 6);
        Assert.Equal(1.0, ThemePalette.Contrast(Color.Gray, Color.Gray), 6);
    }

    [Theory]
    [InlineData(ThemeMode.Light, 0xFFFF00)] // too light for a light surface
    [InlineData(ThemeMode.Dark, 0x000080)]  // too dark for a dark one
    public void AccentIsMovedTowardInkUntilReadable(ThemeMode mode, int rgb)
    {
        var accent = Color.FromArgb(rgb);
        var p = ThemePalette.For(mode).WithAccent(accent);

        Assert.Equal(Color.FromArgb(255, accent).ToArgb(), p.Accent!.Value.ToArgb());
        foreach (var back in new[] { p.Bg, p.Panel, p.Input })
        {
            // Thresholds: link text at least 4.5:1 on every surface, selection fill 3:1, text on
            // selection 4.5:1, and ink on the selection background 7:1. The Sel check shows the
            // accent really replaced the base selection colour.
            Assert.True(ThemePalette.Contrast(p.Link, back) >= 4.5);
            Assert.True(ThemePalette.Contrast(p.Sel, back) >= 3.0);
        }
        Assert.True(ThemePalette.Contrast(p.OnSel, p.Sel) >= 4.5);
        Assert.True(ThemePalette.Contrast(p.Ink, p.SelBg) >= 7.0);
        Assert.NotEqual(ThemePalette.For(mode).Sel, p.Sel);
    }
}
