/*
 * Draws several arena effects: the safe deck of a shelter lightning strike, the boss eye's blinks
 * and its death fade, drift and closing star, the starsea's drifting kin and turning rim, and the
 * tide's chevron rings or motes around the boss. Most parts are switched on by anim.On flags, and
 * Budget.MovingScenery freezes their motion when it is off. FlowTide is the only method here that
 * keeps state: it advances tideTravel each frame, and DrawTideRings and DrawTideDust read that
 * value. When a different Simulation instance arrives, FlowTide resets tideTravel to zero.
 */
using System;

using DralaLin.Core;

using Color = Microsoft.Xna.Framework.Color;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace DralaLin.Presentation;

// Shelter's lightning deck, the boss eye's blink and farewell, the starsea's kin and rim,
// and the lake's tide rings.
public sealed partial class ArenaRenderer
{
    /// <summary>
    /// The edges and brackets below expect corners 0 and 1 along the top and 3 and 2 along the
    /// bottom, with 0 and 3 on the left side.
    /// </summary>
    private void DrawWardLane(ShelterLightning strike,
        ReadOnlySpan<Vec> corners, float charge, bool landed)
    {
        // A strike with SafeX gets side edges, corner brackets and closer image spacing, which is
        // 90 instead of 220.
        bool cross = strike.SafeX.HasValue;
        var deck = new DeckArea(strike.SafeLeft, strike.SafeRight, strike.SafeMin, strike.SafeMax);
        // Breath pulses between 0.64 and 1.0, and it pulses faster as charge rises, from 4 rad/s
        // at charge 0 to 12 at charge 1.
        float breath = Budget.MovingScenery && !landed
            ? (float)(0.82 + 0.18 * Math.Sin(strike.Age * (4f + 8f * charge)))
            : 1f;

        // The plot fades out once the ward lifts; a strike that has not landed shows none.
        float live = strike.Active
            ? 1f
            : (float)Math.Clamp(1d - (strike.Age - strike.Delay - strike.HoldDuration) / 0.3, 0d, 1d);
        if (!landed) { live = 0f; }

        DeckFill(deck, Canvas.WithOpacity(ShelterMint, 0.10f));

        // Faint nested bands along the deck's edges, brighter at the outside.
        foreach (int k in new[] { 0, 1, 2 })
        {
            // Each band is 12 thick, so k = 0, 1 and 2 cover 0–12, 12–24 and 24–36 in from each
            // edge, at opacity 0.13, 0.095 and 0.06 times breath; the side bands stop 36 short of
            // top and bottom so they don't overlap those.
            double s = k * 12, keel = 12;
            var ink = Canvas.WithOpacity(ShelterMint, (0.13f - 0.035f * k) * breath);
            DeckFill(new DeckArea(deck.Left, deck.Right, deck.Top + s, deck.Top + s + keel), ink);
            DeckFill(new DeckArea(deck.Left, deck.Right, deck.Bottom - s - keel, deck.Bottom - s), ink);
            if (cross)
            {
                DeckFill(new DeckArea(deck.Left + s, deck.Left + s + keel, deck.Top + 36, deck.Bottom - 36), ink);
                DeckFill(new DeckArea(deck.Right - s - keel, deck.Right - s, deck.Top + 36, deck.Bottom - 36), ink);
            }
        }

        // At full live the line colour sits halfway to ShelterPale.
        var line = Color.Lerp(ShelterMint, ShelterPale, 0.5f * live);
        LitEdge(corners[0], corners[1], line, breath, new Vec(0, 1));  // top
        LitEdge(corners[3], corners[2], line, breath, new Vec(0, -1)); // bottom
        if (cross)
        {
            LitEdge(corners[0], corners[3], line, breath, new Vec(1, 0));  // left (inward = +x)
            LitEdge(corners[1], corners[2], line, breath, new Vec(-1, 0)); // right

            for (int w = 0; w < 4; w++) { Bracket(corners[w], w, line); }
        }

        // The plot itself: a row of ward images over the safe ground.
        double step = cross ? 90 : 220;
        // Variant 1 shows once the strike has landed, and before that only near the top of each
        // breath pulse.
        string ward = "storm/ward/" + (breath > 0.95f || live > 0f ? 1 : 0);
        float scale = (float)(2.0 * Zoom);
        // The images start 45 in from SafeLeft and stop 25 short of SafeRight. For a deck from 0
        // to 300, step 220 places two images, at 45 and 265, and step 90 places three, at 45, 135
        // and 225.
        for (double x = strike.SafeLeft + 45; x < strike.SafeRight - 25; x += step)
        {
            Vector2 at = World(new Vec(x, strike.SafeY));
            if (scale >= 1f) { InPixels(() => canvas.Image(ward, at, scale, (float)Rotation)); }
            else { canvas.Image(ward, at, scale, (float)Rotation); }
        }
    }

    // One edge of the deck: a keel under it, the line over that, and a pale ridge on the
    // deck side.
    private void LitEdge(Vec from, Vec to, Color line, float breath, Vec inward)
    {
        // The wide keel is drawn first so the 3-wide line sits on it, and the ridge is shifted 3
        // units toward the deck.
        Line(from, to, ShelterKeel, 7);
        Line(from, to, Canvas.WithOpacity(line, 0.75f + 0.25f * breath), 3);
        Line(from + inward * 3, to + inward * 3, Canvas.WithOpacity(ShelterPale, 0.55f * breath), 1);
    }

    // A bracket at one corner: a keel under the line.
    private void Bracket(Vec corner, int which, Color line)
    {
        // Corners 0 and 3 get dx = +1 and corners 0 and 1 get dy = +1, so each bracket's two
        // 24-long arms point into the deck; the 9-wide keel goes under the 5-wide line.
        double dx = which == 0 || which == 3 ? 1 : -1; // the diagonal inward
        double dy = which < 2 ? 1 : -1;
        Line(corner, corner + new Vec(dx * 24, 0), ShelterKeel, 9);
        Line(corner, corner + new Vec(0, dy * 24), ShelterKeel, 9);
        Line(corner, corner + new Vec(dx * 24, 0), line, 5);
        Line(corner, corner + new Vec(0, dy * 24), line, 5);
    }

    private void EyeFlares(Vec at)
    {
        RingOut(at, 80, TentacleRise, EyeViolet, 1, 0);
        foreach (Vec dir in Compass(6, 0.5))
        {
            // One star is thrown along each direction from Compass(6, 0.5), at speed TideInner.
            Throw(Bit.Star, EyePale, at, dir * TideInner, 0.5, 0, ShotsReach, 0);
        }
    }

    private void EyeBlinks(ActorPose pose)
    {
        if (!anim.On("boss_blink") || (pose.State != "idle" && pose.State != "walk")) { return; }

        string blink = pose.State == "walk" ? "walkblink" : "blink";
        int lid = EyeLid(Time);
        // The blink strip needs 8 frames: the first four are half-shut and the last four are shut.
        if (lid == 0 || canvas.FrameCount(pose.Look + "/" + blink) < 8) { return; }

        pose.State = blink;
        // The frame keeps its place in the 4-step cycle. For example, frame 6 with lid 2 gives 6 %
        // 4 + 4 = 6, and frame 5 with lid 1 gives 1.
        pose.Frame = pose.Frame % 4 + (lid == 2 ? 4 : 0);
    }

    // Which lid a frame shows at `time`: 0 open, 1 half-shut, 2 shut.  One blink every
    // five seconds, at an offset fixed per beat, sometimes followed by a second one.
    internal static int EyeLid(double time)
    {
        // One blink lasts 0.18 s: half-shut on [0, 0.05), shut on [0.05, 0.13), half-shut on
        // [0.13, 0.18); negative or later t is open.
        static int Once(double t)
        {
            if (t >= 0 && (t < 0.05 || (t >= 0.13 && t < 0.18))) { return 1; }
            return t >= 0.05 && t < 0.13 ? 2 : 0;
        }

        int beat = (int)Math.Floor(time / 5);
        // Within each 5 s beat the blink starts HeldHigh plus up to 3 times the beat's scatter
        // fraction after the beat begins. For example, time 12 is in beat 2, so since is 12 − (10
        // + HeldHigh + 3f).
        double since = time - (beat * 5 + HeldHigh + Art.Scatter.Fraction(beat, 8200) * 3);
        int lid = Once(since);
        // A second blink, BeardDamping later, is checked only while the first is open, and only
        // for beats whose second fraction is below 0.25.
        if (lid != 0 || !(Art.Scatter.Fraction(beat, 8201) < 0.25)) { return lid; }
        return Once(since - BeardDamping);
    }

    private static double Drifted(double death)
    {
        // Before death the drift stays 0, then it eases from 0 at 0.9 s to 1 at 3 s.
        return death < 0 ? 0 : Measures.Smoothstep(0.9, 3, death);
    }

    private void EyeFading(ActorPose pose)
    {
        // The tint reaches EyeDim at 0.9 s, and the eye is hidden from 3 s on, when EyeStar takes
        // over.
        double fade = Math.Clamp(pose.Death / 0.9, 0, 1);
        pose.Tint = Color.Lerp(Color.White, EyeDim, (float)fade);
        pose.Alpha = pose.Death < 3 ? 1 : 0;
    }

    private void EyeDrifting(ActorPose pose)
    {
        pose.Frame = 0;
        double drift = Drifted(pose.Death);
        // At full drift the eye is 0.08 of its size and has lifted by EyeRise.
        double size = 1 - 0.92 * drift;
        pose.Sx = pose.Sy = size;
        pose.Lift = 8 - EyeRise * drift;
        // The staff glow flickers only in the first 0.9 s; its threshold rises from −0.2 toward 0,
        // so fewer frames glow as the fade goes on.
        pose.StaffGlow = pose.Death < 0.9 && Math.Sin(pose.Death * 50) > -0.2 * (1 - pose.Death / 0.9);
    }

    private void EyeStar(Vec at, double death)
    {
        double since = death - 3;
        // The star shows only for deaths from 3 to 3.8 s.
        if (since < 0 || death > 3.8) { return; }

        Vector2 spot = SnapToPixel(World(at) + new Vector2(0f, (float)(-259 * Zoom)));
        // Frames alternate between 1 and 2 eight times a second, hold on 1 after EyeWinks, and
        // drop to 0 after 3.65. For example, since 0.2 gives 1 + 1 % 2 = 2.
        int frame = death > 3.65 ? 0 : death > EyeWinks ? 1 : 1 + (int)(since * 8) % 2;
        float glow = death > EyeWinks ? 0.2f : 0.35f;
        SoftLight(spot, 16, Canvas.WithOpacity(EyeViolet, glow));
        canvas.Image(BitFrames[6][frame], spot, (float)Zoom, 0f, EyePale);
    }

    private void EyeLeaves(Simulation fight, DeathClock clock)
    {
        Vec boss = fight.BossPresentationPosition;
        double drift = Drifted(clock.Now);
        // The eye's height uses the same drift and 0.92 shrink as EyeDrifting, turned against the
        // view rotation.
        Vec eye = boss + new Vec(0, -(EyeRise * drift + 88 * (1 - 0.92 * drift))).Rotate(-Rotation);

        if (clock.Now < 0.9 && Chance(clock.Step * 20))
        {
            Vec spot = eye + Vec.Direction(fx.NextDouble() * Math.Tau) * 30;
            Throw(Bit.Star, EyeViolet, spot, new Vec(0, 24).Rotate(-Rotation), WardenSinks, 0, 0, 0);
        }

        // Between 0.9 and 3 s the sparks sit still, and their scatter radius shrinks with drift.
        if (clock.Now > 0.9 && clock.Now < 3 && Chance(clock.Step * 12))
        {
            Color ink = fx.NextDouble() < 0.5 ? EyeViolet : EyePale;
            Vec spot = eye + Vec.Direction(fx.NextDouble() * Math.Tau) * 24 * (1 - drift);
            Throw(Bit.Star, ink, spot, default(Vec), HeldHigh, 0, 0, 0);
        }

        // A single ring goes out when the clock reaches EyeWinks.
        if (clock.Reaches(EyeWinks))
        {
            RingOut(eye, ShotsReach, FloatBreath, EyePale, 1, 0);
        }
    }

    private bool StarseaLife { get { return anim.On("arena_life_starsea"); } }

    // The starsea's kin, more of them as the fight goes through its phases.
    private void DrawKinBloom(Simulation s)
    {
        if (!StarseaLife) { return; }

        // Fight progress runs from 0 to 1 over all phases. For example, with 3 phases, phase 1 at
        // half progress gives 0.5, which is 8 + 11 = 19 kin; the count tops out at 30, and
        // Math.Max keeps an empty phase list from dividing by zero.
        double grown = Math.Clamp((s.PhaseIndex + s.PhaseProgress) / Math.Max(1, s.Encounter.Phases.Length), 0, 1);
        int count = 8 + (int)(grown * 22.99);
        bool moving = Budget.MovingScenery;
        float scale = (float)(4.5 * Zoom);
        for (int n = 0; n < count; n++)
        {
            double rise = moving ? Time * (9 + 6 * Art.Scatter.Fraction(n, 623)) * AmbientScale : 0;
            // Each kin has a fixed scattered spot that rises over time and moves against the
            // camera by JonesSprays.
            Vec drift = new Vec(Art.Scatter.Fraction(n, 621), Art.Scatter.Fraction(n, 622)) * ShipWidth
                - new Vec(0, rise) - Camera * JonesSprays;
            // Each coordinate wraps by ShipWidth around a window 1200 up and left of the camera,
            // so kin leaving one side come back on the other.
            Vec spot = Camera + new Vec(Measures.Mod(drift.X, ShipWidth) - 1200, Measures.Mod(drift.Y, ShipWidth) - 1200);
            // Each kin steps through 4 frames at 3 per second, offset by n times BurstEnds.
            int frame = moving ? (int)Measures.Mod(Math.Floor(Time * 3 * AmbientScale + n * BurstEnds), 4) : 0;

            canvas.Image("starsea/kin/halo", World(spot + new Vec(0, -13.5)), scale, (float)Rotation);
            string sprite = "starsea/kin/" + n % 2 + "/" + frame;
            if (scale >= 1f) { InPixels(() => canvas.Image(sprite, World(spot), scale, (float)Rotation)); }
            else { canvas.Image(sprite, World(spot), scale, (float)Rotation); }
        }
    }

    private bool RunicRim { get { return anim.On("starsea_rim"); } }

    private void DrawStarseaRim()
    {
        // The rim is drawn only on the void floor.
        if (!RunicRim || stage.Floor != "floor/void") { return; }

        double turn = Budget.MovingScenery ? Time * AmbientScale : 0;
        Vector2 centre = World(default(Vec));
        float zoom = (float)Zoom;
        // The two rings turn in opposite directions, with periods RimOuterTurn and RimTurn.
        canvas.Image("set/starsea/rim/outer", centre, zoom, (float)(Rotation - turn * Math.Tau / RimOuterTurn));
        canvas.Image("set/starsea/rim/inner", centre, zoom, (float)(Rotation + turn * Math.Tau / RimTurn));
    }

    // The tide's travel, restarted for every new fight.
    private void FlowTide(Simulation s, double dt)
    {
        // Comparing by reference restarts the tide for each new fight instance.
        if (!ReferenceEquals(tideFight, s))
        {
            tideFight = s;
            tideTravel = 0;
        }
        // The negated test also stops travel when Pull is NaN.
        if (!(s.Phase.Pull > 0) || s.Countdown > 0) { return; }

        double speed = Beats.TideSurging(s) ? 0.5 : 0.33;
        // Travel grows at 0.5 per second while surging and at 0.33 otherwise, with its sign taken
        // from TideDirection.
        tideTravel += dt * speed * Beats.TideDirection(s);
    }

    private void DrawTideRings(Simulation s)
    {
        if (TideMotes)
        {
            DrawTideDust(s);
            return;
        }
        if (!(s.Phase.Pull > 0) || s.Countdown > 0) { return; }

        bool surging = Beats.TideSurging(s);
        int inward = Beats.TideDirection(s);
        Color ink = surging ? new Color(255, 232, 248) : new Color(196, 150, 255);
        float peak = surging ? 0.62f : 0.38f;
        Vec centre = s.BossPresentationPosition;
        float width = Zoom > 0.5 ? (float)(2 * Zoom) : 1f;
        for (int ring = 0; ring < 3; ring++)
        {
            // The three rings sit a third of a cycle apart and wrap from 0 to 1. Radius runs from
            // TideInner out by 430, and alpha is 0 at both ends. For example, ring 1 with
            // tideTravel 0.5 gives travel 0.167 and alpha 0.5 times peak.
            double travel = Measures.Mod(ring / 3d - tideTravel / 3, 1);
            double radius = TideInner + 430 * travel;
            float alpha = (float)Math.Sin(travel * Math.PI) * peak;
            double turn = ring * 0.37 + Time * 0.05;
            for (int c = 0; c < ChevronsPerRing; c++)
            {
                DrawChevron(centre, radius, turn + c * Math.Tau / ChevronsPerRing, inward, Canvas.WithOpacity(ink, alpha), width);
            }
        }
    }

    private void DrawChevron(Vec centre, double radius, double angle, int inward, Color ink, float width)
    {
        // With inward = 1 the tip points toward the centre. Spread keeps the arms about 17 units
        // apart, and ShotsReach caps the angle near the centre.
        double tip = radius - inward * 12;
        double tail = radius + inward * 9;
        double spread = 17 / Math.Max(radius, ShotsReach);
        Vector2 point = World(centre + Vec.Direction(angle) * tip);
        canvas.Line(World(centre + Vec.Direction(angle - spread) * tail), point, ink, width);
        canvas.Line(World(centre + Vec.Direction(angle + spread) * tail), point, ink, width);
    }

    private bool TideMotes { get { return anim.On("tide_motes"); } }

    private void DrawTideDust(Simulation s)
    {
        if (!(s.Phase.Pull > 0) || s.Countdown > 0) { return; }

        bool surging = Beats.TideSurging(s);
        int inward = Beats.TideDirection(s);
        Color ink = surging ? new Color(255, 232, 248) : new Color(196, 150, 255);
        float peak = surging ? 0.8f : 0.55f;
        double tail = surging ? 26 : 15;
        Vec centre = s.BossPresentationPosition;
        float width = Zoom > 0.5 ? (float)(2 * Zoom) : 1f;
        for (int n = 0; n < Motes; n++)
        {
            // Each mote moves 1 to 1.35 times as fast as the base travel and starts at its own
            // scattered point.
            double pace = 1 + 0.35 * Art.Scatter.Fraction(n, 7101);
            double travel = Measures.Mod(Art.Scatter.Fraction(n, 7102) - tideTravel * pace / 3, 1);
            double radius = TideInner + 430 * travel;
            double angle = Art.Scatter.Fraction(n, 7103) * Math.Tau + Time * 0.05 + travel * 0.35;
            float alpha = (float)Math.Sin(travel * Math.PI) * peak * (0.6f + 0.4f * (float)Art.Scatter.Fraction(n, 7104));
            if (alpha < 0.02f) { continue; }

            Vec dir = Vec.Direction(angle);
            Vec head = centre + dir * radius;
            // The trail lies behind the head, on the side opposite the tide's direction; its tail
            // half is drawn at 45% opacity.
            Vec end = centre + dir * (radius + inward * tail);
            Vec mid = (head + end) / 2;
            Line(end, mid, Canvas.WithOpacity(ink, alpha * 0.45f), width);
            Line(mid, head, Canvas.WithOpacity(ink, alpha), width);
        }
    }
}
