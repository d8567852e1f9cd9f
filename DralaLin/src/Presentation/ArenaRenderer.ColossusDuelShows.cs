/*
 * Nested types for the arena renderer: small records for marks, motes, orbiters, sprays and loops,
 * plus two stateless show classes. ColossusShow and DuelShow implement the renderer's effect,
 * body, death and arena interfaces, and answer each callback by returning a constant or forwarding
 * to an ArenaRenderer method with the view and simulation passed in. No state is shared between
 * the two shows.
 */
using DralaLin.Core;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    private readonly record struct TwirlMark(
        string Kind, Vec At, double Born, int Side, bool Peak);

    /// <summary>
    /// Mutable class with public fields, so every holder of a reference sees the same updates.
    /// </summary>
    private sealed class WardMote
    {
        public Vec From;
        public double Born;
        public int Chain;
        public double Bend;
    }

    /// <summary>
    /// Keeps no fields of its own: every callback returns a fixed value or delegates to a Warden,
    /// Colossus or quarry method on the passed view.
    /// </summary>
    private sealed class ColossusShow : IEffects, IBody, IDeath, IArena
    {
        public Color Accent => ColossusCrystal;
        public (Color, Color) Pieces(ArenaRenderer view, Simulation fight)
            => (ColossusStone, ColossusCrystal);
        public Bit StaggerBit => Bit.Lump;
        /// <summary>
        /// Kinds other than "fault" throw at the hit point. For "fault", FistsWaitForSlam chooses
        /// the path: true calls WardenRaises, which takes no position, and false calls WardenSlams
        /// at the hit point.
        /// </summary>
        public void Attacked(ArenaRenderer view, Simulation fight, string kind, Vec at)
        {
            if (kind == "fault" && view.FistsWaitForSlam(fight))
                view.WardenRaises();
            else if (kind == "fault")
                view.WardenSlams(fight, at);
            else
                view.WardenThrows(at);
        }
        /// <summary>
        /// Reports watching only while PhaseIndex equals 1.
        /// </summary>
        public bool Watching(ArenaRenderer view, Simulation fight) => fight.PhaseIndex == 1;
        public string Look(ArenaRenderer view, Simulation fight, double death)
            => WardenSet(fight);
        public void Shadow(ArenaRenderer view, ActorPose pose)
            => view.WardenShadow(pose.Pos, pose.Alpha, 1f);
        public void Stance(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
            // Pose state is overwritten only while Death is negative, so a dying pose keeps
            // whatever state it already had.
            if (pose.Death < 0) pose.State = view.WardenPose(fight, pose);
        }
        public void Motion(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
            if (pose.Death < 0) view.WardenMoves(fight, pose);
        }
        /// <summary>
        /// Behind and Front share ColossusOrbit, and only the boolean flag tells the two passes
        /// apart.
        /// </summary>
        public void Behind(ArenaRenderer view, Simulation fight, ActorPose pose)
            => view.ColossusOrbit(fight, pose, false);
        public void Front(ArenaRenderer view, Simulation fight, ActorPose pose)
            => view.ColossusOrbit(fight, pose, true);
        /// <summary>
        /// The death lasts 3.4 with no shake, and DeathPose sets alpha to 0, hiding the body while
        /// Remains draws the sinking.
        /// </summary>
        public double DeathLength => 3.4;
        public double DeathShake(double death) => 0;
        public void DeathPose(ArenaRenderer view, Simulation fight, ActorPose pose)
            => pose.Alpha = 0;
        public void Remains(ArenaRenderer view, Simulation fight, Vec at, double death)
            => view.WardenSinking(fight, at, death);
        public void Dying(ArenaRenderer view, Simulation fight, DeathClock clock)
            => view.WardenGoesUnder(fight, clock);
        public void Sky(ArenaRenderer view, Simulation fight) => view.DrawQuarryWake(fight);
    }

    public readonly record struct Orbiter(
        string Key, float X, float Y, float Depth, float Scale, Color Shade);

    /// <summary>
    /// Optional spreads and jitter default to 0, and Inward defaults to false.
    /// </summary>
    private sealed record CueSpray(
        int Count, bool Even, double Reach, double Speed, double Lift,
        double Life, double Gravity, double Jitter = 0,
        double SpeedSpread = 0, double LiftSpread = 0, bool Inward = false);

    private readonly record struct GullLoop(double Wide, double Tall, double Pace, double Start);

    /// <summary>
    /// Draws its own figures, and its death length comes from HeldHigh.
    /// </summary>
    private sealed class DuelShow : IEffects, IArena, IBody, IDeath
    {
        public double Reel => 0;
        public double DeathLength => HeldHigh;
        public Vec DeathSpot(ArenaRenderer view, Simulation fight) => fight.DuelJones;
        public bool ShowsQuietAttacks => false;
        public (Color, Color) Pieces(ArenaRenderer view, Simulation fight)
            => (JackGold, new Color(230, 236, 244));
        public void Staggered(ArenaRenderer view, Simulation fight, Vec at)
            => view.JonesFlinches(fight);
        public void Guns(ArenaRenderer view, Simulation fight)
            => view.DrawDuelCannons(fight);
        public bool OwnFigures => true;
        public void Figures(ArenaRenderer view, Simulation fight, bool menu, bool playing)
        {
            // The field is drawn before the actors, so the actors are painted after it.
            view.DrawDuelField(fight);
            view.DrawDuelActors(fight, playing);
        }
        public void Labels(ArenaRenderer view, Simulation fight)
        {
            view.EdgeLabel(fight.BossPresentationPosition, "IRON JACK", JackGold);
            // The second label appears only until the duel is resolved.
            if (!fight.DuelResolved)
                view.EdgeLabel(fight.DuelJones, "DAVY JONES", JonesSea);
        }
        /// <summary>
        /// Has an empty body, so nothing extra is drawn for dying in the duel.
        /// </summary>
        public void Dying(ArenaRenderer view, Simulation fight, DeathClock clock) { }
    }

    private readonly partial record struct CaptainShown(
        string Set, string State, int Frame, Vec Heading);
}
