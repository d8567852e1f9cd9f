namespace DralaLin.Presentation;

/// <summary>
/// How heavily the frame is drawn. A graphics choice, not a simulation one.
/// </summary>
public enum DrawingLevel
{
    /// <summary>
    /// Full is 0, so a default value draws the heaviest frame.
    /// </summary>
    Full = 0,
    Light = 1,
    Lightest = 2,
}
