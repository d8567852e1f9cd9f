using System;
using DralaLin.Core;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation.Visuals;

/// <summary>
/// Which picture a shot wears, and the specials it asks for. A shape comes from content
/// (<c>Content/shots.json</c>); every number and every picture is a field of a record.
/// </summary>
public readonly record struct ShotLook(
    ShotForm Form,
    Color Color,
    float Glow = 0f,
    int Trail = 0,
    float Size = 1f)
{
    public string Sprite => Name(Form);

    /// <summary>
    /// Indexed by the form's number, so a ShotForm outside 0 to 3 throws.
    /// </summary>
    public static string Name(ShotForm form) => Names[(int)form];

    public static ShotForm FormOf(string kind, Shot shot)
    {
        // The coin kinds and harpoon decide the form before piercing is looked at.
        if (kind == "coin" || kind == "royal_coin") return ShotForm.Coin;
        if (kind == "harpoon") return ShotForm.Dart;
        return shot.Piercing ? ShotForm.Shard : ShotForm.Orb;
    }

    public static Color ColorOf(Shot shot) => new(
        shot.Color[0],
        shot.Color[1],
        shot.Color[2]);

    public static ShotLook Of(string kind, Shot shot) => new(FormOf(kind, shot), ColorOf(shot));

    /// <summary>A shape from content, with the halo and wear it asks for.</summary>
    public static ShotLook OfShape(string shape, Color color, float glow, int trail, float size)
    {
        var name = ShotArt.FormName(shape);
        // A form from the file that is not one of the four names gives -1 here, which Math.Max
        // turns into Orb.
        var i = Array.IndexOf(Names, name);
        return new ShotLook((ShotForm)Math.Max(0, i), color, glow, trail, size);
    }

    // The four forms, in the order of ShotForm.
    private static readonly string[] Names = { "orb", "coin", "shard", "dart" };
}
