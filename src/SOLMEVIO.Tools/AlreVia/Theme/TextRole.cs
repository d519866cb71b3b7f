namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>What a piece of text means, so each palette can give it its own colour.</summary>
public enum TextRole
{
    Ink,
    Muted,
    Ok,
    Warn,
    Bad,
    Link,
}
