namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>A control that owns more colours than <see cref="ThemeApplier"/> knows of and
/// repaints them itself.</summary>
public interface IThemed
{
    /// <summary>Recolours what the control owns to <paramref name="palette"/>.</summary>
    void ApplyTheme(ThemePalette palette);
}
