using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>
/// Walks a control tree and restyles each control to the active
/// <see cref="ThemePalette"/>. Call after the controls are on their final
/// parent (in practice at the end of InitializeComponent).
/// </summary>
public static class ThemeApplier
{
    /// <summary>
    /// Per-thread on purpose: Quiet sets it only around the theme's own writes on the calling
    /// thread, so a label's ForeColorChanged handler can tell a theme write from an authored one
    /// without any other thread's writes being mistaken for theme writes.
    /// </summary>
    [ThreadStatic]
    private static bool _applying;

    /// <summary>Controls styled so far, with the palette they were styled to.
    /// Remembering the palette also lets later controls (added after the root
    /// was styled) and every event handler repaint with the right (scoped)
    /// palette instead of falling back to the base theme.</summary>
    private static readonly ConditionalWeakTable<Control, ThemePalette> Applied = new();

    /// <summary>Controls whose text is a themed role rather than a literal
    /// colour; this is what lets them be repainted after a palette swap.</summary>
    private static readonly ConditionalWeakTable<Control, StrongBox<TextRole>> Roles = new();

    /// <summary>
    /// Kept apart from Roles because a ToolStripItem is not a Control.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStripItem, StrongBox<TextRole>> ItemRoles = new();

    /// <summary>Controls whose hosting events are already wired.</summary>
    private static readonly ConditionalWeakTable<Control, object> Hooked = new();

    /// <summary>Controls whose native handle hook is already installed.</summary>
    private static readonly ConditionalWeakTable<Control, object> HandleHooked = new();

    /// <summary>Controls that will not be restyled (e.g. an OS dialog).</summary>
    private static readonly ConditionalWeakTable<Control, object> Excluded = new();

    /// <summary>Buttons that are the theme's call to action.</summary>
    private static readonly ConditionalWeakTable<Button, object> Primary = new();

    // Buttons whose chrome the theme draws (dark mode, see PaintButton). The
    // state object lives next to its button rather than in short-lived event
    // handler closures, so hover and press outlive any one handler.
    private static readonly ConditionalWeakTable<Button, ButtonState> ButtonStates = new();

    private sealed class ButtonState
    {
        public bool Hover, Pressed;
    }

    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmUseImmersiveDarkModeOld = 19;
    private const uint SwpFrameChanged = 0x20, SwpNoMove = 0x2,
        SwpNoSize = 0x1, SwpNoZOrder = 0x4, SwpNoActivate = 0x10;

    // UI focus and accelerator cue state is internal, so read it through
    // reflection.
    private static readonly PropertyInfo? FocusCuesProp = typeof(Control).GetProperty(
        "ShowFocusCues", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly PropertyInfo? KeyboardCuesProp = typeof(Control).GetProperty(
        "ShowKeyboardCues", BindingFlags.Instance | BindingFlags.NonPublic);

    // Mono's ShouldSerializeForeColor compares the value with the default,
    // so an inherited colour reads as set; its own field tells.
    private static readonly FieldInfo? MonoForeColorField = typeof(Control).GetField(
        "foreground_color", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Applies the active theme to <paramref name="root"/> and all
    /// its descendants. Safe to call more than once (e.g. after adding rows).</summary>
    public static void Apply(Control root) => Apply(root, ThemeManager.Palette);

    /// <summary>
    /// Applies a specific palette to <paramref name="root"/>'s subtree. Used
    /// with <see cref="ScopedTheme.Of"/> when a form belongs to a different
    /// part of the app and should not follow the app theme.
    /// </summary>
    public static void Apply(Control root, ThemePalette palette)
    {
        // A PropertyGrid is styled, but its children are not walked: its
        // internal controls keep the colours the grid gives them.
        if (Excluded.TryGetValue(root, out _)) return;
        // The root is styled and recorded before its children, so a child's nearest-ancestor
        // palette lookup and the root's ControlAdded hook already find the root's palette.
        ApplyOne(root, palette);
        if (root is PropertyGrid) return;
        foreach (Control child in root.Controls) Apply(child, palette);
    }

    /// <summary>
    /// Styles a detached ContextMenuStrip or other ToolStrip that a walk of
    /// the form never reaches. <see cref="Apply"/> already reaches menus set
    /// as a control's ContextMenuStrip; this covers the rest. Safe to call
    /// more than once.
    /// </summary>
    public static void ApplyMenu(ToolStrip menu, ThemePalette? palette = null)
        => Apply(menu, palette ?? ThemeManager.Palette);

    /// <summary>
    /// Keeps <paramref name="control"/>'s colours exactly as designed during
    /// the next <see cref="Apply"/> over its ancestors, and leaves it
    /// unwalked. Use for hosts like the OS MonthCalendar that draw their own
    /// colours.
    /// </summary>
    public static void Exclude(Control control) => Excluded.AddOrUpdate(control, true);

    /// <summary>
    /// Declares that <paramref name="label"/> is a themed text role, so a
    /// later palette change repaints it. Role-less labels keep their literal
    /// colour across themes.
    /// </summary>
    public static void SetRole(Control label, TextRole role)
    {
        // The role is stored before the colour is written, and the write runs under Quiet so this
        // label's own handler does not derive the role again. With no styled ancestor yet, the
        // Light palette colour is used until an Apply repaints it.
        Roles.AddOrUpdate(label, new StrongBox<TextRole>(role));
        var p = ThemedPaletteOf(label) ?? ThemePalette.Light;
        Quiet(() => label.ForeColor = p.Of(role));
    }

    /// <summary>The text role a label declared or that was inferred from its
    /// palette colour, for computing another foreground against the same
    /// readable family instead of copying a possibly different-family colour.</summary>
    public static TextRole? RoleOf(Control control) =>
        Roles.TryGetValue(control, out var role) ? role.Value : null;

    /// <summary>Makes a button the theme's primary call to action: the selection
    /// fill with its matched readable foreground, with the border merged into
    /// the fill since a primary button has no frame.</summary>
    public static void MarkPrimary(Button button)
    {
        Primary.AddOrUpdate(button, true);
        // Restyles at once only when the button was already styled; otherwise the next Apply picks
        // up the mark.
        if (Applied.TryGetValue(button, out var p)) ApplyOne(button, p);
    }

    /// <summary>
    /// Compared by ToArgb because Color equality also compares names, and a named colour would not
    /// match the same ARGB literal. GrayText and ControlText are read at call time, so they follow
    /// the system colour settings. Returns null for any colour not listed.
    /// </summary>
    public static TextRole? RoleForLegacyColor(Color c)
    {
        // Literal colours from older designer code, mapped to their role.
        int a = c.ToArgb();
        if (a == Color.DarkRed.ToArgb()
            || a == Color.Firebrick.ToArgb()
            || a == Color.FromArgb(200, 30, 30).ToArgb()) return TextRole.Bad;
        if (a == Color.DarkGreen.ToArgb() || a == Color.ForestGreen.ToArgb()) return TextRole.Ok;
        if (a == Color.FromArgb(156, 87, 0).ToArgb()
            || a == Color.FromArgb(110, 55, 0).ToArgb()
            || a == Color.DarkGoldenrod.ToArgb()
            || a == Color.DarkOrange.ToArgb()) return TextRole.Warn;
        if (a == SystemColors.GrayText.ToArgb()) return TextRole.Muted;
        if (a == Color.Black.ToArgb()
            || a == SystemColors.ControlText.ToArgb()
            || a == Color.FromArgb(40, 40, 40).ToArgb()) return TextRole.Ink;
        return null;
    }

    /// <summary>
    /// The first match wins, in the order legacy literals, active palette, Light, Dark. Within one
    /// palette it follows Bad, Ok, Warn, Muted, Ink, so a colour shared by two roles resolves to
    /// the earlier role.
    /// </summary>
    private static TextRole? RoleFor(Color c, ThemePalette p)
    {
        if (RoleForLegacyColor(c) is { } old) return old;
        // The active palette first, then the reference palettes, so controls
        // still carrying the other theme's literal colours are recognised.
        foreach (var palette in new[] { p, ThemePalette.Light, ThemePalette.Dark })
            foreach (var r in new[] { TextRole.Bad, TextRole.Ok, TextRole.Warn, TextRole.Muted, TextRole.Ink })
                if (palette.Of(r).ToArgb() == c.ToArgb()) return r;
        return null;
    }

    private static bool IsExcluded(Control c)
    {
        for (var cur = c; cur is not null; cur = cur.Parent)
            if (Excluded.TryGetValue(cur, out _)) return true;
        return false;
    }

    /// <summary>The palette a control is styled with: its nearest styled
    /// ancestor's (so a control added after its scoped root was styled, and
    /// later event-driven repaints, stay on that palette), else the active
    /// app theme.</summary>
    private static ThemePalette PaletteOf(Control c) => ThemedPaletteOf(c) ?? ThemeManager.Palette;

    /// <summary>Nearest styled ancestor's palette, null when none is known yet.</summary>
    private static ThemePalette? ThemedPaletteOf(Control c)
    {
        for (var cur = c; cur is not null; cur = cur.Parent)
            if (Applied.TryGetValue(cur, out var p)) return p;
        return null;
    }

    /// <summary>Runs a colour write the label ForeColorChanged handlers must
    /// not treat as an authored change.</summary>
    private static void Quiet(Action change)
    {
        // The previous value is restored rather than cleared, so a Quiet nested in another Quiet
        // leaves the outer write still marked as the theme's. The finally resets the flag even
        // when the write throws.
        var previous = _applying;
        _applying = true;
        try { change(); } finally { _applying = previous; }
    }

    private static void ApplyOne(Control c, ThemePalette p)
    {
        // The palette is recorded before anything is coloured, so handlers fired by the writes
        // below, the ContextMenuStrip walk and the children's later PaletteOf lookups all see this
        // palette rather than the app theme.
        Applied.AddOrUpdate(c, p);
        Hook(c);
        Quiet(() => Colour(c, p));
        // A control that understands themes repaints every colour it owns.
        if (c is IThemed themed) themed.ApplyTheme(p);
        // A control's ContextMenuStrip is not its child, so walking the tree
        // never reaches it.
        if (c.ContextMenuStrip is { } menu && !ReferenceEquals(menu, c)) Apply(menu, p);
        // Native parts (scrollbars, title bar) follow the palette's mode.
        NativeParts(c);
    }

    /// <summary>
    /// A Form or TabPage that also implements IThemed takes its own branch here, and ApplyOne still
    /// calls its ApplyTheme afterwards.
    /// </summary>
    private static void Colour(Control c, ThemePalette p)
    {
        // Derived types match before their bases.
        switch (c)
        {
            case Form f:
                f.BackColor = p.Bg;
                f.ForeColor = p.Ink;
                break;
            case TabPage tp:
                // With the visual-style back colour on, the tab page ignores BackColor.
                tp.UseVisualStyleBackColor = false;
                tp.BackColor = p.Bg;
                tp.ForeColor = p.Ink;
                break;
            // A themed control recolours what it owns in ApplyTheme; only
            // its foreground is set here.
            case IThemed:
                c.ForeColor = p.Ink;
                break;
            // Separator bar between the panels.
            case SplitContainer sc:
                // The container's own BackColor is what shows in the splitter gap between the
                // panels.
                sc.BackColor = p.Line;
                sc.Panel1.BackColor = p.Bg;
                sc.Panel2.BackColor = p.Bg;
                sc.ForeColor = p.Ink;
                break;
            case DataGridView g:
                Grid(g, p);
                break;
            case PropertyGrid pg:
                pg.BackColor = p.Bg;
                pg.ForeColor = p.Ink;
                pg.ViewBackColor = p.Input;
                pg.ViewForeColor = p.Ink;
                pg.LineColor = p.Line;
                pg.HelpBackColor = p.Panel;
                pg.HelpForeColor = p.Ink;
                pg.CategoryForeColor = p.Muted;
                pg.CommandsBackColor = p.Panel;
                pg.CommandsForeColor = p.Ink;
                // .NET Framework 4.7.1 added these; a runtime without them
                // (Mono) fails on entering the method that names them.
                try { GridFrame(pg, p); }
                catch (MissingMethodException) { }
                break;
            case TextBoxBase tb:
                tb.BackColor = p.Input;
                tb.ForeColor = p.Ink;
                // A sunken 3D edge is not a theme colour; use a flat border.
                if (tb is TextBox { BorderStyle: BorderStyle.Fixed3D } ftb)
                    ftb.BorderStyle = BorderStyle.FixedSingle;
                break;
            case ComboBox cb:
                cb.BackColor = p.Input;
                cb.ForeColor = p.Ink;
                // Flat, so the combo box draws with the palette colours.
                cb.FlatStyle = FlatStyle.Flat;
                break;
            case ListBox or ListView or TreeView or UpDownBase:
                c.BackColor = p.Input;
                c.ForeColor = p.Ink;
                if (c is TreeView tree) tree.LineColor = p.Line;
                break;
            case Button b:
                var primary = Primary.TryGetValue(b, out _);
                // Fixed-size buttons go flat so their palette fill and
                // FlatAppearance colours show; an auto-sized plain button
                // in light mode keeps the visual-style background.
                if (!b.AutoSize) b.FlatStyle = FlatStyle.Flat;
                // Only an auto-sized, non-primary button in light mode keeps the visual-style
                // background. In every other case BackColor shows.
                b.UseVisualStyleBackColor = b.AutoSize && !primary && p.Mode == ThemeMode.Light;
                c.BackColor = primary ? p.Sel : p.Panel;
                c.ForeColor = primary ? p.OnSel : p.Ink;
                // A primary button's border matches its fill, so no frame is visible.
                b.FlatAppearance.BorderColor = primary ? p.Sel : p.Line;
                // Hover and press on a primary button are two mixes of ink and selection, at 0.15
                // and 0.30, so the two states stay distinct.
                b.FlatAppearance.MouseOverBackColor = primary ? ThemePalette.Mix(p.Ink, p.Sel, 0.15f) : p.SelBg;
                b.FlatAppearance.MouseDownBackColor = primary ? ThemePalette.Mix(p.Ink, p.Sel, 0.30f) : p.SelBg;
                break;
            case CheckBox or RadioButton:
                // The cast holds because both CheckBox and RadioButton derive from ButtonBase.
                var cbb = (ButtonBase)c;
                cbb.ForeColor = p.Ink;
                // Same flat pinning as the buttons above.
                if (!cbb.AutoSize) cbb.FlatStyle = FlatStyle.Flat;
                cbb.FlatAppearance.BorderColor = p.Muted;
                cbb.FlatAppearance.CheckedBackColor = p.SelBg;
                break;
            case LinkLabel ll:
                // A LinkLabel gets the Label rule first, then its link colours.
                LabelColour(ll, p);
                ll.LinkColor = p.Link;
                ll.ActiveLinkColor = p.LinkActive;
                ll.VisitedLinkColor = p.LinkVisited;
                ll.DisabledLinkColor = p.Muted;
                break;
            case Label l:
                LabelColour(l, p);
                break;
            case ToolStrip ts:
                Strip(ts, p);
                break;
            // The group box frame is drawn by Windows; only its caption is ours.
            case GroupBox gb:
                gb.ForeColor = p.Ink;
                break;
            case ProgressBar pb:
                pb.BackColor = p.Panel;
                pb.ForeColor = p.Sel;
                break;
            default:
                // Repaint other scroll containers and layout panels to canvas.
                if (c is ScrollableControl) { c.BackColor = p.Bg; c.ForeColor = p.Ink; }
                break;
        }
    }

    private static void LabelColour(Label l, ThemePalette p)
    {
        // Role tag (any label we declared) wins; otherwise map the current
        // foreground back to a role and tag it.
        if (Roles.TryGetValue(l, out var role))
        {
            l.ForeColor = p.Of(role.Value);
            return;
        }

        // Only an explicit foreground becomes a text role; one merely
        // inherited from the parent stays untagged.
        if (RoleFor(l.ForeColor, p) is { } r
            && IsExplicitForeColor(l))
        {
            Roles.AddOrUpdate(l, new StrongBox<TextRole>(r));
            l.ForeColor = p.Of(r);
        }
    }

    // False when the control's foreground equals its parent's and is not
    // set on the control itself, i.e. it is only inherited.
    private static bool IsExplicitForeColor(Control c)
    {
        // A foreground that differs from the parent's, or a control without a parent, counts as
        // explicit. Only an exact match with the parent needs the serialization check.
        if (c.Parent is not null && c.ForeColor.ToArgb() == c.Parent.ForeColor.ToArgb())
        {
            return ShouldSerializeForeColor(c);
        }
        return true;
    }

    // Whether ForeColor is set on the control itself rather than ambient.
    private static bool ShouldSerializeForeColor(Control c)
    {
        // Color.Empty in the field means nothing was set on the control itself. When the field is
        // missing or holds no Color, the designer's ShouldSerializeValue decides, and a missing
        // ForeColor property counts as inherited.
        if (MonoForeColorField?.GetValue(c) is Color own) return !own.IsEmpty;
        var p = TypeDescriptor.GetProperties(c)[nameof(Control.ForeColor)];
        return p?.ShouldSerializeValue(c) ?? false;
    }

    private static void Strip(ToolStrip ts, ThemePalette p)
    {
        ts.BackColor = p.Panel;
        // Status strips fall back to muted text and other strips to ink. Items without a status
        // role take this same colour.
        var fallback = ts is StatusStrip ? p.Muted : p.Ink;
        ts.ForeColor = fallback;
        // The renderer, not a flat fill, draws rollover and press.
        ts.Renderer = new ThemeColorTable(p).Renderer();
        foreach (ToolStripItem item in ts.Items) Item(item, p, fallback);
    }

    /// <summary>
    /// Only status roles (bad, ok, warn) are tagged, so they survive a palette swap. Ink and muted
    /// items always take the strip's fallback colour.
    /// </summary>
    private static void Item(ToolStripItem item, ThemePalette p, Color fallback)
    {
        // Status colours (bad, ok, warn) become roles; plain ink and muted
        // text takes the strip's fallback colour.
        if (ItemRoles.TryGetValue(item, out var role)) item.ForeColor = p.Of(role.Value);
        else if (RoleFor(item.ForeColor, p) is { } near and not (TextRole.Ink or TextRole.Muted))
        {
            ItemRoles.AddOrUpdate(item, new StrongBox<TextRole>(near));
            item.ForeColor = p.Of(near);
        }
        else
            item.ForeColor = fallback;
        item.BackColor = p.Panel;
        // Submenus get the same renderer and backing as their strip.
        if (item is ToolStripDropDownItem { HasDropDownItems: true } sub)
        {
            sub.DropDown.BackColor = p.Panel;
            sub.DropDown.ForeColor = p.Ink;
            sub.DropDown.Renderer = new ThemeColorTable(p).Renderer();
            // Drop-down children always fall back to ink, even under a StatusStrip whose own items
            // fall back to muted.
            foreach (ToolStripItem child in sub.DropDownItems) Item(child, p, p.Ink);
        }
    }

    /// <summary>
    /// Every property that a runtime may lack is named only here. Naming one of them inside Colour
    /// would make all of Colour fail on such a runtime, not just this call.
    /// </summary>
    private static void GridFrame(PropertyGrid pg, ThemePalette p)
    {
        pg.ViewBorderColor = p.Line;
        pg.HelpBorderColor = p.Line;
        pg.CategorySplitterColor = p.Line;
        pg.CommandsBorderColor = p.Line;
        pg.SelectedItemWithFocusBackColor = p.SelBg;
        pg.SelectedItemWithFocusForeColor = p.Ink;
        pg.DisabledItemForeColor = p.Muted;
    }

    private static void Grid(DataGridView g, ThemePalette p)
    {
        // Without this the header cell styles below are ignored and the OS header style is drawn.
        g.EnableHeadersVisualStyles = false;
        g.BackgroundColor = p.Bg;
        g.GridColor = p.Line;
        g.BorderStyle = BorderStyle.None;
        g.DefaultCellStyle.BackColor = p.Panel;
        g.DefaultCellStyle.ForeColor = p.Ink;
        g.DefaultCellStyle.SelectionBackColor = p.SelBg;
        g.DefaultCellStyle.SelectionForeColor = p.Ink;
        g.ColumnHeadersDefaultCellStyle.BackColor = p.Panel;
        g.ColumnHeadersDefaultCellStyle.ForeColor = p.Muted;
        // Header selection colours equal the normal ones, so selecting cells does not highlight
        // the column headers.
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = p.Panel;
        g.ColumnHeadersDefaultCellStyle.SelectionForeColor = p.Muted;
        // Row-header cells include the grid's top-left corner cell.
        g.RowHeadersDefaultCellStyle.BackColor = p.Panel;
        g.RowHeadersDefaultCellStyle.ForeColor = p.Muted;
        g.RowHeadersDefaultCellStyle.SelectionBackColor = p.SelBg;
        g.RowHeadersDefaultCellStyle.SelectionForeColor = p.Ink;
        // Every colour of the alternating style is set, so nothing literal
        // is inherited from the base cell style.
        g.AlternatingRowsDefaultCellStyle.BackColor = ThemePalette.Mix(p.Bg, p.Panel, 0.45f);
        g.AlternatingRowsDefaultCellStyle.ForeColor = p.Ink;
        g.AlternatingRowsDefaultCellStyle.SelectionBackColor = p.SelBg;
        g.AlternatingRowsDefaultCellStyle.SelectionForeColor = p.Ink;
    }

    /// <summary>Listen for controls added later and repaint the host when its
    /// colours change.</summary>
    private static void Hook(Control c)
    {
        // Apply may run many times over the same tree; this guard keeps every handler below
        // attached once, so events don't fire them repeatedly.
        if (Hooked.TryGetValue(c, out _)) return;
        Hooked.Add(c, true);

        c.ControlAdded += (_, e) =>
        {
            // A child added later takes the palette recorded on its parent, so a scoped palette
            // carries over to it. Nothing is applied while the parent is excluded or has not been
            // styled yet.
            if (e.Control is { } child && !IsExcluded(c)
                && Applied.TryGetValue(c, out var p)) Apply(child, p);
        };

        // A label whose ForeColor is set from outside the theme gets its role
        // re-derived from the new colour, so a later palette swap repaints it
        // correctly. The `_applying` guard skips the theme's own writes.
        if (c is Label lbl)
        {
            lbl.ForeColorChanged += (_, _) =>
            {
                if (_applying || IsExcluded(lbl)) return;
                // A foreground that is no longer set on the label itself
                // carries no role.
                if (!ShouldSerializeForeColor(lbl))
                {
                    // An inherited foreground follows the parent, so it must not keep a role that
                    // would pin it to a fixed colour on the next palette swap.
                    Roles.Remove(lbl);
                    return;
                }
                var p = PaletteOf(lbl);
                if (RoleFor(lbl.ForeColor, p) is { } role)
                {
                    Roles.AddOrUpdate(lbl, new StrongBox<TextRole>(role));
                    // Writes the palette's colour for the derived role, so an authored
                    // Color.DarkRed is shown as the palette's Bad colour. The Quiet keeps this
                    // write from re-entering the handler.
                    Quiet(() => lbl.ForeColor = p.Of(role));
                }
                else
                {
                    // An authored colour the palette doesn't know: drop any
                    // role so a later palette change keeps the colour the
                    // author chose.
                    Roles.Remove(lbl);
                }
            };
        }

        // Items added after the strip was themed get styled as they land.
        if (c is ToolStrip ts)
        {
            ts.ItemAdded += (_, e) =>
            {
                if (e.Item is null || !Applied.TryGetValue(ts, out var p)) return;
                Item(e.Item, p, ts is StatusStrip ? p.Muted : p.Ink);
            };
        }
        if (c is Button b) HookButton(b);
    }

    // Hover and press repaint the whole button, because FlatAppearance alone
    // can't reach a custom-drawn button (PaintButton).
    private static void HookButton(Button b)
    {
        // One state object per button, created on first use. Hook's guard makes sure this method
        // runs once per button.
        var state = ButtonStates.GetValue(b, _ => new ButtonState());
        b.MouseEnter += (_, _) => { state.Hover = true; b.Invalidate(); };
        // Leaving also clears the press, so a press released outside the button never leaves it
        // drawn pressed.
        b.MouseLeave += (_, _) => { state.Hover = state.Pressed = false; b.Invalidate(); };
        b.MouseDown += (_, e) =>
        {
            // Only the left button shows the pressed look.
            if (e.Button != MouseButtons.Left) return;
            state.Pressed = true;
            b.Invalidate();
        };
        b.MouseUp += (_, _) => { state.Pressed = false; b.Invalidate(); };
        b.EnabledChanged += (_, _) => b.Invalidate();
        // The handler draws over what the button has painted itself. PaintsButton is checked on
        // every paint, so the choice follows the current style and Enabled state.
        b.Paint += (_, e) => PaintButton(b, state, e.Graphics);
    }

    // Only dark-themed buttons are custom drawn: those not in flat style,
    // and disabled ones. Read per paint, since the flags can change after
    // the handlers are registered.
    private static bool PaintsButton(Button b)
    {
        // A button is left to WinForms when it is unstyled, styled in light mode or inside an
        // excluded control.
        if (!Applied.TryGetValue(b, out var p) || p.Mode != ThemeMode.Dark || IsExcluded(b)) return false;
        // Chrome the button brings itself is never ours to paint.
        if (b.Image is not null || b.BackgroundImage is not null
            || b.FlatStyle == FlatStyle.System) return false;
        // Enabled flat buttons already draw in palette colours through FlatAppearance. Auto-sized
        // non-flat buttons and disabled buttons in dark mode are drawn here instead.
        return b.FlatStyle != FlatStyle.Flat || !b.Enabled;
    }

    // Draws fill, border, text and focus ring in palette colours.
    private static void PaintButton(Button b, ButtonState s, Graphics g)
    {
        if (!PaintsButton(b)) return;
        var p = PaletteOf(b);
        // A disabled primary button loses the primary look and is drawn like any disabled button.
        var primary = Primary.TryGetValue(b, out _) && b.Enabled;
        var fill = !b.Enabled ? p.Panel
            : s.Pressed ? b.FlatAppearance.MouseDownBackColor
            : s.Hover ? b.FlatAppearance.MouseOverBackColor
            : primary ? p.Sel : p.Panel;
        var text = !b.Enabled ? p.Muted : primary ? p.OnSel : p.Ink;
        // Primary, focused and accept buttons get the selection-coloured frame.
        var border = !b.Enabled ? p.Line
            : primary || b.Focused || b.FindForm()?.AcceptButton == b ? p.Sel
            : p.Line;

        var bounds = b.ClientRectangle;
        using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, bounds);
        // A one-pixel pen covers one pixel past the width and height, so both are reduced by one
        // to keep the frame inside the client area.
        using (var pen = new Pen(border)) g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);

        // Text is inset 3 px horizontally and 2 px vertically beyond Padding. A 75×23 button with
        // no padding gets an inner box from (3,2) to (72,21), which is 69×19.
        var inner = Rectangle.FromLTRB(
            bounds.Left + b.Padding.Left + 3, bounds.Top + b.Padding.Top + 2,
            bounds.Right - b.Padding.Right - 3, bounds.Bottom - b.Padding.Bottom - 2);
        // Mnemonics follow UseMnemonic and the live keyboard cue state;
        // right-to-left text is mirrored.
        var flags = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis
            | AlignFlags(b.TextAlign);
        if (!b.UseMnemonic) flags |= TextFormatFlags.NoPrefix;
        else if (!ShowKeyboardCues(b)) flags |= TextFormatFlags.HidePrefix;
        if (b.RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
        // The fill is passed as the text background so the text is drawn against the colour
        // beneath it.
        TextRenderer.DrawText(g, b.Text, b.Font, inner, text, fill, flags);
        if (b.Enabled && b.Focused && ShowFocusCues(b))
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(bounds, -3, -3), text, fill);
    }

    // Maps a ContentAlignment to its horizontal and vertical text flags.
    private static TextFormatFlags AlignFlags(ContentAlignment a)
    {
        var horizontal = a switch
        {
            ContentAlignment.TopLeft or ContentAlignment.MiddleLeft or ContentAlignment.BottomLeft =>
                TextFormatFlags.Left,
            ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight =>
                TextFormatFlags.Right,
            _ => TextFormatFlags.HorizontalCenter
        };
        return horizontal | a switch
        {
            ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight =>
                TextFormatFlags.Top,
            ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight =>
                TextFormatFlags.Bottom,
            _ => TextFormatFlags.VerticalCenter
        };
    }

    // Cues are shown unless the internal property reads false.
    private static bool ShowFocusCues(Control c)
        => !(FocusCuesProp?.GetValue(c) is bool b && !b);

    private static bool ShowKeyboardCues(Control c)
        => !(KeyboardCuesProp?.GetValue(c) is bool b && !b);

    /// <summary>
    /// Colours the native window parts (scrollbars, title bar) of handle-backed
    /// controls to the palette's mode, now if the handle exists and again
    /// whenever a handle is created.
    /// </summary>
    private static void NativeParts(Control c)
    {
        // A Form is a ScrollableControl, so it passes this test and reaches the title-bar branch
        // of PaintNative.
        if (c is not (ScrollableControl or TextBoxBase or ComboBox or ListBox
            or ListView or TreeView or DataGridView or TabControl or ProgressBar)) return;
        // ToolStrips are left to their renderer.
        if (c is ToolStrip) return;
        // A handle that exists is styled now. The HandleCreated hook covers a handle created or
        // recreated later, which starts without the native theme.
        if (c.IsHandleCreated) PaintNative(c);
        if (!HandleHooked.TryGetValue(c, out _))
        {
            HandleHooked.Add(c, true);
            c.HandleCreated += (_, _) => PaintNative(c);
        }
    }

    private static void PaintNative(Control c)
    {
        // A failed restyle must never break the UI. Only the faults a broken
        // visual-style or DWM install raises are caught.
        try
        {
                // The palette is read when the handle is styled, not when the hook was added, so a
                // recreated handle gets the current palette's mode.
                var dark = PaletteOf(c).Mode == ThemeMode.Dark;
                if (c is Form form)
                {
                    // The title bar follows the DWM dark-mode attribute; a
                    // visible form needs SWP_FRAMECHANGED to redraw it.
                    // Attribute 19 is the fallback for older Windows 10 builds.
                    int on = dark ? 1 : 0;
                    // A nonzero result is a failed HRESULT, which triggers the retry with the
                    // older attribute.
                    if (DwmSetWindowAttribute(form.Handle, DwmUseImmersiveDarkMode, ref on,
                            sizeof(int)) != 0)
                    {
                        DwmSetWindowAttribute(form.Handle, DwmUseImmersiveDarkModeOld, ref on, sizeof(int));
                    }
                    // A hidden form needs no frame refresh, because its frame is drawn with the
                    // attribute once it is shown.
                    if (form.Visible)
                    {
                        SetWindowPos(form.Handle, IntPtr.Zero, 0, 0, 0, 0,
                            SwpFrameChanged | SwpNoMove | SwpNoSize | SwpNoZOrder | SwpNoActivate);
                    }
                }
                else if (c is ProgressBar)
                {
                    // In dark mode the bar's visual style is switched off so
                    // its BackColor and ForeColor are used; light mode
                    // restores the default theme.
                    SetWindowTheme(c.Handle, dark ? "" : null, dark ? "" : null);
                }
                else
                {
                    SetWindowTheme(c.Handle, dark ? "DarkMode_Explorer" : "Explorer", null);
                }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or InvalidOperationException or Win32Exception)
        {
            // Deliberately swallowed: the native restyle is cosmetic, and the
            // control keeps the colours already applied.
        }
    }

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string? subAppName, string? subIdList);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y,
        int cx, int cy, uint flags);
}
