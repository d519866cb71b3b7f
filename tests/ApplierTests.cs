using System.Drawing;
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLMEVIO.Tools.WinFormsKit.Tests;

public class ApplierTests
{
    [Fact]
    public void ThemesAFormThenSwapsPalette()
    {
        using var form = new Form();
        var label = new Label { ForeColor = Color.DarkRed };
        var box = new TextBox { BorderStyle = BorderStyle.Fixed3D };
        var grid = new PropertyGrid();
        form.Controls.AddRange(new Control[] { label, new Button(), box, grid });

        ThemeApplier.Apply(form, ThemePalette.Dark);
        Assert.Equal(ThemePalette.Dark.Bg, form.BackColor);
        Assert.Equal(ThemePalette.Dark.Bad, label.ForeColor);
        Assert.Equal(BorderStyle.FixedSingle, box.BorderStyle);
        Assert.Equal(ThemePalette.Dark.Input, grid.ViewBackColor);

        ThemeApplier.Apply(form, ThemePalette.Light);
        Assert.Equal(ThemePalette.Light.Bg, form.BackColor);
        Assert.Equal(ThemePalette.Light.Bad, label.ForeColor);
    }
}
