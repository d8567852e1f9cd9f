using System;
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// 0 until 0.9 seconds, 1 at 2.1; 1.5 gives 0.5.
    /// </summary>
    private static double UnravelRising(double death) =>
        Math.Clamp((death - 0.9) / (2.1 - 0.9), 0, 1);

    private static Color Warmed(double amount) => Color.Lerp(Color.White, UnravelPale, (float)amount);

    /// <summary>The unravel death: for the first 0.9 seconds the body quivers and warms toward the
    ///  pale tint, then it stretches thin, lifts and fades, its tint going back to white.</summary>
    private void UnravelPose(ActorPose p, double death)
    {
        if (death < 0.9)
        {
            double warm = death / 0.9;
            // The shake grows with the warming and swings 83 radians a second.
            double quiver = Math.Sin(fxTime * 83) * 3 * warm * ShakeScale;
            p.Pos = new Vec(p.Pos.X + quiver, p.Pos.Y);
            p.Tint = Warmed(warm);
            return;
        }

        double rising = UnravelRising(death);
        // Squared for a slow start. At rising 0.5: width ×0.7875, height ×1.225, lift 15, alpha
        // 0.875.
        double pull = rising * rising;
        p.Sx *= 1 - 0.85 * pull;
        p.Sy *= 1 + 0.9 * pull;
        p.Lift += 60 * pull;
        p.Alpha = (float)(1 - Math.Pow(rising, 3));
        p.Tint = Color.Lerp(UnravelPale, Color.White, (float)rising);
    }

    private static double UnravelFlash(double death)
    {
        if (death >= 0.9)
            return UnravelRising(death) * 0.9;
        // Before 0.9 the flash blinks with sin(44·death) and grows brighter; after that it climbs
        // to 0.9.
        bool bright = Math.Sin(death * 44) > 0;
        return bright ? 0.35 + ArenaRenderer.FloatBreath * death / 0.9 : 0;
    }

    private void UnravelSteps(Simulation fight, DeathClock clock)
    {
        const int SpecksAfterwards = 46;
        const double PaleSeconds = 0.5;
        // The chance per step sets the rate: ChevronsPerRing a second before 0.9, 46 after, and no
        // more specks from UnravelGone on.
        if (clock.Now < UnravelGone && Chance(clock.Step * (clock.Now < 0.9 ? ChevronsPerRing : SpecksAfterwards)))
            UnravelSpeck(fight);
        if (clock.Reaches(0.9))
            RingOut(fight.BossPresentationPosition, 90, PaleSeconds, Color.White, 2, 0);
        if (clock.Reaches(UnravelGone))
            UnravelSnap(fight);
    }

    /// <summary>One small piece drifting off the body in one of the effect's two colours; every
    ///  fourth one is a star.</summary>
    private void UnravelSpeck(Simulation fight)
    {
        const int SpeckBurst = 60;
        const double SpeckLife = 0.9;
        Vec breast = fight.BossPresentationPosition;
        var (warm, cold) = ShowOf<IEffects>(fight).Pieces(this, fight);
        var from = breast + new Vec(SpeckBurst * fx.NextDouble() - SpeckBurst / 2, 0);
        double speed = 20 + 60 * fx.NextDouble();
        var bit = fx.NextDouble() < 0.5 ? warm : cold;
        var velocity = new Vec(SpeckBurst / 2 * fx.NextDouble() - SpeckBurst / 4, -10);
        double spin = RimTurn + 80 * fx.NextDouble();
        double life = SpeckLife + JonesSprays * fx.NextDouble();
        // The count runs across every speck, so a star is every fourth speck thrown.
        Throw(++unravelSpecks % 4 == 0 ? Bit.Star : Bit.Speck, bit, from, velocity, life, 0, speed, -spin);
    }

    /// <summary>The snap: a white ring, a ring in the effect's own colour, and a shower of pieces
    ///  in both its colours out of where the body was.</summary>
    private void UnravelSnap(Simulation fight)
    {
        const double HalfSecond = 0.5;
        var breast = fight.BossPresentationPosition;
        var (inner, outer) = ShowOf<IEffects>(fight).Pieces(this, fight);
        RingOut(breast, 140, HalfSecond, Color.White, 2, 0);
        RingOut(breast, EyeRise, 0.9, inner, 1, EyeLeft);
        int mote = 0;
        foreach (var dir in Compass(LaneStart, 0))
        {
            double speed = 140 + RimTurn * fx.NextDouble();
            double life = WardenSinks + HalfSecond * fx.NextDouble();
            Throw(Bit.Shard, mote++ % 2 == 0 ? inner : outer, breast, dir * speed, life, 0, 60, 0);
        }
    }
}
