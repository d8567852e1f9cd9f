/*
 * Draws the player figure, the rocks, hit feedback, the tide banner, a health bar, score popups
 * and off-screen edge labels for the arena renderer. DrawAurist builds the player's pose in stages
 * before drawing anything: a walk frame and heel bob, a stretch from AuristStretch, a facing from
 * AuristFacing, then twirl-pose and body-scale changes. It then draws shadow, body, sparkles,
 * crest and front aura in that order. AuristFacing writes playerDrawnFacing and playerTurnAt, and
 * the turn squash later reads them. AnimateAuras fills a ring buffer of echo positions, and many
 * steps are switched by named flags through anim.On.
 */
using System;
using DralaLin.Core;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    void DrawRocks(Simulation s)
    {
        if (LivingRocks) { DrawLivingRocks(s); return; }
        // spin ramps from 0 to 1 over the first 0.8 of RockAge and then holds; at RockAge 0.4 it
        // is 0.5, so the unsolid ring radius 43 - 20 * spin is 33.
        double spin = System.Math.Min(1, s.RockAge / 0.8);
        // Alternates between 0 and 1 three times per unit of Time, choosing one of two sprite
        // variants.
        int lean = (int)(Time * 3) % 2;
        for (int index = 0; index < s.Rocks.Count; index++)
        {
            var rock = s.Rocks[index];
            // Only the rock at index 2 uses gold art, and its warning uses the gold look; every
            // other rock uses stone art and the marble look.
            string block = $"rock/{(index == 2 ? "gold" : "stone")}/{lean}";
            // Opacity is set per rock and restored right after the image, so the ring and warning
            // below draw fully opaque.
            canvas.Opacity = s.RocksSolid ? 1 : 0.5f;
            canvas.Image(block, World(rock), (float)Zoom);
            // The glow layer is drawn additively, and only when the atlas holds a "#glow" key for
            // the same block.
            if (canvas.Has(block + "#glow")) Additive(() =>
                canvas.Image(block + "#glow", World(rock), (float)Zoom, tint: Color.White * 0.7f));
            canvas.Opacity = 1;
            // While rocks are not solid, a gold ring shrinks in; once solid, an aimed warning
            // appears in the last 0.5 of the rock's timer, with progress 1 - left / 0.5, so 0.6
            // when left is 0.2.
            if (!s.RocksSolid) Circle(rock, 43 - 20 * spin, Canvas.Gold);
            else if (s.Timers.TryGetValue(Simulation.RockTimers[index], out var left) && left < 0.5)
                ShotWarning(rock, AngleOf((s.Player - rock).Normalized), 3, 0.2, 150,
                    1 - left / 0.5, LookOf(s, index == 2 ? "gold" : "marble").Color, left);
        }
        canvas.Opacity = 1;
    }

    bool AuraV2 => anim.On("aura_v2");

    public static bool LowAura(string id) => id == "aura_geode" || id == "aura_midas" ||
        id == "aura_twotides" || id == "aura_lighthouse" || id == "aura_untouchable"
        || RebuildAuras.Contains(id);
    /// <summary>
    /// The sine flips sign as hurt changes, so the result toggles on and off, but only once hurt is
    /// above TentacleRise.
    /// </summary>
    static bool StaggerBlink(double hurt) =>
        System.Math.Sin(38 * (MostGrowth - hurt)) > 0 && hurt > TentacleRise;
    /// <summary>
    /// Only the counters are cleared; stored echoes are overwritten as new samples arrive.
    /// </summary>
    void ResetAuras() { echoCount = 0; echoAt = 0; echoNext = 0; }
    void AnimateAuras(Simulation s)
    {
        // Echoes are recorded only for the burst_blink aura; any other aura drops the count to
        // zero.
        if (Outfit.Aura != "burst_blink") { echoCount = 0; return; }
        if (Time < echoNext) return;
        echoes[echoAt] = (s.Player, playerDrawnFacing);
        // echoAt wraps and echoCount saturates at the buffer length, so a six-slot buffer after
        // eight samples holds six echoes with echoAt at 2, its oldest slot.
        echoAt = (echoAt + 1) % echoes.Length; echoCount = System.Math.Min(echoes.Length, echoCount + 1); echoNext = Time + 0.05;
    }

    void DrawBossLayer(Simulation fight, IBody body, bool menu, bool playing)
    {
        // Opacity is reset before and after so no stray value leaks into or out of the boss layer.
        canvas.Opacity = 1;
        if (Teaching) DrawLessonActors();
        else if (body.OwnFigures) body.Figures(this, fight, menu, playing);
        else DrawBoss(fight);
        canvas.Opacity = 1;
    }
    void DrawAurist(Simulation s, bool menu, bool playing)
    {
        // Settling after movement still counts as stepping, so walk frames keep playing until it
        // ends.
        bool stepping = playing && (Moving || stepSettling);
        int frame = 0;
        double heelRise = 0;
        if (stepping)
        {
            frame = WalkCycle[(int)WalkPhase % 4];
            // The heel bob is 0 at whole phases and peaks at 2.5 at half phases, so a phase of 1.5
            // gives 2.5.
            heelRise = 2.5 * System.Math.Abs(System.Math.Sin(System.Math.PI * WalkPhase));
        }
        Vector2 stretch = AuristStretch(stepping, playing);
        // rise is added to screen Y below, so the heel bob, dodge lift and hop all lift the figure
        // from a baseline of 3.
        double rise = 3 - heelRise - dodge.Lift * TwirlTone - PeakHop();
        string facing = AuristFacing(s, playing);
        if (anim.On("turn_squash") && !dodge.Active)
            stretch.X *= 1 - (float)AnimationMotion.TurnSqueeze(anim.Turn, Time - playerTurnAt);
        var pose = TwirlPoseNow(facing);
        if (pose is { } tw) { stretch.X *= (float)tw.Width; stretch.Y *= (float)tw.Height; if (tw.Facing != "") facing = tw.Facing; }
        float unit = BodyScale(Outfit);
        if (unit != 1)
        {
            // baseHeel recovers the dodge lift plus hop, so a scaled body gets a 1.3 times heel
            // bob and a lift scaled by unit: with unit 1.2, heelRise 2 and lift 1, rise becomes
            // -0.8 instead of 0.
            double baseHeel = 3 - heelRise - rise; stretch *= unit; rise = 3 - heelRise * 1.3 - baseHeel * unit;
        }
        var playerPoint = World(s.Player);
        if (Shows(ArenaRenderer.CardPart.Shadow))
        {
            canvas.Ellipse(playerPoint, (float)(15 * Zoom), (float)(6.2 * Zoom), Canvas.WithOpacity(FootGlow, 0.16f));  // Close floor glow.
            canvas.Ellipse(World(s.Player), (float)(13 * Zoom), (float)(5 * Zoom), PlayerShadow);
        }
        if (!RippleOnFloor && Shows(ArenaRenderer.CardPart.TwirlFloor)) DrawTwirlRipples(s);
        bool hit = ShowsHit(s); string prefix = PlayerPrefix(hit);
        if (pose is { Frame: not "" } p)
        {
            string alt = PosePrefix(prefix, p.Frame); string view = p.Lean < 0 ? "left" : "right";
            // A pose frame replaces the walk frame only when the atlas has that key; otherwise the
            // normal frame stays.
            if (canvas.Has(canvas.FrameKey(alt, p.FrameIndex, view))) { prefix = alt; frame = p.FrameIndex; facing = view; }
        }
        var playerOnMap = playerPoint;
        playerOnMap.Y += (float)(rise * Zoom); // Simulation units to screen pixels.
        // The side tumble carries the body across so the lean reads in spite of
        // reserved head room; shadow and ripples stay at the feet.
        Vector2 slideOf = pose is { Slide: not 0 } sl ? new((float)(sl.Slide * TwirlTone * Zoom), 0) : Vector2.Zero;
        playerOnMap += slideOf;
        // crisp is the offset that moves the body onto whole pixels, and it is passed to the
        // sprite calls so they shift by the same amount.
        var crisp = anim.On("crisp_player") ? SnapToPixel(playerOnMap) - playerOnMap : Vector2.Zero;
        playerOnMap += crisp;
        // With a pose, the slide also joins crisp, so sprites placed from s.Player move with it
        // while the shadow already drawn stays put.
        if (pose is { }) crisp += slideOf;
        bool blinking = anim.On("player_blink") && playing && !hit && !stepping && !dodge.Active
            && BlinkAt(Time);
        if (blinking) prefix = BlinkPrefix(prefix, facing);
        if (OnionSkin && stepping && pose is null && !cardOnly.HasValue)
        { // Translucent past and future poses behind the live one, drawn
            // through the ordinary Sprite path.
            int prior = (int)WalkPhase % 4;
            // Ghost frames are one step back, tinted red, and one step ahead, tinted blue, both at
            // 0.28 opacity.
            Sprite(prefix, WalkCycle[(prior + 3) % 4], s.Player, PlayerHeading, rise, 0.28, stretch, new(255, 90, 90), facing, crisp);
            Sprite(prefix, WalkCycle[(prior + 1) % 4], s.Player, PlayerHeading, rise, 0.28, stretch, new(90, 220, 255), facing, crisp);
        }
        bodyMap = null; bool bodyAhead = Shows(ArenaRenderer.CardPart.Body);
        if (bodyAhead) DrawScarfRibbon(playerOnMap, stretch, false, hit);
        DrawPlayerBody(prefix, frame, s.Player, rise, stretch, facing, crisp, pose, 1, null, true, bodyAhead);
        if (bodyAhead)
        {
            if (pose is null) GarbSparkle(Outfit.Garb, playerOnMap, (float)Zoom * unit, Time, stretch, facing, (float)Zoom);
            else PosedSparkle(prefix, frame, playerOnMap, unit, stretch, facing);
        }
        if (AnimReadout && !cardOnly.HasValue) AuristReadout(stepping, frame, facing, stretch, rise, playerOnMap);
        if (Shows(ArenaRenderer.CardPart.Crest))
        {
            if (pose is { } tw2)
            {
                // For a posed grab sprite, the non-hit grab frame gives the head point and turns
                // the crest down; otherwise the head sits at (0, -12).
                string tool = tw2.Frame != "" && prefix.Contains("/grab")
                    ? canvas.FrameKey(prefix.Replace("_hit", ""), frame, facing) : "";
                DrawCrestPosed(playerOnMap, (float)Zoom, stretch, tw2.Frame != "" && tool != "" ? "down" : facing,
                    Outfit.Crest, tw2, tool != "" ? PoseHead(tool) : new(0, -12));
            }
            else DrawCrestOn(playerOnMap, (float)Zoom, stretch, facing, Outfit.Crest);
        }
        bodyMap = null; if (bodyAhead) DrawScarfRibbon(playerOnMap, stretch, true, hit);
        if (Shows(ArenaRenderer.CardPart.AuraFront)) DrawAuraOver(s);
        // Card-only rendering stops here, before the hitbox, health bar and popups.
        if (cardOnly.HasValue) return;
        if (ShowHitbox)
        {
            Circle(s.Player, 7, s.Flash > 0 ? Canvas.Red : HitboxMint, 1);
            Circle(s.Player, 2, HitboxCore, 0);
        }
        if (ShowPlayerHealth && !menu) DrawHealthUnderPlayer(s);
        // Floating score text topmost.
        foreach (var popup in popups) DrawPopup(popup.Position, popup.Text, popup.Born);
    }

    Vector2 AuristStretch(bool stepping, bool playing)
    {
        double sway;
        if (anim.On("player_idle") && !stepping) sway = 0.024 * AnimationMotion.Breath(anim.RhythmOf("player"), Time);
        else sway = 0.02 * System.Math.Sin(Time * 2.6);
        var stretch = new Vector2((float)dodge.Width, (float)(1 + sway));
        double stepAge = Time - walkStartAt;
        // During the first 0.09 of a step, a sine bump shortens height by up to 4% and widens by
        // 2.5%, peaking at 0.045.
        if (anim.On("walk_blend") && Moving && playing && stepAge < 0.09)
        {
            float turn = (float)System.Math.Sin(stepAge / 0.09 * System.Math.PI);
            stretch.Y *= 1 - 0.04f * turn; stretch.X *= 1 + 0.025f * turn;
        }
        return stretch;
    }
    string AuristFacing(Simulation s, bool playing)
    {
        Vec period = PlayerHeading;
        var toBoss = s.BossPresentationPosition - s.Player;
        // An idle player turns toward the boss after standing still longer than MostGrowth, when
        // finale is negative and the boss is more than 20 units away (400 squared).
        if (anim.On("player_idle") && playing && !Moving && !stepSettling && !Teaching && Time - stillSince > MostGrowth && finale < 0 && toBoss.LengthSquared > 400)
            period = toBoss.Normalized;
        string facing = TwirlFacing(Facing(period), dodge.Views);
        if (facing != playerDrawnFacing)
        {
            playerDrawnFacing = facing;
            // The turn time is not updated during a dodge, so twirl turns do not trigger the
            // squash.
            if (!dodge.Active) playerTurnAt = Time;
        }
        return facing;
    }
    bool ShowsHit(Simulation s)
    {
        bool hit = s.Flash > 0 || hitPulse > 0.1;
        if (!hit) return false;
        // Held reads; the blink holds the colour a while, still on clock.
        if (ReducedFlash || hitPulse > 0.24) return true;
        // Otherwise it alternates every 0.04 of hitPulse: 0.15 gives period 3 and no tint, while
        // 0.17 gives 4 and the tint.
        int period = (int)(hitPulse / 0.04);
        return (period & 1) == 0;
    }
    void AuristReadout(bool stepping, int frame, string facing, Vector2 stretch, double rise, Vector2 feet)
    {
        string state = stepping ? "walk" : "idle";
        // Shows dodge.Move from its seventh character on.
        string twirl = dodge.Active ? "  twirl " + dodge.Move[6..] : "";
        string line = $"player {state} {frame}  phase {WalkPhase % 4:0.00}  {facing}  stretch {stretch.X:0.000},{stretch.Y:0.000}  rise {rise:0.0}{twirl}";
        Lettered(line, feet + new Vector2(0, (float)(24 * Zoom)), 11,
            new Color(220, 240, 255), false, true);
    }
    void DrawPopup(Vec position, string text, double born)
    {
        // age runs 0 to 1 over 0.9; at age 0.5 the ease-out rise is 0.75 of the 34-pixel lift and
        // ink is 0.75.
        double age = (Time - born) / 0.9;
        double eased = 1 - (1 - age) * (1 - age);
        var anchor = World(position) + new Vector2(20, (float)(-42 - 34 * eased));
        float ink = (float)(1 - age * age);
        canvas.Text(text, anchor + new Vector2(1, 2), 24, Canvas.WithOpacity(Canvas.Bg, ink), center: true);
        canvas.Text(text, anchor, 24, Canvas.WithOpacity(Canvas.Red, ink), center: true);
    }
    void DrawHitVignette(Simulation s, bool menu)
    {
        // Takes the stronger of the two pulses, each scaled to its own full length.
        double intensity = System.Math.Max(hitPulse / 0.3, s.Flash / 0.18);
        bool flash = intensity > 0 && !menu && !ReducedFlash;
        if (!flash) return;
        // A ring of soft steps, bolder towards the rim.
        for (int inset = 0; inset < 32; inset += 4)
        {
            var ring = new Rectangle(inset, inset, (int)ViewWidth - inset * 2, (int)ViewHeight - inset * 2);
            float alpha = (float)(0.42 * intensity * FlashScale * (1 - inset / 32.0));
            canvas.Border(ring, Canvas.WithOpacity(Canvas.Red, alpha), 4);
        }
    }
    void DrawTideBanner(Simulation s)
    {
        if (Beats.TideTurning(s))
        {
            EdgeCallout("TIDE REVERSING…", new(ViewCenter.X, 120), 16, new(232, 205, 255), true, true);
            return;
        }
        // A GravityStrength of zero is labelled as outward.
        string sign = s.GravityStrength > 0 ? "INWARD TIDE" : "OUTWARD TIDE";
        EdgeCallout(sign, new(ViewCenter.X, 120), 14, new(204, 150, 255), false, true);
    }

    string BodyView(string prefix, string facing)
    {
        // The "left0" view applies only to player or garb sprites facing left, not grab sprites,
        // and only while player_left_v2 is off.
        if (facing != "left" || anim.On("player_left_v2")) return facing;
        if (prefix.EndsWith("/grab") || prefix.EndsWith("/grab_hit")) return facing;
        bool player = prefix.StartsWith("player/") || prefix.StartsWith("garb/");
        return player ? "left0" : facing;
    }
    /// <summary>Round a point to whole pixels through the current draw transform.</summary>
    Vector2 SnapToPixel(Vector2 p)
    {
        // A null transform acts as identity; the snapped point is mapped back through its inverse.
        var transform = drawTransform ?? Matrix.Identity;
        var view = Vector2.Transform(p, transform);
        var snapped = new Vector2(MathF.Round(view.X), MathF.Round(view.Y));
        return Vector2.Transform(snapped, Matrix.Invert(transform));
    }

    // Restore the ordinary unbounded fill bounds before ending the batch.
    void EndArenaDrawing()
    {
        SetFillBounds(float.NegativeInfinity, float.PositiveInfinity,
            float.NegativeInfinity, float.PositiveInfinity);
        canvas.End();
    }

    void DrawHealthUnderPlayer(Simulation run)
    {
        var at = World(run.Player);
        // The width is 36 per zoom unit, clamped to 24 to 48 pixels, and the bar sits 5 pixels
        // plus 7 zoom units below the feet.
        int width = (int)Math.Clamp(Zoom * 36, 24, 48);
        double amount = Math.Clamp(run.Hp / run.MaxHp, 0, 1);
        var bar = new Rectangle((int)at.X - width / 2, (int)(at.Y + Zoom * 7 + 5), width, 5);
        // The fill turns red below 30% health, and its width is the clamped fraction of the bar.
        var color = amount < 0.3 ? Canvas.Red : Canvas.Green;
        canvas.Rect(new Rectangle(bar.X - 1, bar.Y - 1, width + 2, 7), Canvas.Bg);
        canvas.Rect(bar, Canvas.LineColor);
        canvas.Rect(bar with { Width = (int)(width * amount) }, color);
    }

    void EdgeLabel(Vec p, string text, Color color)
    {
        if (!ShowCallouts) return;
        var inner = new Rectangle(30, 30, (int)ViewWidth - 60, (int)ViewHeight - 60);
        var at = World(p);
        // Labels appear only for points outside a 30-pixel inner margin, clamped to 55 from the
        // sides, 105 from the top and 70 from the bottom.
        if (inner.Contains(at)) return;
        Vector2 edge = new(Math.Clamp(at.X, 55, ViewWidth - 55), Math.Clamp(at.Y, 105, ViewHeight - 70));
        EdgeCallout(text, edge, 12, color, false, true);
    }
}
