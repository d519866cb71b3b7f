/*
 * Subclasses ProfessionalColorTable so each colour the WinForms professional ToolStrip renderer
 * asks for comes from the one ThemePalette given at construction. Renderer() wraps the table in a
 * renderer to assign to menus, toolbars and status bars; showing a different palette means
 * building a new table and renderer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>
/// Colour table that reads every ToolStrip surface (menu bar, toolbars, status bar, context menus) from
/// the palette. Without it WinForms paints fixed Office blue/silver regardless of the palette.
/// Bars and drop-downs = Panel, content panels = Bg, hovered/checked/pressed buttons = SelBg,
/// selection borders = Sel, borders, separators and grips = Line.
/// </summary>
public sealed class ThemeColorTable : ProfessionalColorTable
{
    /// <summary>
    /// Read on every property call, but ThemePalette has only init setters, so the colours stay
    /// those of the palette passed in.
    /// </summary>
    private readonly ThemePalette _p;

    public ThemeColorTable(ThemePalette p)
    {
        _p = p;
        UseSystemColors = false; // the whole point — never OS colours
    }

    /// <summary>
    /// Every call makes a fresh renderer over this same table; turning RoundedEdges off keeps bar
    /// corners square.
    /// </summary>
    public ToolStripProfessionalRenderer Renderer() => new ToolStripProfessionalRenderer(this) { RoundedEdges = false };

    /// <summary>
    /// Begin, middle and end share one colour throughout this table, so every gradient paints as a
    /// flat fill.
    /// </summary>
    public override Color ToolStripGradientBegin => _p.Panel;
    public override Color ToolStripGradientMiddle => _p.Panel;
    public override Color ToolStripGradientEnd => _p.Panel;
    public override Color ToolStripBorder => _p.Line;
    public override Color ToolStripDropDownBackground => _p.Panel;

    public override Color StatusStripGradientBegin => _p.Panel;
    public override Color StatusStripGradientEnd => _p.Panel;

    public override Color ToolStripPanelGradientBegin => _p.Panel;
    public override Color ToolStripPanelGradientEnd => _p.Panel;
    /// <summary>
    /// Content panels take Bg rather than Panel, matching the form background behind the bars.
    /// </summary>
    public override Color ToolStripContentPanelGradientBegin => _p.Bg;
    public override Color ToolStripContentPanelGradientEnd => _p.Bg;

    public override Color MenuStripGradientBegin => _p.Panel;
    public override Color MenuStripGradientEnd => _p.Panel;
    public override Color MenuBorder => _p.Line;
    public override Color MenuItemBorder => _p.Sel;
    public override Color MenuItemSelected => _p.SelBg;
    public override Color MenuItemSelectedGradientBegin => _p.SelBg;
    public override Color MenuItemSelectedGradientEnd => _p.SelBg;
    /// <summary>
    /// An open top-level menu item uses Panel, the same as the drop-down background, so the pressed
    /// header and its menu read as one surface.
    /// </summary>
    public override Color MenuItemPressedGradientBegin => _p.Panel;
    public override Color MenuItemPressedGradientMiddle => _p.Panel;
    public override Color MenuItemPressedGradientEnd => _p.Panel;
    public override Color ImageMarginGradientBegin => _p.Panel;
    public override Color ImageMarginGradientMiddle => _p.Panel;
    public override Color ImageMarginGradientEnd => _p.Panel;
    public override Color CheckBackground => _p.SelBg;
    public override Color CheckSelectedBackground => _p.SelBg;
    public override Color CheckPressedBackground => _p.SelBg;

    /// <summary>
    /// Both halves of the separator and grip pairs use Line, giving a single flat line instead of
    /// an etched two-tone edge.
    /// </summary>
    public override Color SeparatorDark => _p.Line;
    public override Color SeparatorLight => _p.Line;

    public override Color ButtonSelectedHighlight => _p.SelBg;
    public override Color ButtonSelectedGradientBegin => _p.SelBg;
    public override Color ButtonSelectedGradientMiddle => _p.SelBg;
    public override Color ButtonSelectedGradientEnd => _p.SelBg;
    public override Color ButtonSelectedBorder => _p.Sel;
    public override Color ButtonPressedGradientBegin => _p.SelBg;
    public override Color ButtonPressedGradientMiddle => _p.SelBg;
    public override Color ButtonPressedGradientEnd => _p.SelBg;
    public override Color GripDark => _p.Line;
    public override Color GripLight => _p.Line;
}
