/*
 * Tests ThemeManager: saving and reloading the choice, resolving System through a swappable
 * reader, recolouring attached forms, moving cross-thread changes onto the form's thread, raising
 * Changed, reading the Windows registry and applying an accent. Every test starts and ends with
 * Reset, and settings go to a fresh temp folder that Dispose deletes.
 */
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SOLMEVIO.Tools.WinFormsKit.Tests;

public sealed class ManagerTests : IDisposable
{
    /// <summary>
    /// A random folder for each test instance. Its "ui" subfolder does not exist at first, so
    /// saving must create it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private string SettingsPath => Path.Combine(_folder, "ui", "theme.txt");

    public ManagerTests() => ThemeManager.Reset();

    public void Dispose()
    {
        ThemeManager.Reset();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void ChoiceSurvivesARestart()
    {
        // No file exists yet, so Initialize returns the Light fallback. The Set that follows saves
        // by default.
        Assert.Equal(ThemeChoice.Light, ThemeManager.Initialize(SettingsPath, ThemeChoice.Light));
        ThemeManager.Set(ThemeChoice.Dark);

        // Reset followed by Initialize stands in for an application restart that reads the saved
        // Dark.
        ThemeManager.Reset();
        Assert.Equal(ThemeChoice.Dark, ThemeManager.Initialize(SettingsPath, ThemeChoice.Light));
        Assert.Equal(ThemeMode.Dark, ThemeManager.Mode);
    }

    [Fact]
    public void UnsavedOrUnknownChoiceGivesTheFallback()
    {
        ThemeManager.Initialize(SettingsPath, ThemeChoice.Light);
        ThemeManager.Set(ThemeChoice.Dark, save: false);
        Assert.False(File.Exists(SettingsPath));

        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // "Purple" is no name, and "" fails to parse. "2" parses as a number but is no defined
        // name, so UiSettingsStore.Load rejects all three and returns the fallback.
        foreach (var text in new[] { "Purple", "2", "" })
        {
            File.WriteAllText(SettingsPath, text);
            Assert.Equal(ThemeChoice.Light, ThemeManager.Initialize(SettingsPath, ThemeChoice.Light));
        }
    }

    [Fact]
    public void AttachedFormFollowsSetAndToggleUntilDisposed()
    {
        // A stubbed reader makes System resolve to Dark without depending on the OS.
        ThemeManager.SystemModeReader = () => ThemeMode.Dark;
        ThemeManager.RefreshSystem();
        using var form = new Form();
        ThemeManager.Attach(form);
        Assert.Equal(ThemePalette.Dark.Bg, form.BackColor);

        // From System, Toggle lands on the opposite of what is on screen.
        ThemeManager.Toggle(save: false);
        Assert.Equal(ThemeChoice.Light, ThemeManager.Choice);
        Assert.Equal(ThemePalette.Light.Bg, form.BackColor);
        ThemeManager.Set(ThemeChoice.Dark, save: false);
        Assert.Equal(ThemePalette.Dark.Bg, form.BackColor);

        // Once the form is disposed it is no longer recoloured, so its colour stays Dark.
        form.Dispose();
        ThemeManager.Set(ThemeChoice.Light, save: false);
        Assert.Equal(ThemePalette.Dark.Bg, form.BackColor);
    }

    [Fact]
    public void ChangeFromAnotherThreadIsMarshalledToTheForm()
    {
        ThemeManager.Set(ThemeChoice.Light, save: false);
        using var form = new Form();
        // The handle is created on the test thread. The Set on a pool thread therefore leaves the
        // form unchanged until DoEvents pumps the queued update.
        _ = form.Handle;
        ThemeManager.Attach(form);

        Task.Run(() => ThemeManager.Set(ThemeChoice.Dark, save: false)).Wait();
        Assert.Equal(ThemePalette.Light.Bg, form.BackColor);
        Application.DoEvents();
        Assert.Equal(ThemePalette.Dark.Bg, form.BackColor);
    }

    [Fact]
    public void NoChangedWhenThePaletteStaysTheSame()
    {
        ThemeManager.SystemModeReader = () => ThemeMode.Light;
        // System resolves to Light here, so setting Light keeps the same palette and raises no
        // Changed. Switching to Dark raises exactly one.
        ThemeManager.Set(ThemeChoice.System, save: false);
        var changes = 0;
        ThemeManager.Changed += (_, _) => changes++;

        ThemeManager.Set(ThemeChoice.Light, save: false);
        Assert.Equal(0, changes);
        ThemeManager.Set(ThemeChoice.Dark, save: false);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void SystemChoiceFollowsTheReaderOnlyUnderSystem()
    {
        // The lambda captures os, so RefreshSystem re-reads the changed value. Under an explicit
        // Dark choice, the refresh has no effect.
        var os = ThemeMode.Dark;
        ThemeManager.SystemModeReader = () => os;
        ThemeManager.Set(ThemeChoice.System, save: false);
        Assert.Equal(ThemeMode.Dark, ThemeManager.Mode);

        os = ThemeMode.Light;
        ThemeManager.RefreshSystem();
        Assert.Equal(ThemeMode.Light, ThemeManager.Mode);

        ThemeManager.Set(ThemeChoice.Dark, save: false);
        ThemeManager.RefreshSystem();
        Assert.Equal(ThemeMode.Dark, ThemeManager.Mode);
    }

    [Fact]
    public void WindowsAppModeIsReadFromTheRegistry()
    {
        const string personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        // Writes the real current-user value and puts the original back in finally: 0 reads as
        // Dark, 1 as Light, and a missing value as Light.
        using var key = Registry.CurrentUser.CreateSubKey(personalize);
        var before = key.GetValue("AppsUseLightTheme");
        try
        {
            key.SetValue("AppsUseLightTheme", 0, RegistryValueKind.DWord);
            Assert.Equal(ThemeMode.Dark, ThemeManager.ReadWindowsAppMode());
            key.SetValue("AppsUseLightTheme", 1, RegistryValueKind.DWord);
            Assert.Equal(ThemeMode.Light, ThemeManager.ReadWindowsAppMode());
            key.DeleteValue("AppsUseLightTheme");
            Assert.Equal(ThemeMode.Light, ThemeManager.ReadWindowsAppMode());
        }
        finally
        {
            if (before is not null) key.SetValue("AppsUseLightTheme", before, RegistryValueKind.DWord);
            else key.DeleteValue("AppsUseLightTheme", false);
        }
    }

    [Fact]
    public void AccentRestylesAttachedFormsAndNullGoesBackToMono()
    {
        ThemeManager.Set(ThemeChoice.Light, save: false);
        using var form = new Form();
        var link = new LinkLabel();
        form.Controls.Add(link);
        ThemeManager.Attach(form);

        ThemeManager.SetAccent(Color.DarkOrange);
        // The accented palette equals WithAccent by value, and the link colour follows it. A null
        // accent returns the very Light instance.
        Assert.Equal(ThemePalette.Light.WithAccent(Color.DarkOrange), ThemeManager.Palette);
        Assert.Equal(ThemeManager.Palette.Link, link.LinkColor);

        ThemeManager.SetAccent(null);
        Assert.Same(ThemePalette.Light, ThemeManager.Palette);
        Assert.Equal(ThemePalette.Light.Link, link.LinkColor);
    }
}
