using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit.Example;

/// <summary>One window in the saved theme; its button switches the theme and saves the choice.</summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The saved choice is loaded BEFORE any form is built.
        ThemeManager.Initialize(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "WinFormsKit", "theme.txt"));

        var form = new Form { Text = "WinFormsKit example", ClientSize = new Size(320, 120) };
        var status = new Label { Text = "Connection lost", ForeColor = Color.DarkRed, Location = new Point(12, 12), AutoSize = true };
        var name = new TextBox { Location = new Point(12, 40), Width = 296 };
        var toggle = new Button { Text = "Switch theme", Location = new Point(12, 76), Size = new Size(120, 30) };
        ThemeApplier.MarkPrimary(toggle);
        toggle.Click += (_, _) => ThemeManager.Toggle();
        form.Controls.AddRange(new Control[] { status, name, toggle });

        ThemeManager.FollowSystem();
        ThemeManager.Attach(form);
        Application.Run(form);
    }
}
