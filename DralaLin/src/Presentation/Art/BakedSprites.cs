namespace DralaLin.Presentation.Art;

/// <summary>
/// Keys of the baked sprites.
/// </summary>
public static class BakedSprites
{
    public const string IronJack = "jack";
    public const string Jones = "jones";
    public const string JonesTentacle = "jones/tentacle";
    /// <summary>
    /// The number of frames under the JonesTentacle key.
    /// </summary>
    public const int JonesTentacleFrames = 6;
}
