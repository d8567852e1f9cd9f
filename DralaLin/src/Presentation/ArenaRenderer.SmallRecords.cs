/*
 * Declares small immutable value records nested in the renderer, each grouping related values
 * under one name; as readonly record structs they compare by value and cannot be changed after
 * construction.
 */
using DralaLin.Core;
using Microsoft.Xna.Framework;
using DralaLin.Presentation.Visuals;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Carved, Serial and Pillar have defaults, so callers may leave them out; Pillar defaults to
    /// -1, not 0.
    /// </summary>
    private readonly record struct ReadyShot(Vector2 At, Vector2 Ahead, Vector2? Tail, float Radius, float Scale,
        float Angle, int Frame, ShotArt.Entry Art, ShotLook Look, float Seen, bool Turning,
        bool Carved = false, int Serial = 0,
        int Pillar = -1);

    private readonly record struct FamiliarPose(double Bob, double Flap, float Excite, float Rest);

    private readonly record struct MannequinMoment(string Facing, int Frame, double Bounce, int Chain,
        double Heat, double Peak, double CycleAt, double CycleSeconds);

    private readonly record struct WraithPath(double Wide, double Tall, double Pace, double Start);

    private readonly record struct BounceSpark(Vec Pos, Color Tint, double At, double Turn);
}
