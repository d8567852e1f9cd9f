using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Services;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>Per-frame bookkeeping for the lesson: Wren's step, the effects for
    /// newly lit lamps and borrowed light, and the expiry of the floating overlays.</summary>
    private void AnimateLesson(Simulation s)
    {
        // Read once so every step below works from the same coach state this frame.
        var lesson = Lesson;
        StepWren(lesson);
        // Any rise in grazes since last frame stamps the close-dodge time once, however many
        // grazes arrived together.
        if (s.Grazes > dodgesCounted)
        {
            dodgesCounted = s.Grazes;
            closeDodgeAt = Time;
        }
        SendLampMotes(s, lesson);
        // Only the newest tally lamp sparks: if Tally jumps from 2 to 4 in one frame, lamp index 3
        // sparks and lamp 2 does not.
        if (lesson.Tally > lampsCounted && lesson.TallyGoal > 0) SparkTallyLamp(TallyLampAt(lesson, lesson.Tally - 1));
        lampsCounted = lesson.Tally;
        if (lesson.LightsCaught > lightsCounted) CatchLights(lesson);
        lightsCounted = lesson.LightsCaught;
        // This refresh must come after CatchLights, which compares against last frame's lit flags;
        // refreshing first would make new lamps look already lit.
        litLastFrame.Clear();
        litLastFrame.AddRange(lesson.PathLit);
        countFloats.RemoveAll(entry => Time - entry.Item2 > BackingOff);
        // Eases two percent of the remaining gap each frame: from 0 toward 1 it reads 0.02, then
        // 0.0396, then about 0.0588.
        lampGlow += 0.02 * (lesson.Lamp - lampGlow);
        climbingMotes.RemoveAll(entry => Time - entry.Item2 > ClosingIn);
        if (anim.On("wren_reactions")) WrenWatch(s, lesson);
        TickCue(s);
    }

    /// <summary>Walk-or-idle is read from whether she moved, so the gesture overlays
    /// can never leave her standing still. Walking keeps her facing the way she is
    /// going; standing turns her where the gesture asks.</summary>
    private void StepWren(TutorialCoach lesson)
    {
        // The step is taken before wrenWas is overwritten, so it is this frame's movement only.
        var step = lesson.Wren - wrenWas;
        wrenWas = lesson.Wren;
        double distance = step.Length;
        // A twentieth of a unit is a drift - the camera still easing, or a nudge -
        // not the walk to the next mark; sixty units in one frame is a jump, not a walk.
        wrenStepping = distance is > 0.05 and < 60;
        if (wrenStepping)
        {
            // Safe to divide: wrenStepping guarantees distance is above 0.05.
            wrenFaces = step / distance;
            // The walk cycle advances one frame for every nine units covered.
            wrenStride += distance / 9;
        }
        else wrenFaces = lesson.WrenFacing;
    }

    private void SendLampMotes(Simulation s, TutorialCoach lesson)
    {
        if (lesson.LampMotes > motesSent)
        {
            motesSent = lesson.LampMotes;
            // Five pale sparks go up, one after another, the first one larger.
            for (int i = 0; i < 5; i++) climbingMotes.Add((s.Player, Time + EyeLeft * i, i == 0 ? 6f : 3f));
        }
        // Compared for equality, not growth, so any new borrow time fires the ring exactly once.
        if (lesson.LightBorrowedAt == lightBorrowSeen) return;
        lightBorrowSeen = lesson.LightBorrowedAt;
        // A borrowed light sends a ring of twelve motes up from around the player,
        // once for each borrowing.
        for (int i = 0; i < 12; i++) climbingMotes.Add((s.Player + Vec.Direction(System.Math.PI * 2 * i / 12) * 12, Time + 0.06 * i, 3f));
    }

    /// <summary>A newly lit tally lamp throws eight flame-tone stars outward.</summary>
    private void SparkTallyLamp(Vec lamp)
    {
        foreach (var point in Compass(8, 0)) Throw(Bit.Star, LampFlame, lamp, Vec.Direction(fx.NextDouble() * System.Math.PI * 2) * 30, JonesSprays, ShotsReach, 24, -40);
    }

    /// <summary>More lamps lit since last frame: each newly lit one rings out twice,
    /// throws sparks, and floats the running tally over itself.</summary>
    private void CatchLights(TutorialCoach lesson)
    {
        if (anim.On("wren_reactions")) wrenCheerAt = Time;
        int n = lesson.Path.Count;
        for (int i = 0; i < n; i++)
        {
            // litLastFrame can be shorter than the path, as on the first frame; a missing entry
            // counts as unlit.
            bool wasLit = i < litLastFrame.Count && litLastFrame[i];
            if (wasLit || !lesson.PathLit[i]) continue;
            var at = lesson.Path[i];
            // Counts every lit lamp, so two lamps lit in the same frame both float the final
            // count, such as "3/5".
            string tally = $"{lesson.PathLit.Count(lit => lit)}/{n}";
            RingOut(at, 46, TentacleRise, LampFlame, 2);
            RingOut(at, 70, JonesSprays, Color.White, 1, EyeLeft);
            for (int s = 0; s < ChevronsPerRing; s++)
            {
                var dir = AnyWay();
                double reach = ShotsReach + 70 * fx.NextDouble();
                double speed = 60 + 80 * fx.NextDouble();
                // Every third point (0, 3, 6, ...) is white; the rest are flame-toned.
                Throw(Bit.Star, s % 3 == 0 ? Color.White : LampFlame, at, dir * reach, WardenSinks, speed, 6, -30);
            }
            countFloats.Add((at, Time, tally));
        }
    }

    /// <summary>The lighthouse's foot, on the cove floor - a fixture the scene
    /// owns, not a fact of the level.</summary>
    private static Vec LighthouseFoot => new(0, -900);

    /// <summary>Top of the lighthouse's lamp housing, in world space - where the
    /// climbing motes aim, so the light they arrive at is always the light the
    /// player is looking at.</summary>
    private Vector2 LanternTop => World(LighthouseFoot) - new Vector2(0, (float)(170 * Zoom));
}
