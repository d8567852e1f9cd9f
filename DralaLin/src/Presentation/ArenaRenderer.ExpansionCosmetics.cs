/*
 * Draws the cosmetic-only extras for the arena renderer: familiar motion and hit reactions,
 * familiar glow tints, a gull's hanging lantern, cosmetic previews and shop icons, expansion
 * auras, crest brightness and creation-attack visuals. Most methods turn a clock, a zoom factor
 * and a normalised level or burst value into geometry, then draw lines, polygons and glows on the
 * shared canvas, wrapping light in Additive. Several read renderer-wide state such as Time,
 * cosmeticHitAt, auraPeakAt, artPulseAt and omenFlareAt. FamiliarReact adds to the offset and
 * stretch it is given instead of setting them, so its result layers on whatever base the caller
 * passes in.
 */
using DralaLin.Core;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using MGColor = Microsoft.Xna.Framework.Color;
using MGRectangle = Microsoft.Xna.Framework.Rectangle;
namespace DralaLin.Presentation;
public sealed partial class ArenaRenderer
{
    // === v56: Familiar reactions + gull lantern ===
    // One small delight per entity; nothing changes function. Dash stays
    // under 0.9s so it plays as a pop of colour and motion, never a lock-out.
    private void FamiliarReact(string id, float zoom, int side, double clock, double peak, float e, ref Vector2 offset, ref float spin, ref float scale, ref Vector2 stretch, bool perched = false)
    {
        // Maps a peak in [0, 0.9) onto dash progress 0..1; any other peak gives -1, meaning no
        // dash. A peak of 0.45, for example, gives dash 0.5.
        double dash = peak >= 0 && peak < 0.9 ? peak / 0.9 : -1;
        // Dome rises 0→1→0 over the dash and is 0 outside it, so the skull and moon jelly hops
        // below do nothing when no dash is running.
        float dome = dash >= 0 ? (float)Math.Sin(dash * Math.PI) : 0;
        // Ease-out curve for spins: dash 0.5 gives arc 0.75, so most of the turn happens early.
        float arc = dash >= 0 ? (float)(1 - Math.Pow(1 - dash, 2)) : 0;
        switch (id)
        {
            case "fam_parrot":
                if (dash >= 0)
                {
                    // Traces one full loop of 12×11 zoom-scaled pixels. The cos−1 term makes the
                    // loop start and end at zero offset and reach its top at dash 0.5, where Y is
                    // −22×zoom. Side picks which way it sets off.
                    offset += new Vector2((float)Math.Sin(dash * Math.PI * 2) * 12f * zoom * side,
                        (float)(Math.Cos(dash * Math.PI * 2) - 1) * 11f * zoom);
                    // Completes one full turn by the end of the dash, in the direction of side.
                    spin = side * arc * (float)(Math.PI * 2);
                }

                break;
            case "fam_gull":
                if (dash >= 0)
                    offset += new Vector2((float)Math.Sin(dash * Math.PI * 2) * 14f * zoom * side,
                        (float)(Math.Cos(dash * Math.PI * 2) - 1) * 10f * zoom);
                break;
            case "fam_skull":
                // Hops up to 5×zoom at mid-dash.
                offset.Y -= dome * 5f * zoom;
                break;
            case "fam_moonjelly":
                offset.Y -= dome * 9f * zoom;
                // Two wobbles over the dash, scaled by dome so the sway dies out at both ends.
                spin = (float)Math.Sin(dash * Math.PI * 2 * 2) * 0.35f * dome;
                break;
            case "fam_bat":
                // A perched bat only hops. In flight it loops, and its X is not scaled by side, so
                // the loop always sets off toward +X.
                if (perched) offset.Y -= dome * 5f * zoom;
                else if (dash >= 0)
                {
                    offset += new Vector2((float)Math.Sin(dash * Math.PI * 2) * 8f * zoom,
                        (float)(Math.Cos(dash * Math.PI * 2) - 1) * 8f * zoom);
                    spin = side * arc * (float)(Math.PI * 2);
                }

                break;
        }

        // Hit reactions last 0.5 s after cosmeticHitAt. A hit time in the future, or one older
        // than half a second, ends the method here.
        double hit = Time - cosmeticHitAt;
        if (hit < 0 || hit > 0.5) return;
        // t falls from 1 to 0 over the half second; 0.125 s after a hit it is 0.75.
        float t = (float)(1 - hit / 0.5);
        switch (id)
        {
            case "fam_parrot":
                // Squashes the parrot's width by up to 30% at the moment of the hit.
                stretch.X *= 1 - 0.3f * t;
                break;
            case "fam_gull":
                // Recoils the gull against side by up to 10×zoom and lifts it by up to 8×zoom.
                offset += new Vector2(-side * 10 * zoom * t, -4f * zoom * t * 2);
                break;
            case "fam_skull":
                // Adds a full turn at the hit, unwinding to none as t falls.
                spin += side * t * (float)(Math.PI * 2);
                break;
            case "fam_moonjelly":
                offset.Y += 3f * zoom * t;
                stretch.Y *= 1 - 0.15f * t;
                break;
            case "fam_bat":
                // A perched bat jumps 3×zoom and a flying one 6×zoom at the peak.
                offset.Y -= (perched ? 3 : 6) * zoom * t;
                break;
        }
    }

    /// <summary>
    /// Fixed tint per familiar; any unknown id gets the violet default.
    /// </summary>
    private static MGColor FamiliarGlow(string id)
    {
        switch (id)
        {
            case "fam_parrot": return new MGColor(255, 206, 120);
            case "fam_gull": return new MGColor(255, 240, 200);
            case "fam_bat": return new MGColor(255, 90, 90);
            case "fam_skull": return new MGColor(216, 168, 255);
            case "fam_moonjelly": return new MGColor(255, 226, 200);
            default: return new MGColor(190, 140, 255);
        }
    }

    private void GullLantern(Vector2 centre, float zoom, double clock)
    {
        // The lamp hangs 5×zoom below centre and bobs ±zoom at 3 radians per second.
        Vector2 lamp = centre + new Vector2(0, 5 * zoom + (float)Math.Sin(clock * 3d) * zoom);
        // The cord runs from just below centre down to the lamp.
        canvas.Line(centre + new Vector2(0, 2 * zoom), lamp, Canvas.WithOpacity(new MGColor(60, 50, 40), 0.9f),
            Math.Max(1f, 0.6f * zoom));
        float w = 1.2f * zoom;
        // Width and height are kept to at least one pixel so the lamp stays visible at small zoom.
        canvas.Rect(new MGRectangle((int)(lamp.X - w), (int)lamp.Y, (int)Math.Max(1f, 2 * w),
            (int)Math.Max(1f, 3 * zoom)), new MGColor(255, 214, 120));
        Vector2 lit = new(lamp.X, lamp.Y + 1.5f * zoom);
        MGColor warm = Canvas.WithOpacity(new MGColor(255, 200, 110), 0.35f);
        float reach = 4f * zoom;
        // The warm glow sits 1.5×zoom below the lamp top and is drawn additively.
        Additive(() => canvas.Glow(lit, reach, warm));
    }

    private void DrawCosmeticPreview(Vector2 feet, float zoom, Outfit look, double clock,
        string facing, int chain, double heat, double cycle, double cycleSeconds, bool under)
    {
        // Computed once because both the under and over branches need it.
        string crest = CompleteSet(look);
        if (under)
        {
            // The under pass draws below the sprite: shroud mist, coral drips, trail marks and the
            // graze burst. The else branch draws the ward or finisher and the crest emblem above
            // it.
            if (look.Garb == "garb_shroud")
                ShroudMist(feet, zoom, clock, (float)heat);
            if (look.Garb == "garb_coral")
                CoralDrips(feet, zoom, clock);
            if (TrailOf(look) != "")
            {
                // Trail marks stream opposite to facing; "left" or any unknown facing sends them
                // to the right.
                Vector2 back = facing switch
                {
                    "down" => new Vector2(0, -1), "up" => new Vector2(0, 1), "right" => new Vector2(-1, 0),
                    _ => new Vector2(1, 0)
                };
                // ups converts seconds into 60-per-second ticks. Marks are anchored to whole
                // multiples of TrailSpacing ticks, so each one stays put while the clock runs and
                // fades out once older than TrailSeconds.
                double step = CosmeticLook.TrailSpacing, ups = 60, life = CosmeticLook.TrailSeconds;
                double now = Math.Max(0, clock) * ups;
                int newest = (int)Math.Floor(now / step);
                var marks = new List<(Vector2 At, float Age, float Mood, int Step)>();
                // Walks from the oldest possible slot to the newest, so the list is oldest first
                // and newer marks paint on top. With a spacing of 6 ticks, clock 2.05 s gives now
                // 123 and newest 20, and mark 20 is (123−120)/60 = 0.05 s old.
                for (int k = (int)Math.Ceiling(life * ups / step); k >= 0; k--)
                {
                    int idx = newest - k;
                    double age = (now - idx * step) / ups;
                    // Skips slots whose age falls outside [0, life].
                    if (age < 0 || age > life) continue;
                    // Each mark sits 0.4×zoom pixels behind the feet per tick of age. Age is
                    // passed as a 0..1 fraction of the trail life, Mood carries heat and Step
                    // carries the slot index.
                    marks.Add((feet + back * (float)(age * ups * zoom * 0.4), (float)(age / life), (float)heat, idx));
                }

                DrawTrailMarks(TrailOf(look), marks, feet, zoom, (float)CosmeticLook.TrailAlpha, crest);
            }

            // The burst only shows while a chain is running.
            if (GrazeBurstOf(look.Aura) != "" && chain > 0)
            {
                // Retimed: a clear cue just before the attack it decorates.
                const double lead = 4.0 / 6.0;
                // Seconds into the loop, wrapped every 2/3 s. For a 2 s loop at cycle 0.5 this is
                // 1.0 % 0.667 ≈ 0.333, which p then expresses as a fraction of BurstSeconds.
                double at = (cycle * cycleSeconds) % lead;
                float p = (float)(at / CosmeticLook.BurstSeconds);
                // Even chains burst from the right, odd ones from the left, 10×zoom to the side
                // and 8×zoom up.
                Vector2 dir = chain % 2 == 0 ? new Vector2(1, 0) : new Vector2(-1, 0);
                DrawGrazeBurst(GrazeBurstOf(look.Aura), feet + dir * 10 * zoom - new Vector2(0, 8 * zoom),
                    feet, zoom, p, SoundConductor.IsCrown(chain), chain, dir, 1f, null);
            }
        }
        else
        {
            if (look.Finisher != "")
            {
                // Ward pose: hands clasped at the heart. The scripted flourish
                // plays over the last stretch of this loop.
                Vector2 body = feet - new Vector2(0, 18 * zoom);
                float r = 30 * zoom;
                // restStart is the seconds left in the loop. The flourish window is the smaller of
                // 45% of the loop and FinisherLife.
                double restStart = (1 - cycle) * cycleSeconds;
                double flourish = Math.Min(cycleSeconds * 0.45, FinisherLife);
                // Until the loop enters that window, a pulsing ward ring shows. After that the
                // finisher plays with progress rising to 1 at loop end: with a 1.8 s window and
                // 0.8 s left, progress is 1 − 0.8/1.8 ≈ 0.56.
                if (restStart > flourish)
                    Additive(() => canvas.Circle(body, r, Canvas.WithOpacity(WardColor, 0.35f + 0.1f * (float)Math.Sin(clock * 3)),
                        Math.Max(1f, 1.5f * zoom)));
                else
                    DrawFinisher(look.Finisher, body, r, zoom * 0.8f, (float)(1 - restStart / flourish), WardColor);
            }

            if (crest != "")
            {
                // Seconds since the crown point, two-thirds of CrownLink into the loop. The emblem
                // shows only for FlourishSeconds after it, with progress as a fraction of that
                // span.
                double applyAt = cycle * cycleSeconds - SoundConductor.CrownLink * 2.0 / 3.0;
                if (applyAt >= 0 && applyAt < CosmeticLook.FlourishSeconds)
                    Emblem(crest, feet - new Vector2(0, 48 * zoom), zoom, (float)(applyAt / CosmeticLook.FlourishSeconds));
            }
        }
    }

    /// <summary>A cosmetic icon for the shop grid: the effect itself, animated
    /// and scaled down, so the player sees what the thing does.</summary>
    private void DrawCosmeticIcon(string id, Vector2 centre, double clock)
    {
        // Icons draw at 0.8 of normal scale.
        float z = 0.8f;
        if (id.StartsWith("trail_"))
        {
            var marks = new List<(Vector2 At, float Age, float Mood, int Step)>();
            double motion = clock * 1.2;
            // Eight marks spaced 0.12 apart in phase slide diagonally from (−14, 8) to (14, −8)
            // around the centre and wrap after each 1/1.2 s. Adding floor(motion)×8 to Step gives
            // marks fresh step ids after each wrap.
            for (int k = 7; k >= 0; k--)
            {
                double age = (motion + k * 0.12) % 1;
                marks.Add((centre + new Vector2((float)(-14 + age * 28), (float)(8 - age * 16)),
                    (float)(1 - age), 1f, k + (int)motion * 8));
            }

            marks.Sort((a, b) => b.Age.CompareTo(a.Age)); // oldest first: newer marks paint on top
            DrawTrailMarks(id, marks, centre + new Vector2(16, -10), z * 1.4f, 0.9f, "");
        }
        else if (id.StartsWith("burst_"))
        {
            // An attack fires at the top of each period: show it going off.
            const double period = MostGrowth;
            // at is the fraction of the current period. Burst progress runs from 0.1 to 0.8, every
            // third period is drawn as a crown, and the chain is fixed at 5.
            double at = (clock % period) / period;
            DrawGrazeBurst(id, centre, centre + new Vector2(0, 10), z * 1.3f,
                (float)(0.1 + at * 0.7), (int)(clock / period) % 3 == 2, 5,
                new Vector2(1, 0));
        }
        else if (id.StartsWith("finisher_"))
        {
            // Replays the finisher every 2 s with progress between 0.2 and 0.8.
            double t = (clock % 2.0) / 2.0;
            DrawFinisher(id, centre, 14f, z, (float)(0.2 + 0.6 * t), WardColor);
        }
    }

    private void DrawExpansionAura(string id, Vector2 feet, Vector2 body, float z, double clock, float h,
        int chain, bool max, float pop, bool front, double peak, bool live)
    {
        // Expansion auras have nothing in the front pass.
        if (front) return;
        switch (id)
        {
            case "aura_geode":
                {
                    // Ten gems sit on a flattened ring, 17×z wide and 0.42 as tall, starting 0.2
                    // radians round.
                    for (int i = 0; i < 10; i++)
                    {
                        Vector2 slot = Around(Vector2.Zero, i / 10d * Math.PI * 2 + 0.2, 1, 0.42f);
                        Vector2 at = feet + slot * 17f * z;
                        // Gems rise one by one as h grows. At h 0.25, h×12 = 3, so gems 0–2 are
                        // fully up and gem 3 is at zero. max raises all of them.
                        float rising = max ? 1f : Math.Clamp((float)(h * 12) - i, 0f, 1f);
                        // up pushes each facet outward along its slot, and along runs tangent to
                        // the ring.
                        Vector2 up = slot * 2 * z * rising;
                        Vector2 along = new Vector2(-slot.Y, slot.X) * 3.2f * z;
                        if (rising > 0f)
                        {
                            float span = (1.5f + 1.5f * rising) * z;
                            MGColor glass = i % 2 == 0
                                ? new MGColor(90, 230, 200) : new MGColor(170, 120, 230);
                            canvas.FillPolygon(new[] // glassy polygon: top, right, lower, left
                            {
                                at + new Vector2(0, -span * 1.4f),
                                at + new Vector2(span * 0.6f, 0),
                                at + new Vector2(0, span * 0.4f),
                                at + new Vector2(-span * 0.6f, 0)
                            }, Canvas.WithOpacity(glass, 0.55f + 0.35f * rising));
                        }

                        // dark upper facet
                        canvas.FillPolygon(new[]
                        {
                            at + up - along,
                            at + up - along * 0.4f - new Vector2(0, 1.5f * z),
                            at + up + along * 0.4f - new Vector2(0, 1.5f * z),
                            at + up + along
                        }, new MGColor(128, 120, 110));
                        // Light edge along the top of the facet. The facets are drawn for every
                        // slot, sitting at the base while that gem's rising is zero.
                        canvas.Line(at + up - along * 0.4f - new Vector2(0, 1.5f * z),
                            at + up + along * 0.4f - new Vector2(0, 1.5f * z),
                            new MGColor(196, 188, 172), Math.Max(1f, 0.7f * z));
                    }

                    // As the chime fades from 1 to 0, the ring grows from 17×z to 27×z wide and
                    // from 7×z to 11×z tall.
                    float chime = Burst(peak, 0.5);
                    if (chime > 0)
                        Additive(() =>
                        {
                            canvas.Glow(feet, 24f * z, Canvas.WithOpacity(new MGColor(90, 230, 200),
                                0.4f * chime * FlashCap));
                            EllipseRing(feet, (17f + 10 * (1 - chime)) * z, (7 + 4 * (1 - chime)) * z,
                                Canvas.WithOpacity(new MGColor(200, 255, 240), chime), Math.Max(1f, 1.5f * z));
                        });
                    break;
                }
            case "aura_midas":
                {
                    // Radius runs from 8×z to 16×z with level. Grain brightness and the glow are
                    // halved while live and Moving.
                    float r = (8 + 8 * h) * z;
                    float glow = (0.45f + 0.45f * h) * (live && Moving ? 0.5f : 1f);
                    // Grain count before Pieces runs from 6 at level 0 to 16 at level 1.
                    int step = Pieces(6 + (int)(10 * h));
                    Additive(() => canvas.Glow(feet, r * 1.2f, Canvas.WithOpacity(new MGColor(240, 190, 80), (0.1f + 0.12f * h) * (live && Moving ? 0.5f : 1f))));
                    int W = (int)Math.Max(1f, 2 * z), L = (int)Math.Max(1f, 1.3f * z);
                    for (int i = 0; i < step; i++)
                    {
                        // Square-root radius spacing plus a golden-angle turn of about 2.39996
                        // radians per grain spreads the grains evenly over the ellipse.
                        float rr = r * (float)Math.Sqrt((i + 0.5) / step);
                        Vector2 p = Around(feet, i * 2.39996, rr, rr * 0.42f); // sets in the shared perspective
                        float twinkle = 0.6f + 0.4f * (float)Math.Sin(clock * 3 + i);
                        // Every fifth grain takes a darker tint.
                        MGColor dust = i % 5 == 0 ? new MGColor(150, 90, 130) : new MGColor(255, 214, 100);
                        canvas.Rect(new MGRectangle((int)p.X, (int)p.Y, W, L), Canvas.WithOpacity(dust, glow * twinkle));
                    }

                    if (pop > 0)
                        Additive(() => EllipseRing(feet, r * 1.2f, r * 0.5f,
                            Canvas.WithOpacity(new MGColor(255, 224, 120), pop * FlashCap),
                            Math.Max(1f, 2 * z)));
                    break;
                }
            case "aura_twotides":
                {
                    const double SlowTurn = 2.5132741228718345;
                    const float BeamReads = 0.42f;
                    float r = (15 + 3 * h) * z;
                    // turn grows with the clock, faster as the level rises.
                    float turn = (float)(clock * (1 + HeldHigh * h)) * Sway; // the spin scales with the level
                    float hot = Burst(peak, JonesSprays);
                    float er = r, en = r * BeamReads;
                    float width = Math.Max(1f, 1.6f * z);
                    float fill = 0.35f + 0.45f * h;
                    double give = turn + SlowTurn;
                    // The second arc starts at π − turn, so it moves opposite to the first as turn
                    // grows. Each arc spans SlowTurn radians.
                    double take = Math.PI - turn;
                    double taken = take + SlowTurn;
                    EllipseArc(feet, er, en, turn, give, Canvas.WithOpacity(new MGColor(160, 190, 230), fill), width);
                    EllipseArc(feet, er, en, take, taken, Canvas.WithOpacity(new MGColor(240, 110, 90), fill), width);
                    MGColor crestInk = Canvas.WithOpacity(new MGColor(230, 245, 250), 0.5f * h);
                    // Small dots mark the trailing ends of both arcs.
                    canvas.Ellipse(Around(feet, give, er, en), z, z, crestInk);
                    canvas.Ellipse(Around(feet, taken, er, en), z, z, crestInk);
                    if (hot > 0)
                        for (int i = 0; i < Pieces(12); i++)
                        {
                            // Sparks sit on three radii, one to three thirds of q. As hot falls,
                            // their angles advance and q grows back toward er.
                            double pt = i * 0.9 + (1 - hot) * 6;
                            float q = er * (1 - hot * (float)JonesSprays) * (i % 3 + 1) / 3f;
                            Spark(feet + new Vector2((float)Math.Cos(pt) * q, (float)Math.Sin(pt) * q * BeamReads),
                                Math.Max(1f, 1.1f * z),
                                Canvas.WithOpacity(i % 2 == 0 ? new MGColor(160, 190, 230) : new MGColor(240, 110, 90), hot));
                        }

                    break;
                }
            case "aura_lighthouse":
                {
                    const int CasingWall = 110;
                    MGColor ring = Canvas.WithOpacity(new MGColor(CasingWall, 104, 96), 0.7f);
                    // Fixed casing ring 14×z by 6×z, independent of level.
                    EllipseRing(feet, z * 14f, z * 6f, ring, Math.Max(1f, z * 1.5f));
                    // One beam sweep takes 4 s at level 0 and 1.6 s at level 1.
                    double sweep = 4.0 / (1 + 1.5 * h);
                    // Beam direction follows the same 0.42 flattening as the floor ellipses.
                    Vector2 dir = Around(Vector2.Zero, (Math.PI * 2) * clock / sweep, 1, 0.42f);
                    Vector2 perp = new Vector2(-dir.Y, dir.X);
                    float len = (float)CosmeticLook.BeamLength * z;
                    float half = 7f * z;
                    Vector2 lens = feet + dir * 6 * z;
                    Vector2 end = feet + dir * len;
                    MGColor beam = Canvas.WithOpacity(new MGColor(255, 220, 130), 0.14f + 0.1f * h);
                    MGColor lamp = Canvas.WithOpacity(new MGColor(255, 220, 130), 0.35f + 0.3f * h);
                    MGColor flare = Canvas.WithOpacity(new MGColor(255, 230, 150), 0.4f * pop * FlashCap);
                    Additive(() =>
                    {
                        // A triangle from the lens to the beam end, 14×z wide at the far end.
                        canvas.FillPolygon(new[] { lens, end + perp * half, end - perp * half }, beam);
                        canvas.Glow(lens, 4f * z, lamp);
                        if (pop > 0) canvas.Glow(body, 22f * z, flare);
                    });
                    break;
                }
            case "aura_untouchable":
                {
                    const double SlowerReactions = 1.5;
                    // For TarnishSeconds after a cosmetic hit, while live, the ring goes dull and
                    // the glints stop.
                    bool on = live && Time - cosmeticHitAt < CosmeticLook.TarnishSeconds;
                    MGColor dull = on ? new MGColor(130, 120, 100) : new MGColor(200, 208, 220);
                    float polish = Burst(peak, JonesSprays);
                    // Polish from the peak burst lerps the ring toward near-white.
                    EllipseRing(feet, 18f * z, 7.5f * z,
                        Canvas.WithOpacity(MGColor.Lerp(dull, new MGColor(250, 250, 255), polish), 0.45f + 0.35f * h),
                        Math.Max(1f, 1.2f * z));
                    if (!on)
                        Additive(() =>
                        {
                            for (int i = 0; i < 2; i++)
                            {
                                // Two glints half a turn apart, each 0.5 radians long.
                                double a = clock * SlowerReactions * Sway + i * Math.PI;
                                EllipseArc(feet, 18f * z, 7.5f * z, a, a + 0.5, Canvas.WithOpacity(new MGColor(235, 240, 250), 0.5f * h + 0.3f * polish), Math.Max(1f, 1.6f * z));
                            }
                        });

                    break;
                }
        }
    }

    /// <summary>A partial ring between two angles, each rx wide, ry tall.</summary>
    private void EllipseArc(Vector2 centre, float rx, float ry, double from, double to, MGColor ink, float width)
    {
        // About 40 segments per full turn with at least 4, so a half-turn arc gets 20. Abs lets
        // arcs run in either direction.
        int parts = Math.Max(4, (int)(Math.Abs(to - from) / (Math.PI * 2) * 40));
        Vector2 prev = EllipsePoint(centre, rx, ry, from);
        for (int i = 1; i <= parts; i++)
        {
            var next = EllipsePoint(centre, rx, ry, from + (to - from) * i / parts);
            canvas.Line(prev, next, ink, width);
            prev = next;
        }
    }

    /// <summary>How hard the crest glows, per crest: heat, clock spires,
    /// fear, flourish. Drawn under the sprite so it reads as the crown's light.</summary>
    private float CrestGlow(string crest, double heat)
    {
        // Base brightness per crest, raised by heat clamped to 0..1 and by short bursts that decay
        // after shared event times.
        double t = Time;
        float threat = (float)Math.Clamp(heat, 0, 1);
        switch (crest)
        {
            case "crest_spires": // harmony: the clock spires beat with a chime
                float chime = Burst(t - auraPeakAt, 0.4);
                // Spires pulse for 0.4 s after auraPeakAt, capped by FlashCap.
                return 0.3f + 0.6f * threat + 0.6f * chime * FlashCap;
            case "crest_pumpkin": // chaos: the hollow grins, the light flickers
                return 0.2f + 0.75f * threat;
            case "crest_circlet": // pride: steady gilt
                return 0.4f + 0.4f * threat;
            case "crest_sigils": // ambition: bright when the work changes hands
                float plate = Burst(t - artPulseAt, 0.6);
                // Sigils ignore heat and flare for 0.6 s after artPulseAt.
                return 0.45f + 0.5f * plate;
            case "crest_omens": // fear: always awake, flaring on each omen step
                // No tracked simulation counts as zero omens. Without outfitSim, calm is fixed at
                // 0.6; otherwise it climbs from 0.2 to 0.8 at seven or more distinct omens.
                int omens = tracked != null ? RoadOmens(tracked) : 0;
                float calm = outfitSim != null ? 0.2f + 0.6f * Math.Min(1f, omens / 7f) : 0.6f;
                float flare = Burst(t - omenFlareAt, 0.6);
                return calm + 0.8f * flare * FlashCap;
        }
        // Any unmatched crest, the flourish included, gets a steady 0.5.
        return 0.5f; // flourish: steady while it plays
    }

    /// <summary>
    /// Omens at the current phase's stop, or 0 when the rules have no road.
    /// </summary>
    private static int OmensHere(Simulation s) => s.Rules.Road?.Road.At(s.PhaseIndex).Omens.Count ?? 0;
    /// <summary>
    /// Counts each omen once across all stops, using the omen type's own equality.
    /// </summary>
    private static int RoadOmens(Simulation s) => s.Rules.Road == null ? 0
        : s.Rules.Road.Road.Stops.SelectMany(stop => stop.Omens).Distinct().Count();

    private void CircletRays(Vector2 at, float zoom, float heat, float alpha)
    {
        // Rays grow from 1×zoom to 4×zoom long as heat rises, starting 1.5×zoom out from the
        // point.
        float len = (1f + 3f * heat) * zoom;
        MGColor ink = Canvas.WithOpacity(new MGColor(255, 226, 130), (0.25f + 0.4f * heat) * alpha);
        float from = 1.5f * zoom;
        float thin = Math.Max(1f, 0.5f * zoom);
        Additive(() =>
        {
            for (int i = -2; i <= 2; i++) // five fixed rays fanned over the head
            {
                // Rays are 0.45 radians apart, with the middle one at −π/2.
                Vector2 dir = Around(Vector2.Zero, -Math.PI / 2 + i * 0.45, 1, 1);
                canvas.Line(at + dir * from, at + dir * (from + len), ink, thin);
            }
        });
    }

    /// <summary>Hex colour plus an alpha, as an Xna colour.</summary>
    private static MGColor CreationInk(string hex, double alpha)
    {
        // Expects a leading character before six hex digits: "#FF8000" parses to 0xFF8000 and
        // gives (255, 128, 0).
        int v = Convert.ToInt32(hex.Substring(1), 16);
        return Canvas.WithOpacity(new MGColor(v >> 16 & 0xff, v >> 8 & 0xff, v & 0xff), (float)alpha);
    }

    private MGColor CreationColor(CreationAttack a, double alpha = 1) => CreationInk(a.Appearance.Color, alpha);

    private void DrawCreation(Simulation s)
    {
        // Draw order puts animation clips first, then casts, then dangers on top.
        s.CreationAnimations.ForEach(clip => DrawSequenceClip(clip, s.PhaseTime));
        s.CreationCasts.ForEach(DrawCreationCast);
        s.CreationDangers.ForEach(DrawCreationDanger);
    }

    private void DrawSequenceClip(CreationAnimationClip clip, double now)
    {
        CreationSequenceCue cue = clip.Cue;
        double age = now - clip.Start;
        // t is the clip's 0..1 progress. Radius moves from FromRadius to Radius, and the sine fade
        // peaks mid-clip and is cut to 45% under ReducedFlash.
        double t = Math.Clamp(age / cue.Duration, 0, 1);
        double radius = cue.FromRadius + (cue.Radius - cue.FromRadius) * t;
        double alpha = cue.Opacity * Math.Sin(Math.PI * t) * (ReducedFlash ? 0.45 : 1);
        MGColor ink = CreationInk(cue.Color, alpha);
        switch (cue.Animation)
        {
            case "pulse":
                Circle(clip.Origin, radius, Canvas.WithOpacity(ink, 0.25f), 0);
                break;
            case "burst":
                // Degrees to radians, turning at Spin per second. Twelve spokes run from 60% to
                // 100% of the radius.
                double heading = (cue.Rotation + cue.Spin * age) * Math.PI / 180d;
                for (int n = 0; n < 12; n++)
                {
                    Vec dir = Vec.Direction(heading + n * (Math.PI * 2) / 12);
                    Line(clip.Origin + dir * radius * 0.6, clip.Origin + dir * radius, ink, 3);
                }

                break;
            default:
                Circle(clip.Origin, radius, ink, 3);
                break;
        }
    }

    // Foe attacks
    private void DrawCreationCast(CreationCast cast)
    {
        MGColor ink = CreationColor(cast.Attack, 0.65);
        // The cast circle closes in as time runs out: 1 s remaining gives 48, and 5/3 s or more
        // stays at 68.
        Circle(cast.Origin, 18 + Math.Min(50, cast.Remaining * 30), ink, 2);
        // Each ray is drawn no longer than RimOuterTurn.
        foreach ((Vec from, double angle, double length, double _) in cast.Rays)
            Line(from, from + Vec.Direction(angle) * Math.Min(RimOuterTurn, length), ink, 1);
    }
}
