namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>A resolved UI mode: the one a palette is drawn in.</summary>
public enum ThemeMode
{
    Light,
    Dark,
}
