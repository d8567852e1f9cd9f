/*
 * Draws two boss encounters: a two-captain duel with boarders, cannons and a broadside finale, and
 * a decree phase with braziers, gilded floor tiles and crown-wave arcs whose gaps are marked as
 * shelter. DrawDuelActors drives each captain through DrawCaptain. The pose comes from the live
 * strike log (CaptainInTheFight) or from a timeline measured since the broadside
 * (CaptainAtTheEnd). The beard spring keeps its state in renderer fields (beardFight, beardOffset,
 * beardSpeed, beardClock) from frame to frame. Decree art is split into a floor pass (MidasFloor)
 * and a guide pass (DrawMidasGuides), both filtered by GuideVisible.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using DralaLin.Core;
using DralaLin.Presentation.Visuals;
using static DralaLin.Core.Measures;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Stacks two rings around DuelJones, a white one and a sea-coloured one passed EyeLeft, with
    /// different numeric arguments, then ten bubble bits in the sea colour and a pale tint.
    /// </summary>
    private void JonesFlinches(Simulation fight)
    {
        RingOut(fight.DuelJones, 80, 0.38, Color.White, 2);
        RingOut(fight.DuelJones, 150, 0.62, JonesSea, 1, EyeLeft);
        BurstOf(Bit.Bubble, fight.DuelJones, JonesSea, new Color(206, 255, 246), 10);
    }

    private void DrawDuelActors(Simulation fight, bool playing)
    {
        // ending is the time since the broadside once the duel is resolved, otherwise -1, so every
        // later `ending < 0` test reads as "fight still running"; reactions are computed only
        // while running and playing.
        double ending = fight.DuelResolved ? SinceBroadside(fight) : -1;
        (double Lift, double Tilt, double Bob) react = ending < 0 && playing
            ? FigureReaction(fight)
            : (0, 0, 0);

        // Idle actions advance only in the live, playing fight with both toggles on; DuelCalm
        // supplies whether the moment is quiet enough for one.
        if (ending < 0 && playing && anim.On("captain_reactions") && anim.On("idle_actions"))
        {
            UpdateIdleAction(fight, DuelCalm(fight));
        }

        DrawCaptain(fight, true, playing, ending, react);

        // While the fight runs, ending is -1, so Jones is drawn. After the broadside he vanishes
        // once ending passes JonesSprays, the time his spray begins.
        if (ending < JonesSprays)
        {
            DrawCaptain(fight, false, playing, ending, react);
        }

        var boarderIndex = 0;

        // The running index gives each boarder a distinct scatter offset for his walk cycle.
        foreach (var boarder in fight.DuelBoarders)
        {
            DrawBoarder(boarder, boarderIndex++);
        }

        // The finale overlay is drawn last so orbs, burst and headline sit above every figure.
        if (ending >= 0)
        {
            DrawBroadsideEnding(fight, ending);
        }
    }

    private void DrawCaptain(
        Simulation fight,
        bool jack,
        bool playing,
        double ending,
        (double Lift, double Tilt, double Bob) react)
    {
        // Jack stands at fight.Boss; the other captain stands at fight.DuelJones.
        var stands = jack ? fight.Boss : fight.DuelJones;

        var look = ending >= 0
            ? CaptainAtTheEnd(fight, jack, stands, ending)
            : CaptainInTheFight(fight, jack, stands, playing);

        var rhythm = anim.RhythmOf(jack ? "duel_jack" : "duel_jones");
        // Without the hover toggle, the fallback bob is a 2-unit sine. Jones is offset by 1.5
        // radians so the two captains never bob in step.
        var hover = anim.On("boss_hover")
            ? AnimationMotion.Hover(rhythm, Time)
            : 2.0 * Math.Sin(Time * 2.0 + (jack ? 0 : 1.5));

        // Base lift is 7 units, reduced by the hover scaled by AmbientScale; motion.Lift is added
        // later.
        var lift = 7 - hover * AmbientScale;

        // The hurt stagger applies only during the live fight.
        var struck = bossHurt > 0 && ending < 0;
        var kicked = stands - fight.Player;

        // The push points away from the player. When the player is within one unit (LengthSquared
        // ≤ 1), it falls back to straight up (0, -1) instead of normalising a near-zero vector.
        var shown = struck
            ? stands + (kicked.LengthSquared > 1 ? kicked.Normalized : new Vec(0, -1)) * hurtPush.Length
            : stands;

        // During a blink frame the sprite, and the shadow via the same tint, drop to 45% opacity.
        var tint = struck && StaggerBlink(bossHurt) ? 0.45f : 1f;

        canvas.Ellipse(World(stands), (float)(26 * Zoom), (float)(9 * Zoom),
            Canvas.WithOpacity(new Color(20, 14, 30), 0.4f * tint));

        // The idle-action flag is true when the current idle action is this captain's own, "preen"
        // for Jack or "settle" for Jones; after the broadside both stand Still.
        var motion = ending < 0
            ? FigureMoves(react, stands, fight, idleAction == (jack ? "preen" : "settle"))
            : Still;

        shown += motion.Push;
        lift += motion.Lift;

        var heldSheet = canvas.Join(look.Set, look.State);

        if (!jack)
        {
            heldSheet = SwungBeard(fight, heldSheet, look.Set, look.State, look.Frame, Facing(look.Heading));
        }

        // An identity squash is passed as null so Sprite applies no reaction scale.
        Vector2? reaction = motion.Squash == Vector2.One ? null : motion.Squash;

        Sprite(heldSheet, look.Frame, shown, look.Heading, lift, tint, reaction,
            null, null, default, 0, false, true, null, true, false);

        // Jack is never whitened by the finale. Jones follows JonesStruck's curve after the
        // broadside.
        var hurt = jack || ending < 0 ? 0 : JonesStruck(ending);

        if (struck && bossHurt > TentacleRise)
        {
            // A live hit overrides with a linear ramp. For example, bossHurt = TentacleRise +
            // 0.325 gives half of HeldHigh.
            hurt = (bossHurt - TentacleRise) / 0.65 * HeldHigh;
        }

        if (hurt > 0)
        {
            Whiten(heldSheet, look.Frame, shown, look.Heading, lift, hurt, reaction);
        }

        // The name tag sits 150 world units above the standing point, scaled by Zoom, and is
        // coloured per captain.
        Callout(
            jack ? "IRON JACK" : "DAVY JONES",
            World(stands) + new Vector2(0, (float)(-150 * Zoom)),
            12,
            jack ? JackGold : JonesSea);
    }

    // The seas keep order until somebody draws first; rhythm then falls to the duel plan.
    private bool DuelCalm(Simulation fight)
    {
        // Needs the countdown finished, no winner, no hurt, and both captains more than 1.15 s
        // past their last attack, the same window in which CaptainInTheFight keeps them facing
        // each other.
        return fight.Countdown <= 0
            && !fight.DuelResolved
            && bossHurt <= 0
            && fight.Elapsed - fight.DuelAttacks["jack"] > 1.15
            && fight.Elapsed - fight.DuelAttacks["jones"] > 1.15;
    }

    private string SwungBeard(Simulation fight, string sheet, string set, string state, int frame, string view)
    {
        if (!anim.On("steady_beard"))
        {
            return sheet;
        }

        // The beard follows whatever figure is being drawn; a look without its own beard
        // variant keeps its single sheet.
        var drawn = Art.BossLooks.Shown(sheet, anim.On);
        // Maps the look BossLooks picked back to a beard suffix: "" for the unchanged sheet, ".n0"
        // for the NearArm variant, ".s0" for the HeldStamps variant. Any other look gets null and
        // keeps the plain sheet.
        var variant = drawn == sheet
            ? ""
            : drawn == Art.NearArm.Before(sheet)
                ? ".n0"
                : drawn == Art.HeldStamps.Before(sheet)
                    ? ".s0"
                    : null;

        if (variant is null)
        {
            return sheet;
        }

        // Both sources give a whole offset in -2..2: the spring's clamped drift, or a rounded
        // 2·sin sway.
        var swing = anim.On("beard_follows")
            ? FollowedBeard(fight, state, frame, view)
            : BeardSway(Time);

        // For example, set "jones", swing -1 and variant ".n0" join to the sheet
        // "jones.beard-1.n0" for this state.
        var swung = canvas.Join(set + ".beard" + swing + variant, state);

        // If the swung sheet lacks the current frame index, the unswung sheet is kept so no frame
        // is missing.
        return canvas.FrameCount(swung) > frame ? swung : sheet;
    }

    internal static int BeardSway(double time)
    {
        // The sway has period GapGuideLife. Rounding 2·sin gives -2, -1, 0, 1 or 2.
        return (int)Math.Round(2 * Math.Sin(2 * Math.PI * time / GapGuideLife));
    }

    // A damped spring chasing the beard root, integrated a fixed slice at a time so the
    // same inputs swing the same way at any frame rate.
    private int FollowedBeard(Simulation fight, string state, int frame, string view)
    {
        // pull is the spring's angular frequency, 1.3 cycles per second; BeardDamping acts as its
        // damping ratio in the update below.
        const double pull = 2 * Math.PI * 1.3;

        var root = BeardRoot(state, frame, view);
        // The spring restarts at rest on the root when the fight object changes, the offset is
        // NaN, time runs backwards, or more than 0.5 s has passed, so no stale swing carries
        // across a pause or restart.
        var reset = !ReferenceEquals(beardFight, fight) || double.IsNaN(beardOffset)
            || Time < beardClock || Time - beardClock > 0.5;

        if (reset)
        {
            beardFight = fight;
            beardOffset = root;
            beardSpeed = 0;
            beardClock = Time;
        }

        // Runs one update for each BeardStep boundary crossed between the last draw and now. A
        // draw that crosses none leaves the spring untouched, yet the clock still advances.
        for (var part = (long)Math.Floor(beardClock / BeardStep); part < (long)Math.Floor(Time / BeardStep); part++)
        {
            // Semi-implicit Euler: the speed is updated first and the new speed moves the offset.
            beardSpeed += (pull * pull * (root - beardOffset) - 2 * BeardDamping * pull * beardSpeed) * BeardStep;
            beardOffset += beardSpeed * BeardStep;
        }

        beardClock = Time;

        var drift = beardOffset - root;

        // Drift is mirrored for the left view, rounded half up and clamped to -2..2. For example,
        // a drift of 1.4 gives 1 in the right view and -1 in the left.
        return (int)Math.Clamp(Math.Floor((view == "left" ? -drift : drift) + 0.5), -2, 2);
    }

    // Where this view's beard root stands, measured off the renderer's own figures so the
    // swung beard rejoins the head both sides and under every strike pose.
    private double BeardRoot(string state, int frame, string view)
    {
        // Compares the beard mark of this state and frame with the idle frame-0 mark in the same
        // view. Half their x difference is the root shift, or 0 if either mark is absent.
        var marks = canvas.Marks($"jones/{state}/{frame}/{view}#beard");
        var rest = canvas.Marks($"jones/idle/0/{view}#beard");

        var seated = marks.Count > 0 && rest.Count > 0
            ? (marks[0][0] - rest[0][0]) / 2.0
            : 0;

        // Adds a fixed ±3 per side view. For example, marks at x 10 and 6 in the right view give 2
        // + 3 = 5.
        return seated + (view == "right" ? 3 : view == "left" ? -3 : 0);
    }

    private static double JonesStruck(double ending)
    {
        // Zero outside the open window between BeardDamping and JonesSprays on the ending clock.
        if (ending <= BeardDamping || ending >= JonesSprays)
        {
            return 0;
        }

        var into = (ending - BeardDamping) / (JonesSprays - BeardDamping);

        // A sine hump across the window, reaching HeldHigh at its midpoint and falling back to
        // zero at JonesSprays.
        return HeldHigh * Math.Sin(into * Math.PI);
    }

    private static CaptainShown CaptainAtTheEnd(
        Simulation fight,
        bool jack,
        Vec stands,
        double ending)
    {
        // Each captain faces the other. Jones stays on idle frame 0 through the whole finale.
        var toward = (jack ? fight.DuelJones : fight.Boss) - stands;

        if (!jack)
        {
            return new CaptainShown("jones", "idle", 0, toward);
        }

        if (ending >= FloatBreath)
        {
            return new CaptainShown("jack", "idle", 0, toward);
        }

        // Jack holds his aim, stepping one frame per 0.1 s from frame 4 and capped at 7. For
        // example, ending 0.25 gives frame 6. From FloatBreath on, he returns to idle frame 0.
        return new CaptainShown("jack", "aim", Math.Min(7, 4 + (int)(ending / 0.1)), toward);
    }

    // A strike that has burned out gives the body back to walking or the idle cycle, as
    // ever; burning, the fight is played back from the log.
    private CaptainShown CaptainInTheFight(
        Simulation fight,
        bool jack,
        Vec stands,
        bool playing)
    {
        var who = jack ? "jack" : "jones";
        var set = jack ? "jack" : "jones";

        var since = fight.Elapsed - fight.DuelAttacks[who];
        // For 1.15 s after an attack the captain turns to his opponent; after that he keeps the
        // heading stored in DuelHeadings.
        var toward = since < 1.15 ? (jack ? fight.DuelJones : fight.Boss) - stands : fight.DuelHeadings[who];

        var strike = LatestStrike(fight, who);

        if (strike == "aim" && jack && since < 0.9)
        {
            // Jack's aim spreads eight frames over 0.9 s. For example, since 0.45 gives frame 4.
            // Jones with an "aim" strike skips this branch.
            return new CaptainShown(set, "aim", Math.Min(7, (int)(since / 0.9 * 8)), toward);
        }

        if (strike != "aim" && since < 0.45)
        {
            // Any other strike plays for 0.45 s, framed by DuelStrikeFrame.
            return new CaptainShown(set, strike, DuelStrikeFrame(since, strike), toward);
        }

        // Walking needs the countdown at exactly 0, playback on and no winner. The cycle runs 5
        // frames a second over 4 frames, and desync shifts Jones by two frames.
        if (playing && fight.Countdown == 0 && !fight.DuelResolved)
        {
            var shift = anim.On("desync") && !jack ? 2 : 0;

            return new CaptainShown(set, "walk", (int)(fight.Elapsed * 5 + shift) % 4, toward);
        }

        var rhythm = anim.RhythmOf(jack ? "duel_jack" : "duel_jones");
        // Otherwise the idle cycle runs, either from the named rhythm or a plain 3 frames a
        // second.
        var frame = anim.On("boss_idle_rhythm")
            ? AnimationMotion.IdleFrame(rhythm, Time, 4, jack ? 1 : 2)
            : (int)(Time * 3) % 4;

        return new CaptainShown(set, "idle", frame, toward);
    }

    // The most recent act of a captain, posed by how many broadsides Jack has fired.
    private static string LatestStrike(Simulation fight, string who)
    {
        var log = fight.DuelEvents;
        // Finds the last event by this captain; with none, he defaults to "attack".
        var last = log.FindLastIndex(e => e.Who == who);

        if (last < 0)
        {
            return "attack";
        }

        // Counts Jack's broadsides in the whole log and passes one less, so the count is -1 before
        // the first broadside. A null pose from DuelPoses also falls back to "attack".
        var first = log.Count(IsBroadside);

        return DuelPoses.For(who, log[last].Action, first - 1) ?? "attack";
    }

    private static bool IsBroadside((double At, string Who, string Action) happened)
    {
        return happened.Who == "jack" && happened.Action == "broadside";
    }

    // Orbs sweep out from Jack's deck to Jones, burst there, and a plume rises over the seas.
    private void DrawBroadsideEnding(Simulation fight, double ending)
    {
        var zoom = (float)Zoom;

        var cell = ArtPixel;

        // The awning lifts both ends of the flight 65 world units above the captains' feet.
        var awning = new Vector2(0, -65f * zoom);

        var from = World(fight.Boss) + awning;
        var to = World(fight.DuelJones) + awning;

        foreach (var index in new[] { 0, 1, 2, 3, 4 })
        {
            // Five orbs leave 0.035 s apart, each crossing in 0.32 s. They are hidden before
            // launch and after arrival.
            double into = Math.Clamp((ending - index * 0.035) / 0.32, 0, 1);
            if (into <= 0 || into >= 1)
            {
                continue;
            }

            // The bow is sin(into·π)·(index−2)·13. The middle orb flies straight and the outer
            // ones bow to opposite sides; for example, index 4 at into 0.5 sits 26 units, times
            // zoom, below the line.
            Vector2 place = Vector2.Lerp(from, to, (float)into)
                + new Vector2(0, (float)(Math.Sin(into * Math.PI) * (index - 2) * 13 * zoom));

            DrawShotForm("orb", 0, SnapToPixel(place), zoom * 0.8f, 0, JackGold);
        }

        if (ending > BurstFrom && ending < BurstEnds)
        {
            BroadsideBurst(to, ending - BurstFrom, cell);
        }

        if (ending > JonesSprays && ending < SprayGone)
        {
            SeaSpray(World(fight.DuelJones), ending, cell);
        }

        // The winner headline stays up through the whole finale, under the burst and spray
        // windows.
        Headline("IRON JACK WINS", new Vector2(ViewCenter.X, 140), LaneStart, JackGold);
    }

    private void BroadsideBurst(Vector2 centre, double since, float cell)
    {
        // Opacity falls linearly from 1 and reaches 0 when since equals MostGrowth.
        var opacity = (float)(1 - since / MostGrowth);
        var cells = (int)Math.Ceiling(cell);

        for (var index = 0; index < 16; index++)
        {
            // Sixteen spokes step by the golden angle so no two line up. Their speeds cycle 48,
            // 61, 74 and 87 units a second with index % 4.
            var way = ScreenWay(index * GoldenAngle);
            var distance = (float)(since * (48 + index % 4 * 13) * Zoom);

            var colour = Canvas.WithOpacity(index % 2 == 0 ? JackGold : JonesSea, opacity);

            // Each spoke is three cells in a row, trailing one cell apart outward from the front.
            foreach (var step in new[] { 0f, 1f, 2f })
            {
                var at = SnapToPixel(centre + way * (distance + step * cell));

                canvas.Rect(
                    new Rectangle((int)(at.X - cell / 2), (int)(at.Y - cell / 2), cells, cells),
                    colour);
            }
        }
    }

    // The spray's own time caps its life, however late the moment draws this.
    private void SeaSpray(Vector2 feet, double ending, float cell)
    {
        // Fades linearly with ending and reaches 0 at SprayGone.
        var opacity = (float)Math.Max(0, 1 - ending / SprayGone);
        var block = (int)Math.Ceiling(cell * 2);
        var cells = (int)Math.Ceiling(cell);

        for (var index = 0; index < 18; index++)
        {
            var sway = (float)(Math.Sin(index * 2.4 + ending) * 18 * Zoom);
            // Drops rise faster as ending grows, and each higher index starts 3 units further up.
            var rise = (float)((30 + ending * 35 + index * 3) * Zoom);

            Vector2 drop = SnapToPixel(feet + new Vector2(sway, -rise));

            canvas.Rect(
                new Rectangle((int)(drop.X - cell), (int)(drop.Y - cell), block, block),
                Canvas.WithOpacity(JonesSea, opacity));

            // The pale cell shares the block's top-left corner, putting a highlight in the
            // upper-left quarter of each drop.
            canvas.Rect(
                new Rectangle((int)(drop.X - cell), (int)(drop.Y - cell), cells, cells),
                Canvas.WithOpacity(new Color(220, 255, 248), opacity));
        }
    }

    private void DrawBoarder(
        DuelBoarder boarder,
        int index)
    {
        var waking = boarder.Age < boarder.Wake;

        // Each boarder keeps his own step.
        var scatter = anim.On("desync") ? Art.Scatter.Fraction(index, 6300) : 0;

        var colour = boarder.Kind == "raider" ? Canvas.Gold : Canvas.Sea;

        if (waking)
        {
            // While waking, the dashed ring shrinks from radius 50 to 20 as Age approaches Wake,
            // and the sprite draws at 35% opacity.
            var rise = (float)(boarder.Age / boarder.Wake);

            DashedRing(World(boarder.Pos), (float)((20 + 30 * (1 - rise)) * Zoom),
                Canvas.WithOpacity(colour, 0.7f), Time);
        }

        var footprint = new Vector2(14, 5) * (float)Zoom;

        canvas.Ellipse(World(boarder.Pos), footprint.X, footprint.Y, Color.Black * 0.3f);

        // The walk runs 6 frames a second; the scatter fraction shifts the start by up to four
        // frames.
        Sprite(
            canvas.Join(boarder.Kind, "walk"),
            (int)(boarder.Age * 6 + scatter * 4) % 4,
            boarder.Pos,
            boarder.Heading,
            4,
            waking ? 0.35 : 1,
            null, null, null, default, 0, false, true, null, false, false);

        // In a boarder's last half second before firing, an arc above him grows from the top. For
        // example, ShotClock 0.25 sweeps half a circle, and the circle closes as it reaches 0.
        if (!waking && boarder.ShotClock < 0.5)
        {
            var filled = (float)(boarder.ShotClock / 0.5);

            double start = -Math.PI / 2;

            canvas.Arc(World(boarder.Pos) - new Vector2(0, (float)(30 * Zoom)),
                (float)(9 * Zoom), start, start + 2 * Math.PI * (1 - filled), colour, 2);
        }
    }

    private void DrawDuelCannons(Simulation s)
    {
        // Each gun mouth is drawn at its angle with the time since it fired; ShipGuns switches the
        // sprite set.
        foreach (var (mouth, angle) in s.DuelGunAngles)
        {
            DrawCannon(
                mouth,
                Vec.Direction(angle),
                SinceCannonFired(s, mouth),
                ShipGuns ? "gun/crown" : "gun");
        }
    }

    // The duel sheds its blue day for the shared night look by measure.
    private bool DuelLife => anim.On("arena_life_duel");

    private double DuelNight(Simulation s)
    {
        // Night applies only in the "duel" encounter with its life toggle on.
        if (s.Encounter.Key != "duel" || !DuelLife)
        {
            return 0;
        }

        // Scales heat by 1.12 and caps at 1, so full night arrives at a heat of about 0.89.
        return Math.Min(1, DuelHeat(s) * 1.12);
    }

    private Color Nightfall(Simulation s, Color day, float deepest)
    {
        var night = DuelNight(s);

        if (night <= 0)
        {
            return day;
        }

        // Sunset scales each channel by deepest with a cool bias: red ×0.85, green ×0.90, blue
        // ×1.25 capped at 1. For example, grey 200 with deepest 0.5 gives red ≈ 85 and blue 125.
        var sunset = new Color(
            day.R * deepest * 0.85f / 255f,
            day.G * deepest * 0.90f / 255f,
            Math.Min(1f, day.B * deepest * 1.25f / 255f),
            day.A / 255f);

        // night blends from the day colour to that sunset, returning day unchanged at zero.
        return Color.Lerp(day, sunset, (float)night);
    }

    /// <summary>
    /// Aurora strength rises from 1 by day to 1.9 at full night.
    /// </summary>
    private double AuroraByNight(Simulation s) => 1 + 0.9 * DuelNight(s);

    private bool VaultBraziers => anim.On("vault_braziers");

    private string BrazierFrame(Standing brazier)
    {
        var frame = 0;

        if (Budget.MovingScenery)
        {
            // Braziers flicker at 6 frames a second when moving scenery is allowed; each one's
            // position sets its phase offset in frames.
            frame = (int)Mod(Math.Floor(Time * 6 + BrazierBeat(brazier.Foot) * 4), 4);
        }

        return $"{brazier.Sprite}/{frame}";
    }

    private static double BrazierBeat(Vec foot)
    {
        // Turns the foot position into a phase fraction so neighbouring braziers don't flicker
        // together.
        return Mod(foot.X * 0.013 + foot.Y * 0.007, 1);
    }

    // The vault's braziers, standing on their feet; at whole-pixel scale they snap to pixels.
    private void DrawBraziersLying()
    {
        if (!VaultBraziers)
        {
            return;
        }

        var scale = (float)(3 * Zoom);

        foreach (var brazier in VaultBraziersAt)
        {
            var sprite = BrazierFrame(brazier);
            var art = canvas.Texture(sprite);
            // The origin sits at the bottom centre of the art, on half-pixel offsets, so the
            // sprite stands on its foot point.
            var origin = new Vector2(art.Width / 2 + 0.5f, art.Height - 0.5f);
            var foot = World(brazier.Foot);

            if (scale >= 1f)
            {
                InPixels(() => canvas.Image(sprite, foot, scale, (float)Rotation, null, origin, null));
            }
            else
            {
                canvas.Image(sprite, foot, scale, (float)Rotation, null, origin, null);
            }
        }
    }

    private bool MidasFinalPhase(Simulation s)
    {
        return s.PresentationKey == "midas"
            && s.PhaseIndex + 1 == s.Encounter.Phases.Length;
    }

    // The decree whose halo the shades should crown: the freshest one still fuming.
    private static RoyalDecree MidasDecree(Simulation fight)
    {
        RoyalDecree eldest = null;

        foreach (var decree in fight.RoyalDecrees)
        {
            // A decree stops counting FloatBreath after its fuse ends.
            if (decree.Age >= decree.Delay + FloatBreath)
            {
                continue;
            }

            // Among the remaining decrees, the one with the smallest Age wins, and the earlier one
            // in list order on ties; with none, the result is null.
            if (eldest is null || decree.Age < eldest.Age)
            {
                eldest = decree;
            }
        }

        return eldest;
    }

    // The final phase keeps the halo breathing; a fresh strike flares it.
    private float HaloFlare(Simulation s)
    {
        // In the final phase the flare never drops below FloatBreath.
        var waiting = MidasFinalPhase(s) ? FloatBreath : 0d;

        // A fresh strike flares fully and fades over 0.5 s. For example, bossFire 0.2 gives 0.6.
        var blazing = bossFire < 0.5 ? 1 - bossFire / 0.5 : 0d;

        return (float)Math.Max(waiting, blazing);
    }

    private void DrawSunHalo(Simulation fight, Vec feet, double lift, float shown)
    {
        if (shown <= 0)
        {
            return;
        }

        var flare = HaloFlare(fight);
        var zoom = (float)Zoom;
        // t turns the whole crown at FloatBreath radians a second.
        var t = Time * FloatBreath;

        // The rays fan out from just behind the head, so the gilt shows around the hair,
        // never a plate over it.
        var behindHead = World(feet);
        behindHead.Y += (float)((lift - 96) * Zoom);

        if (Budget.Glows)
        {
            // Glow opacity rises from 0.35 to 0.65 of shown with flare, and its radius from 40 to
            // 70 units, added additively.
            var light = Canvas.WithOpacity(Gilt, (0.35f + 0.3f * flare) * shown);
            var spread = (40 + 30 * flare) * zoom;

            Additive(() => canvas.Glow(behindHead, spread, light));
        }

        var tone = Color.Lerp(HaloAmber, HaloGold, flare);
        var strength = 0.45f + 0.55f * flare;

        // Rays fan evenly, long and short in turn, so the head sits in a crown.
        foreach (var index in SunRays)
        {
            // Even rays reach 26 units and odd ones 18, each up to 40% longer at full flare,
            // spaced a twelfth of a turn apart.
            var reach = (index % 2 == 0 ? 26f : 18f) * (1 + 0.4f * flare) * zoom;

            HaloRay(behindHead, ScreenWay(t + index * (2 * Math.PI) / 12), reach,
                tone, shown * strength);
        }
    }

    // Evenly spaced square dabs stepping out along one ray.
    private void HaloRay(Vector2 from, Vector2 way, float reach, Color tone, float strength)
    {
        var zoom = (float)Zoom;
        var inner = 14f * zoom;
        var half = 1.5f * zoom;
        // The dab size never falls below 2 pixels at small zoom.
        var cell = (int)Math.Max(2, 3 * zoom);

        // Dabs start 14 units out and step every 4 units. Each fades linearly to 30% of the ray's
        // strength at its far end.
        for (var step = inner; step < inner + reach; step += 4 * zoom)
        {
            var at = from + way * step;
            var colour = Canvas.WithOpacity(tone, strength * (1 - (step - inner) / reach * 0.7f));

            canvas.Rect(new Rectangle((int)(at.X - half), (int)(at.Y - half), cell, cell), colour);
        }
    }

    // One arc with a gap in it: once live, a solid band with gilt edges over the span;
    // always the warning stroke.
    private void DrawCrownWave(RoyalDecree decree)
    {
        var centre = World(decree.Pos);

        // The arc runs from Angle+HalfGap round to Angle−HalfGap plus a full turn, leaving a gap
        // of 2·HalfGap centred on Angle, offset by the view Rotation.
        var left = Rotation + decree.Angle + decree.HalfGap;
        var right = left + 2 * Math.PI - 2 * decree.HalfGap;

        var zoom = (float)Zoom;
        var reach = (float)(decree.Radius * Zoom);

        // Once the fuse has run, the wave gets a WaveBand backing, a 45% gold band 2·band wide,
        // and gilt lines at both band edges.
        if (decree.Age >= decree.Delay)
        {
            var band = (float)(decree.HalfWidth * Zoom);
            var chevron = Math.Max(1, 2 * zoom);

            canvas.Arc(centre, reach, left, right, WaveBand, 2 * (band + chevron));
            canvas.Arc(centre, reach, left, right, Canvas.WithOpacity(Canvas.Gold, 0.45f), 2 * band);
            canvas.Arc(centre, reach - band, left, right, Gilt, chevron);
            canvas.Arc(centre, reach + band, left, right, Gilt, chevron);
        }

        canvas.Arc(centre, reach, left, right, Canvas.Gold, WarnStroke);
    }

    private static float ShadeGather(RoyalDecree decree)
    {
        // Starts at TentacleRise, grows by 0.55 over the fuse, and caps at 1.
        return (float)Math.Min(1, 0.55 * decree.Age / decree.Delay + TentacleRise);
    }

    // The safe wedge: two corners sixty-five units out at the gap's edges, and a fan of
    // far corners across the gap.
    private static void ShadeWedge(RoyalDecree decree, Span<Vec> corners)
    {
        var start = decree.Angle - decree.HalfGap;
        var span = 2 * decree.HalfGap;

        // The buffer must hold 12 corners. Index 0 is the near start corner, 1–10 fan from start
        // to end at 1500 units, and the last is the near end corner, so the polygon closes around
        // the gap.
        corners[0] = decree.Pos + Vec.Direction(start) * 65;
        corners[^1] = decree.Pos + Vec.Direction(start + span) * 65;

        for (var index = 1; index <= 10; index++)
        {
            corners[index] = decree.Pos
                + Vec.Direction(start + span * (index - 1) / 9) * 1500;
        }
    }

    // The shade's floor, deepening as the fuse runs out.
    private void DrawShadeFloor(RoyalDecree decree)
    {
        var gather = ShadeGather(decree);

        Span<Vec> wedge = stackalloc Vec[12];

        ShadeWedge(decree, wedge);

        FillWorld(wedge, Canvas.WithOpacity(ShadeDeep, gather * 0.2f));

        // A few motes drifting out along the shade.
        var spread = 2 * decree.HalfGap * HeldHigh;

        foreach (var index in ShadeMotes)
        {
            // Each mote starts at its own journey phase and takes 20 s per trip. The golden-ratio
            // fraction scatters their bearings.
            var journey = Mod(index * 0.071 + Time * 0.05, 1);
            double bearing = decree.Angle + spread * (index * 0.618 % 1 - 0.5);

            var distance = 120 + 700 * journey;
            // A mote travels from 120 to 820 units out, peaking at half opacity mid-trip, scaled
            // by gather.
            var rise = (float)(0.5 * Math.Sin(Math.PI * journey)) * gather;

            Circle(decree.Pos + Vec.Direction(bearing) * distance,
                2, Canvas.WithOpacity(ShadeBlue, rise), 0);
        }
    }

    // The gap's pair of gilt edges with their chevrons.
    private void DrawShadeGap(RoyalDecree decree)
    {
        var gather = ShadeGather(decree);

        foreach (var side in Sides)
        {
            DrawGiltEdge(decree, side, gather);
        }
    }

    private void DrawGiltEdge(RoyalDecree decree, int side, float gather)
    {
        // side selects one gap edge, at Angle ± HalfGap; across is that edge turned a quarter turn
        // for the chevron arms.
        var along = Vec.Direction(decree.Angle + decree.HalfGap * side);
        var across = Vec.Direction(decree.Angle + decree.HalfGap * side - side * Math.PI / 2);

        // A dark underlay, then the gilt edge over it.
        Line(decree.Pos + along * 70, decree.Pos + along * 1500,
            Canvas.WithOpacity(Canvas.Bg, 0.55f * gather), 5);
        Line(decree.Pos + along * 70, decree.Pos + along * 1500,
            Canvas.WithOpacity(Gilt, 0.85f * gather), 2);

        // Chevrons along the edge, fading as they reach outward.
        for (var depth = 100.0; depth < 1450; depth += 46)
        {
            // Chevrons every 46 units from 100 out fade linearly with depth but keep at least a
            // quarter of gather.
            var tip = gather * (float)Math.Clamp(1 - (depth - 100) / 1350, 0.25, 1);

            Vec joint = decree.Pos + along * depth;
            Vec point = joint + along * 11;

            // Each chevron's two arms meet at the joint and reach 11 units outward. One arm is
            // gilt and the other WaveRim.
            Line(joint, point + across * 7, Canvas.WithOpacity(Gilt, 0.8f * tip), 2);
            Line(joint, point - across * 7, Canvas.WithOpacity(WaveRim, 0.7f * tip), 2);
        }
    }

    // The vault's floor: gilded squares, then each decree's shade (when guided) and its
    // crown wave.
    private void MidasFloor(Simulation fight)
    {
        for (var index = 0; index < fight.GoldTiles.Count; index++)
        {
            DrawGoldTile(fight.GoldTiles[index]);
        }

        // Per decree the shade is drawn before its wave, so the wave lies over its own shade; all
        // tiles are drawn before either.
        foreach (var decree in fight.RoyalDecrees)
        {
            var guided = decree.GuideVisible(fight.Player);

            if (guided)
            {
                DrawShadeFloor(decree);
            }

            DrawCrownWave(decree);
        }
    }

    private void DrawGoldTile(GoldTile gilded)
    {
        if (SquareTiles)
        {
            DrawSquareTile(gilded);
            return;
        }

        // Tiles sit on an 80-unit grid, and the grid cell picks the variant. For example, column
        // 1, row 2 gives 7 + 22 = 29, variant 2.
        var column = Math.Round(gilded.Pos.X / 80);
        var row = Math.Round(gilded.Pos.Y / 80);

        // Three variants staggered over the grid, so neighbouring squares don't shimmer
        // together.
        var variant = (int)Mod(7 * column + 11 * row, 3);

        // Active squares shimmer; waking squares step through the first four frames.
        var frame = gilded.Active
            ? ShimmerFrame(gilded.Age - gilded.Delay, variant)
            : Math.Min(3, (int)(4 * gilded.Age / gilded.Delay));

        var zoom = (float)Zoom;
        var quarter = (float)Rotation;

        var key = GoldKeys[variant][frame];

        canvas.Image(key, World(gilded.Pos), zoom, quarter);
    }

    private static int ShimmerFrame(double live, int variant)
    {
        // Shimmer runs 8 frames a second over six frames, with each variant two frames apart. For
        // example, live 0.5, variant 1 gives 4 + 6 % 6 = 4.
        return 4 + (int)(live * 8 + variant * 2) % 6;
    }

    private static string[][] GoldTileKeys()
    {
        // Builds the 3 × 10 key table for the variant and frame lookup in DrawGoldTile.
        var keys = new string[3][];

        for (var variant = 0; variant < keys.Length; variant++)
        {
            keys[variant] = new string[10];

            for (var frame = 0; frame < 10; frame++)
            {
                keys[variant][frame] = $"gold/{variant}/{frame}";
            }
        }

        return keys;
    }

    private void DrawMidasGuides(Simulation s)
    {
        // One 12-corner stack buffer is reused for every decree's wedge.
        Span<Vec> wedge = stackalloc Vec[12];

        foreach (var decree in s.RoyalDecrees)
        {
            if (!decree.GuideVisible(s.Player))
            {
                continue;
            }

            // The shelter fill is skipped when SafeSpace is Off. The gap edges and pointer are
            // still drawn.
            if (SafeSpace != SafeSpaceLook.Off)
            {
                ShadeWedge(decree, wedge);
                SafeGap(wedge);
            }

            DrawShadeGap(decree);
            DrawShadePointer(s, decree);
        }

        // The headline follows the first guided decree in list order.
        var guided = FirstGuidedDecree(s);

        if (guided is not null)
        {
            EdgeCallout(DecreeHeadline(guided), new Vector2(ViewCenter.X, LaneStart * 5),
                ChevronsPerRing, ShadeBlue);
        }
    }

    private static RoyalDecree FirstGuidedDecree(Simulation s)
    {
        foreach (var decree in s.RoyalDecrees)
        {
            if (decree.GuideVisible(s.Player))
            {
                return decree;
            }
        }

        return null;
    }

    private string DecreeHeadline(RoyalDecree decree)
    {
        // Before the fuse ends, the headline counts down to one decimal, for example "1.4s",
        // through the decreeGuideText buffer.
        if (decree.Age < decree.Delay)
        {
            var fuse = decree.Delay - decree.Age;

            return decreeGuideText.Show(decreeGuideText.Buffer,
                $"ROYAL DECREE  /  {fuse:0.0}s  /  SHELTER IN THE SHADE");
        }

        // After the fuse, a fixed line announces the open shade.
        return "SUNWALL  /  THE SHADE IS OPEN";
    }
}
