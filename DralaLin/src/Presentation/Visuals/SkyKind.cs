namespace DralaLin.Presentation.Visuals;

/// <summary>The weather over an arena. A choice of sky, not of the fight.</summary>
public enum SkyKind
{
    /// <summary>
    /// Day is 0, so a default value gives a day sky.
    /// </summary>
    Day = 0,
    Dusk = 1,
    Storm = 2,
}
