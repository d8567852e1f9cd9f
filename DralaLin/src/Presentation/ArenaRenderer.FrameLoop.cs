using Microsoft.Xna.Framework;
using DralaLin.Presentation.Art;
using DralaLin.Presentation.Visuals;
using DralaLin.Services;
using DralaLin.Core;
using Color    = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Vector2  = Microsoft.Xna.Framework.Vector2;

namespace DralaLin.Presentation;

/// <summary>Draws the arena fights with extracted game art.</summary>
public sealed partial class ArenaRenderer
{
    /// <summary>Builds an arena renderer.</summary>
    public ArenaRenderer(Canvas c) { canvas = c; stepFx = new Random(11); }

    //Animation
    AnimationFeel anim = AnimationFeel.Current();

    /// <summary>How much animation this instance plays.</summary>
    public AnimationFeel Anim => anim;

    /// <summary>Used in place of motion when reduced motion is on.</summary>
    double Toned(double reduced) => ReduceMotion ? reduced : 1;

    /// <summary>Scales the screen shake. Out entirely when the feel says so.</summary>
    double ShakeScale => Toned(anim.ReduceMotion.Shake);

    /// <summary>Scales the damage flash the same way.</summary>
    double FlashScale => Toned(anim.ReduceMotion.Flash);

    /// <summary>Scales every loop painted behind the fight, Crown included.</summary>
    public double AmbientScale => Toned(anim.ReduceMotion.Ambient);

    /// <summary>Where the view's middle is, in canvas pixels.</summary>
    Vector2 ViewCenter => new Vector2(ViewWidth, ViewHeight) / 2f;

    /// <summary>Point heard, as a left-right position on screen.</summary>
    void AudioEvent(string name, Vec at)
    {
        if (AudioEvents.Count >= 16) return; //Flooding the desk buries the cue that matters.
        float centre = ViewWidth / 2f;
        float offset = (World(at).X - centre) / MathF.Max(1f, centre);
        AudioEvents.Add((name, double.Clamp(offset, -1f, 1f) * JonesSprays));
    }

    bool bossWasBehind; //Last frame's account of where the Boss stood.

    /// <summary>Converts an arena point to its on-screen place, turn included.</summary>
    public Vector2 World(Vec point)
    {
        var local = (point - Camera).Rotate(Rotation) * Zoom;
        return ViewCenter + new Vector2((float)local.X, (float)local.Y);
    }

    /// <summary>Draws one frame; only advances the clock while playing.</summary>
    public void Animate(Simulation fight, double seconds, bool active, bool paused = false)
    {
        anim = AnimationFeel.Current();
        if (!ReferenceEquals(tracked, fight)) StartTracking(fight);
        AnimateWard(fight, active);
        if (!DodgeAnimation) dodge.Release(); //A player who prefers no dodge animation gets no dodge.
        if (active) Advance(fight, seconds);
        else Settle(fight, seconds, paused);
    }

    void Advance(Simulation fight, double dt)
    {
        Time += dt;
        AnimateOutfit(fight, dt);

        // Motion is read off actual movement.
        var (playerStep, bossStep) = JudgeMotion(fight, dt);
        AdvanceWalk(fight, dt, playerStep); //Player's walk-cycle phase, settle-to-planted.
        if (anim.On("footsteps")) Footsteps(fight);
        if (anim.On("audio_sync")) AudioSync(fight);
        if (anim.On("fists_on_slam")) FistsOnSlam(fight);
        if (BossMoving && bossStep.LengthSquared > 0) { BossHeading = bossStep.Normalized; BossWalkPhase += bossStep.Length / 12.0; }
        NoteDamage(fight, dt);
        WearTwirl();
        dodge.Update(dt);
        StepTwirlBeats(fight);
        FollowBoss(fight, dt, true);
        if (finale < 0) AimBoss(fight, dt);
        if (Teaching) AnimateLesson(fight);
    }

    /// <summary>Decides who moved since the last judged frame, and by how much.</summary>
    (Vec Player, Vec Boss) JudgeMotion(Simulation fight, double dt)
    {
        motionTime += dt;
        var playerStep = fight.Player - previousPlayer;
        var bossStep   = fight.BossPresentationPosition - previousBoss;
        bool seemed = playerStep.LengthSquared > 0 || bossStep.LengthSquared > 0;
        if (!seemed && motionTime < MotionWindow) return (default, default); //Wait for evidence.

        //Outruns any frame rate: safe at 20 fps and on a fast display alike.
        double threshold = 3 * Math.Max(motionTime, 1e-9);
        Moving     = playerStep.Length > threshold;
        BossMoving = bossStep.Length > threshold;
        previousPlayer = fight.Player;
        previousBoss   = fight.BossPresentationPosition;
        motionTime = 0;
        return (playerStep, bossStep);
    }

    void StartTracking(Simulation fight)
    {
        //A fight swapped live needs the handlers dropped off the one it leaves, or its backlog draws against the new arena.
        if (tracked is { } left) Listen(left, false);
        tracked = fight;
        popups.Clear();
        previousPlayer = fight.Player;
        previousBoss   = fight.BossPresentationPosition;
        motionTime     = MotionWindow; //A fresh fight's opening frame already shows real steps.
        PlayerHeading = BossHeading = new Vec(0, 1);
        WalkPhase = BossWalkPhase = 0;
        seenHits = fight.Hits;
        HpDisplay = fight.Hp;
        hitPulse  = 0;
        feel = TwirlTuning.Current();
        Listen(fight, true);
        WearTwirl();
        dodge.Reset(feel.Twirl);
        twirlMarks.Clear();
        twirlBeat = -1;
        ForgetBoss(fight);
        ResetLesson(fight);
        ResetOutfit(fight);
    }

    void Listen(Simulation fight, bool on)
    {
        if (!on) { fight.WardShattered -= ReactWardShattered; fight.WardStruck -= ReactWardStruck; fight.PatternFired -= OnPatternFired; fight.ChainBroken -= OnChainBroken; fight.ArtUsed -= ReactArt; fight.PlayerHurt -= TakeHit; fight.CloseCallAwarded -= NearMissTwirl; return; }
        fight.WardShattered += ReactWardShattered;
        fight.WardStruck    += ReactWardStruck;
        fight.PatternFired += OnPatternFired;
        fight.ChainBroken  += OnChainBroken;
        fight.ArtUsed      += ReactArt;
        fight.PlayerHurt   += TakeHit; //Player's own reflex off a hit.
        fight.CloseCallAwarded += NearMissTwirl;
    }

    void Settle(Simulation fight, double seconds, bool paused)
    {
        if (!paused)
        {
            //AimBoss stops once the finale takes the view, so nothing else would turn
            //the look off. Left running, the settle below walks the Boss back around
            //toward the player all the way onto the fade.
            FollowBoss(fight, seconds, false);
            FadeOutfit(seconds);
            Time += cinema >= 0 ? seconds : 0; //Keeps working until the curtain falls.
        }
        //A death or the finish is not a reflex anyone is holding a key through.
        bool over = fight.Dead || fight.Complete;
        if (paused || over) { dodge.Release(); dodge.Update(seconds); }
    }

    void AdvanceWalk(Simulation s, double dt, Vec playerStep)
    {
        int speed = s.Status.GetValueOrDefault("slow") > 0 ? 5 : 9;
        double advance = dt * speed;
        if (Moving)
        {
            if (playerStep.LengthSquared > 0) PlayerHeading = playerStep.Normalized;
            WalkPhase += advance;
        }
        bool started = Moving && !playerWasMoving;
        bool stopped = !Moving && playerWasMoving;
        if (started) walkStartAt = Time;
        if (stopped) { stillSince = Time; stepSettling = anim.On("walk_blend") && Measures.Mod(WalkPhase, 2) > 0.05; }
        if (!Moving && stepSettling)
        {
            double footfall = Math.Floor(WalkPhase / 2) * 2 + 2;
            WalkPhase = Math.Min(footfall, WalkPhase + advance);
            if (WalkPhase >= footfall - 1e-9) stepSettling = false;
        }
        if (Moving) stepSettling = false;
        playerWasMoving = Moving;
    }

    void NoteDamage(Simulation s, double dt)
    {
        hitPulse = Math.Max(0, hitPulse - dt);
        if (s.Hits > seenHits)
        {
            seenHits = s.Hits;
            hitPulse = BeardDamping;
            popups.Add(new Popup(s.Player, "-" + s.LastDamage, Time));
        }
        popups.RemoveAll(popup => Time - popup.Born > 0.9);
        //Ease toward the real value so the bar drains smoothly.
        double ease = Math.Min(1, dt * 3);
        HpDisplay += (s.Hp - HpDisplay) * ease;
    }

    void AimBoss(Simulation fight, double dt)
    {
        var toPlayer = fight.Player - fight.BossPresentationPosition - hurtPush;
        bool lookAtThem = !BossMoving || bossFire < 0.5 || Windup(fight) > 0
                          || ShowOf<IBody>(fight).Watching(this, fight); //Stolid bodies face the player whatever their heading.
        var target = lookAtThem && toPlayer.LengthSquared > 1
            ? toPlayer.Normalized : BossHeading;
        //And between beats it glances at something else; see IdleGlance.
        target = IdleGlance(fight, target);
        double turn = 7.2 * dt;
        bossLook = Vec.Direction(TurnedBy(AngleOf(bossLook), AngleOf(target), turn));
    }

    void NearMissTwirl(CloseCall near)
    {
        bool crowned = SoundConductor.IsCrown(near.Chain);
        if (DodgeAnimation) dodge.Trigger(LeanAway(near), crowned);
        //The Crown reads as a glow over the whole turn, played before motion Ambience is weighed so a Reduce Motion player who still wants the flourish is not silently looking at nothing.
        if (crowned) auraPeakAt = Time;
        NearMiss(); //The visible beat.
        CosmeticGraze(near);
    }

    void TakeHit(PlayerHit hit)
    {
        //A death is not a flinch to be played out in front of a dead player.
        if (hit.Lethal) { dodge.Release(); }
        else { var f = tracked; if (f != null) React(f, "taunt", false); } //A glancing blow draws a taunt from the Boss.
        CosmeticHurt();
    }

    /// <summary>Each view one turning-step clockwise of the one given; walking and twirling must agree on which way round those are.</summary>
    static string TwirlFacing(string facing, int views) =>
        Clockwise[(Array.IndexOf(Clockwise, facing) + views) % 4];

    /// <summary>Rings spreading outward from the player, clipped to their exact moment.</summary>
    void DrawTwirlRipples(Simulation s)
    {
        if (ReducedFlash) return;
        var f = dodge.Feel; //The Dodge Lab's numbers, so the guide and the arena agree.
        var spot = World(s.Player);
        foreach (double elapsed in dodge.RippleAges())
        {
            double t  = Math.Clamp(elapsed / f.RippleSeconds, 0, 1);
            double fade = 1 - t;
            float radius = (float)(f.RippleRadius * Measures.Smoothstep(t) * Zoom);
            canvas.Arc(spot, radius, 0, Math.PI * 2,
                Canvas.WithOpacity(RippleLilac, (float)(WardenSinks * fade)),
                Math.Max(1f, 2 * (float)fade));
        }
    }

    /// <summary>A circle in arena units.</summary>
    void Circle(Vec pos, double radius, Color color, double width = 0) =>
        canvas.Circle(World(pos), (float)(radius * Zoom), color, (float)width);

    /// <summary>A line between two arena points.</summary>
    void Line(Vec a, Vec b, Color color, double width = 1) =>
        canvas.Line(World(a), World(b), color, (float)width);

    /// <summary>A warning stroke width with a readable floor, scaled to the arena.</summary>
    float WarnStroke => (float)Math.Max(GangwayPause, 3 * Zoom);

    /// <summary>One shot's direction of a spread: the middle one centred on the angle, the rest even steps either side.</summary>
    static Vec SpreadDirection(double angle, int index, int count, double spacing) =>
        Vec.Direction(angle + (index - (count - 1) / 2.0) * spacing);

    /// <summary>Dashes marching along a pattern's lanes toward the line it is about to cross, the spot lit once it strikes.</summary>
    void ShotWarning(Vec origin, double angle, int count, double spacing, int distance,
        double progress, Color shotColor, double remaining = double.MaxValue)
    {
        float p = (float)Math.Clamp(progress, 0, 1);
        var lit = Color.Lerp(Canvas.Bg, shotColor, 0.3f + 0.6f * p);
        foreach (bool edge in new[] { true, false }) //Pale underlay first, then the colour over it.
        for (int i = 0; i < count; i++)
        {
            var away = SpreadDirection(angle, i, count, spacing);
            for (int from = LaneStart; from < distance; from += 36)
                Line(origin + away * from, origin + away * (from + DashLength),
                     edge ? DashEdge : lit, edge ? WarnStroke + 2 : WarnStroke);
        }
        Circle(origin, 16 + 22 * (1 - p), remaining < 0.35 ? Color.White : lit, WarnStroke);
    }

    /// <summary>One volley's warning once it has gone: a short faint flash along the lanes for a moment, so the pattern's line survives its own firing and the player sees where the shots will have been.</summary>
    void ShotWarningGone(Vec origin, double angle, int count, double spacing, int distance,
        double age, Color shotColor)
    {
        float fade = (float)Math.Clamp(1 - age / 0.25, 0, 1);
        if (fade <= 0) return;
        var faint = Canvas.WithOpacity(shotColor, 0.20f * fade);
        for (int i = 0; i < count; i++)
        {
            var away = SpreadDirection(angle, i, count, spacing);
            Line(origin + away * 24, origin + away * distance, faint, Math.Max(2, 6 * Zoom * fade));
        }
    }

    /// <summary>How far, in arena units, a warned volley's dashes reach: the whole arena for a lane, otherwise by the kind of shot.</summary>
    static int WarningReach(WarningVolley w)
    {
        if (w.Lane) return 1000;
        int launched = w.Kind switch
        {
            "ironshot" or "harpoon" or "soul_ember" => 560,
            "pistol" or "ghost_pistol"  => 390,
            _ => Motes,
        };
        return launched;
    }

    /// <summary>The sprite facing for a direction, seen through the view's rotation.</summary>
    string Facing(Vec way) { var local = way.Rotate(Rotation); return Canvas.Facing(local.X, local.Y); }

    /// <summary>Draws with the pixel-art sampling pass, then goes back to the smooth one.</summary>
    void InPixelArtMode(Action draw)
    {
        SwitchSampling(pixelArt: true);
        draw();
        SwitchSampling(pixelArt: false);
    }

    /// <summary>Ends the pass in hand and opens another at the sampling mode asked, keeping the draw transform.</summary>
    void SwitchSampling(bool pixelArt)
    {
        canvas.End();
        canvas.Begin(drawTransform, pixelArt);
    }

    /// <summary>Draws one extracted art frame with arena-appropriate scaling.</summary>
    void Sprite(string sheet, int frame, Vec spot, Vec way, double drop = 0, double opacity = 1,
        Vector2? squash = null, Color? tinted = null, string? view = null, Vector2 nudge = default,
        double tilt = 0, bool glowAlways = false, bool glow = true,
        Func<float, float>? bend = null, bool boss = false, bool added = false)
    {
        string key = canvas.FrameKey(sheet, frame, BodyView(sheet, view ?? Facing(way)));
        string shown = BossLooks.Shown(sheet, anim.On); //An installed Boss look stands in for the named body, as the animation settings allow.
        if (shown != sheet)
        {
            string edited = canvas.FrameKey(shown, frame, BodyView(sheet, view ?? Facing(way))); //A look's own sheet, the same facing and frame.
            if (canvas.Has(edited)) key = edited; //Only once the look has the frame.
        }
        var at = World(spot);
        var origin = canvas.Feet(key);
        at.Y += (float)(drop * Zoom);
        at += nudge;
        var ink = Canvas.WithOpacity(tinted ?? Color.White, (float)opacity);
        float scale = (float)Zoom;
        float turn = (float)tilt;
        //An unbent Boss draws as a crisp body at its on-screen size instead of a scaled pixel frame.
        if (boss && bend == null && CrispBosses && CrispSquash(squash))
        {
            CrispSprite(key, key, at, squash ?? Vector2.One, turn, ink, added);
            if (glow && (glowAlways || Budget.Glows) && canvas.Has(canvas.GlowKey(key))) //The glow drawn the same crisp way, at the body's placement, squash and turn.
            {
                float intensity = glowAlways ? 1f : (float)(0.28 * Math.Sin(spot.X * 0.01 + Time * DuelFightRunsOn) + 0.72);
                CrispSprite(canvas.GlowKey(key), key, at, squash ?? Vector2.One,
                    turn, Color.White * (float)(intensity * opacity), added: true);
            }
            return;
        }
        if (bend != null)
            canvas.BentImage(key, at, bend, (squash ?? Vector2.One) * scale, ink);
        else if (CrispActors)
        {
            //Bodies drawn through the pixel pass keep their sharp edges at any zoom.
            InPixelArtMode(() => canvas.Image(key, at, scale, turn, ink, origin, squash));
        }
        else
            canvas.Image(key, at, scale, turn, ink, origin, squash);
        //The glow: a lit silhouette painted additively in the same place with
        //the same turn, pulsing unless told to stay lit.
        //Only where the sheet carries one; bent pictures never do.
        if (glow && bend == null)
        {
            string lightKey = canvas.GlowKey(key);
            if ((glowAlways || Budget.Glows) && canvas.Has(lightKey))
            {
                float intensity = glowAlways ? 1f
                    : (float)(0.28 * Math.Sin(spot.X * 0.01 + Time * DuelFightRunsOn) + 0.72);
                var light = Color.White * (float)(intensity * opacity);
                Additive(() => canvas.Image(lightKey, at, scale, turn, light, origin, squash));
            }
        }
    }

    /// <summary>Draws the whole arena for this frame, back to front; a menu may ask for the scenery alone.</summary>
    public void Draw(Simulation fight, bool menu = false, bool playing = true, Matrix? transform = null, bool sceneryOnly = false)
    {
        drawingMenuScenery = menu && sceneryOnly;
        drawTransform = transform;
        SettleCrispFit();
        bool cleared = fight.Complete && cinema >= 0; //Once the closing scene runs, warnings and shots are gone.
        var arena = ShowOf<IArena>(fight);
        canvas.Begin(transform, false);
        SetFillBounds(-1f, ViewHeight + 1f, -1f, ViewWidth + 1f);
        DrawArenaBackground(fight);
        arena.Scenery(this, fight);
        if (fight.Encounter.PillarPhases.Length != 0) DrawArenaPillars(fight);
        if (fight.Creation is not null) DrawCreation(fight);
        if (!drawingMenuScenery) DrawFamiliarLayer(fight);
        //A live floor fades out as the closing scene begins.
        float floorOpacity = 1f;
        if (arena.LiveFloor && cinema >= 0) floorOpacity = (float)Math.Clamp(1 - cinema / 0.35, 0, 1);
        if (floorOpacity > 0) WithOpacityOf(floorOpacity, () => arena.Floor(this, fight));
        if (menu && sceneryOnly) { EndArenaDrawing(); return; }

        if (Teaching) DrawLessonFloor(fight);
        DrawCosmeticsUnder(fight);
        if (RippleOnFloor) DrawTwirlRipples(fight);
        DrawTwirlFloor(fight);
        DrawWarnings(fight, cleared);
        DrawRocks(fight);
        DrawEffects(false);
        DrawWard(fight, false);
        DrawBossLayer(fight, ShowOf<IBody>(fight), menu, playing);
        DrawAuraUnder(fight);
        DrawCosmeticsMid(fight);
        DrawWardLayers(fight);
        DrawEffects(true);
        if (!cleared) DrawShots(fight);
        DrawAurist(fight, menu, playing);
        DrawWard(fight, true);
        if (Teaching) DrawLessonSky();
        DrawHitVignette(fight, menu);
        if (Teaching) EdgeLabel(Lesson.Wren, TutorialCoach.Name.ToUpperInvariant(), WrenTeal);
        else if (!menu) arena.Labels(this, fight);
        if (floorOpacity > 0) WithOpacityOf(floorOpacity, () => arena.Guides(this, fight, menu));
        if (fight.Phase.Pull > 0) DrawTideBanner(fight);
        EndArenaDrawing();
    }

    /// <summary>Runs a draw at the opacity given, then back to full.</summary>
    void WithOpacityOf(float opacity, Action draw)
    {
        canvas.Opacity = opacity;
        draw();
        canvas.Opacity = 1f;
    }

    /// <summary>Keeps fills inside the given screen edges.</summary>
    void SetFillBounds(float top, float bottom, float left, float right) =>
        canvas.ClipFills(top, bottom, left, right);

    /// <summary>Every volley's warning still counting down, the fading lines of those just fired, and the hazard marks.</summary>
    void DrawWarnings(Simulation s, bool cleared)
    {
        warningsNow.Clear();
        if (!cleared) warningsNow.UnionWith(s.Warnings);
        RememberFiredWarnings(s);
        if (cleared) return;
        foreach (var volley in s.Warnings) DrawVolleyWarning(s, volley);
        foreach (var (volley, reach, color, firedAt) in warningGhosts)
        {
            canvas.Opacity = 1f;
            ShotWarningGone(volley.Origin, volley.Angle, volley.Count, volley.Spacing, reach, fxTime - firedAt, color);
        }
        foreach (var hazard in s.Hazards)
        {
            canvas.Opacity = 1f;
            DrawHazardMark(s, hazard);
        }
        canvas.Opacity = 1f;
    }

    /// <summary>One volley's dashes, lit further the closer it is to firing.</summary>
    void DrawVolleyWarning(Simulation s, WarningVolley volley)
    {
        canvas.Opacity = 1f;
        double remaining = volley.Delay - volley.Age;
        double progress = 1 - Math.Max(0, remaining) / volley.Delay;
        ShotWarning(volley.Origin, volley.Angle, volley.Count, volley.Spacing, WarningReach(volley),
            progress, LookOf(s, volley.Kind).Color, remaining);
    }

    /// <summary>Keeps a short-lived trace of each warning that left because its volley fired, and drops the old ones.</summary>
    void RememberFiredWarnings(Simulation s)
    {
        foreach (var volley in warningsSeen)
            if (!warningsNow.Contains(volley) && volley.Age + 0.1 >= volley.Delay)
                warningGhosts.Add((volley, WarningReach(volley), LookOf(s, volley.Kind).Color, fxTime));
        warningsSeen.Clear();
        warningsSeen.UnionWith(warningsNow);
        warningGhosts.RemoveAll(ghost => fxTime - ghost.Item4 > 0.25 || fxTime < ghost.Item4);
    }
}
