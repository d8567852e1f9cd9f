using System;
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Declares no members of its own, so every call through these four interfaces runs their
    /// default bodies. Default interface members are only reachable through an interface-typed
    /// reference, not through CommonShow itself.
    /// </summary>
    private sealed class CommonShow : IEffects, IArena, IBody, IDeath
    {
        public CommonShow()
        {
        }
    }

    private partial interface IEffects
    {
        public (Color, Color) Pieces(ArenaRenderer view, Simulation fight) =>
            (new Color(228, 196, 120), new Color(255, 244, 214));

        public Bit StaggerBit => Bit.Chip;

        public bool ShowsQuietAttacks => true;

        public Vec StaggerSpot(ArenaRenderer view, Simulation fight) => fight.BossPresentationPosition;

        public void Staggered(ArenaRenderer view, Simulation fight, Vec at)
        {
        }

        public void Attacked(ArenaRenderer view, Simulation fight, string kind, Vec at)
        {
            // The kind is ignored here, so every attack gets the same dust in Accent.
            view.AttackDust(at, Accent);
        }

        public void Watch(ArenaRenderer view, Simulation fight, double dt)
        {
        }
    }

    private interface IArena
    {
        public void Scenery(ArenaRenderer view, Simulation fight)
        {
        }

        public void Sky(ArenaRenderer view, Simulation fight)
        {
        }

        public void Floor(ArenaRenderer view, Simulation fight)
        {
        }

        public bool LiveFloor => false;

        public void Guns(ArenaRenderer view, Simulation fight)
        {
        }

        public void Guides(ArenaRenderer view, Simulation fight, bool menu)
        {
        }

        public bool GapGuides => false;

        public void Labels(ArenaRenderer view, Simulation fight)
        {
            view.EdgeLabel(fight.BossPresentationPosition, fight.Encounter.Short, Canvas.Gold);
        }
    }

    private interface IBody
    {
        public bool OwnFigures => false;

        public void Figures(ArenaRenderer view, Simulation fight, bool menu, bool playing)
        {
        }

        /// <summary>
        /// The death value is unused by default, so the look stays the same through the whole
        /// death.
        /// </summary>
        public string Look(ArenaRenderer view, Simulation fight, double death) => fight.PresentationKey;

        public bool Watching(ArenaRenderer view, Simulation fight) => false;

        /// <summary>
        /// The shadow is drawn at scale 1 and fades with the pose's alpha.
        /// </summary>
        public void Shadow(ArenaRenderer view, ActorPose pose) => view.RoundShadow(pose.Pos, pose.Alpha, 1);

        public void Stance(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
        }

        public void Motion(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
        }

        public void Behind(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
        }

        public void Front(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
        }
    }

    private interface IDeath
    {
        public double DeathLength => 3.0;

        public double Reel => FinaleLead;

        public Vec DeathSpot(ArenaRenderer view, Simulation fight) => fight.BossPresentationPosition;

        public void Dying(ArenaRenderer view, Simulation fight, DeathClock clock)
        {
            view.UnravelSteps(fight, clock);
        }

        public void DeathPose(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
            view.UnravelPose(pose, pose.Death);
        }

        public void Remains(ArenaRenderer view, Simulation fight, Vec at, double death)
        {
        }

        public double DeathFlash(ArenaRenderer view, double death)
        {
            return UnravelFlash(death);
        }

        /// <summary>
        /// Shake is a triangle peaking at 5 when death equals BackingOff and reaching 0 at 0 and at
        /// twice BackingOff; outside that window Math.Max keeps it at 0. Halfway to the peak it is
        /// 2.5.
        /// </summary>
        public double DeathShake(double death) => 5 * Math.Max(0, 1 - Math.Abs(death / BackingOff - 1));
    }

    /// <summary>A death's render clock at one exact moment.</summary>
    private readonly record struct DeathClock(double Now, double Before)
    {
        public double Step => Now - Before;

        /// <summary>
        /// The window (Before, Now] is open at Before, so a moment lying on a frame boundary fires
        /// in exactly one frame. When Now equals Before, nothing fires.
        /// </summary>
        public bool Reaches(double at) => Before < at && at <= Now;
    }

    private readonly record struct ShotSeen(Vec At, Color Ink);

    private sealed record RingGap(Bullet Left, Bullet Right, Vec Origin, double Seen);

    private readonly record struct Quieted(Vec Pos, double Reach, Color Tint, double At);

    /// <summary>The seam and wedge bands inside one shared parameter interval. The wedge shares a joint with its seam, so the two
    /// visibly meet rather than floating separately while the squeeze's phase rebuilds both.</summary>
    internal readonly record struct Band(int From, int Length, int To);

    /// <summary>What one of this one's fragments became: the thrown thorns the boss had already flung, or one of the twelve
    /// orbiting pellets whose turn came at death. <c>Tint</c> is kept rather than rebuilt per shade so everything that was one
    /// stripe's is still one stripe's after the boss is gone (see <c>ShedPixels</c>).</summary>
    private sealed class Piece
    {
        public Bit Kind;
        public Vec Ground;
        public Vec Slide;
        public double Height, Rise, Fall, Age, Life;
        public Color Tint, Eyes;
        public int Seed;
        /// <summary>Whether the ballistic had already closed up before this frame began, since the velocity sign alone cannot say the
        /// same thing once gravity has started bending it back the other way: the one change of movement one of these makes, and
        /// the one moment whose sound was recorded.</summary>
        public bool Hopped;

        /// <summary>
        /// Every field is overwritten, including Hopped and Eyes, so nothing from an earlier Start
        /// survives.
        /// </summary>
        public void Start(
            Bit kind, Color tint, Vec from, Vec slide, double life, double rise, double height, double fall,
            int seed
        )
        {
            Kind = kind;
            Tint = tint;
            Eyes = Color.Black;
            Seed = seed;
            Ground = from;
            Slide = slide;
            Height = height;
            Rise = rise;
            Fall = fall;
            Age = 0;
            Life = life;
            Hopped = false;
        }

        /// <summary>
        /// Life must be positive; a zero Life turns Share into infinity, or NaN at Age 0.
        /// </summary>
        public double Share => Age / Life;

        /// <summary>
        /// A negative Fall marks a floating piece.
        /// </summary>
        public bool Floats => Fall < 0;

        /// <summary>
        /// A floating piece counts as aloft whatever its Height.
        /// </summary>
        public bool Aloft => Floats || Height > 0;
    }

    private readonly record struct PixelRing(Vec Centre, double Start, double Life, double Reach, Color Tint, int Thick, int Seed)
    {
    }
}
