using DralaLin.Core;
using DralaLin.Presentation.Art;
using DralaLin.Presentation.Visuals;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>Three stars circling over the ward's head.</summary>
    private void DrawStaggerStars(Simulation s)
    {
        var ring = 18 * Zoom;
        var rx = (float)ring;
        // A flattened orbit, a third as tall as wide.
        var ry = rx / 3;
        var hue = Rgb(WardLook.ShatterColor);

        var head = World(WardCentre(s) + new Vec(0, -s.Encounter.ContactRadius * .9).Rotate(-Rotation));
        for (var i = 0; i < 3; i++)
        {
            // The three stars sit a third of a turn apart.
            var a = Around(head, Time * 5 + Math.PI * 2 * i / 3, rx, ry);
            canvas.Rect(new Rectangle((int)a.X - 3, (int)a.Y, 7, 1), hue);
            canvas.Rect(new Rectangle((int)a.X, (int)a.Y - 3, 1, 7), hue);
        }
    }

    /// <summary>The words rising off the ward as it shatters, fading in and out.</summary>
    private void DrawShatterLabel(Simulation s)
    {
        var look = WardLook;
        var since = Time - wardShatterAt;
        // Shown only while no result has been added since the shatter. A later result hides the
        // label at once.
        if (since < 0 || since >= look.ShatterTextSeconds || wardShatterResult != s.Results.Count)
            return;

        // t runs 0 to 1. The label fades in over the first tenth and out over the last third. At t
        // .5 it is fully shown, 31 pixels above the ward's edge.
        var t = since / look.ShatterTextSeconds;
        var appear = Measures.Smoothstep(0, .1, t);
        var alpha = (float)(appear * (1 - Measures.Smoothstep(.67, 1, t)));
        var at = World(WardCentre(s)) + new Vector2(0,
            (float)(-WardRadius(s) * Zoom - 18 - 8 * appear - 10 * t));

        // The background-coloured copy, offset by (1, 2), goes first as a drop shadow under the
        // coloured text.
        canvas.Text("WARD SHATTERED", at + new Vector2(1, 2), DashLength, Canvas.WithOpacity(Canvas.Bg, alpha));
        canvas.Text("WARD SHATTERED", at, DashLength, Canvas.WithOpacity(Rgb(look.ShatterColor), alpha));
    }

    /// <summary>A point on the curve through a, the handle b and the point c.</summary>
    private static Vec Bezier(Vec a, Vec b, Vec c, double t)
        => a * ((1 - t) * (1 - t)) + b * (2 * (1 - t) * t) + c * (t * t);

    private void DrawFacet(Vector2 at, float size, Color ink, double lit, bool back)
    {
        // Only a partly lit facet is shortened. At 0 or 1 it is full height.
        var tall = size * (float)(lit is > 0 and < 1 ? .55 + TentacleRise * lit : 1);
        var half = size * .55f;

        // An outline one pixel larger, darkened toward deep violet, drawn first under the facet
        // and keeping its alpha.
        Diamond(at, half + 1, tall + 1, Canvas.WithOpacity(Color.Lerp(ink, new Color(20, 12, 40), .65f), ink.A / 255f));
        Diamond(at, half, tall, ink);

        // Only lit front facets get the highlight line.
        if (!back && lit > 0)
            canvas.Rect(new Rectangle((int)(at.X - half * .4f), (int)(at.Y - tall * .5f), 1, (int)Math.Max(1, tall * .5f)),
                Canvas.WithOpacity(Color.White, .8f));
    }

    /// <summary>A diamond reaching its half width and half height either side of the point.</summary>
    private void Diamond(Vector2 at, float halfWidth, float halfHeight, Color ink)
    {
        canvas.FillPolygon([
            at + new Vector2(0, -halfHeight), at + new Vector2(halfWidth, 0),
            at + new Vector2(0, halfHeight), at + new Vector2(-halfWidth, 0),
        ], ink);
    }

    /// <summary>Which of the colossus's figures its look wants.</summary>
    private static string WardenSet(Simulation fight)
    {
        var levels = ColossusSprites.Levels;
        // Clamped so phases past the last keep the final set.
        return levels[Math.Clamp(fight.PhaseIndex, 0, levels.Length - 1)];
    }

    /// <summary>The attack the colossus is winding up, from zero when free.</summary>
    private double WardenHeave(Simulation fight)
    {
        // A dying or badly hurt colossus never winds up.
        if (DeathUnderway || bossHurt > .35)
            return 0;

        // The fists on their square — the slam is due, so up they go again and stay up until it lands.
        if (anim.On("fists_on_slam") && FaultDueIn(fight) < 9)
            return FaultDueIn(fight) > .15 ? HeldHigh : .9;

        // During a countdown only phases 1, 5 and 6 gather on it; otherwise the arms follow the
        // fault timer as it runs out.
        var storm = fight.Countdown > 0
            ? fight.PhaseIndex is 1 or 5 or 6 ? Math.Clamp(1 - fight.Countdown, 0.0, 1) : 0
            : fight.Timers.TryGetValue("fault", out var due) && due > 0 && due < 1 ? 1 - due : 0;
        // With fists_on_slam on, the countdown gather never goes past HeldHigh. Only the branch
        // above lifts the fists higher.
        return anim.On("fists_on_slam") ? Math.Min(storm, HeldHigh) : storm;
    }

    /// <summary>How long until the next slam seam erupts (large when there is none pending).</summary>
    private static double FaultDueIn(Simulation fight)
    {
        // 99 is the "none pending" value. Callers test "< 9", so it must stay above that.
        var due = 99.0;
        foreach (var hazard in fight.Hazards)
            if (hazard.Kind == "fault" && !hazard.Fired)
                due = Math.Min(due, hazard.Delay - hazard.Age);
        return due;
    }

    /// <summary>The fists only reach the squares as the slam comes due.</summary>
    private bool FistsWaitForSlam(Simulation fight)
        => anim.On("fists_on_slam") && FaultDueIn(fight) < 9;

    private void WardenRaises() => bossHurt = 0;

    /// <summary>When a new slam seam erupts, the fists land with it.</summary>
    private void FistsOnSlam(Simulation fight)
    {
        // A negative finale or cinema means neither is running; during either, slams land no
        // fists.
        if (fight.PresentationKey != "colossus" || finale >= 0 || cinema >= 0)
            return;

        var erupted = fight.Hazards.Count(hazard => hazard.Fired && hazard.Kind == "fault");
        if (erupted > slamFaults)
        {
            // Eruptions within half a second of the last one only refresh the time, so a burst of
            // seams lands the fists once. Each new eruption pushes the window on again.
            if (fight.Elapsed - slamEruptedAt > .5)
                WardenFistsLand(fight, fight.BossPresentationPosition);
            slamEruptedAt = fight.Elapsed;
        }
        // Taken on every call, even when the count drops, so the next comparison starts from the
        // current number of fired faults.
        slamFaults = erupted;
    }

    /// <summary>Which pose the colossus is drawn in.</summary>
    private string WardenPose(Simulation fight, ActorPose pose)
    {
        var heave = WardenHeave(fight);

        // The order is the priority: hurt beats a recent slam, a slam beats the windup, and the
        // windup beats a charging attack.
        if (pose.Hurt > .35)
            return "hurt";

        if (fxTime - wardenSlamAt < HeldHigh)
            return "slam";

        if (heave > 0)
            return heave >= .85 ? "slam" : "heave";

        // An attack far enough into its windup reads as charging.
        var aiming = pose.State == "attack" && pose.Windup > 0 && pose.Fire >= .3;
        return aiming ? "charge" : pose.State;
    }

    /// <summary>The figure for the pose it is in; from where it faces, big enough, moving or it stands.</summary>
    private void WardenMoves(Simulation fight, ActorPose pose)
    {
        var look = pose.Look + "/" + pose.State;
        // At least one frame, so last is never negative.
        var frames = Math.Max(1, canvas.FrameCount(look));
        var since = fxTime - wardenSlamAt;
        var heave = WardenHeave(fight);
        var last = frames - 1;

        if (pose.State == "slam")
        {
            // While the slam is held the frames step on from the second; after it, the first.
            pose.Frame = since < HeldHigh ? Math.Min(last, 1 + (int)(since / .4)) : 0;
            // Runs from 1 to 0 over the first quarter second, so the stretch, squash and shake
            // only kick on impact.
            var rise = Math.Max(0, 1 - since / .25);
            pose.Sx += FitEase * rise;
            pose.Sy -= .1 * rise;
            pose.Pos += new Vec(5 * rise * ShakeScale * Math.Sin(fxTime * 91), 0);
        }
        else if (pose.State == "heave")
        {
            pose.Frame = heave >= TentacleRise ? Math.Min(last, 1) : 0;
            pose.Pos += new Vec(2 * heave * Math.Sin(fxTime * 80), 0);
        }
        else if (pose.State == "hurt")
        {
            pose.Frame = pose.Hurt > HeldHigh ? 0 : Math.Min(last, 1);
        }
        else if (pose.State == "charge")
        {
            pose.Frame = pose.Windup >= .5 ? Math.Min(last, 1) : 0;
        }

        pose.KeepSquash(.25f);
    }

    private void WardenShadow(Vec at, float alpha, float size)
    {
        // A flat, dark patch under the colossus, scaled by size.
        canvas.Ellipse(World(at), (float)(66 * Zoom) * size, (float)(20 * Zoom) * size, Canvas.WithOpacity(new Color(6, 8, 10), .5f * alpha));
    }

    /// <summary>The slam landing where it struck, clearing any hurt.</summary>
    private void WardenSlams(Simulation fight, Vec at)
    {
        bossHurt = 0;
        WardenFistsLand(fight, at);
    }

    /// <summary>The slam LANDING — the rings, sparks and dust in front of him, toward the player.</summary>
    private void WardenFistsLand(Simulation fight, Vec at)
    {
        wardenSlamAt = fxTime;

        var toward = fight.Player - at;
        // If the player is within one unit, there is no direction to normalise, so the front falls
        // back to straight down.
        var front = at + (toward.LengthSquared > 1 ? toward.Normalized : new Vec(0, 1)) * 26;

        RingOut(front, 80, .3, Color.White, thick: 2);
        RingOut(front, 150, .6, ColossusCrystal, thick: 2, delay: .04);
        BurstOf(Bit.Star, front, ColossusStone, ColossusCrystal, 10);
        foreach (var d in Compass(4, .8))
            Throw(Bit.Cloud, new Color(150, 146, 138), front + d * 16, d * 30, .7, 0);
    }

    /// <summary>The colossus HURLING a rock — a flat ring at his feet and the throw behind him.</summary>
    private void WardenThrows(Vec at)
    {
        RingOut(at, 70, .35, ColossusCrystal);

        // The throw, pushed out from behind the figure so it seems to fly from his hand.
        foreach (var d in Compass(4, .3))
            Throw(Bit.Puff, new Color(150, 146, 138), at + d * 24, d * 40, .5, 0);
    }

    /// <summary>How far under it is at this instant of the drop, 0 = still on the ledge, 1 = gone.</summary>
    private static double Sunk(double death) =>
        // Eased in, so the first foot leaves the ledge slowly and the last drops.
        Math.Pow(Math.Clamp((death - WardenSinks) / 1.6, 0, 1), 1.35);

    /// <summary>The colossus going down through its ledge, darkening as it sinks.</summary>
    private void WardenSinking(Simulation fight, Vec at, double death)
    {
        var sunk = Sunk(death);
        var gone = sunk >= 1;

        if (death > WardenSinks)
            canvas.Ellipse(World(at), (float)(44 * Zoom), (float)(13 * Zoom),
                Canvas.WithOpacity(new Color(20, 18, 16), .35f * (float)Math.Min(1, sunk * 2)));

        if (!gone)
            WardenShadow(at, 1, (float)(1 - .6 * sunk));

        if (death > FinaleLead + WardenSinks)
            DrawCoreEmber(at, death - (FinaleLead + WardenSinks));

        // Once gone, only the pit and the ember are left; the figure and its slabs stop.
        if (gone)
            return;

        // The orbiting parts behind the figure are drawn first, the ones in front after it.
        var pose = actorPose;
        pose.Alpha = 1;
        pose.Lift = 8;
        pose.Look = WardenSet(fight);
        ColossusOrbit(fight, pose, front: false);

        // It SHUDDERS for as long as it is going. A tremor, gone the moment it is gone; it is
        // nothing next to the shake of a strike, which is what lands the hit.
        var quake = death > WardenSinks ? 1.5 * ShakeScale * Math.Sin(fxTime * 70) : 0;
        var look = canvas.FrameKey($"{pose.Look}/idle", 0, BodyView(pose.Look, bossDrawnFacing));
        var my = World(at + new Vec(quake, 0)) + new Vector2(0, (float)(8 * Zoom));
        var feet = canvas.Feet(look);
        // Rows below the cut are hidden and the rest is drawn lower by the same number of rows, so
        // the body drops while its bottom edge stays put. For example, with feet.Y 60 and sunk .5,
        // 30 rows go and the image moves down 30 * Zoom.
        var goneBytes = (int)Math.Round(sunk * feet.Y);   // the rows under the edge are the part sunk away
        // The darkening finishes .5s into the death, whether or not the sinking has begun.
        var colour = Color.Lerp(Color.White, WardenDark, (float)Math.Clamp(death / .5, 0, 1));
        canvas.ImageRows(look, my + new Vector2(0, (float)(goneBytes * Zoom)), (float)Zoom, 0, (int)feet.Y - goneBytes, colour, feet);

        // The glow flickers out early, so what is left of the colossus is the dark body.
        var glow = canvas.GlowKey(look);
        var flickers = Math.Sin(death * 46) > 0;
        // The glow only shows in the first half second, on about half the frames, and fades from
        // full to nothing over that time.
        if (death < .5 & flickers && canvas.Has(glow))
            Additive(() => canvas.ImageRows(glow, my, (float)Zoom, 0, (int)feet.Y,
                Color.White * (float)(1 - death / .5), feet));

        ColossusOrbit(fight, pose, front: true);
    }

    /// <summary>The core left behind once the colossus is gone: it flares for the first beat
    /// and then settles into a slow pulse.</summary>
    private void DrawCoreEmber(Vec at, double since)
    {
        var spot = SnapToPixel(World(at + new Vec(0, -5).Rotate(-Rotation)));
        var pulse = .5 + .5 * Math.Sin(since * 2.4);
        var flare = (float)Math.Max(0, 1 - since / .5);

        // Two lights on one glow: the slow pulse, and the flare that starts at full and runs out.
        if (Budget.Glows || flare > 0)
            Additive(() =>
            {
                // Example: at since 0 the pulse is .5, giving radius 47 * Zoom and opacity about
                // .83. Without the glow budget, only the flare's first half second is drawn.
                canvas.Glow(spot, (float)((14 + 6 * pulse + 30.0f * flare) * Zoom), Canvas.WithOpacity(ColossusCrystal, .35f + .15f * (float)pulse + .4f * flare));
            });

        // The ember image swaps as the pulse crosses its midpoint.
        var ember = pulse > .5 ? "fx/ember/0" : "fx/ember/1";
        if (canvas.Has(ember))
            canvas.Image(ember, spot, (float)Zoom, 0, ColossusCrystal);
    }

    /// <summary>The bursts, rings and dust thrown up while the colossus goes under.</summary>
    private void WardenGoesUnder(Simulation fight, DeathClock clock)
    {
        var centre = fight.BossPresentationPosition;

        // BURST — the stone giving as he unmakes.
        if (clock.Reaches(BurstFrom))
            BurstOf(Bit.Star, centre + new Vec(0, -6), ColossusStone, WardenDark, 6);

        // A dust ring as he starts to sink.
        if (clock.Reaches(WardenSinks))
            RingOut(centre, 120, .9, ColossusStone, thick: 2);

        // Dust and sparks only while he is still GOING: a trailing plume off a colossus
        // already gone is a stray streak in empty air.
        var going = clock.Now > WardenSinks && clock.Now < FinaleLead + .9;
        // Scaled by the step, so the rate follows time rather than frame rate.
        if (going && Chance(clock.Step * 16))
            DustAtHisFeet(centre);
        if (going && Chance(clock.Step * 8))
            BurstOf(Bit.Star, centre, ColossusStone, ColossusStone, 1);

        if (clock.Reaches(FinaleLead + .9))
        {
            // A wide dust ring and clouds fanning out.
            RingOut(centre, 90, .6, new Color(160, 152, 140), thick: 2);
            foreach (var d in Compass(8, .2))
                Throw(Bit.Cloud, new Color(140, 134, 124), centre + d * 30, d * 26, 1.1, 0);

            // Stars rising off where he went down.
            foreach (var d in Compass(4, .6))
                Throw(Bit.Star, ColossusCrystal, centre + d * 6, d * 14, .8, 0, height: 8, fall: -40);
        }
    }

    private void DustAtHisFeet(Vec at)
    {
        var around = Vec.Direction(fx.NextDouble() * Math.PI * 2);
        var rise = 34 + 22 * fx.NextDouble();
        Throw(Bit.Cloud,
            new Color(150, 144, 134),
            at + new Vec(around.X, around.Y * .55) * rise,
            around * 20,
            .9, 0);
    }

    /// <summary>Whether the quarry's own life is switched on.</summary>
    private bool QuarryLife => anim.On("arena_life_quarry");

    /// <summary>The quarry's wake, each layer kindling in with its phase.</summary>
    private void DrawQuarryWake(Simulation s)
    {
        if (!QuarryLife)
            return;

        // Sized so the texture spans 3600 world units. A 1800-pixel texture draws at 2 * Zoom.
        var scale = (float)(3600.0 / canvas.Texture("set/quarry/wake/0").Width * Zoom);
        var breath = Budget.MovingScenery ? (float)(.86 + .14 * Math.Sin(Time * 1.1 * AmbientScale)) : 1f;

        for (var i = 0; i < KindleIn.Length; i++)
        {
            var threshold = KindleIn[i];
            // The first layer waits 3s into its phase before kindling; the others wait 1.5s.
            var lead = i == 0 ? 3d : 1.5;

            // Layers for earlier phases are fully shown and later ones hidden. In its own phase a
            // layer fades in over 2.5s after the lead, so the first layer at PhaseTime 4.25 is
            // half in.
            var seen = s.PhaseIndex > threshold ? 1d
                : s.PhaseIndex < threshold ? 0d
                : Math.Clamp((s.PhaseTime - lead) / 2.5, 0, 1);
            if (seen <= 0)
                continue;

            var rings = "set/quarry/wake/" + i;
            var ink = Canvas.WithOpacity(Color.White, (float)seen * breath);

            // Turned with the view, and pixel-snapped when drawn at full size or larger.
            if (scale >= 1)
                InPixels(() => canvas.Image(rings, World(default(Vec)), scale, (float)Rotation, ink));
            else
                canvas.Image(rings, World(default(Vec)), scale, (float)Rotation, ink);
        }
    }

    /// <summary>How many slabs orbit this colossus.</summary>
    public static int OrbiterCount(int level) => level >= 4 ? 4 : 3;

    /// <summary>Which slab, and where its circling has it.</summary>
    public static Orbiter ColossusOrbiter(int k, double clock, float spread = 1)
    {
        var (art, rise, rate, phase) = OrbitStones[k];
        var angle = clock * rate + phase;
        var beside = (float)Math.Sin(angle); var depth = (float)Math.Cos(angle) * OrbitRadius * spread;
        var up = -rise + beside * OrbitRadius * .3f * spread + (float)Math.Sin(clock * 1.7 + k * 1.9) * 3;
        var shade = Color.Lerp(new Color(120, 128, 150), Color.White, .5f + .5f * beside);
        // Scale runs .88 to 1.12 and shade grey to white with beside, so the near side reads
        // larger and lit.
        return new Orbiter($"colossus/orbiter/{art}", depth, up, beside, 1 + .12f * beside, shade);
    }

    /// <summary>The level a figure set corresponds to, from its trailing digit.</summary>
    private static int WardenLevel(string look) =>
        look.Length > 0 && char.IsDigit(look[^1]) ? look[^1] - '0' : 0;

    private void ColossusOrbit(Simulation s, ActorPose p, bool front)
    {
        if (p.Alpha <= 0)
            return;

        var centre = World(p.Pos);
        centre.Y += (float)(p.Lift * Zoom);
        // Only hurt above .4 swells the orbit.
        var swell = 1f + (float)Math.Max(0, p.Hurt - .4) * CrispSquashMost;
        // Fading out with the figure they circle: opacity is the only way what they ride on
        // shows through them as they go.
        var gone = p.Death >= 0 ? Math.Clamp(p.Death / 1.1, 0, 1) : 0;

        for (var i = 0; i < OrbiterCount(WardenLevel(p.Look)); i++)
        {
            var o = ColossusOrbiter(i, Time, swell);
            // Slabs with depth zero or above are drawn in the front pass, the rest behind the
            // figure.
            if (o.Depth >= 0 != front)
                continue;

            if (!canvas.Has(o.Key))
                continue;

            // The height falls off with gone squared, so the slabs drop toward the centre line
            // mostly late in the fade.
            var at = centre + new Vector2(o.X, o.Y * (float)(1 - gone * gone)) * (float)Zoom;
            var a = p.Alpha * (float)(1 - gone);

            // The slab is centred on the orbit point rather than bedded on it: it is flat,
            // and seen from above it would otherwise slide off the ring instead of sitting
            // flat on it.
            var art = canvas.Texture(o.Key);
            var pivot = new Vector2(art.Width / 2f, art.Height / 2f);
            canvas.Image(o.Key, at, (float)(Zoom * o.Scale), 0, Canvas.WithOpacity(o.Shade, a), origin: pivot);

            var glow = canvas.GlowKey(o.Key);
            if (Budget.Glows && canvas.Has(glow))
            {
                var pulse = (float)(.6 + .4 * Math.Sin(Time * 2.2 + i * 1.3)) * (.55f + .45f * (o.Depth + 1) / 2);
                Additive(() => canvas.Image(glow, at, (float)(Zoom * o.Scale), 0, Color.White * (a * pulse), origin: pivot));
            }
        }
    }

    private bool PillarGlow => anim.On("pillar_glow");
    private bool PillarShots => anim.On("pillar_shots_v2");
    private bool PillarTuning => anim.On("pillar_tuning");
    private float PillarScale => (float)Zoom * (PillarTuning ? .86f : 1);

    /// <summary>Each pillar's light colour, when the pillars have colours of their own.</summary>
    private Color Mineral(int pillar) => (anim.On("pillar_individual_colours") ? pillar : 0) switch
    {
        1 => new Color(224, 135, 99),
        2 => new Color(191, 151, 220),
        3 => new Color(130, 159, 228),
        _ => new Color(112, 210, 147),
    };

    /// <summary>The bloom a column casts across the floor, drawn under everything before that floor is drawn.</summary>
    private void PillarLightUnder(Simulation s, int pillar, Vector2 at, bool firing)
    {
        var charge = PillarCharge(s, pillar);
        // A fall from above .5 to below .1 between frames counts as a shot, and its time starts
        // the flare. This must run before pillarCharged is overwritten and before the early
        // return, so firings are caught even when nothing is drawn.
        if (pillarCharged[pillar] > .5f && charge < .1f)
            pillarFiredAt[pillar] = Time;

        pillarCharged[pillar] = charge;
        if (!firing || !Budget.Glows)
            return;

        var light = PillarLight(pillar, charge);
        var ink = PillarTuning ? Mineral(pillar) : CarvingLight;
        var (churchGlow, churchOpacity) = PillarTuning ? (44f, .075f) : (70f, .12f);
        Additive(() => canvas.Glow(at, (float)(churchGlow * Zoom), Canvas.WithOpacity(ink, churchOpacity * light)));
    }

    /// <summary>The carved lights OVER the figure, drawn ADDITIVE.</summary>
    private void PillarLightOver(Simulation s, int pillar, Vector2 at, Vector2 foot, bool firing)
    {
        if (!firing || !Budget.Glows)
            return;

        var light = PillarCarvings[pillar] + (PillarTuning ? "/close" : "/light");
        if (!canvas.Has(light))
            return;

        var level = PillarLight(pillar, PillarCharge(s, pillar));
        var ink = PillarTuning ? Mineral(pillar) : CarvingLight;
        var strength = PillarTuning ? (.24f + .38f * level) : (.45f + .55f * level);

        Additive(() => canvas.Image(light, at, PillarScale, 0, Canvas.WithOpacity(ink, strength), origin: foot));
    }

    private float PillarLight(int pillar, float charge)
    {
        var breath = Budget.MovingScenery ? (float)(.5 + .15 * Math.Sin(Time * 2.1 + pillar * 1.7)) : .55f;
        var flare = Time - pillarFiredAt[pillar];
        // The flare adds up to .8, fading over a quarter second. Example: breath .5, charge .2,
        // 0.1s after firing gives .5 + .48 = .98. The total is capped at 1.3.
        var spent = flare is >= 0 and < .25 ? (float)(1 - flare / .25) : 0f;
        return Math.Min(1.3f, Math.Max(breath, charge) + spent * .8f);
    }

    /// <summary>Whether the shot was fired from one of the carved pillars.</summary>
    private static bool FromAPillar(Bullet shot) => shot.Style.StartsWith("pillar", StringComparison.Ordinal);

    /// <summary>How far the colour runs behind the round.</summary>
    private double CarvedTail => PillarTuning ? 13 : 26;

    /// <summary>The glow, and the trail running back from the stone the shot was fired from.</summary>
    private void DrawCarvedUnderlay(in ReadyShot shot)
    {
        // A negative pillar uses the shared carving light rather than a mineral colour.
        var ink = PillarTuning && shot.Pillar >= 0 ? Mineral(shot.Pillar) : CarvingLight;

        var radius = shot.Radius * (PillarTuning ? 2.8f : 3.6f);
        if (ShotGlow == ShotGlowLook.Strong)
            canvas.Glow(shot.At, radius * 1.3f, Canvas.WithOpacity(ink, .78f));
        else if (ShotGlow == ShotGlowLook.Normal)
            canvas.Glow(shot.At, radius, Canvas.WithOpacity(ink, .6f));

        if (shot.Tail is { } tail)
        {
            // Split at the midpoint: the half nearer the shot is more opaque, so the trail fades
            // away from it.
            var mid = (tail + shot.At) / 2;
            var wide = Math.Max(1, shot.Radius * 1.1f);
            canvas.Line(tail, mid, Canvas.WithOpacity(ink, .3f), wide);
            canvas.Line(mid, shot.At, Canvas.WithOpacity(ink, .7f), wide);
        }

        if (!PillarTuning)
            PillarSparks(shot);
    }

    /// <summary>Three small stones thrown backwards along the way.</summary>
    private void PillarSparks(in ReadyShot shot)
    {
        if (!Budget.MovingScenery)
            return;

        for (var i = 1; i <= 3; i++)
        {
            // A spark is skipped whenever the sum divides by 3, so two of three show at a time.
            // The pattern steps twelve times a second, and Serial staggers neighbouring shots.
            if ((int)(Time * 12) + i + shot.Serial is var spark && spark % 3 == 0)
                continue;

            var behind = shot.At - shot.Ahead * shot.Radius * (1.6f + 1.3f * i)
                         + new Vector2(0, ((i & 1) == 0 ? 1 : -1) * shot.Radius * .35f);
            // Each later spark is smaller, but never below one pixel.
            var size = Math.Max(1, shot.Radius * (.38f - .08f * i));
            canvas.Rect(new((int)(behind.X - size / 2), (int)(behind.Y - size / 2),
                (int)Math.Ceiling(size), (int)Math.Ceiling(size)), Canvas.WithOpacity(CarvingLight, .75f - .18f * i));
        }
    }

    private bool LivingRocks => anim.On("rocks_v2");

    /// <summary>The rocks of the fight, and the warning on each before it lands.</summary>
    private void DrawLivingRocks(Simulation s)
    {
        const double breaksOpen = .8;
        // Reaches 1 at .8s.
        var opened = Math.Min(1, s.RockAge / breaksOpen);
        var still = Budget.MovingScenery;

        for (var k = 0; k < s.Rocks.Count; k++)
        {
            var rock = s.Rocks[k];
            // The third rock is the gold one.
            var piece = "rock2/" + (k == 2 ? "gold" : "stone");
            var at = World(rock);
            if (still)
                at.Y += (float)(2 * Math.Sin(Time * 1.3 + k * 2.1) * Zoom);

            // The grit around the block — only while it is THERE.
            if (still && s.RocksSolid)
                DrawGrit(rock, k);

            // Cubing sharpens the pulse into short peaks between .5 and .9.
            var glow = still ? (float)(.5 + .4 * Math.Pow(.5 + .5 * Math.Sin(Time * 2.2 - k * 1.4), 3)) : .7f;
            DrawPiece(piece, at, s.RocksSolid ? 1 : .5f, glow);

            if (!s.RocksSolid)
            {
                // Before it is solid, the ring closes from 43 to 23 over the .8s opening.
                Circle(rock, 43 - 20 * opened, Canvas.Gold, 1);
                continue;
            }

            // The telegraph for a LANDING is ON the stone, not only at the cell it will hit.
            var countdown = s.Timers.TryGetValue(Simulation.RockTimers[k], out var left) ? left : 1;
            if (countdown < .5)
                ShotWarning(rock, AngleOf((s.Player - rock).Normalized), 3, BurstFrom, 150,
                    1 - countdown / .5, LookOf(s, k == 2 ? "gold" : "marble").Color, countdown);
        }
    }

    /// <summary>One block, and the light running through its joins.</summary>
    private void DrawPiece(string block, Vector2 at, float seen, float beat)
    {
        var was = canvas.Opacity;
        canvas.Opacity = seen;
        canvas.Image(block, at, (float)Zoom, 0, null);

        var seams = block + "#glow";
        if (canvas.Has(seams))
            Additive(() => canvas.Image(seams, at, (float)Zoom, 0, Canvas.WithOpacity(Color.White, beat)));

        // Opacity is put back so later draws are not faded.
        canvas.Opacity = was;
    }
}
