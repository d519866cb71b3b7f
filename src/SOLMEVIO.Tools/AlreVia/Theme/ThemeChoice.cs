namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>The user's theme choice; <see cref="System"/> follows the OS.</summary>
public enum ThemeChoice
{
    System,
    Light,
    Dark,
}
