/*
 * Draws each fighter's aura in the arena. DrawAura picks a look from the aura id and paints it
 * around the fighter's feet and body point, scaled by zoom and animated by clock, with heat
 * setting density and brightness and chain choosing the full-strength variant. Each look is split
 * by the front flag into a part behind the fighter and a part in front, drawn by separate calls. A
 * recent peak age drives a shared burst factor and the AuraPeak flash, while private helpers build
 * sparks, stars, snowflakes, rings and sprays from canvas lines, ellipses and glows, some inside
 * Additive.
 */
using System;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// heat acts as roughly 0 to 1 throughout, multiplying counts and opacities; peak is the age of
    /// the latest peak in clock units, and any negative value means there is none; live is only
    /// passed on to the rebuild and expansion drawers.
    /// </summary>
    private void DrawAura(string id, Vector2 feet, float zoom, double clock, double heat, int chain, bool front, double peak = -1, bool live = false)
    {
        // Heat at or below 0.01 draws nothing in either layer, since every look below scales by h.
        if (heat <= 0.01) return;
        // Setting peak to -1 makes Burst return 0, AuraPeak return at once and VoidSwell return 0,
        // so every peak effect drawn here is dropped; the rebuild and expansion drawers also
        // receive the -1.
        if (ReducedFlash) peak = -1;
        var z = zoom;
        var h = (float)heat;
        // pop falls linearly from 1 at the peak to 0 at age 0.8; for example, a peak age of 0.2
        // gives 0.75.
        var pop = Burst(peak);
        // Math.Max keeps the threshold at 1 or more, so chain 0 never counts as full strength even
        // when AuraFullChain is 0 or negative.
        var max = chain >= Math.Max(1, OutfitLook.AuraFullChain);
        // Screen y grows downward, so the subtraction lifts the body point above the feet by the
        // scaled body height.
        var body = feet - new Vector2(0, (float)(OutfitLook.BodyHeight * z));
        switch (id)
        {
            case "aura_geode" or "aura_midas" or "aura_twotides" or "aura_lighthouse" or "aura_untouchable":
                // With AuraV2 on, these ids go to the rebuild drawer, otherwise to the expansion
                // drawer; with AuraV2 off, the burst_ ids below match no case and, as there is no
                // default, draw nothing.
                if (AuraV2) { DrawRebuildAura(id, feet, body, z, clock, h, chain, max, pop, front, peak, live); break; }
                DrawExpansionAura(id, feet, body, z, clock, h, chain, max, pop, front, peak, live);
                break;
            // Skill-burst auras are the rebuild's own work.
            case "burst_mend" or "burst_echo" or "burst_bulwark" or "burst_powder" or "burst_stasis" or "burst_chord" or "burst_blink"
                when AuraV2:
                DrawRebuildAura(id, feet, body, z, clock, h, chain, max, pop, front, peak, live);
                break;
            case "aura_golden":
            {
                var ink = new Color(255, 214, 90);
                var spark = new Color(255, 240, 170);
                if (front)
                {
                    // The spark count grows with heat; for example, h = 0.5 gives 2 + 2 = 4, plus
                    // 4 at full chain, making 8.
                    var count = (int)(2 + 4 * h) + (max ? 4 : 0);
                    for (var i = 0; i < count; i++)
                    {
                        // Sparks are offset along the path by i * UnravelGone, and y runs at 1.7
                        // times the x rate, so they trace a looping figure around the body rather
                        // than a circle.
                        var t = clock * 1.3 + i * UnravelGone;
                        var p = body + new Vector2((float)Math.Cos(t) * (ChevronsPerRing + (max ? 4 : 0)) * z, (float)Math.Sin(t * 1.7) * 12 * z);
                        // s twinkles each spark between 0 and 1 with its own phase i, and the
                        // final opacity is s times heat.
                        var s = 0.5f + 0.5f * (float)Math.Sin(clock * 7 + i);
                        Spark(p, Math.Max(1f, 1.6f * z), Canvas.WithOpacity(spark, s * h));
                    }
                    AuraPeak(feet, body, z, peak, ink, spark);
                }
                else
                {
                    // The back layer is a ground glow that grows with heat and the burst, plus a
                    // fainter body glow that gains 0.08 opacity at full chain.
                    canvas.Glow(feet, (26 + 18 * h + 14 * pop) * z, Canvas.WithOpacity(ink, 0.35f * h + 0.2f * pop));
                    canvas.Glow(body, (16 + 12 * h) * z, Canvas.WithOpacity(new Color(255, 236, 150), CrispSquashMost * h + (max ? 0.08f : 0)));
                }
                break;
            }
            case "aura_prism":
            {
                // The fragment count follows chain, clamped to 1..7; Hue(i / 7.0) covers the whole
                // wheel only with seven pieces, while fewer pieces take the first hues.
                var pieces = Math.Clamp(chain, 1, 7);
                var centre = feet - new Vector2(0, 2 * z);
                // The ring radius widens with heat and grows by up to 8 * z during a burst.
                var r = (20 + 3 * h + 8 * pop) * z;
                if (front)
                {
                    // The front layer ends in break, so the ring fragments below are drawn only in
                    // the back layer.
                    Additive(() => PrismSpray(centre, r, z, pop));
                    // The peak colour travels round the colour wheel over time via Hue(clock *
                    // BurstFrom).
                    AuraPeak(feet, body, z, peak, Hue(clock * BurstFrom), Color.White);
                    if (pop > 0) Additive(() => PrismGlints(centre, r, z, clock, h, max));
                    break;
                }
                for (var i = 0; i < pieces; i++)
                {
                    // Each fragment spans 72% of its 2π / pieces slot, leaving a gap, and the
                    // whole ring turns with clock * HeldHigh.
                    var a = clock * HeldHigh + Math.PI * 2 * i / pieces;
                    var b = a + Math.PI * 2 / pieces * 0.72;
                    canvas.Arc(centre, r, a, b, Canvas.WithOpacity(Hue(i / 7.0), 0.35f + 0.5f * h), Math.Max(1f, 2 * z));
                }
                // Full spectrum: second set of fragments chasing the other way.
                if (h > TentacleRise)
                    for (var i = 0; i < pieces; i++)
                    {
                        // The negative clock turns this inner ring the other way; its arcs fill
                        // half a slot at 0.72 of the radius, with hues shifted by 0.5, and opacity
                        // rises as h passes 0.45.
                        var a = -clock * BurstEnds + Math.PI * 2 * i / pieces;
                        var b = a + Math.PI * 2 / pieces * 0.5;
                        canvas.Arc(centre, r * 0.72f, a, b, Canvas.WithOpacity(Hue(i / 7.0 + 0.5), (h - 0.45f) * 1.1f), Math.Max(1f, 1.2f * z));
                    }
                // Glints appear in the back layer only at full chain, while in front they show
                // only during a burst.
                if (!max) break;
                Additive(() => PrismGlints(centre, r, z, clock, h, max));
                break;
            }
            case "aura_frost":
            {
                var blue = new Color(225, 240, 255);
                var mist = new Color(170, 215, 255);
                if (!front)
                {
                    // The mist glow radius is multiplied by h, so it shrinks away as heat falls,
                    // unlike most glows here.
                    canvas.Glow(feet, (22 + 10 * pop) * z * h, Canvas.WithOpacity(mist, 0.22f * h));
                    for (var i = 0; i < 4; i++)
                    {
                        // Four puffs, staggered by a quarter cycle, rise from 2 * z below the feet
                        // to 4 * z above as cycle runs 0 to 1; sin(cycle * π) makes each 0 at both
                        // ends and full at cycle 0.5.
                        var cycle = (clock * FitEase + i * 0.25) % 1.0;
                        var p = feet + new Vector2((float)Math.Sin(clock * 0.5 + i * 1.7) * 16 * z,
                            (float)(2 - cycle * 6.0) * z);
                        canvas.SoftEllipse(p, (13 + 7 * h) * z, (4.5f + 2.5f * h) * z,
                            Canvas.WithOpacity(mist, (0.1f + 0.12f * h + (max ? 0.08f : 0)) * (float)Math.Sin(cycle * Math.PI)));
                    }
                    // There are 5 to 11 ground glints, reaching 11 at h = 1. Steps of s * 2.39
                    // scatter their angles, s % 3 varies their radius, and the clamped sine keeps
                    // each one dark for half its cycle.
                    var sparks = 5 + (int)(6 * h);
                    for (var s = 0; s < sparks; s++)
                    {
                        var glint = (float)Math.Max(0.0, Math.Sin(clock * 4 + s * BurstEnds));
                        Spark(Around(feet, s * 2.39, (10 + s % 3 * 5) * z, (4 + s % 3 * 2) * z), Math.Max(1f, 1.1f * z),
                            Canvas.WithOpacity(blue, glint * h * 0.8f));
                    }
                }
                // Flakes are drawn in both layers; for example, h = 0.5 gives 3 + 5 = 8 flakes,
                // plus 4 at full chain.
                var count = 3 + (int)(10 * h) + (max ? 4 : 0);
                for (var i = 0; i < count; i++)
                {
                    var cycle = (clock * 0.42 + i * 0.618) % 1.0;
                    var t = cycle * Math.PI * 2 * 1.5 + i;
                    // A flake with negative sin(t) belongs to the back layer and the rest to the
                    // front, so skipping when behind equals front draws each flake in exactly one
                    // of the two calls.
                    var behind = Math.Sin(t) < 0;
                    if (behind == front) continue;
                    var p = feet + new Vector2((float)Math.Cos(t) * (12 + 3 * (i % 3)) * z,
                        -(float)(cycle * 36.0) * z + (float)Math.Sin(t) * 4 * z);
                    // i * 37 % 4 equals i % 4, giving sizes of 1.4, 1.9, 2.4 or 2.9 times z; i % 4
                    // also cycles through all four Snowflake kinds, and even flakes spin opposite
                    // to odd ones.
                    var size = (1.4f + 0.5f * (i * 37 % 4)) * z;
                    var fade = (float)(Math.Sin(cycle * Math.PI) * h);
                    Snowflake(p, size, i % 4, clock * (i % 2 == 0 ? BackingOff : -0.8) + i, Canvas.WithOpacity(blue, fade));
                }
                if (!front) break;
                AuraPeak(feet, body, z, peak, mist, blue);
                // Barbed flakes burst from the body while pop is positive.
                if (pop > 0) FrostSpray(body, z, pop, blue);
                break;
            }
            case "aura_thorn":
            {
                var teal = new Color(90, 230, 200);
                var vine = new Color(36, 118, 108);
                var spine = new Color(96, 90, 84);
                var tip = new Color(150, 142, 130);
                // pulse is 0 unless the chain is full, and then swings between 0 and 1 with
                // sin(clock * 4).
                var pulse = max ? (float)(0.5 + 0.5 * Math.Sin(clock * 4)) : 0;
                if (!front)
                {
                    canvas.Glow(feet, (20 + 10 * h + 14 * pop) * z, Canvas.WithOpacity(teal, 0.12f * h + 0.1f * pulse));
                    Additive(() =>
                    {
                        for (var i = 0; i < 10; i++)
                        {
                            var a = Math.PI * 2 * i / 10 + 0.35;
                            // Beads sit on a 17 by 7 ellipse round the feet; those with negative
                            // sine lie above the feet on screen, the far side, so they go in the
                            // back layer, and the rest are drawn in the front block below.
                            if (Math.Sin(a) >= 0) continue;
                            var at = feet + new Vector2((float)Math.Cos(a) * 17 * z, (float)Math.Sin(a) * 7 * z);
                            // i % 2 makes the beads alternate between teal and the tip colour.
                            var glow = Color.Lerp(teal, tip, (float)(i % 2));
                            canvas.Ellipse(at, 1.1f * z, 1.1f * z, glow);
                            canvas.Glow(at, 3.4f * z, Canvas.WithOpacity(glow, 0.25f + 0.3f * h + 0.3f * pulse));
                        }
                    });
                }
                // Where the leaf's light sits and how bright it is, for the thorn being drawn.
                Vector2 LeafAt = default;
                float LeafGlow = 0;
                // DrawLeafGlow reads LeafAt and LeafGlow when it runs rather than keeping copies,
                // so the loop sets both just before each Additive(DrawLeafGlow) call.
                void DrawLeafGlow() => canvas.Glow(LeafAt, 3.4f * z, Canvas.WithOpacity(teal, LeafGlow));
                for (var i = 0; i < 8; i++)
                {
                    var a = Math.PI * 2 * i / 8 + 0.35;
                    // Thorns use the same split as the beads: negative-sine thorns go in the back
                    // layer and the rest in front.
                    if ((Math.Sin(a) < 0) == front) continue;
                    // Thorns sprout in turn as heat rises: thorn i starts once h passes 0.8 * i /
                    // 9 and is full at h ≥ (1 + 0.8 * i) / 9. For example, h = 0.3 gives grow
                    // values of 1, 1, 1 and 0.3 for thorns 0 to 3 and skips the rest.
                    var grow = Math.Clamp(h * 9 - i * 0.8f, 0, 1);
                    if (grow <= 0) continue;
                    var at = feet + new Vector2((float)Math.Cos(a) * 17 * z, (float)Math.Sin(a) * 7 * z);
                    // A thorn: narrow spine, spreading barbs, a core of light.
                    var lean = (float)Math.Cos(a) * 0.35f;
                    // A dark four-point base sits on the ground point, with its top edge traced in
                    // the tip colour.
                    canvas.FillPolygon([at + new Vector2(-3 * z, 1 * z), at + new Vector2(-2 * z, -1.5f * z),
                            at + new Vector2(2.5f * z, -1 * z), at + new Vector2(3 * z, 1.2f * z)],
                        spine);
                    canvas.Line(at + new Vector2(-2 * z, -1.5f * z), at + new Vector2(2.5f * z, -1 * z), tip, Math.Max(1f, 0.8f * z));
                    // Height grows with heat, varies by i % 3, scales with grow and stretches up
                    // to 35% during a burst; lean tilts the blade toward the side it stands on, by
                    // cos(a).
                    var up = (4 + 5 * h + i % 3 * 1.5f) * grow * z * (1 + 0.35f * pop);
                    var wide = 1.6f * z;
                    var tipUp = at + new Vector2(lean * up, -up);
                    // The vine polygon is the whole blade, and the teal polygon over it starts at
                    // the base point, so it covers only the right half as a lit side.
                    canvas.FillPolygon([at + new Vector2(-wide, 0), at + new Vector2(-wide + lean * up * 0.7f, -up * 0.7f),
                        tipUp, at + new Vector2(wide + lean * up * 0.7f, -up * 0.7f), at + new Vector2(wide, 0)], vine);
                    canvas.FillPolygon([at, at + new Vector2(lean * up * 0.7f, -up * 0.7f),
                        tipUp, at + new Vector2(wide + lean * up * 0.7f, -up * 0.7f), at + new Vector2(wide, 0)], teal);
                    LeafAt = tipUp;
                    // The leaf light brightens with heat and the full-chain pulse, and most
                    // strongly with the burst.
                    LeafGlow = 0.25f + 0.35f * h + 0.4f * pulse + 0.6f * pop;
                    Additive(DrawLeafGlow);
                }
                if (front)
                {
                    // The front beads are the sin ≥ 0 half of the same ten positions used in the
                    // back layer.
                    Additive(() =>
                    {
                        for (var i = 0; i < 10; i++)
                        {
                            var a = Math.PI * 2 * i / 10 + 0.35;
                            if (Math.Sin(a) < 0) continue;
                            var at = feet + new Vector2((float)Math.Cos(a) * 17 * z, (float)Math.Sin(a) * 7 * z);
                            var glow = Color.Lerp(teal, tip, (float)(i % 2));
                            canvas.Ellipse(at, 1.1f * z, 1.1f * z, glow);
                            canvas.Glow(at, 3.4f * z, Canvas.WithOpacity(glow, 0.25f + 0.3f * h + 0.3f * pulse));
                        }
                    });
                    AuraPeak(feet, body, z, peak, teal, new Color(200, 255, 240));
                    if (pop > 0)
                        for (var i = 0; i < 10; i++)
                        {
                            var aim = Math.PI * 2 * i / 10 + BurstFrom;
                            // Ten diamond shards fly out as pop falls; as age goes from 0 to 1
                            // their radius widens from 14 * z to 24 * z and they rise by up to 40
                            // * z times a factor that varies by i % 3.
                            var age = 1f - pop;
                            var p = feet + new Vector2((float)Math.Cos(aim) * (14 + 10 * age) * z, -(float)(age * 40 * z * (JonesSprays + FloatBreath * (i % 3) / 2)));
                            canvas.FillPolygon([p + new Vector2(0, -2 * z), p + new Vector2(1.2f * z, 0), p + new Vector2(0, 2 * z), p + new Vector2(-1.2f * z, 0)],
                                Canvas.WithOpacity(Color.Lerp(teal, tip, i % 2), pop));
                        }
                }
                break;
            }
            case "aura_void":
            {
                var deep = new Color(110, 60, 190);
                var lit = new Color(205, 150, 255);
                // Back half: a dark body of light behind the fighter.
                if (!front)
                {
                    canvas.Glow(body, (22 + 12 * h + 16 * pop) * z, Canvas.WithOpacity(new Color(150, 90, 240), 0.18f + 0.18f * h));
                    canvas.Glow(feet, (16 + 10 * h) * z, Canvas.WithOpacity(deep, 0.12f * h));
                }
                // Clamping to voidBorn.Length keeps m a valid index into voidBorn whatever
                // VoidMotes returns.
                var motes = Math.Min(voidBorn.Length, VoidMotes(h, max));
                var swell = VoidSwell(peak);
                Additive(() =>
                {
                    for (var m = 0; m < motes; m++)
                    {
                        // Each mote lives for 0.6 to about 0.85 clock units. cycle counts down
                        // from 1 toward 0 over that life, offset by the mote's voidBorn phase, so
                        // r shrinks from 36 to 10 and the mote spirals inward, then restarts at
                        // the outside.
                        var life = 0.6 + 0.25 * (m * 37 % 100 / 100.0);
                        var cycle = 1 - (clock / life + voidBorn[m]) % 1;
                        // A mote changes layer whenever sin(clock * 2.4 + phase) changes sign, so
                        // motes pass between front and back.
                        var sid = Math.Sin(clock * 2.4 + voidBorn[m] * 17) > 0;
                        if (front != sid) continue;
                        var r = cycle * 26 + 10;
                        var a = Math.PI * 2 * voidBorn[m] + clock * UnravelGone + sid.CompareTo(front) * 0.4 * Math.Sin(clock);
                        // Using 0.8 times the angle for y and a 0.55 squash flattens the orbit
                        // into a tilted loop around the feet.
                        var p = feet + new Vector2((float)Math.Cos(a) * (float)r * z, (float)Math.Sin(a * 0.8) * (float)r * z * 0.55f);
                        // A mote becomes lit once heat passes its VoidSkeins threshold; until then
                        // its colour sits 30% of the way from deep toward lit.
                        var core = Color.Lerp(deep, lit, VoidSkeins(m) < h ? 1f : 0.3f);
                        // Motes are larger near the outside of their spiral and up to 2.8 times
                        // larger at the top of a swell.
                        var s = (1f + 1.2f * (float)cycle) * z * (1 + 1.8f * swell);
                        Additive(() =>
                        {
                            if (front)
                            {
                                // Light in front: the accretion disc trailing into the body.
                                canvas.Line(p, p + new Vector2((float)Math.Cos(a + UnravelGone) * 5 * z, (float)Math.Sin(a * 0.8 + UnravelGone) * 5 * z * 0.55f),
                                    Canvas.WithOpacity(core, 0.4f + 0.5f * h), Math.Max(1f, 1.4f * z));
                            }
                            else canvas.Glow(p, s * 2, Canvas.WithOpacity(core, 0.5f * h));
                            canvas.Ellipse(p, s, s, core);
                            // The wide halo is scaled by swell, so it only shows shortly after a
                            // peak.
                            canvas.Glow(p, s * 3.5f, Canvas.WithOpacity(core, (0.2f + 0.4f * h) * swell));
                        });
                    }
                });
                if (!front) break;
                AuraPeak(feet, body, z, peak, deep, lit);
                break;
            }
            case "aura_flame":
            {
                var root = new Color(255, 104, 28);
                // The flame tip moves from orange toward pale yellow as heat rises.
                var tip = Color.Lerp(new Color(255, 170, 60), new Color(255, 232, 120), h);
                if (!front)
                {
                    canvas.Glow(feet - new Vector2(0, 6 * z), (20 + 12 * h + 12 * pop) * z,
                        Canvas.WithOpacity(new Color(255, 140, 50), 0.22f * h));
                }
                var tongues = 6 + (int)(5 * h);
                Additive(() =>
                {
                    for (var i = 0; i < tongues; i++)
                    {
                        // i * 0.618 % 1 gives each tongue a well-spread seed in [0, 1), which sets
                        // its rise speed between 0.55 and 0.8 cycles per clock unit.
                        var seed = i * 0.618 % 1.0;
                        var rise = (clock * (0.55 + 0.25 * seed) + i * 0.1618) % 1.0;
                        // Tongues narrow to half their spread by the top as they climb 44 * z;
                        // steps of 2.399963 radians scatter their angles, and the sign of sin(ang
                        // * 0.5) chooses their layer.
                        var spread = (12 + 4 * (i % 3)) * (1 - (float)rise * 0.5f) * z;
                        var ang = clock * 1.4 + i * 2.399963;
                        var behindHalf = Math.Sin(ang * 0.5) < 0;
                        if (behindHalf != front) continue;
                        var p = feet + new Vector2((float)Math.Cos(ang) * spread, -(float)rise * 44 * z);
                        // sin(rise * π) fades each tongue in and out, and both its glow and its
                        // ellipse shrink as it rises.
                        var fade = (float)(Math.Sin(rise * Math.PI) * h);
                        canvas.Glow(p, (6 - 3 * (float)rise) * z, Canvas.WithOpacity(tip, 0.45f * fade));
                        canvas.Ellipse(p, (1.4f - 0.8f * (float)rise) * z, (1.8f - 1.1f * (float)rise) * z, Canvas.WithOpacity(tip, fade));
                    }
                });
                if (!front) break;
                AuraPeak(feet, body, z, peak, root, tip);
                break;
            }
            case "aura_bass":
            {
                // The beat runs at 128 per 60 clock units. kick is 1 at each beat and falls as the
                // cube of what remains; for example, halfway through a beat it is (1 - 0.5)^3 =
                // 0.125.
                var beat = clock * 128 / 60;
                var kick = (float)Math.Pow(1 - beat % 1, 3);
                var wob = (float)(0.5 + 0.5 * Math.Sin(clock * Math.PI * 2 * (h > JonesSprays ? 4 : 2)));
                var cyan = new Color(60, 240, 255);
                var magenta = new Color(255, 70, 220);
                // Bass is sound, so it's felt on both sides: magenta radiates forward, cyan hugs.
                if (!front)
                {
                    // The back layer is a dark shadow ellipse under the feet and a cyan ground
                    // glow that swells on each kick.
                    canvas.Ellipse(feet, 22 * z, 9 * z, Canvas.WithOpacity(new Color(20, 10, 40), 0.3f * h));
                    Additive(() => canvas.Glow(feet, (14 + 14 * kick) * z, Canvas.WithOpacity(cyan, (0.25f + 0.4f * kick) * h)));
                }
                // The magenta body glow has no front check, so it is drawn in both layers.
                Additive(() => canvas.Glow(body, (26 + 24 * kick + 14 * pop) * z, Canvas.WithOpacity(magenta, (0.3f + 0.35f * kick) * h)));
                if (!front) break;
                AuraPeak(feet, body, z, peak, magenta, cyan);
                break;
            }
        }
    }

    /// <summary>
    /// The burst fades linearly from 1 at age 0 to 0 at span, and any age outside [0, span],
    /// including the -1 that means no peak, gives 0.
    /// </summary>
    private static float Burst(double age, double span = 0.8) => age >= 0 && age <= span ? (float)(1 - age / span) : 0;

    /// <summary>
    /// The swell rises over the first 0.1 through Measures.Smoothstep, scaled by a linear fall to 0
    /// at HeldHigh; outside [0, HeldHigh] it is 0.
    /// </summary>
    private static float VoidSwell(double age) => age < 0 || age > HeldHigh ? 0 : (float)(DralaLin.Core.Measures.Smoothstep(0, 0.1, age) * (1 - age / HeldHigh));

    private void PrismGlints(Vector2 centre, float r, float z, double clock, float h, bool max)
    {
        // There are 2 to 8 glints with heat, plus 4 at full chain. Each orbits at radius r with
        // hue stepping by i / 7, and its brightness is a clamped sine, so each is dark half the
        // time.
        var glints = 2 + (int)(6 * h) + (max ? 4 : 0);
        for (var i = 0; i < glints; i++)
        {
            var a = clock * 0.8 + i * 1.13;
            var b = Math.Max(0f, (float)Math.Sin(clock * 5 + i * UnravelGone));
            Star(Around(centre, a, r, r), (2 + 2 * b) * z, Canvas.WithOpacity(Hue(i / 7.0), b * h));
        }
    }

    private void PrismSpray(Vector2 centre, float r, float z, float pop)
    {
        // Dashes sit at r at the burst itself and move out to r + 30 * z as pop falls to 0, fading
        // with pop; each is 6 * z long, with hues spaced by i / 14.
        var reach = r + (1 - pop) * 30 * z;
        var width = Math.Max(1f, 2 * z);
        for (var i = 0; i < ChevronsPerRing; i++)
        {
            var d = Around(Vector2.Zero, Math.PI * 2 * i / 14, 1, 1);
            canvas.Line(centre + d * reach, centre + d * (reach + 6 * z), Canvas.WithOpacity(Hue(i / 14.0), pop), width);
        }
    }

    private void FrostSpray(Vector2 body, float z, float pop, Color ice)
    {
        // age goes from 0 to 1 as pop falls. Ten kind-2 flakes on an ellipse 0.6 as tall as it is
        // wide move out from 10 * z to 46 * z around the body, spinning with age and fading with
        // pop.
        var age = 1 - pop;
        var reach = (10 + 36 * age) * z;
        for (var i = 0; i < 10; i++)
        {
            var a = Math.PI * 2 * i / 10 + BeardDamping;
            var p = Around(body, a, reach, reach * 0.6f);
            Snowflake(p, 2.2f * z, 2, a + age * 4, Canvas.WithOpacity(ice, pop));
        }
    }

    private void AuraPeak(Vector2 feet, Vector2 body, float z, double age, Color ink, Color hot)
    {
        // The peak effect runs only for ages 0 to 0.9, and any negative age, such as the -1 for no
        // peak, returns at once.
        if (age < 0 || age > 0.9) return;
        var t = (float)(age / 0.9);
        var left = 1 - t;
        // t * (2 - t) eases out so growth is fast early on; for example, t = 0.5 gives 0.75.
        var eased = t * (2f - t);
        // Every part fades linearly with left, and ReducedFlash lowers the body flash from 0.42 to
        // 0.15 opacity.
        var flash = Canvas.WithOpacity(hot, (ReducedFlash ? 0.15f : 0.42f) * left);
        var rim = Canvas.WithOpacity(ink, 0.85f * left);
        var rays = Canvas.WithOpacity(hot, 0.7f * left);
        Additive(() =>
        {
            canvas.Glow(body, (26 + 40 * eased) * z, flash);
            // The ground ring widens from 12 by 5 to 64 by 26 times z, while its line thins with
            // left but never falls below 1.
            EllipseRing(feet, (12 + 52 * eased) * z, (5 + 21 * eased) * z, rim, Math.Max(1f, 3 * z * left));
            var inner = (10 + 30 * eased) * z;
            var outer = (16 + 46 * eased) * z;
            var width = Math.Max(1f, 1.5f * z);
            for (var i = 0; i < 12; i++)
            {
                // Twelve rays, rotated by 0.26 rad and squashed vertically to 0.55, run from the
                // inner to the outer radius around the body point.
                var d = Around(Vector2.Zero, Math.PI * 2 * i / 12 + 0.26, 1, 0.55f);
                canvas.Line(body + d * inner, body + d * outer, rays, width);
            }
        });
    }

    private void EllipseRing(Vector2 centre, float rx, float ry, Color ink, float width)
    {
        const int Steps = 40;
        // Steps + 1 points close the loop, since the last lies at angle 2π back at the start, so
        // 40 lines make the whole ring; stackalloc keeps the points off the heap.
        Span<Vector2> points = stackalloc Vector2[Steps + 1];
        points[0] = new Vector2(centre.X + rx, centre.Y);
        for (var i = 1; i <= Steps; i++) points[i] = EllipsePoint(centre, rx, ry, Math.PI * 2 * i / Steps);
        for (var i = 0; i < Steps; i++) canvas.Line(points[i], points[i + 1], ink, width);
    }

    private static Vector2 EllipsePoint(Vector2 centre, float rx, float ry, double angle) => Around(centre, angle, rx, ry);

    private void Spark(Vector2 p, float size, Color ink)
    {
        canvas.Ellipse(p, size * 0.7f, size * 0.7f, ink);
        // Multiplying an XNA Color by 0.35 scales all four channels, alpha included, so the halo
        // is a fainter copy of the core.
        canvas.Glow(p, size * 2.2f, ink * 0.35f);
    }

    private void PlusMark(Vector2 p, float arm, Color ink, float width)
    {
        canvas.Line(new Vector2(p.X - arm, p.Y), new Vector2(p.X + arm, p.Y), ink, width);
        canvas.Line(new Vector2(p.X, p.Y - arm), new Vector2(p.X, p.Y + arm), ink, width);
    }

    /// <summary>
    /// A star is a plus mark whose line width is size times CrispSquashMost, never less than 1.
    /// </summary>
    private void Star(Vector2 p, float size, Color ink) => PlusMark(p, size, ink, Math.Max(1f, size * CrispSquashMost));

    private void Snowflake(Vector2 p, float size, int kind, double spin, Color ink)
    {
        // kind 0 draws a plus, 1 a diagonal cross and 2 a barbed flake, and any other value draws
        // a dot with a glow.
        var width = Math.Max(1f, size * 0.35f);
        if (kind == 0)
        {
            PlusMark(p, size, ink, width);
            return;
        }
        if (kind == 1)
        {
            var diag = new Vector2(size * 0.7f, size * 0.7f);
            canvas.Line(p - diag, p + diag, ink, width);
            canvas.Line(p + new Vector2(-diag.X, diag.Y), p + new Vector2(diag.X, -diag.Y), ink, width);
            return;
        }
        if (kind == 2)
        {
            BarbedFlake(p, size, spin, ink, width);
            return;
        }
        canvas.Ellipse(p, size * 0.6f, size * 0.6f, ink);
        canvas.Glow(p, size * 2, ink * 0.4f);
    }

    private void BarbedFlake(Vector2 p, float size, double spin, Color ink, float width)
    {
        var barb = width * 0.8f;
        var thin = width * 0.6f;
        for (var arm = 0; arm < 3; arm++)
        {
            // Three lines through p, at spin, spin + 60° and spin + 120°, make six arms, each 1.3
            // * size long.
            var a = Around(Vector2.Zero, spin + arm * Math.PI / 3, 1, 1) * size * 1.3f;
            canvas.Line(p + a, p - a, ink, barb);
            // For each entry of Sides, two barbs leave the point 0.6 of the way along the arm
            // scaled by that entry, splaying sideways by CrispSquashMost of the arm and leaning
            // 0.15 of it further along.
            foreach (var side in Sides)
            {
                var from = p + a * 0.6f * side;
                var across = new Vector2(-a.Y, a.X) * CrispSquashMost;
                canvas.Line(from, from + across + a * 0.15f * side, ink, thin);
                canvas.Line(from, from - across + a * 0.15f * side, ink, thin);
            }
        }
    }

    /// <summary>
    /// Three cosines 120° apart give a colour wheel with period 1 in u, so u + 0.5 is the opposite
    /// hue.
    /// </summary>
    /// <summary>
    /// The heat at which void mote m turns lit: a fixed share in [0, 1) per mote, so the motes
    /// light one by one as the aura heats.
    /// </summary>
    private static double VoidSkeins(int m) => CosHash(m, 5);

    /// <summary>
    /// Each channel is JonesSprays plus FloatBreath times a cosine, so it swings between
    /// JonesSprays − FloatBreath and JonesSprays + FloatBreath as u moves.
    /// </summary>
    private static Color Hue(double u)
    {
        const double third = Math.PI * 2 / 3;
        var a = u * Math.PI * 2;
        return new Color((float)(JonesSprays + FloatBreath * Math.Cos(a)),
            (float)(JonesSprays + FloatBreath * Math.Cos(a - third)),
            (float)(JonesSprays + FloatBreath * Math.Cos(a + third)));
    }
}
