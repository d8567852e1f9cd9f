using Microsoft.Xna.Framework;

namespace DralaLin.Presentation.Art;

/// <summary>
/// The Colossus's weakening looks: its full sheet per degradation level, level 0
/// the intact look and each further level damaged one step more.</summary>
public static class ColossusSprites
{
    /// <summary>The sheet of each level, intact first.</summary>
    public static readonly string[] Levels =
    [
        "colossus.p0", "colossus.p1", "colossus.p2",
        "colossus.p3", "colossus.p4", "colossus.p5", "colossus.p6",
    ];

    /// <summary>
    /// The three-int Color constructor makes these opaque, with alpha 255.
    /// </summary>
    public static readonly Color StoneColor = new(184, 180, 172);
    public static readonly Color TorsoColor = new(140, 136, 127);
}
