using System;
using System.Linq;
using Microsoft.Xna.Framework;
using DralaLin.Core;

namespace DralaLin.Presentation;

/// <summary>
/// The boss's body and the pose the simulation gives it: the view it faces, the windup
/// read off the signature channels and warnings, and the reactions the simulation records.
/// Nothing here knows which of the current bodies it is drawing.
/// </summary>
public sealed partial class ArenaRenderer
{
    private void PoolShadow(Vector2 under, float across, float deep, float dark) =>
        canvas.SoftEllipse(under, across, deep, Canvas.WithOpacity(Color.Black, dark));

    /// <summary>Puts the boss back to facing straight down, with no turn, reaction or
    /// idle action pending.</summary>
    private void ForgetBody()
    {
        bossFacing = "down";
        bossDrawnFacing = "down";
        bossLook = StraightDown;
        // A stamp of -10 puts each timer well in the past, so a check of Time against it reads as
        // long over rather than just started.
        bossTurnAt = -10;
        bossReact = "";
        bossReactAt = nearMissReactAt = -10;
        idleAction = "";
        idleActionAt = -10;
        idleNext = -1;
        idleActions = 0;
        faultsFired = 0;
        lastFaultEruption = poundAt = -10;
        slamFaults = 0;
        slamEruptedAt = -10;
    }

    /// <summary>The view the boss is drawn in for a heading. The current view is kept while
    /// the heading stays within the hold of it, so the drawing does not flutter between two.</summary>
    private string ViewFor(Vec heading)
    {
        // Rotation shifts the heading before it is matched, so view index n stands for the axis at
        // n quarter turns in that shifted frame.
        double angle = Math.Atan2(heading.Y, heading.X) + Rotation;
        // Views sit a quarter turn apart, so without this hold the view would flip at the halfway
        // line; staying within Hold of the current axis keeps the current view.
        if (OffView(angle, Array.IndexOf(Views, bossFacing)) <= Hold)
        {
            return bossFacing;
        }

        // The scan starts at view 0 and only a strictly nearer view replaces it, so on a tie the
        // lower index wins.
        int nearest = 0;
        foreach (int view in new[] { 1, 2, 3 })
        {
            if (OffView(angle, view) < OffView(angle, nearest))
            {
                nearest = view;
            }
        }

        // This is the only place the held view changes; DrawBoss compares against it to detect a
        // turn.
        bossFacing = Views[nearest];
        return bossFacing;
    }

    /// <summary>
    /// IEEERemainder wraps the difference into [-π, π], so the result is the short-way distance to
    /// the view's axis, 0 to π. At angle 3π/2 + 0.1 and view 0 it gives π/2 - 0.1, not 3π/2 + 0.1.
    /// </summary>
    private static double OffView(double angle, int view) =>
        Math.Abs(Math.IEEERemainder(angle - (view * Math.PI / 2), Math.PI * 2));

    /// <summary>
    /// Steps the angle toward the goal the short way round, by no more than most. From 0 toward
    /// 3π/2 with most 0.2 it gives -0.2, not +0.2.
    /// </summary>
    private static double TurnedBy(double angle, double goal, double most) =>
        angle + Math.Clamp(Math.IEEERemainder(goal - angle, Math.PI * 2), -most, most);

    private static double AngleOf(Vec way) => Math.Atan2(way.Y, way.X);

    // --- The boss slugging it out -------------------------------------------------------

    /// <summary>
    /// Where a signature reading is resolved, and only there: the windup strength, the
    /// co-located warnings and whichever signature timer is running. Every body's windup
    /// crossfades whatever its body carries, so it is answered once and handed on.
    /// </summary>
    private double Windup(Simulation fight)
    {
        // During the countdown or a death there is no windup, whatever warnings or timers are
        // live.
        if (fight.Countdown > 0 || DeathUnderway)
        {
            return 0;
        }

        double gathering = 0;
        foreach (WarningVolley warning in fight.Warnings.Where(warning => OnBossBody(warning, fight)))
        {
            // Strongest source wins, not a sum, so the result stays within 0 to 1. A warning with
            // 0.275 left of its delay gathers to 0.5.
            gathering = Math.Max(gathering, Gathered(warning.Delay - warning.Age, 0.55));
        }

        foreach (string channel in Signatures)
        {
            // A timer at zero or below is skipped; Gathered would read it as fully wound up.
            if (fight.Timers.TryGetValue(channel, out double left) && left > 0)
            {
                gathering = Math.Max(gathering, Gathered(left, 0.42));
            }
        }

        return gathering;
    }

    /// <summary>
    /// left at or above span gives 0 and left at 0 gives 1; a negative left clamps to 1.
    /// </summary>
    private static double Gathered(double left, double span) => Math.Clamp(1 - (left / span), 0, 1);

    /// <summary>How far along its phases the boss is, 0 to 1, from the simulation itself.
    /// This is what slows the breath down as the fight goes on.</summary>
    private static double FightProgress(Simulation fight)
    {
        int phases = fight.Encounter.Phases.Length;
        // A single-phase encounter returns 0 rather than dividing by zero. With 3 phases, index 1
        // gives 0.5.
        return phases <= 1 ? 0 : Math.Clamp((double)fight.PhaseIndex / (phases - 1), 0, 1);
    }

    /// <summary>Which sheet the body's action is drawn from. An attack reaction takes over
    /// from whatever the boss was doing, since that is what a reaction is.</summary>
    private static string StateOf(double death, double hurt, double fire, double windup, bool moving) =>
        death >= 0 ? "idle" : hurt > .5 || fire < 0.3 || windup > 0 ? "attack" : moving ? "walk" : "idle";

    /// <summary>
    /// A releasable pose's shape at an instant: the lunge that backs off before the blow
    /// and the wind-up crouch flat on the ground, with the recoil that snaps back the whole
    /// time it rings out.
    /// </summary>
    private (double Squash, double Stretch, Vec Shake) Squash(Simulation fight, double windup, double fire, double hurt, double death, double breath)
    {
        // The breath floats the body with no pose held at all, which is what stops it
        // looking like a drawing set down in the middle of the room.
        double squash = 1.0 - .012 * breath;
        // At breath 1 squash is 0.988 and stretch 1.025; at -1 they swap sides of 1.
        double stretch = 1.0 + .025 * breath;

        // With the attack reaction animated, the gather IS composed motion: the lean away
        // into the wind-up and the squat of the boss coming into the attack are drawn by
        // the gather frames themselves, so the anticipation squash steps aside rather than
        // compounding the same anticipation twice.
        if (anim.On("attack_shape"))
        {
            (double lean, double squat) = AnimationMotion.Windup(anim.Attack, windup);
            double recoil = AnimationMotion.Release(anim.Attack, fire);
            squash += anim.Attack.GatherDepth * JonesSprays * lean - .05 * squat + .085 * recoil;
            stretch += -anim.Attack.GatherDepth * lean + .065 * squat - .055 * recoil;
        }
        else
        {
            // A full windup takes squash to 0.95 and stretch to 1.06 before breath.
            squash -= .05 * windup;
            stretch += .06 * windup;

            // The release: a brief swell in the instant after the boss fires, over and
            // settled within the burst window.
            double eyes = fire < BurstFrom ? Math.Sin(fire / BurstFrom * Math.PI) : 0;
            // eyes is a half sine over fire from 0 to BurstFrom: 0 at the shot, 1 halfway through
            // the window, 0 again at its end.
            squash += EyeLeft * eyes;
            stretch -= .05 * eyes;
        }

        // The turning: a foreshortening squeeze over the view change rather than over the breath.
        if (anim.On("turn_squash"))
        {
            // Measured from bossTurnAt, which DrawBoss stamps whenever the drawn view changes.
            squash *= 1 - AnimationMotion.TurnSqueeze(anim.Turn, Time - bossTurnAt);
        }
        Vec shake = default;

        // Reactions and their shake only apply while the boss is not dying.
        if (death < 0)
        {
            (double reactSquash, double reactStretch, Vec reactShake) = ReactionPose(fight);
            squash += reactSquash;
            stretch += reactStretch;
            shake = reactShake * ShakeScale;
        }

        // blow peaks when hurt is 0.15 below MostGrowth and still at least 0.5: squash rises 0.14,
        // stretch drops 0.1. At hurt 0 or below there is none.
        double blow = hurt <= 0
            ? 0
            : Math.Sin(Math.PI * Math.Min(1, (MostGrowth - hurt) / .3)) * Math.Min(1, hurt / .5);
        squash += .14 * blow;
        stretch -= .1 * blow;
        return (squash, stretch, shake);
    }

    /// <summary>How hard the body shakes: the death's own shake, else the stagger while it
    /// is strong, else the wind-up.</summary>
    private static double Shake(IDeath end, double death, double hurt, double windup) =>
        death >= 0 ? end.DeathShake(death) : hurt > .6 ? 14 * Math.Max(0, hurt - .6) : 3 * Math.Max(0, windup - .6);

    private void DrawBoss(Simulation fight)
    {
        var look = ShowOf<IBody>(fight);
        var end = ShowOf<IDeath>(fight);

        double windup = Windup(fight);
        // ViewFor runs first because it may change bossFacing; the turn check below compares
        // against its answer.
        string view = ViewFor(bossLook);

        // The step between two views of the same boss is what the squash makes cheap to
        // lose: a turn is a momentary foreshortening the eye forgives rather than watches.
        if (view != bossDrawnFacing)
        {
            bossDrawnFacing = view;
            // The squeeze in Squash counts from this stamp, so it must be set before Squash is
            // called.
            bossTurnAt = Time;
        }

        ActorRhythm pace = anim.RhythmOf(fight.PresentationKey);

        // The breath comes from the boss's own rhythm, optionally slowing as the fight
        // goes on; without it, a plain sine drift.
        double breath = anim.On("boss_breath")
            ? AnimationMotion.Breath(pace, Time, anim.On("breath_by_phase") ? FightProgress(fight) : 0)
            : Math.Sin(Time * 2.3);

        (double squash, double stretch, Vec handlessMotion) = Squash(fight, windup, bossFire, bossHurt, finale, breath);

        double shake = Shake(end, finale, bossHurt, windup) * ShakeScale;
        // Two different rates on the axes keep the jitter from tracing a single line; with no
        // shake it stays zero.
        var jitter = shake <= 0 ? default(Vec) : new Vec(Math.Sin(fxTime * 91), JonesSprays * Math.Cos(fxTime * 77)) * shake;
        Vec at = fight.BossPresentationPosition + hurtPush;

        ActorPose pose = actorPose;
        // The position handed in already carries the jitter and the reaction motion.
        pose.Begin(windup, bossFire, bossHurt, finale, breath, fight.Countdown <= 0 && Channels.Any(fight.Timers.ContainsKey), at + jitter + handlessMotion, view, squash, stretch);
        pose.Undimmed();

        // finale is negative while alive; zero and above means a death is playing.
        bool dying = finale >= 0;
        if (dying)
        {
            end.DeathPose(this, fight, pose);
        }

        // Once the death pose has faded the body out, only its remains draw and everything below
        // is skipped.
        if (pose.Alpha <= 0f)
        {
            end.Remains(this, fight, at, finale);
            return;
        }

        // The shadow goes down first so the body draws over it.
        look.Shadow(this, pose);

        if (!dying)
        {
            Circle(fight.BossPresentationPosition, fight.Encounter.ContactRadius + 1, ShowOf<IEffects>(fight).Accent);
        }

        // The state is chosen after the death pose so a dying boss reads "idle" rather than any
        // attack.
        pose.State = StateOf(finale, bossHurt, bossFire, windup, BossMoving);
        pose.StaffGlow = true;
        pose.GlowAlways = false;

        // One value per encounter, so every phase of the fight shows the same appearance.
        pose.Look = look.Look(this, fight, finale);
        look.Stance(this, fight, pose);

        // The count is at least 1, so FrameOf's modulo never divides by zero.
        pose.Frame = FrameOf(pose.State, Math.Max(1, canvas.FrameCount(pose.Look + "/" + pose.State)), bossHurt, windup, bossFire, pace);

        // The body hovers, bobbing on its own rhythm and sinking as it winds up.
        double bob = anim.On("boss_hover")
            ? AnimationMotion.Hover(pace, Time)
            : Math.Sin(Time * 1.7) * 3;
        // With no bob, a full windup drops lift from 8 to 2.
        pose.Lift = 8 - (bob * AmbientScale) - (6 * windup);

        if (anim.On("idle_actions"))
        {
            // AtEase reads the pose before IdleActionPose alters it.
            UpdateIdleAction(fight, AtEase(fight, pose, windup, bossHurt, finale, bossFire));
            IdleActionPose(pose);
        }

        // The move's own motion, after the base has been set and before anything draws, so
        // the frame it lands in uses the lunging `pose.Pos` and `pose.Lift` rather than last frame's.
        look.Motion(this, fight, pose);
        // Behind draws before the body and Front after it; swapping them changes the layering.
        look.Behind(this, fight, pose);

        DrawBody(pose);
        look.Front(this, fight, pose);

        if (AnimReadout)
        {
            PoseReadout(pose, windup, bossFire, bossHurt, breath);
        }

        // The flash, over the frame just drawn.
        double flash = Flash(end, bossHurt, finale, windup);
        if (flash > 0)
        {
            // The flash repeats the body's exact frame and placement, scaled by its alpha, so a
            // fading body fades its flash too.
            Whiten(pose.Look + "/" + pose.State, pose.Frame, pose.Pos, bossLook, pose.Lift, flash * pose.Alpha, new Vector2((float)pose.Sx, (float)pose.Sy), null, pose.Facing, pose.Tilt, true);
        }
    }

    /// <summary>True when nothing on the stage is asking for the boss, so the pose it has
    /// idled into may be given back to him. Read before the animation runs, since the
    /// action it starts is itself what the idle record keys off.</summary>
    private bool AtEase(Simulation fight, ActorPose pose, double windup, double hurt, double death, double fire) =>
        pose.State == "idle"
        && windup <= 0 && hurt <= 0 && death < 0 && fire > HeldHigh
        && fight.Countdown <= 0 && !BossMoving;

    private void DrawBody(ActorPose pose)
    {
        string id = pose.Look + "/" + pose.State;
        int frames = Math.Max(1, canvas.FrameCount(id));
        var on = new Vector2((float)pose.Sx, (float)pose.Sy);

        // Onion skin over the BOSS action: the previous and next frame of this very
        // sequence, wrapping, so the seam reads as the cycle it is.
        if (OnionSkin && frames > 1)
        {
            // Adding frames before the modulo keeps the index non-negative: frame 0 of 6 shows 5
            // as the previous frame.
            Sprite(id, (pose.Frame + frames - 1) % frames, pose.Pos, bossLook, pose.Lift, .28 * pose.Alpha, on, new Color(255, 90, 90), pose.Facing, default, pose.Tilt, false, false, null, true, false);
            Sprite(id, (pose.Frame + 1) % frames, pose.Pos, bossLook, pose.Lift, .28 * pose.Alpha, on, new Color(90, 220, 255), pose.Facing, default, pose.Tilt, false, false, null, true, false);
        }

        // The main frame goes last so it sits over both onion layers.
        Sprite(id, pose.Frame, pose.Pos, bossLook, pose.Lift, pose.Alpha, on, pose.Tint, pose.Facing, default, pose.Tilt, pose.GlowAlways, pose.StaffGlow, null, true, false);
    }

    /// <summary>
    /// Which frame of the current action sheet to show, as `elapsed * speed mod count`.
    /// </summary>
    private int FrameOf(string state, int count, double hurt, double windup, double fire, ActorRhythm rhythm)
    {
        switch (state)
        {
            case "attack":
            case "sweep":
            case "cut":
                // A reaction holds its own opening, then FIRES at the burst's first frame, so
                // the simultaneous burst lands on the release rather than a beat behind it. The
                // tail after the burst has no frame of its own and holds the last.
                if (hurt > 0.5 || (windup > 0 && fire >= 0.3))
                {
                    return 0;
                }

                if (!anim.On("attack_shape"))
                {
                    // fire 0.15 gives frame 1 and anything from 0.2 up gives frame 2; the clamp
                    // bounds both ends.
                    return Math.Clamp((int)(fire * 10), 0, 2);
                }

                // The gather stands first, PAUSES at its last frame through the wind-up,
                // then releases through the remaining frames while the fault happens.
                double strike = anim.Attack.Frames.Length > 0 ? anim.Attack.Frames[0] : 0.1;
                // strike is the first entry of the attack's frames, else 0.1.
                return fire < 0 ? 0 : fire < strike ? 1 : 2;

            case "walk":
                // Accumulated frames off the simulation, so the feet keep pace with the
                // ground actually covered.
                return (int)BossWalkPhase % count;

            default:
                // Idle sways on the motion's own schedule, when one is set. Left alone the
                // drift is the shared counter, so every boss without a rhythm still idles at
                // three frames a second.
                return anim.On("boss_idle_rhythm") ? AnimationMotion.IdleFrame(rhythm, Time, count, 0) : (int)(Time * 3) % count;
        }
    }

    /// <summary>What the death's own animation does with the flash, so one stage brightens
    /// before it detonates and the other does nothing beyond the frame itself.</summary>
    private double Flash(IDeath end, double hurt, double death, double windup)
    {
        // Stagger wins over death and windup. A full windup floods at 0.15 to 0.25, pulsing with
        // the sine.
        if (hurt > 0)
        {
            return StaggerBlink(hurt) ? .9 * FlashScale : 0;
        }

        if (death >= 0)
        {
            return end.DeathFlash(this, death);
        }

        // The wind-up floods the body once it is past halfway, so it lands with the
        // blow rather than starting the instant a pattern is announced.
        return windup > .5 ? (windup - .5) * .5 * (.6 + (.4 * Math.Sin(Time * 24))) : 0;
    }

    /// <summary>
    /// The boss's vertical position as a set of numbers, with the frame it falls on, which
    /// is the answer to "is this the animation being played, or the body failing to follow
    /// it". Drawn once at the boss, and only under the toggle, since during a fight it is a
    /// readout rather than information.
    /// </summary>
    private void PoseReadout(ActorPose pose, double windup, double fire, double hurt, double breath)
    {
        int frames = Math.Max(1, canvas.FrameCount(pose.Look + "/" + pose.State));
        var text = new System.Text.StringBuilder();
        // The frame is shown counting from 1.
        text.Append($"{pose.Look}/{pose.State} {pose.Frame + 1}/{frames}  sx {pose.Sx:0.000} sy {pose.Sy:0.000} lift {pose.Lift:0.0}");
        // fire is capped at 9 so a long quiet spell does not widen the line.
        text.Append($"  windup {windup:0.00} fire {Math.Min(fire, 9):0.00} hurt {hurt:0.00}  breath {breath:+0.00;-0.00}  {pose.Facing}");

        if (bossReact.Length > 0)
        {
            text.Append("  react ").Append(bossReact);
        }

        // The idle action shows only while it is within its own duration.
        if (idleAction.Length > 0 && Time - idleActionAt < anim.IdleActions.Seconds)
        {
            text.Append("  idle ").Append(idleAction);
        }

        // Placed 28 zoomed units below the boss's screen point.
        Lettered(text.ToString(), World(pose.Pos) + new Vector2(0, (float)(28 * Zoom)), 11, new Color(255, 236, 200), false, true);
    }
}
