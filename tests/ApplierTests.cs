/*
 * Tests ThemeApplier against real WinForms controls: each test builds a small form, strip or menu,
 * applies the Dark or Light palette and asserts the resulting colours, text roles, renderers or
 * drawn pixels. Some tests also go through ThemeManager's static state (Reset, Set), which
 * ManagerTests changes too, so the assembly attribute below runs the tests one at a time instead
 * of in parallel.
 */
using System.Drawing;
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLMEVIO.Tools.WinFormsKit.Tests;

public class ApplierTests
{
    /// <summary>
    /// Shorthand for the two built-in palettes. Assert.Same in ReachesWhatTheTreeWalkMisses checks
    /// that the very instance passed to Apply reaches an IThemed control.
    /// </summary>
    private static readonly ThemePalette Dark = ThemePalette.Dark, Light = ThemePalette.Light;

    [Fact]
    public void ThemesAFormThenSwapsPalette()
    {
        using var form = new Form();
        // DarkRed is a known status colour, so Apply turns it into the Bad role rather than
        // leaving it fixed.
        var label = new Label { ForeColor = Color.DarkRed };
        var box = new TextBox { BorderStyle = BorderStyle.Fixed3D };
        var grid = new PropertyGrid();
        form.Controls.AddRange(new Control[] { label, new Button(), box, grid });
        // A live handle takes the native (title bar) path, which has no DWM here.
        _ = form.Handle;

        ThemeApplier.Apply(form, Dark);
        Assert.Equal(Dark.Bg, form.BackColor);
        Assert.Equal(Dark.Bad, label.ForeColor);
        Assert.Equal(Dark.Input, box.BackColor);
        // Apply flattens the 3D border to a single line.
        Assert.Equal(BorderStyle.FixedSingle, box.BorderStyle);
        Assert.Equal(Dark.Input, grid.ViewBackColor);

        // Second Apply on the same form: the label shows Light.Bad, not the stale Dark.Bad, so the
        // role was kept and recoloured.
        ThemeApplier.Apply(form, Light);
        Assert.Equal(Light.Bg, form.BackColor);
        Assert.Equal(Light.Bad, label.ForeColor);
        Assert.Equal(Light.Input, grid.ViewBackColor);
    }

    [Fact]
    public void ReachesWhatTheTreeWalkMisses()
    {
        using var form = new Form();
        var grid = new PropertyGrid();
        // A label inside a PropertyGrid keeps its own DarkRed, so the grid's inner controls are
        // not recoloured.
        var inGrid = new Label { ForeColor = Color.DarkRed };
        grid.Controls.Add(inGrid);
        // The menu is reached only through the TextBox's ContextMenuStrip property, because it is
        // not in any Controls collection.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Copy");
        var box = new TextBox { ContextMenuStrip = menu };
        var themed = new ThemedControl();
        form.Controls.AddRange(new Control[] { grid, box, themed });

        ThemeApplier.Apply(form, Dark);
        Assert.Equal(Color.DarkRed, inGrid.ForeColor);
        Assert.Equal(Dark.Panel, menu.BackColor);
        // The menu's renderer is a professional renderer whose colour table is ThemeColorTable.
        Assert.IsType<ThemeColorTable>(((ToolStripProfessionalRenderer)menu.Renderer).ColorTable);
        Assert.Same(Dark, themed.Palette);

        // Added after Apply, yet DarkGreen becomes Dark.Ok, so the form keeps watching for new
        // children.
        var later = new Label { ForeColor = Color.DarkGreen };
        form.Controls.Add(later);
        Assert.Equal(Dark.Ok, later.ForeColor);
    }

    [Fact]
    public void StylesADetachedMenuWithTheActivePalette()
    {
        // ApplyMenu takes no palette and uses ThemeManager's active one, so the test sets Dark
        // first and resets afterwards to leave no shared state.
        ThemeManager.Reset();
        ThemeManager.Set(ThemeChoice.Dark, save: false);
        using var menu = new ContextMenuStrip();
        var open = new ToolStripMenuItem("Open");
        open.DropDownItems.Add("Recent");
        menu.Items.Add(open);

        ThemeApplier.ApplyMenu(menu);
        Assert.Equal(Dark.Panel, menu.BackColor);
        Assert.Equal(Dark.Ink, open.ForeColor);
        // The sub-item's drop-down is styled as well, not only the top strip.
        Assert.Equal(Dark.Panel, open.DropDown.BackColor);
        ThemeManager.Reset();
    }

    [Fact]
    public void ExcludedControlKeepsItsSubtreeAsDesigned()
    {
        using var form = new Form();
        var panel = new Panel { BackColor = Color.Olive };
        var label = new Label { ForeColor = Color.DarkRed };
        panel.Controls.Add(label);
        form.Controls.Add(panel);

        // Excluding the panel before Apply keeps both its Olive fill and its child's DarkRed.
        ThemeApplier.Exclude(panel);
        ThemeApplier.Apply(form, Dark);
        Assert.Equal(Color.Olive, panel.BackColor);
        Assert.Equal(Color.DarkRed, label.ForeColor);
    }

    [Fact]
    public void DeclaredRoleIsRepaintedAfterAPaletteSwap()
    {
        using var form = new Form();
        var label = new Label();
        form.Controls.Add(label);
        // The label has no explicit colour, so only the declared role gives it Warn, and each
        // later Apply repaints it.
        ThemeApplier.SetRole(label, TextRole.Warn);

        ThemeApplier.Apply(form, Dark);
        Assert.Equal(TextRole.Warn, ThemeApplier.RoleOf(label));
        Assert.Equal(Dark.Warn, label.ForeColor);
        ThemeApplier.Apply(form, Light);
        Assert.Equal(Light.Warn, label.ForeColor);
    }

    [Fact]
    public void OnlyAnExplicitKnownColourBecomesARole()
    {
        using var form = new Form();
        // No ForeColor is set, so the label inherits and gets no role. Black maps to Ink, and
        // Purple is no known colour, so it stays unchanged.
        var inherited = new Label();
        var black = new Label { ForeColor = Color.Black };
        var other = new Label { ForeColor = Color.Purple };
        form.Controls.AddRange(new Control[] { inherited, black, other });

        ThemeApplier.Apply(form, Dark);
        Assert.Null(ThemeApplier.RoleOf(inherited));
        Assert.Equal(TextRole.Ink, ThemeApplier.RoleOf(black));
        Assert.Equal(Dark.Ink, black.ForeColor);
        Assert.Null(ThemeApplier.RoleOf(other));
        Assert.Equal(Color.Purple, other.ForeColor);
    }

    [Fact]
    public void ColourSetFromOutsideRederivesOrDropsTheRole()
    {
        using var form = new Form();
        var label = new Label { ForeColor = Color.DarkRed };
        form.Controls.Add(label);
        ThemeApplier.Apply(form, Dark);

        // Another palette's role colour is recognised and mapped to this one.
        label.ForeColor = Light.Ok;
        Assert.Equal(TextRole.Ok, ThemeApplier.RoleOf(label));
        Assert.Equal(Dark.Ok, label.ForeColor);

        // An unknown colour drops the role, so the next Apply leaves Purple alone.
        label.ForeColor = Color.Purple;
        Assert.Null(ThemeApplier.RoleOf(label));
        ThemeApplier.Apply(form, Light);
        Assert.Equal(Color.Purple, label.ForeColor);

        label.ForeColor = Color.DarkRed;
        // Color.Empty makes the label inherit again, which clears the role.
        label.ForeColor = Color.Empty;
        Assert.Null(ThemeApplier.RoleOf(label));
    }

    [Fact]
    public void StripItemKeepsItsStatusRoleWhilePlainTextTakesTheStrip()
    {
        using var form = new Form();
        var strip = new StatusStrip();
        var error = new ToolStripStatusLabel("Failed") { ForeColor = Color.Firebrick };
        // Black on a strip item becomes Dark.Muted, the strip's text colour, while Firebrick keeps
        // the Bad role across a palette swap.
        var plain = new ToolStripStatusLabel("Ready") { ForeColor = Color.Black };
        strip.Items.AddRange(new ToolStripItem[] { error, plain });
        form.Controls.Add(strip);

        ThemeApplier.Apply(form, Dark);
        Assert.Equal(Dark.Bad, error.ForeColor);
        Assert.Equal(Dark.Muted, plain.ForeColor);
        ThemeApplier.Apply(form, Light);
        Assert.Equal(Light.Bad, error.ForeColor);

        var later = new ToolStripStatusLabel("Late") { ForeColor = Color.DarkGreen };
        strip.Items.Add(later);
        // An item added to the strip after a Light Apply is mapped at once: DarkGreen gives
        // Light.Ok.
        Assert.Equal(Light.Ok, later.ForeColor);
    }

    [Fact]
    public void PrimaryButtonTakesTheSelectionFill()
    {
        using var form = new Form();
        var button = new Button();
        form.Controls.Add(button);
        ThemeApplier.Apply(form, Dark);

        // Marking the button primary after Apply repaints it at once with the selection fill, text
        // and border.
        ThemeApplier.MarkPrimary(button);
        Assert.Equal(Dark.Sel, button.BackColor);
        Assert.Equal(Dark.OnSel, button.ForeColor);
        Assert.Equal(Dark.Sel, button.FlatAppearance.BorderColor);
    }

    [Fact]
    public void DarkButtonIsDrawnByTheTheme()
    {
        using var form = new Form();
        var button = new HoverButton { AutoSize = true, Text = "" };
        form.Controls.Add(button);
        ThemeApplier.Apply(form, Dark);

        // Hover calls the protected OnMouseEnter, so the hot state is drawn without a real mouse.
        // Pixel (5,5) is inside the button and (0,0) is its border.
        button.Hover();
        Assert.Equal(Dark.SelBg.ToArgb(), Pixel(button, 5, 5));
        button.Enabled = false;
        Assert.Equal(Dark.Panel.ToArgb(), Pixel(button, 5, 5));
        Assert.Equal(Dark.Line.ToArgb(), Pixel(button, 0, 0));
    }

    /// <summary>
    /// Renders the control into an off-screen bitmap and returns one pixel as ARGB, so the
    /// comparison ignores Color's name and known-colour identity, which Color equality would
    /// otherwise include.
    /// </summary>
    private static int Pixel(Control c, int x, int y)
    {
        using var bitmap = new Bitmap(c.Width, c.Height);
        c.DrawToBitmap(bitmap, new Rectangle(0, 0, c.Width, c.Height));
        return bitmap.GetPixel(x, y).ToArgb();
    }

    /// <summary>
    /// Stores the palette it receives, to prove Apply calls IThemed.ApplyTheme.
    /// </summary>
    private sealed class ThemedControl : Control, IThemed
    {
        public ThemePalette? Palette;
        public void ApplyTheme(ThemePalette palette) => Palette = palette;
    }

    /// <summary>
    /// Exposes the protected mouse-enter handler to the test.
    /// </summary>
    private sealed class HoverButton : Button
    {
        public void Hover() => OnMouseEnter(EventArgs.Empty);
    }
}
