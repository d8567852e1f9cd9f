namespace DralaLin.Presentation;

/// <summary>
/// How a safe space is marked: not at all, by its outline, or filled.
/// </summary>
public enum SafeSpaceLook
{
    /// <summary>
    /// Off is 0, so a default value marks no safe space.
    /// </summary>
    Off = 0,
    Outline = 1,
    Fill = 2,
}
