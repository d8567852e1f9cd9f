using System.Globalization;
using DralaLin.Core;
using DralaLin.Presentation.Visuals;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

/// <summary>
/// Draws one fight: the floor, the bullets, the warden, the bosses, the fighter, and
/// the pop that follows a lost fighter.
/// </summary>
public sealed partial class ArenaRenderer
{
    /// <summary>One familiar where it stands: hover, bob, reactions and glow included.</summary>
    private void DrawFamiliar(string id, Vector2 at, float zoom, bool right, double clock,
        double excite = 0, double peak = -1, FamiliarPose? pose = null)
    {
        // Frames are counted by probing keys 0, 1, 2… until the first missing one, so any frames
        // after a gap are never drawn.
        var frames = 0;
        while (canvas.Has($"familiar/{id}/{frames}/right"))
        {
            frames++;
        }

        // With no frame 0 nothing is drawn at all, not even the shadow or the sparks.
        if (frames == 0)
        {
            return; // no art for this familiar
        }

        var excited = (float)Math.Clamp(pose?.Excite ?? excite, 0, 1);
        var restPart = pose?.Rest ?? 0;
        // Excitement speeds the flap: at excite 1 the rate is FamiliarRate × (1 + HeldHigh), and
        // at 0 it is the plain rate.
        var rate = FamiliarRate(id) * (1 + HeldHigh * excited);
        var flying = pose?.Flap ?? clock * rate;
        var bobs = pose?.Bob ?? clock * UnravelGone * (1 + excited);

        // A posed bat far enough into its rest hangs on its fourth frame.
        var restingBat = pose is not null && id == "fam_bat" && restPart > 0.8f && frames > 3;
        // The resting frame needs frames > 3 so that frame index 3 exists. Expansion familiars see
        // at most three frames, and flying / rate gives back the clock when no pose is set. Other
        // familiars cycle: flying 7.6 over 3 frames gives frame 1.
        var frame = restingBat ? 3
            : ExpansionFamiliars.Contains(id)
                ? FamiliarFrame(id, Math.Min(frames, 3), flying / rate, rate, peak)
                : (int)flying % frames;
        var key = canvas.Join(canvas.Join(canvas.Join("familiar", id), frame.ToString()), right ? "right" : "left");
        var hover = id == "fam_golem"
            ? (float)(Math.Abs(Math.Sin(flying * Math.PI)) * (3 + 4 * excited) * zoom)
            : (float)((OutfitLook.FamiliarHover + (3 + 3 * excited) * Math.Sin(bobs)) * zoom);

        if (pose is not null && id == "fam_bat")
        {
            hover *= (float)(1 - Smooth(restPart));
        }

        var lift = Vector2.Zero;
        var spin = 0f;
        var squash = 1f;
        // A reaction's progress through its peak, 0..1, or -1 when none is playing.
        var elapsed = peak >= 0 && peak < 0.9 ? peak / 0.9 : -1;
        // arc rises and falls 0..1..0, so it is 1 at elapsed 0.5 and back to 0 when the reaction
        // ends.
        var arc = elapsed >= 0 ? (float)Math.Sin(elapsed * Math.PI) : 0;
        // lunge eases out to exactly 1, so a 2π spin finishes on a whole turn and the sprite does
        // not jump when the reaction stops. At elapsed 0.5 it is 1 − 0.25 = 0.75.
        var lunge = elapsed >= 0 ? (float)(1 - Math.Pow(1 - elapsed, 2)) : 0;
        var outward = right ? 1 : -1;
        if (id == "fam_wisp")
        {
            // A shifting candle: a wander, a flicker, and a fatter flame when she is hot.
            lift = new Vector2((float)Math.Sin(clock * 2.3) * 4 * zoom,
                (float)Math.Sin(clock * 4.6) * 2.5f * zoom);
            squash = 1 + 0.08f * (float)Math.Sin(clock * 11) + 0.15f * excited;
        }

        switch (id)
        {
            case "fam_wisp" when elapsed >= 0:
                lift.Y -= arc * 8 * zoom;
                break;
            case "fam_ghost" when elapsed >= 0:
                lift.Y -= arc * 14 * zoom;
                spin = outward * lunge * (float)(2 * Math.PI);
                break;
            case "fam_moth" when elapsed >= 0:
                // (sin, cos − 1) traces one full circle that starts and ends at the rest spot.
                // Since cos − 1 ≤ 0, the loop only ever rises above it.
                lift += new Vector2((float)(Math.Sin(elapsed * 2 * Math.PI) * 10 * zoom),
                    (float)((Math.Cos(elapsed * 2 * Math.PI) - 1) * 8 * zoom));
                break;
            case "fam_golem" when elapsed >= 0:
                lift.Y -= arc * 18 * zoom;
                spin = outward * lunge * (float)(2 * Math.PI);
                break;
            case "fam_crane" when elapsed >= 0:
                // The crane's circle is mirrored by facing, so it loops toward the side it looks
                // at.
                lift += new Vector2((float)(Math.Sin(elapsed * 2 * Math.PI) * 12 * zoom * outward),
                    (float)((Math.Cos(elapsed * 2 * Math.PI) - 1) * 12 * zoom));
                spin = outward * lunge * (float)(2 * Math.PI);
                break;
        }

        // The wisp stretches tall through a hop.
        var stretch = id == "fam_wisp"
            ? new Vector2(1 - 0.2f * arc, 1 + 0.6f * arc)
            : Vector2.One;

        if (ExpansionFamiliars.Contains(id))
        {
            // This runs after the per-id switch and gets the same locals by ref, so whatever it
            // writes wins over the values above.
            FamiliarReact(id, zoom, outward, clock, peak, excited, ref lift, ref spin, ref squash, ref stretch, restingBat);
            // The live resting flag only applies without a pose; a posed bat sinks through
            // restPart instead.
            if (id == "fam_bat" && familiarResting && pose is null)
            {
                hover *= 0.4f; // resting low
            }
        }

        // The echo offset is added last, on top of any reaction.
        if (petEcho)
        {
            lift += petEchoOffset * zoom;
            spin += petEchoSpin;
        }

        // The ground shadow shrinks during a hop and as the bat settles.
        var moving = pose is not null && id == "fam_bat" ? (float)Smooth(restPart) : 0f;
        // The shadow is drawn before the glow and the body so it stays under them. A full hop (arc
        // 1) narrows it to 0.6 of its size.
        canvas.SoftEllipse(at, 8 * zoom * (1 - 0.4f * arc) * (1 - CrispSquashMost * moving),
            3 * zoom * (1 - 0.4f * arc) * (1 - 0.2f * moving),
            Canvas.WithOpacity(Color.Black, CrispSquashMost + 0.2f * moving));
        var art = canvas.Texture(key);
        var imageScale = zoom * 0.8f * squash;
        var middle = new Vector2(art.Width, art.Height) / 2;
        // at is the ground point: the sprite's centre is raised by half its scaled height plus the
        // hover, so its bottom sits on that point.
        var centre = at - new Vector2(0, hover) + lift - new Vector2(0, art.Height * imageScale / 2);
        var glowInk = id switch
        {
            "fam_ghost" => new Color(170, 200, 255),
            "fam_moth" => new Color(255, 226, 120),
            "fam_golem" => new Color(127, 224, 208),
            "fam_crane" => new Color(255, 200, 190),
            _ => FamiliarGlow(id),
        };

        // A posed familiar fades its glow in over excite 0.15..0.5. A live one switches it fully
        // on once excite passes BeardDamping.
        var glowIn = pose is not null ? (float)Measures.Smoothstep(0.15, 0.5, excited) : excited > BeardDamping ? 1f : 0f;
        if (glowIn > 0 || arc > 0)
        {
            // A soft glow behind the body when excited or mid-hop.
            Additive(() => canvas.Glow(centre, (10 + 8 * excited + 10 * arc) * zoom,
                Canvas.WithOpacity(glowInk, (0.12f * excited * glowIn + 0.3f * arc) * (id == "fam_wisp" ? 0.5f : 1f))));
        }

        if (id == "fam_wisp")
        {
            for (var k = 1; k <= 3; k++)
            {
                // Each afterimage samples the same wander path 0.07 earlier per step and sits 2
                // units lower per step.
                var back = clock - k * 0.07;
                var trail = at - new Vector2(0, hover) + new Vector2(
                    (float)Math.Sin(back * 2.3) * 4 * zoom,
                    (float)Math.Sin(back * 4.6) * 2.5f * zoom + k * 2 * zoom)
                    - new Vector2(0, art.Height * imageScale / 2);
                // Opacities are 0.16, 0.10 and 0.04 at scales 0.85, 0.7 and 0.55. They are drawn
                // before the body, which covers them.
                var fade = 0.22f - 0.06f * k;
                // Fading afterimages trail behind the wisp.
                Additive(() => canvas.Image(key, trail, imageScale * (1 - 0.15f * k), spin, Color.White * fade, middle));
            }
        }

        canvas.Image(key, centre, imageScale, spin, Color.White, middle, stretch);
        if (id == "fam_gull" && familiarSet == "lantern")
        {
            // The lantern set's gull carries a lantern.
            GullLantern(centre, zoom, clock);
        }

        var glowBright = id == "fam_wisp"
            ? 0.45f + 0.15f * excited
            : id == "fam_skull"
                ? 0.4f + 0.6f * excited
                : 0.8f + 0.2f * excited;
        // The glow texture is optional; a frame without one draws only its body.
        if (canvas.Has(canvas.GlowKey(key)))
        {
            Additive(() => canvas.Image(canvas.GlowKey(key), centre, imageScale, spin, Color.White * glowBright, middle, stretch));
        }

        if (id == "fam_wisp" || arc > 0)
        {
            // Sparks rise around the wisp, and around any familiar mid-hop.
            Additive(() =>
            {
                // A wisp gets 3 sparks, up to 4 more when excited and up to 12 more mid-hop. Any
                // other familiar gets a fixed 6, and only mid-hop.
                var count = id == "fam_wisp" ? 3 + (int)(4 * excited) + (int)(12 * arc) : 6;
                for (var k = 0; k < count; k++)
                {
                    // Each spark's 0..1 rise is offset by 0.37 per index, so they climb staggered.
                    // Opacity 1 − floats fades each one out over its 14-unit climb.
                    var floats = (clock * MostGrowth + k * 0.37) % 1.0;
                    var drift = k * 2.4 + clock;
                    var spark = centre + new Vector2((float)Math.Cos(drift) * (5 + 16 * arc) * zoom,
                        -(float)(floats * 14 * zoom) + (float)Math.Sin(drift) * 8 * arc * zoom);
                    Spark(spark, Math.Max(1f, 0.9f * zoom), Canvas.WithOpacity(glowInk, (float)(1 - floats) * 0.8f));
                }
            });
        }
    }

    // Runs a draw with the given transform in place, then puts the previous one back.
    private void UnderTransform(Matrix transform, Action draw)
    {
        var was = drawTransform;
        drawTransform = transform;
        try
        {
            draw();
        }
        finally
        {
            // The finally puts the previous transform back even if the draw throws.
            drawTransform = was;
        }
    }

    private void DrawStandingBody(string key, Vector2 at, float zoom, Vector2 stretch)
    {
        // Bodies stand on their feet, so they grow up and out of the ground they stand on
        // instead of sinking into it.
        var feet = FeetOf(canvas.Texture(key));
        canvas.Image(key, at, zoom, 0f, Color.White, feet, stretch);
        var glow = canvas.GlowKey(key);
        if (canvas.Has(glow))
        {
            Additive(() => canvas.Image(glow, at, zoom, 0f, Color.White * 0.7f, feet, stretch));
        }
    }

    public float PortraitScale(Outfit look) => BodyScale(look);

    // Draws one outfit whole under the given transform: garb, body, familiars, twirl,
    // aura and cosmetics.
    public void DrawOutfitPortrait(Vector2 feet, float zoom, Outfit look, double clock,
        Matrix transform, bool shadow = true, PortraitPart parts = PortraitPart.All)
    {
        UnderTransform(transform, () => DrawPortrait(feet, zoom, look, clock, shadow, parts));
    }

    private MannequinMoment Mannequin(double clock)
    {
        // A negative clock counts as 0, so the modulo results and the walk index stay
        // non-negative.
        var since = Math.Max(0, clock);
        var tuning = Tunables.Current.Shop;
        var steps = since * tuning.PreviewWalkRate;
        // The four-beat walk cycle from the clock.
        var step = tuning.PreviewWalkRate > 0 ? WalkCycle[(int)steps % 4] : 0;
        // The bob rises and falls 0..1..0 over each step.
        var lift = Math.Abs(Math.Sin(steps * Math.PI));

        // The aura chain loops on the preview: it builds up phase by phase, then bends
        // once the crown link is reached.
        var cycle = tuning.PreviewResonance + 3; // aura: resonance + 3
        // Cue time runs 1.5 per second and wraps at resonance + 3. Resonance 3 gives a 6-cue loop
        // lasting hour = 4 s, and at 3 s cueClock is 4.5, so the phase is 4.
        var cueClock = since * 1.5 % cycle;
        var hour = cycle / 1.5;
        var phase = (int)cueClock;
        // Height is the phase over the full chain, capped at 1. Max(1, …) keeps the divisor from
        // being zero.
        var height = Math.Min(1, (double)phase / Math.Max(1, OutfitLook.AuraFullChain));
        // bend is the seconds since the crown link was reached, or −1 before it.
        var bend = cueClock >= SoundConductor.CrownLink ? (cueClock - SoundConductor.CrownLink) / 1.5 : -1.0;

        var turn = since % hour;
        // up is the 0..1 progress through the current loop.
        var up = turn / hour;
        return new MannequinMoment(MannequinView(since, tuning.PreviewTurnSeconds), step, lift, phase, height, bend, up, hour);
    }

    // Which way the preview body faces: it turns once every turnSeconds; with no turn it
    // faces down.
    private static string MannequinView(double since, double turnSeconds)
    {
        // Written as !(x > 0) so that NaN also falls back to facing down.
        if (!(turnSeconds > 0))
        {
            return "down";
        }

        var flip = (int)Math.Floor(since / turnSeconds);
        return PreviewView(flip);
    }

    private void StarTwinkle(Vector2 feet, float zoom, double clock)
    {
        for (var k = 0; k < 3; k++)
        {
            var age = (clock * WardenSinks + k * 0.37) % 1.0;
            // A star shows only in the first BeardDamping part of its cycle, brightening and
            // fading across that window.
            if (age > BeardDamping)
            {
                continue;
            }

            var lit = (float)Math.Sin(age / BeardDamping * Math.PI);
            var pixel = feet + new Vector2((k - 1) * 7 * zoom, -(10 + k * 5) * zoom);
            // Each star is at least one pixel square, even when zoom is under 1.
            canvas.Rect(new Rectangle((int)pixel.X, (int)pixel.Y, (int)Math.Max(1, zoom), (int)Math.Max(1, zoom)),
                Canvas.WithOpacity(new Color(255, 246, 200), lit));
        }
    }

    // An item's icon for the shop, drawn at its centre.
    public void DrawItemIcon(string id, Vector2 centre, float alpha, double clock, Matrix transform)
    {
        UnderTransform(transform, () =>
        {
            // An id missing from the catalog falls to the cosmetic icon.
            var kind = ShopCatalog.Find(id)?.Slot ?? "";
            switch (kind)
            {
                case "crest":
                    DrawIconSprite(canvas.Join(canvas.Join("crest", id), "down"), centre, 1, alpha);
                    break;
                case "familiar":
                    // Familiars show their first frame facing right.
                    DrawIconSprite(canvas.Join(canvas.Join(canvas.Join("familiar", id), "0"), "right"), centre, 0.9f, alpha);
                    break;
                case "garb":
                    DrawGarbIcon(id, centre, alpha);
                    break;
                case "aura":
                    AtOpacity(alpha, () => DrawAuraIcon(id, centre, clock));
                    break;
                case "twirl":
                    AtOpacity(alpha, () => DrawTwirlIcon(id, centre, clock));
                    break;
                default:
                    AtOpacity(alpha, () => DrawCosmeticIcon(id, centre, clock));
                    break;
            }
        });
    }

    private void DrawIconSprite(string key, Vector2 centre, float scale, float alpha)
    {
        if (canvas.Has(key))
        {
            canvas.Image(key, centre, scale, 0f, Canvas.WithOpacity(Color.White, alpha));
        }
    }

    // A garb's icon: the body wearing that garb alone, standing on its feet.
    private void DrawGarbIcon(string id, Vector2 centre, float alpha)
    {
        var look = Outfit.Empty.With("garb", id);
        var key = canvas.FrameKey(BodyPrefix(look, false), 0, "down");
        var scale = BodyScale(look);
        var art = canvas.Texture(key);
        // The body stands on its feet origin, so the point is moved down 0.4 of its scaled height
        // to keep the figure roughly centred.
        canvas.Image(key, centre + new Vector2(0, art.Height * 0.4f * scale), scale * 0.8f, 0f,
            Canvas.WithOpacity(Color.White, alpha), FeetOf(art));
    }

    // An aura's icon: the aura itself; the old auras keep their cosmetic icon until AuraV2.
    private void DrawAuraIcon(string id, Vector2 centre, double clock)
    {
        if (!AuraV2 && RebuildAuras.Contains(id))
        {
            DrawCosmeticIcon(id, centre, clock);
            return;
        }

        // Low auras draw larger so they read in the slot.
        var scale = LowAura(id) ? 1.15f : 0.7f;
        // The base layer, then the super layer on top.
        DrawAura(id, centre + new Vector2(0, 10), scale, clock, 1.0, 7, false);
        DrawAura(id, centre + new Vector2(0, 10), scale, clock, 1.0, 7, true);
    }

    private void AtOpacity(float alpha, Action draw)
    {
        var was = canvas.Opacity;
        canvas.Opacity = alpha;
        draw();
        canvas.Opacity = was;
    }

    /// <summary>
    /// Whether a card pass draws this part; always true outside one.
    /// </summary>
    private bool Shows(CardPart part) => cardOnly is not { } only || (only & part) != 0;

    public void DrawCard(Simulation fight, Matrix transform, CardPart parts)
    {
        // cardOnly is set before drawing and cleared in finally, so Shows is true for every part
        // again outside the card pass. Cosmetics under and the fighter are always drawn, whatever
        // parts say.
        cardOnly = parts;
        drawTransform = transform;
        canvas.Begin(transform, false);
        // The card fills the whole view, one past each edge.
        SetFillBounds(-1, ViewHeight + 1, -1, ViewWidth + 1);
        try
        {
            if (Shows(CardPart.Familiar))
            {
                DrawFamiliarLayer(fight);
            }

            DrawCosmeticsUnder(fight);
            if (Shows(CardPart.TwirlFloor))
            {
                if (RippleOnFloor)
                {
                    DrawTwirlRipples(fight);
                }

                DrawTwirlFloor(fight); // the floor under the body
            }

            if (Shows(CardPart.AuraBack))
            {
                DrawAuraUnder(fight);
            }

            if (Shows(CardPart.SetMark))
            {
                DrawCosmeticsMid(fight); // the set's own painter, above the aura
            }

            DrawAurist(fight, true, true); // the fighter and anything above her
        }
        finally
        {
            cardOnly = null;
            EndArenaDrawing();
        }
    }

    /// <summary>
    /// A fingerprint of one garb's preview body: its scale, each facing's size and feet,
    /// and the grab pose frames.
    /// </summary>
    public string CrestFit(string garb)
    {
        var look = Outfit.Empty.With("garb", garb);
        var body = BodyPrefix(look, false);
        var trail = PosePrefix(body, "grab");
        // The invariant culture keeps the decimal separator the same on every machine, so equal
        // garbs give equal strings.
        var marks = new System.Text.StringBuilder().Append(BodyScale(look).ToString(CultureInfo.InvariantCulture));

        foreach (var face in Clockwise)
        {
            var key = canvas.FrameKey(body, 0, BodyView(body, face));
            if (!canvas.Has(key))
            {
                // A missing facing still writes a marker, so each entry keeps its place and a
                // missing frame changes the fingerprint.
                marks.Append($"|{face}:none");
                continue;
            }

            var art = canvas.Texture(key);
            var feet = canvas.Feet(key);
            marks.Append($"|{face}:{art.Width}x{art.Height}@{feet.X},{feet.Y}");
        }

        // Both frames of the grab pose, each way.
        foreach (var right in new[] { "left", "right" })
        {
            for (var frame = 0; frame < 2; frame++)
            {
                var key = canvas.FrameKey(trail, frame, right);
                marks.Append(canvas.Has(key) ? $"|grab{frame}{right}:{PoseHead(key)}" : $"|grab{frame}{right}:none");
            }
        }

        return marks.ToString();
    }

    /// <summary>Whether an aura draws the body itself.</summary>
    public static bool AuraDrawsBody(string aura) => aura == "burst_blink";

    // The look a shot kind draws with: a creation's own learned looks first, else the
    // catalog's.
    private ShotLook LookOf(Simulation fight, string kind)
    {
        var listed = fight.Catalog.Shots[kind];
        var creation = fight.Creation;
        if (creation is not null)
        {
            // The cache is filled from the creation only while it is empty. TryAdd keeps the first
            // look if two attacks share a shot key.
            if (looks.Count == 0)
            {
                LearnCreationLooks(creation); // once, on the fight's first look at its shots
            }

            if (looks.TryGetValue(kind, out var look))
            {
                return look;
            }
        }

        return ShotLook.Of(kind, listed);
    }

    private void LearnCreationLooks(CreationProject creation)
    {
        foreach (var phase in creation.Phases)
        {
            foreach (var attack in phase.Attacks)
            {
                var appearance = attack.Appearance;
                looks.TryAdd(creation.ShotKey(attack.Id),
                    ShotLook.OfShape(appearance.Shape, CreationInk(appearance.Color, 1),
                        (float)appearance.Glow, appearance.Trail, (float)appearance.Scale));
            }
        }
    }

    private void DrawShots(Simulation fight)
    {
        // The boost is reset every frame and set before ReadyShots, because each shot's size is
        // computed from it there.
        shotBoost = 1f;
        if (MidasFinalPhase(fight))
        {
            shotBoost = 1.3f;
        }

        readyShots.Clear();
        ReadyShots(fight, mints: false);
        // Plain shots fill 0..split and the mints follow, so the mints' layers are drawn last.
        var split = readyShots.Count;
        ReadyShots(fight, mints: true);

        // Every underlay first, then the plain shots' rims, bodies and cores, then the
        // mints' on top so their gold reads through.
        foreach (var shot in readyShots)
        {
            DrawShotUnderlay(in shot);
        }

        DrawShotLayers(0, split);
        DrawShotLayers(split, readyShots.Count);
        // The per-shot passes set opacity shot by shot, so it is put back to 1 for whatever draws
        // next.
        canvas.Opacity = 1;
    }

    private void ReadyShots(Simulation s, bool mints)
    {
        foreach (var shot in s.Bullets)
        {
            if ((shot.Kind == "royal_coin") != mints)
            {
                continue;
            }

            var look = LookOf(s, shot.Kind);
            var art = ShotArt.Get(look.Sprite);
            var listed = s.Catalog.Shots[shot.Kind];

            // The drawn size follows the simulation's radius, never under two screen units.
            var radius = (float)Math.Max(2, listed.Radius * Zoom);
            // With radius 6, look size 1, boost 1.3 and art radius 8, the scale is 0.975.
            var size = radius * look.Size * shotBoost / (float)art.Radius;
            var ahead = Heading(shot);
            var carved = PillarShots && FromAPillar(shot);
            var style = carved ? Array.IndexOf(Simulation.PillarStyles, shot.Style) : -1;
            var world = World(shot.Pos);
            // A nearly still shot has no heading to normalise, so it gets no tail.
            Vector2? tail = shot.Velocity.LengthSquared < 1e-6
                ? null
                : World(shot.Pos - shot.Velocity.Normalized * (carved ? CarvedTail : 12));

            // Coins step 10 frames per second, offset by serial so neighbours differ. Turning
            // holds only in the last 0.35 before an unreturned shot's return time. The current
            // opacity is captured as the shot's Seen.
            readyShots.Add(new ReadyShot(world, ahead, tail, radius, size, ShotTurn(shot, look.Form, ahead),
                look.Form == ShotForm.Coin ? (int)(shot.Age * 10 + shot.Serial) % art.Frames : 0, art, look,
                canvas.Opacity, shot.ReturnAfter is > 0 and var boomerang && !shot.Returned && boomerang - shot.Age < 0.35,
                carved, shot.Serial, style));
        }
    }

    // The glow and streak under each shot; a carved shot draws its own underlay.
    private void DrawShotUnderlay(in ReadyShot shot)
    {
        canvas.Opacity = shot.Seen;
        var look = shot.Look;
        if (shot.Carved)
        {
            DrawCarvedUnderlay(in shot);
            return;
        }

        if (GlowOf(ShotGlow, look.Glow) is var (size, alpha))
        {
            canvas.Glow(shot.At, shot.Radius * size, Canvas.WithOpacity(look.Color, alpha));
        }

        if (shot.Tail is { } from)
        {
            canvas.Line(from, shot.At, Canvas.WithOpacity(look.Color, 0.4f), Math.Max(1f, shot.Radius));
        }
    }

    /// <summary>The glow's size and opacity for a glow style, or none.</summary>
    private static (float Size, float Alpha)? GlowOf(ShotGlowLook strength, float glow) => strength switch
    {
        ShotGlowLook.Strong => (3.6f + 1.6f * glow, Math.Min(0.8f, 0.56f + 0.3f * glow)),
        ShotGlowLook.None => null,
        _ => (2.6f + 1.6f * glow, 0.36f + 0.3f * glow),
    };

    private void DrawShotLayers(int from, int to)
    {
        // All rims in a group go down before any body, so a rim never covers a neighbour's body.
        if (StrongShots)
        {
            for (var i = from; i < to; i++)
            {
                DrawShotRim(readyShots[i]);
            }
        }

        for (var i = from; i < to; i++)
        {
            DrawShotBody(readyShots[i]);
        }

        for (var i = from; i < to; i++)
        {
            DrawShotCore(readyShots[i]);
        }
    }

    /// <summary>A dark rim under the shot's body, for strong shots.</summary>
    private void DrawShotRim(in ReadyShot shot)
    {
        canvas.Opacity = shot.Seen;
        canvas.Image(shot.Art.Keys[shot.Frame], shot.At, RimScale(shot.Scale, shot.Art.Radius), shot.Angle,
            RimInk);
    }

    /// <summary>The scale that makes the rim stand out past the art by one to two and a half screen units.</summary>
    private static float RimScale(float scale, double artRadius)
    {
        var radius = (float)Math.Max(1, artRadius * scale);

        // The rim sticks out clamp(r/3, 1, 2.5) units past the art's on-screen radius r. With r =
        // 6 that is 2 units, giving scale × 1.33; with r = 12 it is 2.5 units, giving scale ×
        // 1.21.
        return scale * (1 + Math.Clamp(radius / 3, 1, 2.5f) / radius);
    }

    /// <summary>One shot frame in a given form and ink, for the set window's samples.</summary>
    public void DrawShotSample(ShotForm form, Vector2 at, float radius, float angle, Color color, bool strong)
    {
        var art = ShotArt.Get(ShotLook.Name(form));
        var scale = radius / (float)art.Radius;
        if (strong)
        {
            canvas.Image(art.Keys[0], at, RimScale(scale, art.Radius), angle, RimInk);
        }

        canvas.Image(art.Keys[0], at, scale, angle, color);
        canvas.Image(art.CoreKeys[0], at, scale, angle, Color.White);
    }

    /// <summary>A shot's under-layer for the editor's samples: the style's glow and one
    /// streak back along its heading.</summary>
    public void DrawShotUnderlaySample(Vector2 at, Vector2 ahead, float radius, Color color,
        ShotGlowLook strength)
    {
        if (GlowOf(strength, 0) is var (size, alpha))
        {
            canvas.Glow(at, radius * size, Canvas.WithOpacity(color, alpha));
        }

        canvas.Line(at - ahead * radius * 2, at, Canvas.WithOpacity(color, 0.4f), Math.Max(1f, radius));
    }

    private void DrawShotBody(in ReadyShot shot)
    {
        canvas.Opacity = shot.Seen;
        var skip = shot.Art.Keys[shot.Frame];
        // Copies run from the farthest back toward the shot, each 1.7 radii further along the
        // reverse heading. At t = 1 the copy has scale 0.9 and opacity 0.25; at t = 2 it has 0.8
        // and about 0.17.
        for (var t = shot.Look.Trail; t > 0; t--)
        {
            var shrink = 1f - 0.1f * t;
            var alpha = 0.5f / (t + 1);
            canvas.Image(skip, shot.At - shot.Ahead * shot.Radius * 1.7f * t, shot.Scale * shrink, shot.Angle,
                Canvas.WithOpacity(shot.Look.Color, alpha));
        }

        canvas.Image(skip, shot.At, shot.Scale, shot.Angle, shot.Look.Color);
    }

    private void DrawShotCore(in ReadyShot shot)
    {
        canvas.Opacity = shot.Seen;
        canvas.Image(shot.Art.CoreKeys[shot.Frame], shot.At, shot.Scale, shot.Angle, Color.White);

        // A returning shot about to turn back gets a ring in its own colour.
        if (shot.Turning)
        {
            // The ring sits 2 units outside the shot's radius.
            canvas.Circle(shot.At, shot.Radius + 2, shot.Look.Color, 1f);
        }
    }
}
