/*
 * Supplies the per-arena presentation hooks for two fights, MidasShow and PirateShow, plus small
 * record structs used as layout data. Each show implements the renderer's hook interfaces and
 * forwards nearly every call back to the ArenaRenderer it receives, along with the Simulation. The
 * show classes declare no fields, so any drawing state they rely on lives on the renderer or the
 * simulation. MidasShow also implements IDeath and adds its own death timing, flash and pose.
 */
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    private readonly partial record struct CaptainShown;

    private readonly record struct Servant(
        string Who, string Act, Vec Feet, string Facing, double Pace, int Phase, double At);

    private sealed class MidasShow : IEffects, IArena, IBody, IDeath
    {
        public void Scenery(ArenaRenderer view, Simulation fight) => view.DrawVaultStanding(fight);
        public Color Accent => new(255, 214, 110);
        public (Color, Color) Pieces(ArenaRenderer view, Simulation fight)
            => (new Color(240, 192, 64), new Color(255, 240, 190));
        public Bit StaggerBit => Bit.Coin;
        public void Floor(ArenaRenderer view, Simulation fight) => view.MidasFloor(fight);
        public bool LiveFloor => true;
        public void Guides(ArenaRenderer view, Simulation fight, bool menu) => view.DrawMidasGuides(fight);
        public void Watch(ArenaRenderer view, Simulation fight, double dt) => view.RingRolledWaves(fight);
        public void Attacked(ArenaRenderer view, Simulation fight, string kind, Vec at) => view.MidasFire(at);

        /// <summary>
        /// True only while MidasDecree yields a non-null value for this fight.
        /// </summary>
        public bool Watching(ArenaRenderer view, Simulation fight) => MidasDecree(fight) is not null;

        public void Shadow(ArenaRenderer view, ActorPose pose) => view.MidasShadow(pose);

        public void Motion(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
            // A non-negative Death marks a dying actor, which is held still instead of getting the
            // usual motion.
            if (pose.Death >= 0) view.MidasStill(pose);
            else view.MidasActorMotion(fight, pose);
        }

        /// <summary>
        /// While dying, the halo alpha shrinks as Gilded(Death) rises: if Gilded returned 0.25,
        /// alpha 0.8 would become 0.6, and at 1 the halo is invisible. Living actors keep their
        /// full alpha.
        /// </summary>
        public void Behind(ArenaRenderer view, Simulation fight, ActorPose pose) => view.DrawSunHalo(fight, pose.Pos,
            pose.Lift, pose.Death >= 0 ? pose.Alpha * (float)(1 - Gilded(pose.Death)) : pose.Alpha);

        public double DeathLength => 3.4;
        /// <summary>
        /// The death never shakes, whatever the elapsed time.
        /// </summary>
        public double DeathShake(double death) => 0;
        public double DeathFlash(ArenaRenderer view, double death) => MidasGleam(death);
        public void DeathPose(ArenaRenderer view, Simulation fight, ActorPose pose) => MidasFrozen(pose);
        public void Front(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
            // The gold overlay is drawn only for dying actors.
            if (pose.Death >= 0) view.MidasGold(pose);
        }

        public void Dying(ArenaRenderer view, Simulation fight, DeathClock clock) => view.MidasTurnsToGold(fight, clock);
    }

    private readonly record struct Standing(string Sprite, Vec Foot, int Banner = -1, bool Fire = false);

    private sealed class PirateShow : IEffects, IArena, IBody
    {
        public Color Accent => new(170, 200, 255);
        public (Color, Color) Pieces(ArenaRenderer view, Simulation fight)
            => (new Color(60, 90, 170), new Color(230, 200, 120));
        public void Guns(ArenaRenderer view, Simulation fight) => view.DrawJackGuns(fight);
        public void Shadow(ArenaRenderer view, ActorPose pose) => view.PirateShadow(pose);

        public void Stance(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
            // Only living actors in the "attack" state are restyled. Sweep is tested before cut,
            // so when both tests pass the state becomes "sweep".
            if (pose.State != "attack" || pose.Death >= 0) return;
            if (view.JackSweeps(fight, pose)) pose.State = "sweep";
            else if (view.JackCuts(pose)) pose.State = "cut";
        }

        public void Motion(ArenaRenderer view, Simulation fight, ActorPose pose)
        {
            // Living actors keep a squash of 0.5; dying actors are left untouched.
            if (pose.Death < 0) pose.KeepSquash(0.5);
        }

        public void Scenery(ArenaRenderer view, Simulation fight) => view.DrawSkyshipLife(fight);
        public void Sky(ArenaRenderer view, Simulation fight) => view.DrawCloudShadows();
    }

    private readonly record struct Post(
        string Who, string Act, Vec Feet, string Facing, double Pace);

    private readonly record struct Gangway(string Who, double X, double From, double To, double Speed, double Start);

    private readonly partial record struct DeckArea(double Left, double Right, double Top, double Bottom)
    {
        public double Width => Right - Left;
        public double Height => Bottom - Top;
        public Vec Middle => new((Left + Right) / 2, (Top + Bottom) / 2);

        /// <summary>
        /// Clamps each axis on its own. For an area of 0..10 by 0..5, the point (12, -1) becomes
        /// (10, 0). Math.Clamp throws if Left &gt; Right or Top &gt; Bottom, so the area must be
        /// well ordered.
        /// </summary>
        public Vec Clamp(Vec point) => new(Math.Clamp(point.X, Left, Right), Math.Clamp(point.Y, Top, Bottom));
    }
}
