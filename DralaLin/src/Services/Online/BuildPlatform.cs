namespace DralaLin.Services.Online;

/// <summary>
/// What this binary was compiled to be: the website build, not a Steam build.
/// </summary>
public static class BuildPlatform
{
    /// <summary>The name of the channel this build belongs to.</summary>
    public const string Name = "website";

    /// <summary>
    /// Whether this is a Steam build; always false for this build.
    /// </summary>
    public static bool Steam => false;

    /// <summary>
    /// True only on builds that may offer outside links at all.
    /// </summary>
    public static bool OutsideStoreLinks => !Steam;
}
