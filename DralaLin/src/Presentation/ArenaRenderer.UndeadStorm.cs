/*
 * Draws the undead-captain stage of a fight. This covers lightning across deck areas, on-screen
 * guidance toward lightning shelter and cutlass rushes, the captain and ghost crew with their pose
 * choice, and storm scenery that thickens as the encounter advances. DrawLitStorm layers each
 * strike: it tints charged zones, runs charge along seams before landing, then draws the strike.
 * DrawBolt, BoltFork and BoltStroke draw a jagged bolt across an area. Reduced-flash mode dims
 * alpha and drops wide halos and glows, and the scenery methods read budget flags plus StormRisen,
 * a 0–1 fight progress.
 */
namespace DralaLin.Presentation;

using System;
using DralaLin.Core;
using DralaLin.Presentation.Art;
using Microsoft.Xna.Framework;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Draws bolt number `bolt` of `bolts` as a horizontal zig-zag, each bolt centred in its own
    /// band; bolt 1 of 4 in a 100-tall area at top 0 sits at y = 37.5. Segments are about 28 units
    /// wide, with at least 5 of them. Points are offset by BoltNoise × 22 and clamped into the
    /// area. Forks sprout at steps 2, 7, 12…, and their side flips with the parity of step plus
    /// bolt.
    /// </summary>
    private void DrawBolt(DeckArea area, int bolt, int bolts, int seed, double tick, float fade, float weight)
    {
        var y = area.Top + area.Height * (bolt + 0.5) / bolts;
        // Mixing seed, bolt index and time makes sibling bolts differ and lets each one crawl over
        // time.
        var phase = seed * 9.3 + bolt * 13.7 + tick * 1.9;
        var steps = Math.Max(5, (int)(area.Width / 28));
        var from = new Vec(area.Left, y);
        for (var step = 1; step <= steps; step++)
        {
            var previous = from;
            from = area.Clamp(new Vec(area.Left + area.Width * step / steps, y + BoltNoise(step + phase, seed) * 22));
            BoltStroke(previous, from, fade, weight);
            if (step % 5 == 2) BoltFork(area, from, (step + bolt) % 2 == 0 ? 1 : -1, fade, weight);
        }
    }

    /// <summary>
    /// A two-segment branch: 14 back and 16 out, then 26 forward and 20 further out, both clamped
    /// to the area and thinner with each segment. The glow is only added on full-weight bolts
    /// outside reduced-flash mode.
    /// </summary>
    private void BoltFork(DeckArea area, Vec at, int side, float fade, float weight)
    {
        var waypoint = area.Clamp(at + new Vec(-14, side * 16));
        var tip = area.Clamp(waypoint + new Vec(26, side * 20));
        BoltStroke(at, waypoint, fade, 0.7f * weight);
        BoltStroke(waypoint, tip, fade, 0.45f * weight);
        if (ReducedFlash || weight < 1f) return;
        var radius = (float)(11 * Zoom);
        var glow = Canvas.WithOpacity(StormBlue, fade * 0.3f);
        canvas.Glow(World(at), radius, glow);
    }

    /// <summary>
    /// Three passes from outside in: a wide faint halo (only at full strength without reduced
    /// flash), a blue core, then a near-white centre. Reduced flash scales alpha by 0.56 and
    /// narrows the widths.
    /// </summary>
    private void BoltStroke(Vec from, Vec to, float fade, float strength)
    {
        var alpha = fade * strength * (ReducedFlash ? 0.56f : 1f);
        if (!ReducedFlash && strength >= 1)
            Line(from, to, Canvas.WithOpacity(new Color(72, 129, 255), 0.17f * alpha), 17 * Zoom);
        Line(from, to, Canvas.WithOpacity(new Color(90, 166, 255), 0.9f * alpha), (ReducedFlash ? 3 : 5) * Zoom);
        Line(from, to, Canvas.WithOpacity(new Color(231, 249, 255), alpha), (ReducedFlash ? 1 : 1.6) * Zoom);
    }

    /// <summary>
    /// A live strike's guide takes priority; the last-stand callout shows only with no strike, in
    /// phase index 4, after 22 seconds of that phase. The rush label is attempted every frame
    /// either way.
    /// </summary>
    private void DrawUndeadGuides(Simulation s)
    {
        var strike = LatestStrike(s);
        if (strike is not null) DrawStormGuide(s, strike);
        else if (s.PhaseIndex == 4 && s.PhaseTime > 22)
            EdgeCallout("THE CAPTAIN'S LAST STAND", new Vector2(ViewCenter.X, 120), 14, SoulViolet);
        NameTheRush(s);
    }

    private void DrawStormGuide(Simulation s, ShelterLightning strike)
    {
        // Holds the negation of Dangerous, so the ring around the player below is drawn when
        // Dangerous returns true for the player's position.
        var danger = !strike.Dangerous(s.Player);
        var pocket = strike.SafeX is not null;
        // A SafeX value means the shelter is a pocket at a fixed x; without one it is a lane along
        // SafeY.
        var headline = StormHeadline(strike, pocket ? "POCKET" : "LANE");
        EdgeCallout(headline, new Vector2(ViewCenter.X, 118), 14, strike.Active ? StormBlue : ShelterMint);
        var hint = pocket ? "The storm eye moves. Burning powder closes your return path."
            : "Shelter blocks lightning only. Keep dodging shots and powder.";
        EdgeCallout(hint, new Vector2(ViewCenter.X, 138), 12, Canvas.TextColor, false);
        PointToShelter(s, strike);
        if (!danger) canvas.Circle(World(s.Player), 15, StormBlue, 2);
    }

    /// <summary>
    /// Three states: active, fired but no longer active, and pending with a countdown floored at
    /// zero. Delay 3 and Age 1.5 read "WINDOW STRIKE IN 1.5s".
    /// </summary>
    private string StormHeadline(ShelterLightning strike, string shelter) =>
        strike.Active
            ? stormText.Show(stormText.Buffer, $"LIGHTNING ACTIVE  /  HOLD THE MINT {shelter}")
            : strike.Fired
                ? "STORM FADING"
                : stormText.Show(stormText.Buffer, $"WINDOW STRIKE IN {Math.Max(0, strike.Delay - strike.Age):0.0}s  /  FIND THE MINT {shelter}");

    private void PointToShelter(Simulation fight, ShelterLightning strike)
    {
        var pocket = strike.SafeX is not null;
        // For a lane the target x follows the player, clamped to ±420, so the point checked lies
        // on the lane near the player.
        var safeWorld = World(new Vec(strike.SafeX ?? Math.Clamp(fight.Player.X, -420, 420), strike.SafeY));
        // Inset margins of 45 on each side, 155 at the top and 75 at the bottom decide whether the
        // shelter counts as visible.
        var view = new Rectangle(45, 155, (int)ViewWidth - 90, (int)ViewHeight - 230);
        if (view.Contains(safeWorld))
        {
            // The lane label sits 160 to the player's right, clamped to ±370; the pocket label
            // sits 28 above SafeMin.
            var x = strike.SafeX ?? Math.Clamp(fight.Player.X + 160, -370, 370);
            var y = pocket ? strike.SafeMin - 28 : strike.SafeY;
            ShelterName(World(new Vec(x, y)));
            return;
        }
        // Off-screen case: the arrow points from the player toward the shelter, but it is anchored
        // along the line from the view centre.
        var direction = Vector2.Normalize(safeWorld - World(fight.Player));
        var outward = safeWorld - ViewCenter;
        // Shrinks the outward vector to fit inside half-width − 70 by half-height − 155. With
        // ViewWidth 1280 and outward.X 1000 the factor is 570/1000 = 0.57. Max(1, …) avoids
        // division by zero, and Min(1, scale) leaves in-range points unchanged.
        var scale = Math.Min(
            (ViewWidth / 2 - 70) / Math.Max(1, Math.Abs(outward.X)),
            (ViewHeight / 2 - 155) / Math.Max(1, Math.Abs(outward.Y)));
        var anchor = outward * Math.Min(1, scale) + ViewCenter;
        // The perpendicular spreads the arrowhead: two 3-wide lines meet at a tip 5 ahead, from
        // points 13 behind and 9 to either side.
        var side = new Vector2(-direction.Y, direction.X);
        var tip = anchor + direction * 5;
        var tail = anchor - direction * 13;
        canvas.Line(tail - side * 9, tip, ShelterMint, 3);
        canvas.Line(tip, tail + side * 9, ShelterMint, 3);
        ShelterName(anchor + new Vector2(0, 22));
    }

    private void ShelterName(Vector2 at) => Callout("LIGHTNING SHELTER", at, 12, ShelterMint);

    private void NameTheRush(Simulation fight)
    {
        // Only the first rush still winding up (Age < Delay) is named. It is labelled only if its
        // destination is on screen within the insets, and Echo picks the returning label.
        var rush = fight.Cutlass.Find(rush => rush.Age < rush.Delay);
        if (rush is null) return;
        var view = new Rectangle(60, 155, (int)ViewWidth - 120, (int)ViewHeight - 230);
        if (!view.Contains(World(rush.To))) return;
        var at = World(rush.To) + new Vector2(0, 22);
        var label = rush.Echo ? "RETURNING CUTLASS" : "CUTLASS RUSH";
        Callout(label, at, 12, CutlassAmber);
    }

    /// <summary>
    /// Ghosts are numbered in list order so each gets its own desync offset. The menu forces a full
    /// curse. The human sprite shows below 0.75, fading by 1 − curse and growing; the undead one
    /// shows above 0.15, so both overlap in between.
    /// </summary>
    private void DrawCaptainAndCrew(Simulation s, bool menu)
    {
        var i = 0;
        foreach (var ghost in s.GhostCrew) DrawGhostSailor(s, ghost, i++);

        var curse = menu ? 1f : (float)s.Transformation;
        var at = s.BossPresentationPosition;
        Circle(at, 42, new Color(16, 23, 28), 0);
        Circle(at, 36, Canvas.WithOpacity(Canvas.Sea, 0.6f), 2);
        if (curse < 0.75f) Sprite("pirate/idle", 0, at, BossHeading, 8,
            1 - curse, new Vector2(1 + curse * 0.5f));
        if (curse > 0.15f) DrawUndeadCaptain(s, at, curse, menu);
        if (!menu && s.TransformationRemaining > 0) DrawCurseRising(at, curse);
    }

    private void DrawGhostSailor(Simulation s, GhostSailor ghost, int index)
    {
        // When desync is on, drift is a fixed fraction per index that offsets walk frames and bob
        // phase.
        var drift = anim.On("desync") ? Scatter.Fraction(index, 6200) : 0;
        // Glow is the lesser of a fade-in over FinaleLead and a fade-out over 0.8 s ending at age
        // 10.5. Once faded in, age 10.1 gives 0.5.
        var glow = (float)Math.Min(Math.Clamp(ghost.Age / FinaleLead, 0, 1),
            Math.Clamp((10.5 - ghost.Age) / 0.8, 0, 1));
        Circle(ghost.Pos, 19, Canvas.WithOpacity(StormBlue, 0.12f * glow), 0);
        if (ghost.Age < FinaleLead)
        {
            // The spawn ring shrinks from radius 45 to 20 over FinaleLead.
            Circle(ghost.Pos, 20 + 25 * (1 - ghost.Age / FinaleLead), StormBlue, 2);
            Circle(ghost.Pos, 18, StormBlue, 1);
        }
        // An attack plays for 0.36 s after AttackAt with frames capped at 2; otherwise walk frames
        // advance 6 per second through 4.
        var fire = s.Elapsed - ghost.AttackAt;
        var strike = fire >= 0 && fire < 0.36;
        var frame = strike ? Math.Min(2, (int)(fire / FitEase))
            : ((int)(ghost.Age * 6 + drift * 4) % 4);
        var lift = 3 - (Math.Sin(ghost.Age * 4 + drift * 6.2831853) * 3);
        Sprite(strike ? "ghost/attack" : "ghost/walk", frame, ghost.Pos, ghost.Heading, lift, 0.82 * glow);
    }

    private void DrawUndeadCaptain(Simulation s, Vec at, float curse, bool menu)
    {
        var rhythm = anim.RhythmOf("undead");
        // Dying only applies during the finale (finale ≥ 0) of a completed fight outside the menu.
        // It loops the summon sheet at 8 frames per second.
        var dying = finale >= 0 && s.Complete && !menu;
        var scale = new Vector2(0.85f + 0.15f * curse);
        // Alpha rises from 0 at curse 0.15 to 1 at curse 0.8.
        var alpha = (float)Math.Clamp((curse - 0.15) / 0.65, 0, 1);
        var hover = (anim.On("boss_hover") && !dying ? 4 - AnimationMotion.Hover(rhythm, Time) * AmbientScale : 4);
        // Only the most recent rush is used; CaptainPose lets it override every other pose.
        var rush = s.Cutlass.Count > 0 ? s.Cutlass[^1] : null;
        string sheet;
        int frame;
        Vec heading;
        if (dying) { sheet = "summon"; frame = (int)(finale * 8) % 4; heading = BossHeading; }
        else (sheet, frame, heading) = CaptainPose(s, rush, rhythm);
        var floats = sheet == "float";
        // Each breath unit narrows width by 1.2% and stretches height by 2.5%, and the floating
        // pose breathes at 40%.
        if (anim.On("boss_breath") && !dying && (!floats || anim.On("float_breath")))
        {
            var breath = AnimationMotion.Breath(rhythm, Time, anim.On("breath_by_phase") ? FightProgress(s) : 0) *
                (floats ? 0.4 : 1);
            scale *= new Vector2((float)(1 - 0.012 * breath), (float)(1 + 0.025 * breath));
        }
        if (!dying && !menu)
        {
            var idle = sheet is "idle" or "float";
            if (anim.On("captain_reactions") && anim.On("idle_actions"))
                UpdateIdleAction(s, idle && s.Countdown <= 0 && !BossMoving && s.Elapsed - s.BossAttackAt > 0.8);
            var reaction = FigureMoves(FigureReaction(s), at, s, idle);
            scale *= reaction.Squash;
            hover += reaction.Lift;
            at += reaction.Push;
            if (idle && anim.On("captain_reactions")) heading = IdleGlance(s, heading);
        }
        if (dying)
        {
            // Unravelling starts 0.9 s into the finale and completes at 2.1 s, squared to ease in.
            // At finale 1.5: unravel 0.5 and settle 0.25, giving width × 0.7875, height × 1.225,
            // lift +15 and alpha × 0.875.
            var unravel = Math.Clamp((finale - 0.9) / 1.2, 0, 1);
            var settle = unravel * unravel;
            scale *= new Vector2((float)(1 - 0.85 * settle), (float)(1 + 0.9 * settle));
            hover += 60 * settle;
            alpha *= (float)(1 - settle * unravel);
        }
        var key = "undead/" + sheet;
        Sprite(key, frame, at, heading, hover, alpha, scale);
        var flash = dying ? UnravelFlash(finale) : 0;
        if (flash > 0) Whiten(key, frame, at, heading, hover, flash * alpha, scale, SoulViolet);
        // While a rush is active, an amber arc spans 2 radians centred on the heading plus view
        // rotation.
        if (rush?.Active == true)
        {
            var angle = Math.Atan2(heading.Y, heading.X) + Rotation;
            canvas.Arc(World(at), (float)(50 * Zoom), angle - 1, angle + 1, CutlassAmber, (float)(2 * Zoom));
        }
    }

    /// <summary>
    /// Poses in priority order: rush; summon for 0.7 s (4 frames of 0.175 s); melee swing for 0.36
    /// s facing the player; pistol aim; walking; a float loop when the sheet has at least 8 frames;
    /// then idle.
    /// </summary>
    private (string Sheet, int Frame, Vec Heading) CaptainPose(Simulation s, CutlassRush? rush, ActorRhythm rhythm)
    {
        if (rush is not null) return CutlassPose(rush);
        var since = s.Elapsed - s.SummonAt;
        if (since < 0.7)
            return ("summon", Math.Min(3, (int)(since / 0.175)), BossHeading);
        var swing = s.Elapsed - s.BossAttackAt;
        if (swing >= 0 && swing < 0.36)
            return ("attack", Math.Min(2, (int)(swing / FitEase)), (s.Player - s.Boss).Normalized);
        var gunning = PistolAim(s);
        if (gunning is not null) return ("attack", 0, Vec.Direction(gunning.Angle));
        if (BossMoving) return ("walk", (int)BossWalkPhase % 6, BossHeading);
        if (anim.On("undead_float") && canvas.FrameCount("undead/float") >= 8)
            return ("float", (int)Math.Floor(Time / 0.15) % 8, BossHeading);
        int frame = anim.On("boss_idle_rhythm")
            ? AnimationMotion.IdleFrame(rhythm, Time, 4, 7)
            : (int)(Time * 4) % 4;
        return ("idle", frame, BossHeading);
    }

    /// <summary>
    /// Charge frames 0–2 spread across the delay, then a 0.55 s rush over 4 frames. Recover follows
    /// at 3 frames per 0.4 s. Each phase caps its frame, so the last frame holds.
    /// </summary>
    private static (string, int, Vec) CutlassPose(CutlassRush rush)
    {
        var heading = (rush.To - rush.From).Normalized;
        if (rush.Age < rush.Delay)
            return ("charge", Math.Min(2, (int)(rush.Age / rush.Delay * 3)), heading);
        var passage = rush.Age - rush.Delay;
        return rush.Age < rush.Delay + 0.55
            ? ("rush", Math.Min(3, (int)(passage / 0.55 * 4)), heading)
            : ("recover", Math.Min(2, (int)((passage - 0.55) / 0.4 * 3)), heading);
    }

    /// <summary>
    /// Returns the first warning of kind "ghost_pistol"; its Angle aims the captain.
    /// </summary>
    private static WarningVolley? PistolAim(Simulation s)
    {
        foreach (var warning in s.Warnings)
            if (warning.Kind == "ghost_pistol") return warning;
        return null;
    }

    private void DrawCurseRising(Vec at, float curse)
    {
        // The aura grows from radius 65 to 155 with the curse while fading out, and the label
        // switches at curse 0.4.
        var aura = 65 + 90 * curse;
        Circle(at, aura, Canvas.WithOpacity(Canvas.Sea, (1 - curse) * 0.5f), 2);
        var label = curse >= 0.4 ? "CAPTAIN JACK RISES UNDEAD"
            : "THE DUEL'S CURSE ANSWERS YOUR SUMMON…";
        var center = ViewCenter.X;
        EdgeCallout(label, new Vector2(center, 165), 20, Canvas.Sea);
        EdgeCallout("The ship wakes. The storm waits for its captain.", new Vector2(center, 196), 14, Canvas.TextColor, false);
    }

    /// One soul spark lifting off the Captain.
    private void SoulFlameRises(Simulation fight)
    {
        // The spark starts up to 25 to either side and 0–10 vertically from the captain, using the
        // core colour 30% of the time.
        var from = fight.BossPresentationPosition + new Vec(fx.NextDouble() * 50 - 25, fx.NextDouble() * 10);
        var color = fx.NextDouble() < 0.3 ? SoulFlameCore : SoulFlame;
        Throw(Bit.Flame, color, from, Vec.Direction(HeldHigh) * 10, 1.2, fall: -140);
    }

    private bool GhostShipLife => anim.On("arena_life_ghostship");

    /// <summary>
    /// Phase index plus progress, divided by the phase count and clamped. Phase 2 at 0.5 of 5
    /// phases gives 0.5, and Max(1, …) guards an empty phase list.
    /// </summary>
    private static double StormRisen(Simulation s) =>
        Math.Clamp((s.PhaseIndex + s.PhaseProgress) / Math.Max(1, s.Encounter.Phases.Length), 0, 1);

    /// The whole deck drinks storm light the instant a bolt lands, then exhales.
    private float StrikeAfterglow(Simulation s)
    {
        // Any bolt landed within the last 0.35 s contributes a linear decay from 1, and the
        // strongest one wins. Menu scenery fakes a strike at the start of each 3.3 s loop whose
        // hashed fraction exceeds 0.45. Reduced flash keeps 40%.
        var glow = 0f;
        foreach (var strike in s.Lightning)
        {
            var age = strike.Age - strike.Delay;
            if (age >= 0 && age < 0.35) glow = Math.Max(glow, (float)(1 - age / 0.35));
        }
        if (drawingMenuScenery)
        {
            var loop = 3.3;
            var phase = DralaLin.Core.Measures.Mod(Time, loop);
            if (Scatter.Fraction((int)(Time / loop), 77) > 0.45 && phase < 0.35)
                glow = Math.Max(glow, (float)(1 - phase / 0.35));
        }
        return ReducedFlash ? glow * 0.4f : glow;
    }

    private void DrawStormRack(Simulation s)
    {
        if (!GhostShipLife) return;
        var risen = StormRisen(s);
        // From 8 clouds at the start up to 17 at full storm, capped by the length of Rack.
        var count = Math.Min(Rack.Length, 8 + (int)(risen * 9));
        var flow = Budget.MovingScenery ? Time * (170 + TideInner * risen) * AmbientScale : 0;
        var lit = Budget.Glows ? StrikeAfterglow(s) : 0;
        var scale = (float)(3.5 * Zoom);
        for (var i = 0; i < count; i++)
        {
            var (gx, gy, variant) = Rack[i];
            // Wraps each cloud into a 3600-unit vertical band around the camera that scrolls with
            // flow. It uses 0.8 vertical and 0.2 horizontal parallax.
            var y = Camera.Y + DralaLin.Core.Measures.Mod(gy * 3600 + flow - Camera.Y * 0.8, 3600.0) - 1800;
            var spot = new Vec(gx + Camera.X * 0.2, y);
            var name = "storm/rack/" + variant;
            canvas.Image(name, World(spot), scale, (float)Rotation, Canvas.WithOpacity(Color.White, 0.88f));
            if (lit > 0) Additive(() => canvas.Image(name + "/rim", World(spot), scale, (float)Rotation,
                new Color(190, 180, 220) * (0.45f * lit)));
        }
    }

    private void DrawStormRags(Simulation s)
    {
        if (!GhostShipLife) return;
        var anima = Budget.MovingScenery;
        var risen = StormRisen(s);
        var scale = (float)(2 * Zoom);
        for (var i = 0; i < RagPosts.Length; i++)
        {
            // Rag frames 0–3 cycle faster as the storm rises, from 6 to 11 per second, offset per
            // rag. The sway amplitude grows from 0.14 to 0.28 radians, and without moving scenery
            // rags hold frame 0 with no sway.
            var quarterman = anima ? (int)DralaLin.Core.Measures.Mod(
                Math.Floor(Time * (6 + 5 * risen) * AmbientScale + i * 1.9), 4) : 0;
            var flutter = anima ? (0.14 + 0.14 * risen) * Math.Sin(Time * (2 + 1.5 * risen) * AmbientScale + i * 1.4) : 0;
            canvas.Image("storm/rag/" + quarterman, World(RagPosts[i]),
                scale, (float)(Rotation + flutter), default, new Vector2(8, 2));
        }
    }

    private bool ShelterLights => anim.On("storm_shelter_v2");

    /// A bolt charges its deck zones before it lands: the zones are tinted,
    /// seams run with charge, and the strike falls once the delay is over.
    private void DrawLitStorm(Simulation fight)
    {
        // Fixed buffers of four are reused for every strike; the count returned by ChargedZones
        // bounds each zone loop.
        Span<DeckArea> zones = stackalloc DeckArea[4];
        Span<Vec> corners = stackalloc Vec[4];
        foreach (var strike in fight.Lightning)
        {
            var lit = ChargedZones(strike, zones);
            var charge = (float)StrikeCharge(strike);
            var haze = Canvas.WithOpacity(StormBlue, ChargedTint(strike, charge));
            for (var i = 0; i < lit; i++) DeckFill(zones[i], haze);
            // Order per strike: tint, then seams, then the strike once landed, then the shelter
            // gap and ward lane drawn over them.
            var landed = strike.Delay <= strike.Age;
            for (var i = 0; i < lit; i++) SeamCharge(strike, zones[i], i, charge, landed);
            for (var i = 0; landed && i < lit; i++) DrawStrike(strike, zones[i], i);
            ShelterCorners(strike, corners);
            SafeGap(corners, 1f);
            DrawWardLane(strike, corners, charge, landed);
        }
    }

    private void DeckFill(DeckArea area, Color fill)
    {
        // Fills by drawing one horizontal line through the middle, as thick as the area is tall;
        // empty areas are skipped.
        if (area.Width <= 0 || area.Height <= 0) return;
        Line(new Vec(area.Left, area.Middle.Y), new Vec(area.Right, area.Middle.Y),
            fill, area.Height * Zoom);
    }

    private void SeamCharge(ShelterLightning strike, DeckArea zone, int seed, float charge, bool landed)
    {
        // Seams are skipped in zones narrower than 56 or shorter than 12.
        if (zone.Width < 56 || zone.Height < 12) return;
        var landlit = Budget.MovingScenery && !ReducedFlash;
        var bright = landed ? 0.62f : 0.16f + 0.46f * charge;
        if (ReducedFlash) bright *= 0.7f;
        var weight = Zoom > 0.5 ? (float)(Zoom + Zoom) : 1f;
        var age = (int)Math.Floor(strike.Age * 14);
        // Rows lie on a 40-unit grid offset by 481, starting at or below Top + 6. With Top 100:
        // ceil(587/40) = 15, and 600 − 481 = 119.
        var firstRow = Math.Ceiling((zone.Top + 6 + 481) / 40) * 40 - 481;
        for (var rowY = firstRow; rowY <= zone.Bottom - 6; rowY += 40)
        {
            var row = (int)Math.Round((rowY + 481) / 40);
            Line(new Vec(zone.Left, rowY), new Vec(zone.Right, rowY), Canvas.WithOpacity(StormBlue, bright), weight);
            // Moving runs play only before landing, and only when motion is allowed and flashes
            // are not reduced.
            if (landed || !landlit) continue;
            var speed = 260 + 520 * charge;
            var loop = zone.Width + 56;
            foreach (var shift in new double[] { 0, 0.5 })
            {
                // Two runs per row sit half a loop apart, moving at 260–780 with charge. The extra
                // 56 in the loop lets a run leave the zone fully before wrapping, and alternate
                // rows run in opposite directions.
                var travel = (strike.Age * speed + loop * (shift + Scatter.Fraction(row + seed * 31, 6610))) % loop;
                var way = row % 2 == 0 ? 1 : -1;
                var head = way > 0 ? zone.Left + travel : zone.Right - travel;
                SeamRun(zone, rowY, head, way, 56, 0.35f + 0.6f * charge, weight, row * 7 + (int)(shift * 2) + age * 131);
            }
        }
    }

    /// A run of charge along a seam: a bright tip, a jittering tail,
    /// and a glow at the head while it is inside the zone.
    private void SeamRun(DeckArea zone, double y, double head, int way, double length, float bright, float width, int seed)
    {
        var tail = Canvas.WithOpacity(StormBlue, bright);
        var hot = Canvas.WithOpacity(Color.Lerp(StormBlue, Color.White, 0.7f), bright);
        var previous = new Vec(head, y);
        // Three segments trail back from the head: the first is hot and 1.5× wide, the middle
        // point jitters by up to ±2.5, and the last ends on the row. Each is clamped to the zone,
        // and segments under 1 unit wide are skipped.
        for (short step = 1; step <= 3; step++)
        {
            var x = head - way * length * step / 3;
            var end = new Vec(x, step == 3 ? y : y + (Scatter.Fraction(seed + step, 6620) - 0.5) * 5d);
            var a = new Vec(Math.Clamp(previous.X, zone.Left, zone.Right), previous.Y);
            var b = new Vec(Math.Clamp(end.X, zone.Left, zone.Right), end.Y);
            if (Math.Abs(b.X - a.X) > 1) Line(a, b, step == 1 ? hot : tail, step == 1 ? width * 1.5f : width);
            previous = end;
        }
        // The head glow appears only while the head is inside the zone and glows are budgeted.
        if (head < zone.Left || head > zone.Right || !Budget.Glows) return;
        Additive(() => canvas.Glow(World(new Vec(head, y)), (float)(9 * Zoom), Canvas.WithOpacity(StormBlue, 0.5f * bright)));
    }
}
