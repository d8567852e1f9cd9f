/*
 * Holds simulation state for creation attacks. A CreationCast carries one admitted beam: its
 * origin, angle, remaining delay and sequence number, plus a list of ray segments. A
 * CreationDanger holds one hazard region with shape parameters, and Contains tests a point against
 * that shape, widened by a padding. The two records carry an animation clip tied to a sequence cue
 * and one timeline event on a named track.
 */
namespace DralaLin.Core;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;

/// <summary>
/// One beam already admitted into the simulation.
/// </summary>
public sealed class CreationCast
{
    public CreationCast(
        CreationAttack attack,
        Vec origin,
        double angle,
        double delay,
        int sequence)
    {
        Attack = attack;
        Origin = origin;
        Angle = angle;
        // Remaining starts at the full delay passed in.
        Remaining = delay;
        Sequence = sequence;
    }

    public CreationAttack Attack;
    /// <summary>
    /// Starts empty. Each entry keeps a ray's origin and angle with its start and end values.
    /// </summary>
    public List<(Vec Origin, double Angle, double Start, double End)> Rays { get; } = new();
    public Vec Origin;
    public double Angle;
    public double Remaining;
    public int Sequence;
}

/// <summary>
/// One exact authored danger region.
/// </summary>
public sealed class CreationDanger
{
    public CreationDanger(
        CreationAttack attack,
        string shape,
        Vec center,
        double angle,
        double warning,
        double duration)
    {
        Attack = attack;
        Shape = shape;
        Center = center;
        // Anchor and StartAngle keep the starting center and angle, so Center and Angle can move
        // while the start stays known.
        Anchor = center;
        Angle = angle;
        StartAngle = angle;
        // Age starts at minus the warning time: a warning of 0.5 gives an Age of -0.5.
        Age = -warning;
        Duration = duration;
    }

    public CreationAttack Attack;
    public string Shape;
    public Vec Center, Anchor;
    public double Angle, StartAngle;
    public double Age, Duration, Radius, Inner, Width, Length, Spread, Speed, Turn, Orbit, HitCooldown;
    public bool Released;

    public bool Contains(Vec point, double padding = 7)
    {
        // A beam is a segment from Center, Length long along Angle. A point hits when its distance
        // is at most half the Width plus padding: Width 20 and padding 7 give 17.
        if (Shape == "beam")
        {
            return Measures.SegmentDistance(
                point,
                Center,
                Center + Vec.Direction(Angle) * Length) <= Width / 2 + padding;
        }

        // The point is rotated by -Angle into the shape's own frame, so the box edges and the cone
        // axis line up with X.
        var local = (point - Center).Rotate(-Angle);
        var d = local.Length;
        // The cone test passes any point within padding of the apex, which also keeps padding/d
        // off a zero d. Farther out, Asin widens the half Spread by the angle padding covers at
        // distance d, and Min keeps its argument at most 1. A Shape string with no case falls
        // through to a plain circle of Radius.
        return Shape switch
        {
            "outside" => d >= Math.Max(0, Radius - padding),
            "annulus" or "wave" =>
                d >= Math.Max(0, Inner - padding)
                && d <= Radius + padding,
            "box" =>
                Math.Abs(local.X) <= Radius + padding
                && Math.Abs(local.Y) <= Radius + padding,
            "cone" => d <= Radius + padding
                && (d <= padding
                    || Math.Abs(Math.Atan2(local.Y, local.X))
                        <= Spread / 2 + Math.Asin(Math.Min(1, padding / d))),
            _ => d <= Radius + padding,
        };
    }
}

/// <summary>
/// The graphical/audio clip that owns a sequence cue.
/// </summary>
public sealed record CreationAnimationClip(
    CreationSequenceCue Cue,
    double Start,
    Vec Origin);

/// <summary>
/// One recorded visual/audio/combat event.
/// </summary>
public sealed record CreationTimelineEvent(
    string Track,
    string Kind,
    string Detail,
    double Seconds);
