namespace DralaLin.Presentation.Art;

/// <summary>
/// The key prefix of the instructor's art.
/// </summary>
public static class InstructorArt
{
    /// <summary>
    /// Keys of the instructor's art begin with this prefix.
    /// </summary>
    public const string Prefix = "wren";
}
