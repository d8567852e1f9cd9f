/*
 * Draws the fallback glows and the cosmetic aura motifs (flames, tendril motes, goo tongues, rune
 * rings and lanes, halo, sprout and familiar-figure effects) on the shared `canvas`, and composes
 * them into a still portrait and an animated showcase. Most ring-shaped motifs split their
 * elements by the sign of a sine into a back half and a front half. The caller runs the back pass
 * before the body and the front pass after it, so the body appears to stand inside the effect.
 * `DrawPortraitParts` and `DrawShowcase` both keep that order: back aura, shadow, body, crest,
 * front aura. The showcase takes its pose, facing and heat from `Mannequin(clock)`.
 */
using System;
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation
{
    public sealed partial class ArenaRenderer
    {
            /// <summary>Settle glow around a fallback piece, thinning as it squashes.</summary>
            void Settles(Vector2 centre, float r, Color accent, float u)
            {
                // The radius is 1.1 times the piece radius, and the opacity falls linearly with
                // the squash. At u = 0 the opacity is .18 × `FlashCap`, and it reaches zero when u
                // equals `CrispSquashMost`.
                canvas.Glow(centre, r * 1.1f, Canvas.WithOpacity(accent, .18f * (1 - u / CrispSquashMost) * FlashCap));
            }

            /// <summary>Spin arrow glow at one station (fallback), fading as it settles.</summary>
            void SpinArrow(Vector2 at, float v, float z)
            {
                // As v goes from 0 to 1, the radius shrinks from 18·z to 8·z and the opacity falls
                // from .9 × `FlashCap` to zero, so the glow shrinks and fades together.
                canvas.Glow(at, (8 + 10 * (1 - v)) * z, Canvas.WithOpacity(new Color(255, 190, 90), .9f * (1 - v) * FlashCap));
            }

            /// <summary>Field curtain glow over the pad (fallback).</summary>
            void Curtain(Vector2 centre, float r, float glow)
            {
                // The opacity scales linearly with `glow`, so a glow of 0 draws nothing visible.
                canvas.Glow(centre, r * 1.2f, Canvas.WithOpacity(new Color(63, 208, 192), .15f * glow * FlashCap));
            }

            /// <summary>Violet harvest glow (fallback).</summary>
            void HarvestGlow(Vector2 centre, float r, float e, float k)
            {
                // The radius grows with e: e = 0 gives half the piece radius and e = 1 gives 1.9
                // times it. The opacity follows k.
                canvas.Glow(centre, r * (.5f + 1.4f * e),
                    Canvas.WithOpacity(new Color(180, 120, 255), .7f * k * FlashCap));
            }

            /// <summary>Violet flames around the piece and rising sparks (fallback).</summary>
            void Harvest(Vector2 centre, float r, float u, float z, float k, int flames)
            {
                // Flames are spaced evenly around a circle of radius r through `ScreenWay`. When
                // `flames` is 0 the loop never runs, so the division by `flames` never happens.
                for (int i = 0; i < flames; i++)
                {
                    var at = centre + ScreenWay(2 * Math.PI * i / flames) * r;
                    // Before z and k are applied, the height swings between 2 and 18. Offsetting
                    // the phase by the index makes neighbouring flames flicker out of step.
                    float ht = (10 + 8f * (float)Math.Sin(u * 9 + i)) * z * k;
                    float wd = 3.5f * z * k;
                    // Each flame is a triangle with its base of width 2·wd on the ring point and
                    // its apex ht above it, since screen y grows downward.
                    canvas.FillPolygon(new[] { new Vector2(at.X - wd, at.Y), new Vector2(at.X, at.Y - ht), new Vector2(at.X + wd, at.Y) },
                        Canvas.WithOpacity(new Color(170, 110, 255), .8f));
                }
                // The angle step always divides by 8 whatever `Pieces(8)` returns, so a smaller
                // count leaves sparks on only part of the circle.
                for (int i = 0; i < Pieces(8); i++)
                {
                    // Sparks sit at 0.8 r, turned by `FloatBreath`, and lift upward by u × r × 1.2
                    // × `Sway` as u grows.
                    var at = centre + ScreenWay(2 * Math.PI * i / 8 + FloatBreath) * r * .8f - new Vector2(0, u * r * 1.2f * Sway);
                    Spark(at, Math.Max(1, 2 * z), Canvas.WithOpacity(new Color(220, 190, 255), k));
                }
            }

            /// <summary>
            /// This public entry forwards every argument unchanged. By default it draws the shadow
            /// and every part.
            /// </summary>
            public void DrawPortrait(Vector2 feet, float zoom, Outfit look, double clock,
                bool shadow = true, PortraitPart parts = PortraitPart.All)
                => DrawPortraitParts(feet, zoom, look, clock, shadow, parts);

            void DrawPortraitParts(Vector2 feet, float zoom, Outfit look, double clock, bool shadow, PortraitPart parts)
            {
                // A uniform scale from `BodyScale`, shared by the body and the crest so they stay
                // matched.
                var mandaScale = Vector2.One * BodyScale(look);
                // The familiar is drawn first, so everything after it covers it. It sits 24·zoom
                // right and 1·zoom up at 0.8 of the zoom.
                if (look.Familiar != "" && parts.HasFlag(PortraitPart.Familiar))
                    DrawFamiliar(look.Familiar, feet + new Vector2(24 * zoom, -1 * zoom), zoom * .8f, false, clock, 0, -1, null);
                // The local function picks the `AuraFront` or `AuraBack` flag for the pass. It
                // uses fixed values (0.55, 4, -1) where the showcase passes live cycle values.
                void Aurora(bool front)
                {
                    if (look.Aura.Length > 0 && parts.HasFlag(front ? PortraitPart.AuraFront : PortraitPart.AuraBack))
                        DrawAura(look.Aura, feet, zoom, clock, 0.55, 4, front, -1, false);
                }
                // The back half goes before the shadow and body so they cover it.
                Aurora(false);
                // The shadow needs both the argument and the `Shadow` flag.
                if (shadow && parts.HasFlag(PortraitPart.Shadow))
                    canvas.Ellipse(feet, 13 * zoom, 5 * zoom, PlayerShadow);
                if (parts.HasFlag(PortraitPart.Body))
                    DrawStandingBody(canvas.FrameKey(BodyPrefix(look, false), 0, "down"), feet, zoom, mandaScale);
                if (parts.HasFlag(PortraitPart.Crest))
                    DrawCrestOn(feet, zoom, mandaScale, "down", look.Crest, 1f, -1);
                // The front half goes last so it overlays the body and crest.
                Aurora(true);
            }

            /// <summary>Tendril motes braiding around the body; <paramref name="front"/> picks the half drawn in front.</summary>
            void DrawTendril(Vector2 body, float zoom, double clock, bool front, bool live, float h, float swell,
                int motes, Color deep, Color lit)
            {
                for (int i = 0; i < motes; i++)
                {
                    // When `live`, each mote eases from 0 to full over `TentacleRise` seconds
                    // after its `voidBorn` time, so `voidBorn` needs at least `motes` entries.
                    // Otherwise it is drawn full size.
                    float grow = live ? (float)Measures.Smoothstep(0, TentacleRise, clock - voidBorn[i]) : 1f;
                    // Speed varies by i % 4 (×1.0, ×1.1, ×1.2, ×1.3), the i × 2.39996 offset
                    // spreads the motes apart, and the `BeardDamping` term adds a wobble.
                    double ph = clock * (1 + 0.1 * (i % 4)) + i * 2.39996 + BeardDamping * Math.Sin(clock * JonesSprays + i);
                    double side = Math.Sin(ph);
                    // A continuous front weight: the two edges that pass behind the crest fade out
                    // together, so a tip never snaps from one view to the other as it crosses.
                    float let = (float)Math.Clamp(front ? 0.5 + side * 2 : 0.5 - side * 2, 0.0, 1.0);
                    // A weight of zero means this mote belongs to the other pass.
                    if (let <= 0)
                        continue;
                    // A newborn mote (grow = 0) still shows at 35% of its weight.
                    let *= 0.35f + 0.65f * grow;
                    // Breathes wide of the body and braids; the swell drifts the wreaths further out.
                    float r = (15 + 5f * h + 2 * (float)Math.Sin(clock * BurstEnds + i) + 10 * swell) * zoom * grow;
                    // Horizontal travel is the full radius, but vertical travel is only 6·zoom
                    // plus a double-frequency 3·zoom wiggle, which flattens the orbit into a
                    // tilted ring.
                    var at = body + new Vector2((float)Math.Cos(ph) * r,
                        (float)side * 6 * zoom * grow + (float)Math.Sin(ph * 2 + i) * 3 * zoom * grow);
                    // Motes grow from 1.4 on the far side (side = -1) to 2.5 on the near side
                    // (side = 1) before the zoom and h scaling.
                    float size = (1.4f + 1.1f * (float)(0.5 + 0.5 * side)) * zoom * (0.8f + 0.4f * h);
                    canvas.Glow(at, size * 3.2f, Canvas.WithOpacity(deep, (.2f * let * (.5f + .5f * h))));
                    canvas.Ellipse(at, size * .6f, size * .6f, Canvas.WithOpacity(Color.Lerp(deep, lit, (float)(0.5 + 0.5 * side)), .5f * let * (.5f + .5f * h)));
                }
            }

            void DrawGoo(Vector2 feet, float zoom, double clock, bool front, float h, bool max, float pop,
                int tongues, Color root, Color tip)
            {
                // Tongues scattered around, bulging up as they go: a boiling crown, not a fan.
                for (int i = 0; i < tongues; i++)
                {
                    // Round the feet from the back/front line: the mark is spread around the base, not lined up.
                    double round = 2 * Math.PI * i / tongues + clock * 0.35;
                    double side = Math.Sin(round);
                    // This parses as (side < 0) != front: the back pass draws side < 0 and the
                    // front pass draws side ≥ 0. Each tongue therefore lands in exactly one pass.
                    bool present = side < 0 != front;
                    if (!present)
                        continue;
                    // Positioned by `Around` with radii 15·zoom and 6·zoom at this angle.
                    var at = Around(feet, round, 15 * zoom, 6 * zoom);
                    // Its own swell: each tongue flares at its own rate, so the surface reads as boiling.
                    float swell = (float)(0.72 + 0.22 * Math.Sin(clock * 9 + i * 2.3) + EyeLeft * Math.Sin(clock * 23 + i * 5));
                    // Example: with h = 1, max set, pop = 0, swell = 1 and zoom = 1, the rise is 7
                    // + 11 + 4 = 22.
                    float rise = (7 + 11f * h + (max ? 4 : 0)) * swell * zoom * (1f + 0.6f * pop);
                    float wd = (2.3f + 1.1f * h) * zoom;
                    // Lean back and bulge as a filled leaf spanning one side of the feet, from the pool
                    // edge up to a curved belly and back: a tight bright core, a lighter lobe, the tip.
                    float lean = (float)Math.Sin(clock * 6 + i * 1.7) * 2.4f * zoom;
                    // The tip takes the full lean. The mid point takes 35% of the lean at 42% of
                    // the height, which curves the leaf.
                    var tip_ = at + new Vector2(lean, -rise);
                    var mid = at + new Vector2(lean * .35f, -rise * .42f);
                    // The outer leaf has five points: base, mid, tip, mid, base. It is tinted 35%
                    // of the way from root to tip, at half opacity.
                    canvas.FillPolygon(new[]
                    {
                        at + new Vector2(-wd, 0), mid + new Vector2(-wd * 1.05f, 0), tip_,
                        mid + new Vector2(wd * 1.05f, 0), at + new Vector2(wd, 0),
                    }, Canvas.WithOpacity(Color.Lerp(root, tip, .35f), .5f));
                    // The tip half, one tint lighter and narrower, still skinning the same curve.
                    var core = at + new Vector2(lean * .6f, -rise * .62f);
                    // The inner lobe is about half as wide and stops at `core`, 62% of the way up,
                    // so the outer tip stays uncovered.
                    canvas.FillPolygon(new[]
                    {
                        at + new Vector2(-wd * .5f, 0), mid + new Vector2(-wd * .45f, 0), core,
                        mid + new Vector2(wd * .45f, 0), at + new Vector2(wd * .5f, 0),
                    }, Canvas.WithOpacity(tip, .55f));
                }
                // Pops are drawn only in the front pass, so they are never drawn twice.
                if (front)
                    // Little pops climbing off the tongues, a barely there prickle.
                    for (int i = 0; i < 3 + (int)(5 * h) + (max ? 4 : 0); i++)
                    {
                        // A per-pop sawtooth from 0 to 1. Each index is offset by 0.377 so the
                        // pops climb at staggered moments.
                        double t = (clock * 0.9 + i * 0.377) % 1;
                        double ang = i * 2.4;
                        // Each pop keeps a fixed angle of i × 2.4 on a 13·zoom radius plus a sway.
                        // Its height climbs from 4·zoom by t × 30 × (`JonesSprays` + `FloatBreath`
                        // × h).
                        Vector2 p = feet + new Vector2((float)Math.Cos(ang) * 13 * zoom + (float)Math.Sin(clock * 3 + i) * 3 * zoom,
                                                 -(float)(4 + t * 30 * (JonesSprays + FloatBreath * h)) * zoom);
                        // The colour runs from tip toward root, and the opacity fades from 0.9 to
                        // 0 as t nears 1.
                        Spark(p, Math.Max(1f, 1.2f * zoom), Canvas.WithOpacity(Color.Lerp(tip, root, (float)t), (float)(1 - t) * .9f));
                    }
            }

            /// <summary>The rune pool rings at the feet, with a beat wave at a max.</summary>
            void RuneRings(Vector2 feet, float zoom, float h, bool max, float kick, Color cyan, Color magenta, float wob, double beat)
            {
                // The ring shrinks as the kick rises: kick = 0 gives 32·zoom and kick = 1 gives
                // 14·zoom. Its height is 0.42 of its width.
                float ring = (14 + 18 * (1 - kick)) * zoom;
                // The opacity scales with the kick, so with no kick the ring vanishes. A max
                // multiplies it by 1.4.
                EllipseRing(feet, ring, ring * .42f, Canvas.WithOpacity(Color.Lerp(cyan, magenta, wob),
                    (.15f + .35f * h) * kick * (max ? 1.4f : 1f)), Math.Max(1, 1.4f * zoom));
                if (max)
                {
                    // This parses as 1 - ((beat × 0.5) % 1), squared, so each wave lasts two
                    // beats. At beat = 1 the fraction is .5 and the fade is .25.
                    float fade = (float)Math.Pow(1 - beat * 0.5 % 1, 2);
                    // The wave widens from 24·zoom at fade 1 to 46·zoom as it fades out.
                    float wave = (24 + 22 * (1 - fade)) * zoom;
                    EllipseRing(feet, wave, wave * .42f, Canvas.WithOpacity(magenta, .3f * fade), Math.Max(1, 2 * zoom));
                    canvas.Glow(feet, (22 + 10 * kick) * zoom, Canvas.WithOpacity(Color.Lerp(cyan, magenta, wob), .12f + .12f * kick));
                }
            }

            void RuneLanes(Vector2 feet, float zoom, double clock, bool front, float h, bool max, float pop,
                float kick, Color cyan, Color magenta, float wob)
            {
                // Each rune is its own beat: a thin glyph of that lane, taller the higher its
                // intensity, briefly brighter on the kick. The set stripes behind the feet and
                // across the front, each pass drawing its own half.
                int runes = 16;
                for (int i = 0; i < runes; i++)
                {
                    // The ring turns with the clock at the `BurstFrom` rate.
                    double ang = 2 * Math.PI * i / runes + clock * BurstFrom;
                    double side = Math.Sin(ang);
                    // The split is the same as in `DrawGoo`: the front pass draws side ≥ 0 and the
                    // back pass draws side < 0.
                    bool present = side < 0 != front;
                    if (!present)
                        continue;
                    var at = feet + new Vector2((float)Math.Cos(ang) * 18 * zoom, (float)side * 7 * zoom);
                    // The lane lights like the pool: most runes tentatively, some dancing high.
                    double heat = 0.35 + 0.65 * Math.Abs(Math.Sin(i * 1.7 + clock * 3.1)) * (i % 4 == 0 ? 1 : 0.75);
                    // The result is clamped to the range 0 to `FinaleLead`.
                    float bright = (float)Math.Clamp(heat * (0.35 + 0.65 * h) * (0.55 + TentacleRise * kick) +
                                       0.25 * wob * h + (max ? .25 : 0) + pop, 0.0, FinaleLead);
                    // A brightness of 0 gives one dash and a brightness of 1 gives 8 stacked
                    // dashes.
                    int lanes = 1 + (int)(bright * 7);
                    // The hue steps from cyan to magenta by index over the 16 runes.
                    var tint = Color.Lerp(cyan, magenta, i / 16f);
                    // Each dash is 1.7·zoom long and 2.6·zoom above the last, whitening by k/10 as
                    // it goes up.
                    for (int k = 0; k < lanes; k++)
                    {
                        float up = k * 2.6f * zoom;
                        var top = at - new Vector2(0, up);
                        var bot = top - new Vector2(0, 1.7f * zoom);
                        // The opacity runs from 0.4 at the back to 0.7 at the front.
                        canvas.Line(top, bot, Canvas.WithOpacity(Color.Lerp(tint, Color.White, k / 10f),
                            0.55f + 0.3f * (float)side * 0.5f), Math.Max(1, 2.2f * zoom));
                    }
                }
            }

            void HaloRing(Vector2 centre, float r, float zoom, double clock)
            {
                // The hue seam drifts around the ring instead of sitting fixed.
                int segs = 28;
                for (int i = 0; i < segs; i++)
                {
                    // Each arc spans 1.05 of its slot so neighbouring segments overlap with no
                    // gaps. The ring start turns at the `HeldHigh` rate.
                    double a = clock * HeldHigh + 2 * Math.PI * i / segs, b = a + Math.PI * 2 / segs * 1.05;
                    // Each segment's hue offset also drifts with the clock, so the colours move
                    // around the ring.
                    canvas.Arc(centre, r + 2 * zoom, a, b, Canvas.WithOpacity(Hue(i / (double)segs + clock * .1), .22f), Math.Max(1, 4 * zoom));
                }
                canvas.Glow(centre, r * 1.2f, Canvas.WithOpacity(Hue(clock * .15), .1f));
            }

            /// <summary>
            /// The halo reuses the prism glints unchanged.
            /// </summary>
            void HaloGlints(Vector2 centre, float r, float zoom, double clock, float h, bool max)
                => PrismGlints(centre, r, zoom, clock, h, max);

            /// <summary>
            /// The halo also reuses the prism spray unchanged.
            /// </summary>
            void HaloSpray(Vector2 centre, float r, float zoom, float pop)
                => PrismSpray(centre, r, zoom, pop);

            void SproutRing(Vector2 feet, float zoom, double clock, float h, Color teal, float pulse)
            {
                // The base opacity (.1 + `CrispSquashMost` × h) breathes between 70% and 100% of
                // itself, and the pulse adds up to .2 on top.
                EllipseRing(feet, 17 * zoom, 7 * zoom, Canvas.WithOpacity(teal, (.1f + CrispSquashMost * h) *
                    (0.7f + 0.3f * (float)Math.Sin(clock * 2)) + .2f * pulse), Math.Max(1, 1 * zoom));
            }

            void SproutMotes(Vector2 feet, float zoom, double clock, float h, Color teal)
            {
                // From 2 motes at h = 0 up to 6 at h = 1.
                int n = 2 + (int)(4 * h);
                for (int i = 0; i < n; i++)
                {
                    double t = (clock * 0.5 + i * 0.41) % 1;
                    // Horizontal spread comes from sin(i × `SprayGone`) over 16·zoom. Each mote
                    // rises 26·zoom per cycle and then wraps.
                    Vector2 p = feet + new Vector2((float)Math.Sin(i * SprayGone) * 16 * zoom, -(float)(t * 26 * zoom));
                    // The opacity scales with h, so at h = 0 the motes are drawn but invisible.
                    Spark(p, Math.Max(1f, 1 * zoom), Canvas.WithOpacity(teal, (float)(1 - t) * .7f * h));
                }
            }

            void SproutGlow(Vector2 at, float zoom, float h, Color teal, float glow)
            {
                canvas.Glow(at, (3 + 2 * h) * zoom, Canvas.WithOpacity(teal, glow));
            }

            void FigureGlow(Vector2 centre, float zoom, float e, float arc, Color glowInk, float glowIn, string id)
            {
                // The radius grows with e and arc. For "fam_wisp" the opacity is halved.
                canvas.Glow(centre, (10 + 8 * e + 10 * arc) * zoom, Canvas.WithOpacity(glowInk, (.12f * e * glowIn + .3f * arc) * (id == "fam_wisp" ? .5f : 1f)));
            }

            void FigureImage(Vector2 centre, string key, float sz, float spin, float glowBright, Vector2 mid, Vector2 st)
            {
                // Draws the glow variant of the key, tinted white and scaled by `glowBright`.
                canvas.Image(canvas.GlowKey(key), centre, sz, spin, Color.White * glowBright, mid, st);
            }

            void FigureTrail(Vector2 trail, string key, float sz, int k, float spin, float fade, Vector2 mid)
            {
                // Each trailing copy is 15% smaller than the last (k = 2 gives 70%) and has no
                // stretch.
                canvas.Image(key, trail, sz * (1 - .15f * k), spin, Color.White * fade, mid, null);
            }

            void FigureSparks(Vector2 centre, float zoom, double clock, float e, float arc, Color glowInk, string id)
            {
                // Only "fam_wisp" scales the count, reaching 19 at e = 1 and arc = 1. Every other
                // id gets a fixed 6.
                int n = id == "fam_wisp" ? 3 + (int)(4 * e) + (int)(12 * arc) : 6;
                for (int k = 0; k < n; k++)
                {
                    // A sawtooth at the `MostGrowth` rate, staggered by .37 per spark.
                    double t = (clock * MostGrowth + k * .37) % 1;
                    double ang = k * 2.4 + clock;
                    // The orbit widens and gains vertical sway as the arc rises. With no arc the
                    // sparks rise almost straight up within 5·zoom.
                    Vector2 p = centre + new Vector2((float)Math.Cos(ang) * (5 + 16 * arc) * zoom,
                        -(float)(t * 14 * zoom) + (float)Math.Sin(ang) * 8 * arc * zoom);
                    Spark(p, Math.Max(1f, .9f * zoom), Canvas.WithOpacity(glowInk, (float)(1 - t) * .8f));
                }
            }

            /// <summary>
            /// The avatar card this player would load: the pose cycle leads, and its
            /// spell and guises follow whichever pose they belong to.
            /// </summary>
            public void DrawShowcase(Vector2 feet, float zoom, Outfit look, double clock)
            {
                // One cycle sample supplies the facing, frame, heat, chain, peak, bounce and cycle
                // timing used by every call below.
                var avatar = Mannequin(clock);
                var shrink = BodyScale(look);
                var size = Vector2.One * shrink;
                // These shared fields are set before any drawing call in this method.
                familiarResting = false;
                familiarSet = CompleteSet(look);
                void Auras(bool front)
                {
                    if (look.Aura != "")
                        DrawAura(look.Aura, feet, zoom, clock, avatar.Heat, avatar.Chain, front, avatar.Peak, false);
                }
                void Preview(bool under)
                    => DrawCosmeticPreview(feet, zoom, look, clock, avatar.Facing, avatar.Chain, avatar.Heat,
                        avatar.CycleAt, avatar.CycleSeconds, under);
                // The under-layer preview goes first, and its over-layer twin is drawn last, on
                // top of everything.
                Preview(true);
                // The familiar stands 34·zoom left and 6·zoom down. It is passed true unless the
                // avatar faces left.
                if (look.Familiar != "")
                    DrawFamiliar(look.Familiar, feet + new Vector2(-34 * zoom, 6 * zoom), zoom, avatar.Facing != "left",
                                 clock, avatar.Heat, avatar.Peak, null);
                Auras(false);
                canvas.Ellipse(feet, 13 * zoom, 5 * zoom, PlayerShadow);
                // Idle lift from the cycle's bounce, scaled with the body.
                var baseLift = (float)(avatar.Bounce * 2.5 * zoom);
                // Example: a bounce of 1 at zoom 2 gives a lift of 5. With shrink = 0.8 the feet
                // rise by 4.
                var drawFeet = feet - new Vector2(0, baseLift * shrink);
                DrawStandingBody(canvas.FrameKey(BodyPrefix(look, false), avatar.Frame, BodyView("garb/", avatar.Facing)),
                                 drawFeet, zoom, size);
                // Receives the shrunk zoom and the raw zoom separately.
                GarbSparkle(look.Garb, drawFeet, zoom * shrink, clock, size, avatar.Facing, zoom);
                DrawCrestOn(drawFeet, zoom, size, avatar.Facing, look.Crest, 1f, avatar.Heat);
                Auras(true);
                Preview(false);
            }
    }
}
