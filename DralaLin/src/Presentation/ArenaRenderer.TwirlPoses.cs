using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation.Visuals;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    void DrawArenaBackground(Simulation s)
    {
        // A teaching or cove session always uses the cove backdrop, whatever the arena.
        stage = Backdrop.For(Teaching || SceneryCove ? "cove" : s.PresentationKey);
        canvas.Rect(WholeView, stage.Ground);
        DrawLayers(above: false);
        // The arena draws its own sky only when the backdrop has none and is the arena's own. A
        // forced cove gets no arena sky.
        if (stage.Sky is {} backdropSky)
            DrawSky(s, backdropSky);
        else if (stage.Key == s.PresentationKey)
            ShowOf<IArena>(s).Sky(this, s);
        if (stage.Floor is {} plate)
        {
            string floor = FloorShown(plate);
            // The floor's world size spread over its texture width, times Zoom. A 1024-unit floor
            // on a 512-pixel texture at Zoom 1.5 draws at scale 3.
            float scale = (float)(stage.FloorSize / canvas.Texture(floor).Width * Zoom);
            if (FloorInPixels(floor, scale))
                InPixels(() =>
                    canvas.Image(floor, World(default), scale, (float)Rotation, stage.FloorTint, null, null));
            else
                canvas.Image(floor, World(default), scale, (float)Rotation, stage.FloorTint, null, null);
            StarseaFloorLife();
        }
        DrawLayers(above: true);
        DrawDressing(s);
    }

    void DrawDressing(Simulation s)
    {
        if (stage.Sky is {} sky)
        {
            DrawSkyshipDressing(s, sky);
        }
        if (stage.Key == "cove")
        {
            DrawCoveDressing(s);
        }
    }

    /// <summary>Draws the backdrop's film layers on one side of the floor.</summary>
    void DrawLayers(bool above)
    {
        foreach (BackdropLayer layer in stage.Layers)
        {
            if (layer.AboveFloor != above || VaultLayerHidden(layer)) continue;
            string sprite = VaultLayer(LayerFrame(layer));
            float scale = (float)(layer.Size / canvas.Texture(sprite).Width * Zoom);
            // Only layers drawn at scale 1 or larger go through InPixels.
            if (scale < 1)
                DrawLayer(layer, sprite, scale);
            else
                InPixels(() => DrawLayer(layer, sprite, scale));
        }
    }

    /// <summary>The frame a multi-frame layer shows this tick; held on its first frame when the budget keeps scenery still.</summary>
    string LayerFrame(BackdropLayer layer) =>
        layer.Frames <= 1
            ? layer.Sprite
            : layer.Sprite + "/" + (Budget.MovingScenery ? (int)Measures.Mod(Math.Floor(Time * layer.Fps), layer.Frames) : 0);

    /// <summary>Where the camera brings a layer (<c>1 − Depth</c> of the camera offset), plus its drift over time while scenery moves.</summary>
    Vec LayerShift(BackdropLayer layer) =>
        Camera * (1 - layer.Depth) + (Budget.MovingScenery ? layer.Drift * (Time * AmbientScale) : default);

    void DrawLayer(BackdropLayer layer, string sprite, float scale)
    {
        Vec shift = LayerShift(layer);
        if (layer.Tile)
            DrawTiles(sprite, layer.Size, shift, layer.Tint);
        else
            canvas.Image(sprite, World(layer.At + shift), scale, (float)Rotation, layer.Tint, null, null);
    }

    /// <summary>Fills the board with the layer's film tiled on its own grid.</summary>
    void DrawTiles(string sprite, double size, Vec shift, Color tint)
    {
        // Each tile is drawn 0.4% larger than the grid step, so neighbours overlap slightly rather
        // than meeting edge to edge.
        float scale = (float)(size / canvas.Texture(sprite).Width * Zoom) * 1.004f;
        (Vec topLeft, Vec bandHead) = VisibleWorld();
        // This is the centre of the grid tile holding the view's top-left corner, on a grid
        // anchored at shift. With size 64, shift.X 10 and topLeft.X 100: floor(90 / 64) = 1, so
        // startX = 10 + 64 × 1.5 = 106, a tile spanning 74 to 138.
        double startX = shift.X + size * (Math.Floor((topLeft.X - shift.X) / size) + 0.5);
        double startY = shift.Y + size * (Math.Floor((topLeft.Y - shift.Y) / size) + 0.5);
        // This many columns reach past the far edge. With bandHead.X 300: ceil((300 − 106) / 64) +
        // 1 = 5.
        int columns = (int)Math.Ceiling((bandHead.X - startX) / size) + 1;
        int rows = (int)Math.Ceiling((bandHead.Y - startY) / size) + 1;
        // A single index walks the grid row by row: i % columns gives the column and i / columns
        // gives the row.
        for (int i = 0; i < columns * rows; i++)
            canvas.Image(sprite, World(new Vec(startX + (i % columns) * size, startY + (i / columns) * size)),
                scale, (float)Rotation, tint, null, null);
    }

    /// <summary>Marks each fired hazard's burst once, the first frame it shows as fired, then forgets hazards no longer in the fight.</summary>
    void BurstFiredMarks(Simulation fight)
    {
        foreach (Hazard hazard in fight.Hazards.Where(hazard => hazard.Fired))
        {
            if (burstMarks.Observe(hazard))
                MarkBurst(hazard, MarkTints.For(hazard.Kind).Tint);
        }
        // Dropping hazards that have left the fight keeps the observed set from growing across the
        // session.
        burstMarks.Retain(fight.Hazards.Contains);
    }

    /// <summary>Marks a fired burst: a ring out from its rim and a spray of sparks along twelve bearings, alternating white and the hazard's tint.</summary>
    void MarkBurst(Hazard hazard, Color tint)
    {
        RingOut(hazard.Pos, hazard.Radius * GapGuideLife, FloatBreath, tint, 2, 0);
        int toggle = 0;
        foreach (Vec bearing in Compass(12, 0.26))
        {
            double speed = TideInner + fx.NextDouble() * 90;
            // Sparks alternate, starting with white on the first bearing.
            Throw(Bit.Star, toggle++ % 2 == 0 ? Color.White : tint,
                  hazard.Pos + bearing * hazard.Radius * JonesSprays, bearing * speed, TentacleRise);
        }
    }

    /// <summary>One hazard's mark: the live or spent circle, a fault's cracks, a rising tentacle, and a keg while it waits.</summary>
    void DrawHazardMark(Simulation s, Hazard hazard)
    {
        MarkTint visual = MarkTints.For(hazard.Kind);
        Vector2 centre = World(hazard.Pos);
        float radius = (float)(hazard.Radius * Zoom);
        if (hazard.Fired)
            DrawSpentMark(hazard, visual.Tint, centre, radius);
        else
            DrawLiveMark(hazard, visual.Tint, centre, radius);
        if (hazard.Kind == "fault")
            DrawFaultCracks(hazard.Pos, hazard.Radius, visual.Tint);
        if (hazard.Kind == "tentacle" && hazard.Age > hazard.Delay - TentacleRise)
            DrawTentacle(hazard);
        if (visual.Keg is {} key && !hazard.Fired)
            DrawKeg(hazard, key);
    }

    /// <summary>A live hazard: a fill that deepens and flickers faster as the delay runs out, an outline at the band's exact radius, a clock ring sweeping the ready delay, and a white accent ring in its last 0.35 s.</summary>
    void DrawLiveMark(Hazard hazard, Color tint, Vector2 centre, float radius)
    {
        double progress = Math.Min(1, hazard.Age / hazard.Delay);
        // The flicker speeds up from 8 to 22 radians per second as the delay runs out.
        double flicker = 0.5 + 0.5 * Math.Sin(hazard.Age * (8 + 14 * progress));
        // The fill opacity rises from 18/255 at the start to between about 41/255 and 60/255 at
        // the end, depending on the flicker.
        float fill = (float)((18 + 42 * progress * (0.55 + 0.45 * flicker)) / 255);
        canvas.Circle(centre, radius, Canvas.WithOpacity(tint, fill));
        canvas.Circle(centre, radius, tint, WarnStroke);
        // At progress 0 the sweep would have no radius, so it is skipped.
        if (progress > 0)
            canvas.Circle(centre, radius * (float)progress, tint, Math.Max(1, WarnStroke / 2f)); // clock sweep
        if (hazard.Delay - hazard.Age < 0.35)
            canvas.Circle(centre, radius - WarnStroke * 1.5f, Color.White, Math.Max(1, WarnStroke * 0.6f));
        // Centre cross; a burst hazard also gets direction ticks just outside the circle.
        CentreCross(centre);
        for (int k = 0; k < hazard.BurstCount; k++)
        {
            // Ticks sit half a step off the axes. With four bursts they point at 45°, 135°, 225°
            // and 315°. With no bursts the loop never divides.
            Vec outward = Vec.Direction(Math.PI / hazard.BurstCount + k * 2 * Math.PI / hazard.BurstCount);
            Line(hazard.Pos + outward * (hazard.Radius + 5), hazard.Pos + outward * (hazard.Radius + 16), tint, 2);
        }
    }

    /// <summary>A spent hazard: a tinted glow and a white ring spreading out from the band, fading out over <c>BeardDamping</c> seconds.</summary>
    void DrawSpentMark(Hazard hazard, Color tint, Vector2 centre, float radius)
    {
        // Fade runs from 1 at the strike to 0 after BeardDamping seconds. Meanwhile the glow grows
        // to 1.35 × the radius and the ring grows to 1.6 ×.
        float fade = 1 - (float)Math.Min(1, (hazard.Age - hazard.Delay) / BeardDamping);
        canvas.Circle(centre, radius * (1.35f - 0.35f * fade), Canvas.WithOpacity(tint, 0.59f * fade));
        canvas.Circle(centre, radius * (1.6f - 0.6f * fade), Canvas.WithOpacity(Color.White, 0.78f * fade), 2);
        canvas.Circle(centre, radius, Color.White, WarnStroke);
        CentreCross(centre);
    }

    /// <summary>Small gold centre cross.</summary>
    void CentreCross(Vector2 centre)
    {
        canvas.Line(centre - new Vector2(6, 0), centre + new Vector2(6, 0), Canvas.Gold, 2);
        canvas.Line(centre - new Vector2(0, 6), centre + new Vector2(0, 6), Canvas.Gold, 2);
    }

    /// <summary>The fault's cracks: one slightly bent stroke per crack turn, from just off the middle out to the band's reach, leaving the middle open.</summary>
    void DrawFaultCracks(Vec middle, double reach, Color ink)
    {
        foreach (double basis in CrackTurns)
        {
            // The outer end is turned 0.15 rad past the inner one, which bends each crack. The
            // inner 12 units stay open.
            Line(middle + Vec.Direction(basis) * 12, middle + Vec.Direction(basis + 0.15) * reach, ink, 2);
        }
    }

    /// <summary>A waiting hazard's keg, centred on its mark, flashing white in its last 0.35 s.</summary>
    void DrawKeg(Hazard hazard, string key)
    {
        Vector2 size = canvas.Texture(key).Bounds.Size.ToVector2();
        // The keg is always 18 world units wide, whatever its texture size.
        float scale = (float)Zoom * 18f / size.X;
        Vector2 at = World(hazard.Pos);
        canvas.Image(key, at, scale, 0, Color.White, size * 0.5f, null);
        // sin(30 t) > 0 flashes the keg on for about 0.1 s out of every 0.21 s.
        bool warning = hazard.Delay - hazard.Age < 0.35 && Math.Sin(fxTime * 30) > 0;
        if (warning)
            Additive(() => canvas.Image(key, at, scale, 0, Color.White * 0.8f, size * 0.5f, null));
    }

    /// <summary>A tentacle rising out of its mark over the last <c>TentacleRise</c> seconds before the strike.</summary>
    void DrawTentacle(Hazard hazard)
    {
        // Rise goes from 0 to 1 over the last TentacleRise seconds and stretches the sprite from a
        // quarter to full height.
        double rise = Math.Clamp((hazard.Age - hazard.Delay + TentacleRise) / TentacleRise, 0, 1);
        // Six frames cycle at ten per second of hazard age.
        int frame = (int)(hazard.Age * 10) % 6;
        string key = $"jones/tentacle/{frame}";
        canvas.Image(key, World(hazard.Pos), (float)Zoom, 0, null, canvas.Feet(key), new Vector2(1, (float)(0.25 + 0.75 * rise)));
    }

    /// <summary>A ring dashed in twelve arcs, starting at <c>turn</c>.</summary>
    void DashedRing(Vector2 centre, float radius, Color color, double turn, float width = 1)
    {
        double step = Math.PI / 6;
        // The tolerance keeps accumulated rounding from adding a thirteenth arc. Each arc covers
        // half of its 30° step.
        for (double at = turn; at < turn + Math.Tau - 1e-9; at += step)
            canvas.Arc(centre, radius, at, at + step / 2, color, width);
    }

    /// <summary>Whether the custom twirls are on; off, every twirl draws its classic card.</summary>
    private bool CustomTwirls => anim.On("custom_twirls");
    /// <summary>Whether the twirl's trail draws as a ripple on the floor.</summary>
    private bool RippleOnFloor => anim.On("twirl_ripple_floor");
    /// <summary>The twirl this player wears — the outfit's, or the classic card while custom twirls are off.</summary>
    private string WornTwirl => !CustomTwirls ? "twirl_classic" : Twirls.Worn(Outfit.Twirl);

    /// <summary>Puts the worn twirl on the dodge, with the tuned move timings.</summary>
    private void WearTwirl() => dodge.Wear(WornTwirl, feel.Moves);

    /// <summary>The twirl the player is wearing right now.</summary>
    public string WornTwirlMove => WornTwirl;

    /// <summary>Which way the player leans from a close call: away from the side its offset lies on, on screen, past half a unit; 0 within.</summary>
    private int LeanAway(CloseCall e)
    {
        Vec screen = e.Offset.Rotate(Rotation);
        // Offsets within half a unit either side, on screen, cause no lean.
        return screen.X > 0.5 ? -1 : screen.X < -0.5 ? 1 : 0;
    }

    /// <summary>The active twirl's pose for <c>facing</c>, or null.</summary>
    private TwirlPose? TwirlPoseNow(string facing)
    {
        return dodge.PoseFor(facing);
    }

    /// <summary>Rotates a screen offset about the origin by <c>a</c>.</summary>
    private static Vector2 Turned(Vector2 v, float a) => Rotate(v, a);

    /// <summary>The key a pose frame reads at: a prefix ending in <c>/hit</c> takes the frame's <c>_hit</c> variant under its base.</summary>
    private string PosePrefix(string prefix, string frame)
    {
        int cut = prefix.LastIndexOf('/');
        // The prefix must contain '/'. With none, cut is -1 and the range slice throws.
        string basePath = prefix[..cut], tail = prefix[(cut + 1)..];
        return canvas.Join(basePath, tail == "hit" ? frame + "_hit" : frame);
    }

    /// <summary>Draws a body at its tile: a transformed twirl pose through its own sink, turn and mirror, anything else as a plain sprite. A transformed pose also sets <c>bodyMap</c> for the marks drawn over it.</summary>
    private void DrawPlayerBody(string prefix, int frame, Vec pos, double rise, Vector2 stretch, string facing,
                                 Vector2 nudge, TwirlPose? pose, double alpha = 1, Color? tint = null, bool glow = true, bool drawn = true)
    {
        // An undrawn body still sets the marks transform for the frame.
        if (pose is {} p && p.Transformed)
        {
            string key = canvas.FrameKey(prefix, frame, BodyView(prefix, facing));
            string shine = canvas.GlowKey(key);
            Vector2 at = World(pos);
            Vector2 feet = canvas.Feet(key);     // where this sprite's footprint meets its own ground row
            at.Y += (float)(rise * Zoom);
            at += nudge;                                // the pose's literal motion, unscaled
            SpriteArt art = canvas.Texture(key);
            Color color = Canvas.WithOpacity(tint ?? Color.White, (float)alpha);
            float scale = (float)Zoom;
            bool drawGlow = glow && Budget.Glows && canvas.Has(shine);
            float light = (float)(0.28 * Math.Sin(pos.X * 0.01 + Time * DuelFightRunsOn) + 0.72);
            Color stolenLight = Color.White * (float)(light * alpha);
            // The whole sprite, or the part of it given, turned about origin; its glow goes over it in light.
            void DrawWholeAt(Vector2 spot, float turn, Vector2 origin, Rectangle? source, SpriteEffects effects)
            {
                canvas.ImagePart(key, spot, scale, turn, color, origin, stretch, source, effects);
                if (drawGlow) Additive(() => canvas.ImagePart(shine, spot, scale, turn, stolenLight, origin, stretch, source, effects));
            }
            // A sunk pose draws only its upper rows, cut short by three source rows per step and stood on the ground.
            if (p.Sunk > 0)
            {
                // The cap leaves at least three source rows standing. With feet.Y 40, Sunk 5 gives
                // drop 15 and a 25-row land; Sunk 20 would be 60, capped at 37, leaving 3 rows.
                int drop = Math.Min((int)feet.Y - 3, p.Sunk * 3); // in source rows
                Rectangle land = new(0, 0, art.Width, (int)feet.Y - drop);
                Vector2 landFeet = new(feet.X, feet.Y - drop);     // the land half's own ground
                if (drawn) DrawWholeAt(at, 0, landFeet, land, SpriteEffects.None); // sunk, never mirrored or turned
                float landDrop = drop * scale * stretch.Y;
                // Marks drawn over a sunk body move up by the same screen distance the rows were
                // cut.
                bodyMap = v => v - new Vector2(0, landDrop);
                return;
            }
            Vector2 half = new Vector2(art.Width, art.Height) / 2f;
            Vector2 toMiddle = (half - feet) * scale * stretch;  // body space: the stretched body, before the turn
            // On an odd quarter the sprite is turned a quarter, so its width now runs vertically
            // and the centre sits half a stretched width above the feet.
            Vector2 centre = p.Quarter % 2 == 1 ? at + new Vector2(toMiddle.X, -art.Width * scale * stretch.X / 2) : at + toMiddle;
            // This snaps the turned sprite's top-left corner to a whole pixel and moves the centre
            // by the same amount, so the body is not resampled off-grid.
            if (anim.On("crisp_player"))
                centre += SnapToPixel(centre - new Vector2(p.Quarter % 2 == 1 ? art.Height * stretch.Y : art.Width * stretch.X,
                    p.Quarter % 2 == 1 ? art.Width * stretch.X : art.Height * stretch.Y) * scale / 2) - (centre - new Vector2(p.Quarter % 2 == 1 ? art.Height * stretch.Y : art.Width * stretch.X, p.Quarter % 2 == 1 ? art.Width * stretch.X : art.Height * stretch.Y) * scale / 2);
            float turn = p.Quarter * MathF.PI / 2;
            if (drawn) DrawWholeAt(centre, turn, half, null, p.Mirror ? SpriteEffects.FlipVertically : SpriteEffects.None);
            bool mirror = p.Mirror;
            bodyMap = v => (mirror ? new Vector2(-v.X, v.Y) : v) + new Vector2(-centre.X, -centre.Y)
                is var m ? turn == 0 ? Vector2.Transform(m, Matrix.CreateScale(1 / scale, 1 / scale, 1)) : Vector2.Transform(new Vector2(-m.Y, m.X), Matrix.CreateScale(1 / scale / stretch.X, 1 / scale / stretch.Y, 1))
                : default;
        }
        else
        {
            if (drawn) Sprite(prefix, frame, pos, PlayerHeading, rise, alpha, stretch, tint, facing, nudge, 0, false, glow);
        }
    }

    /// <summary>The garb's sparkle over a posed body; a grab pose lends its own frame's marks while it draws.</summary>
    private void PosedSparkle(string prefix, int frame, Vector2 feet, float body, Vector2 stretch, string facing)
    {
        // A grab pose borrows its own frame's marks, without the _hit suffix. They are cleared
        // right after, so later sparkles do not inherit them.
        if (prefix.Contains("/grab")) bodyMarks = bodyMarksSprite = canvas.FrameKey(prefix.Replace("_hit", ""), frame, facing);
        GarbSparkle(Outfit.Garb, feet, (float)Zoom * body, Time, stretch, facing, (float)Zoom);
        bodyMarks = bodyMarksSprite = "";
    }

    /// <summary>The head point of a pose sprite, in source pixels from its feet; a fixed point just above when the sprite has no head marks.</summary>
    private Vector2 PoseHead(string spriteKey)
    {
        IReadOnlyList<int[]> marks = canvas.Marks(spriteKey + "#head");
        // If there are fewer than two head marks, or no such sprite, the head falls back to a
        // fixed point.
        if (marks.Count < 2 || !canvas.Has(spriteKey)) return new Vector2(0, -12);
        // Feet comes in units three times the mark units. Dividing puts both in source pixels, and
        // DrawCrestPosed multiplies back by 3.
        Vector2 feet = canvas.Feet(spriteKey) / 3f;
        // Two head marks bound a run of pixels. Adding 1 finds the centre of the run (from a to b
        // + 1), not the centre between the marks' left edges.
        return new Vector2((marks[0][0] + marks[1][0] + 1) / 2f - feet.X, marks[0][1] - feet.Y);
    }

    /// <summary>The crest drawn on the posed body's own transform: a halo floats and brightens right after a dodge, a circlet throws rays, and a glow sprite adds light on top.</summary>
    private void DrawCrestPosed(Vector2 feet, float zoom, Vector2 stretch, string facing, string crest, TwirlPose p,
                                  Vector2 head)
    {
        if (crest == "") return;
        string path = canvas.Join(canvas.Join("crest", crest), facing);
        SpriteArt art = canvas.Has(path) ? canvas.Texture(path) : null;
        if (art == null) return;
        (float pivotX, float pivotY) = CrestAnchor(crest, facing);
        Vector2 artFeet = FeetOf(art);
        Vector2 toPivot = new((head.X + pivotX) * 3 * stretch.X * zoom, (head.Y * 3 + pivotY * 3) * stretch.Y * zoom);
        // Without a body transform the pivot sits straight off the feet. A NaN from the transform
        // skips the crest entirely.
        Vector2 drawn = bodyMap?.Invoke(toPivot) ?? feet + toPivot;
        if (float.IsNaN(drawn.X)) return;
        // A mirrored pose adds a half turn on top of the horizontal flip.
        float turn = p.Quarter * MathF.PI / 2 + (p.Mirror ? MathF.PI : 0);
        SpriteEffects effects = p.Mirror ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        Vector2 up = Turned(new Vector2(0, -1), turn);
        float size = zoom * stretch.X;
        bool halo = crest == "crest_halo";
        if (halo)   // the halo floats, and lifts a little right after a dodge
            drawn += up * (float)(Math.Sin(Time * GangwayPause) * 1.5 * zoom + (Time - lastDodgeAt < FloatBreath ? 3 * zoom : 0));
        if (halo) HaloRays(drawn + up * (art.Height * size * 0.5f), size, 1);
        canvas.ImagePart(path, drawn, size, turn, Color.White, artFeet, Vector2.One, null, effects);
        if (crest == "crest_circlet") CircletRays(drawn + up * (art.Height * size * 0.7f), size, (float)auraHeat, 1);
        string glow = canvas.GlowKey(path);
        if (!canvas.Has(glow)) return;
        float bright = halo
            ? (float)(0.35 + 0.45 * Math.Clamp(1 - (Time - lastDodgeAt) / 0.5, 0, 1))
            : CrestGlow(crest, auraHeat);
        Additive(() => canvas.ImagePart(glow, drawn, size, turn, Color.White * bright, artFeet, Vector2.One, null, effects));
    }

    // ---------- the twirls' own beats ----------
    /// <summary>The marks each twirl lands, with the progress at which each lands.</summary>
    private static (double Beat, string Kind)[] BeatsOf(string move) => move switch
    {
        "twirl_grab" => GrabBeats,
        "twirl_wheel" => WheelBeats,
        "twirl_sink" => SinkBeats,
        "twirl_scarf" => ScarfBeats,
        "twirl_flip" => FlipBeats,
        _ => NoBeats,
    };

    /// <summary>1 normally; 0.5 under reduced motion for any twirl but the classic one.</summary>
    private double TwirlTone => ReduceMotion && dodge.Move != "twirl_classic" ? 0.5 : 1;

    /// <summary>Advances the twirl's own beat log: lands everything between the last frame drawn and this one, finishing the old twirl's remaining beats first when a new one starts. Aging the marks out runs every frame, active or not.</summary>
    private void StepTwirlBeats(Simulation s)
    {
        if (dodge.Started != twirlSeen)   // a new twirl: finish the old move's remaining beats first, then begin the new
        {
            // A twirl that started before the last one finished still lands all of the old move's
            // beats up to progress 1.
            if (twirlBeat >= 0) PassBeats(s, twirlMove, twirlBeat, 1);
            twirlSeen = dodge.Started;
            twirlMove = dodge.Move;
            // The sentinel sits just below zero so a beat at progress 0 still passes the beat >
            // from test. The check below accepts it by exact equality, and -1 closes the log.
            twirlBeat = -1e-9; // started, before the first drawn frame's own check
        }
        if (twirlBeat >= 0 || twirlBeat == -1e-9)
        {
            double progress = dodge.Active ? dodge.Progress : 1;
            PassBeats(s, twirlMove, twirlBeat, progress);
            twirlBeat = dodge.Active ? progress : -1; // once the twirl ends, the log closes
        }
        // Marks live for the longer of the mark time and 1.35 × the grab twirl's length, whether
        // or not a twirl is active.
        double life = Math.Max(feel.Moves.MarkSeconds, feel.Moves.Seconds("twirl_grab") * 1.35);
        twirlMarks.RemoveAll(m => Time - m.Born > life);
    }

    /// <summary>Lands the move's beats in <c>(from, to]</c>, in beat order — each beat at most once.</summary>
    private void PassBeats(Simulation s, string move, double from, double to)
    {
        // Each call covers the half-open range (from, to], so consecutive frames never land a beat
        // twice and never skip one on a boundary.
        foreach (var (beat, kind) in BeatsOf(move))
            if (beat > from && beat <= to) LandMark(s, kind);
    }

    /// <summary>Lands one of a move's marks: the move's own sound the instant it counts, then the mark, set off to the spin's side for the kinds that lead.</summary>
    private void LandMark(Simulation s, string kind)
    {
        if (AuraVoiceOn && TwirlSoundAt(kind) is {} sound) AudioEvent(sound, s.Player);
        // The mark stores the side and peak as they were when it landed.
        int side = dodge.Side; // the spin's current side; 0 lands the mark at the centre
        double lead = kind switch
        {
            "dust" => 13.5 * side,
            "print" => 12 * side,
            "print2" => 3 * side,
            _ => 0, // centred on the body
        };
        // The lead is measured along the screen's horizontal, so it is turned back into world
        // space.
        Vec where = s.Player + new Vec(lead, 0).Rotate(-Rotation);
        twirlMarks.Add(new TwirlMark(kind, where, Time, side, dodge.Peak));
    }

    /// <summary>The twirl sound for a mark kind, or null for a silent one.</summary>
    private static string TwirlSoundAt(string kind) => kind switch
    {
        "swirl" => "twirl-grab",
        "print" => "twirl-wheel",
        "pool" => "twirl-sink",
        "wind" => "twirl-scarf",
        "puff" => "twirl-flip",
        _ => null,
    };

    /// <summary>The outfit's aura colour for a twirl's ink; prism cycles its hue over time, and no aura or an unknown one keeps the twirl's own ink.</summary>
    private Color TwirlInk(Color own) => Outfit.Aura switch
        {
            "" => own,
            "aura_prism" => Hue(Time * BeardDamping),
            "aura_golden" => new Color(255, 214, 90),
            "aura_void" => new Color(176, 140, 255),
            "aura_flame" => new Color(255, 156, 64),
            "aura_thorn" => new Color(90, 224, 200),
            "aura_frost" => new Color(196, 232, 255),
            "aura_bass" => new Color(120, 190, 255),
            "burst_powder" => new Color(255, 170, 80),
            "aura_geode" => new Color(63, 208, 192),
            "aura_midas" => new Color(240, 204, 96),
            "aura_twotides" => new Color(111, 224, 255),
            "aura_lighthouse" => new Color(255, 226, 150),
            "burst_mend" => new Color(126, 224, 138),
            "burst_blink" => new Color(200, 168, 255),
            "burst_stasis" => new Color(190, 232, 255),
            "burst_echo" => new Color(110, 224, 255),
            "burst_bulwark" => new Color(232, 184, 106),
            "burst_chord" => new Color(255, 214, 120),
            "aura_untouchable" => new Color(160, 220, 255),
            _ => own,
        };

    /// <summary>A point on an ellipse for a turn <c>a</c>: <c>across</c> horizontally, <c>deep</c> vertically.</summary>
    private static Vector2 Around(Vector2 centre, double a, float across, float deep)
    {
        (double sin, double cos) = Math.SinCos(a);
        return centre + new Vector2((float)cos * across, (float)sin * deep);
    }

    /// <summary>A square pixel at screen point <c>p</c>, <c>size</c> screen pixels across (at least one).</summary>
    private void Dot(Vector2 p, float size, Color ink)
    {
        // The size is rounded to whole pixels with a minimum of 1. A size of 2.6 draws a 3-pixel
        // square centred on p.
        int w = Math.Max(1, (int)MathF.Round(size));
        canvas.Rect(new Rectangle((int)MathF.Round(p.X - w / 2f), (int)MathF.Round(p.Y - w / 2f), w, w), ink);
    }
}
