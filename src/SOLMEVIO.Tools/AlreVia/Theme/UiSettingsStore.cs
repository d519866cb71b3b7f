using System.IO;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>
/// Persists the user's <see cref="ThemeChoice"/> as its name in a small text file.
/// </summary>
public static class UiSettingsStore
{
    /// <summary>The saved choice; <paramref name="fallback"/> when the file is missing, unreadable
    /// or holds no known choice.</summary>
    public static ThemeChoice Load(string path, ThemeChoice fallback)
    {
        try
        {
            var text = File.ReadAllText(path).Trim();
            return Enum.TryParse(text, out ThemeChoice choice) && Enum.IsDefined(typeof(ThemeChoice), text)
                ? choice
                : fallback;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return fallback;
        }
    }

    /// <summary>Writes <paramref name="choice"/>, creating the file's folder when it is missing.</summary>
    public static void Save(string path, ThemeChoice choice)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, choice.ToString());
    }
}
