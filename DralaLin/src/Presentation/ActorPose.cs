using Microsoft.Xna.Framework;
using DralaLin.Core;

namespace DralaLin.Presentation;

/// <summary>
/// One actor's drawn state: board position, the timers of its current move, and its squash,
/// tilt, tint and frame.
/// </summary>
internal sealed class ActorPose
{
    public Vec Pos;
    public double Windup { get; private set; }
    public double Fire { get; private set; }
    public double Hurt { get; private set; }
    public double Death { get; private set; }
    /// <summary>The breath timer under way, or 0.</summary>
    public double Breath { get; private set; }
    public double Lift;
    public double Sx = 1, Sy = 1;
    public double Tilt;
    public float Alpha = 1f;
    public Color Tint = Color.White;
    public int Frame;
    public bool StaffGlow;
    public bool GlowAlways;
    /// <summary>Whether the actor is channelling.</summary>
    public bool Channel { get; private set; }
    public string Look = "";
    public string State = "idle";
    public string Facing = "down";

    /// <summary>
    /// Sets the timers, position, facing and squash together. Lift, Tilt, Alpha, Tint, Frame, Look
    /// and State are left as they are.
    /// </summary>
    public void Begin(double windup, double fire, double hurt, double death, double breath, bool channel, Vec pos,
        string facing, double sx, double sy)
    {
        Windup = windup;
        Fire = fire;
        Hurt = hurt;
        Death = death;
        Breath = breath;
        Channel = channel;
        Pos = pos;
        Facing = facing;
        Sx = sx;
        Sy = sy;
    }

    /// <summary>Resets alpha, tint and tilt.</summary>
    public void Undimmed()
    {
        Alpha = 1f;
        Tint = Color.White;
        Tilt = 0d;
    }

    /// <summary>Keeps only the given share of the squash and stretch.</summary>
    public void KeepSquash(double share)
    {
        // Scales the distance from 1. With share 0.5, Sx 0.8 becomes 0.9. Share 0 restores 1, and
        // share 1 changes nothing.
        Sx = 1 - share * (1 - Sx);
        Sy = 1 - share * (1 - Sy);
    }
}
