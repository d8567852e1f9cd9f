using DralaLin.Core;
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Draws only the back layer of the look named by id: the front pass returns at once, and an id
    /// that matches no branch draws nothing.
    /// </summary>
    void DrawRebuildAura(string id, Vector2 feet, Vector2 body, float z, double clock, float h,
                          int chain, bool max, float pop, bool front, double peak, bool live)
    {
        if (front)
        {
            return;
        }
        if (id == "aura_lighthouse")
        {
            var carved = new Color(110, 104, 96);
            var lamp = new Color(255, 220, 130);
            var white = new Color(255, 246, 214);
            // The order opens the shutter: the lamp blazes bright and wide for the beat it
            // fires, beside the standing ring the loadout alone carries.
            var blaze = Burst(peak, FinaleLead);
            // While max holds, hot is at least 0.35, so the crown and the whitened beam stay lit
            // between orders.
            var hot = Math.Max(blaze, max ? 0.35f : 0f);
            EllipseRing(feet, 14 * z, 6 * z, Canvas.WithOpacity(carved, 0.75f), Math.Max(1f, 1.6f * z));
            EllipseArc(feet, 14 * z, 6 * z, 1.1 * Math.PI, 1.9 * Math.PI,
                Canvas.WithOpacity(new Color(176, 166, 150), 0.7f), Math.Max(1f, 1f * z));
            // The beacon turns a broad arc, slowing as it climbs (the loadout's breath, steeper)
            var turns = 4.0 / (1.0 + 1.5 * h + 2f * blaze);
            // The angle is computed fresh from clock, h and blaze each frame. Nothing carries over
            // from the previous frame.
            var an = 2 * Math.PI * clock / turns * Sway;
            var len = (float)CosmeticLook.BeamLength * z * (1f + CrispSquashMost * h + 0.8f * blaze);
            var w = (6f + 3f * h + 8f * blaze) * z;
            // One ray out of the lamp along a: it widens to wide (in zoom units) at its far end and
            // fades from near ink at the lamp to far ink at the tip, a band at a time.
            void FadingRay(Vector2 from, double a, float length, float wide, Color near, Color far)
            {
                const int Bands = 6;
                var dir = Around(Vector2.Zero, a, 1f, 0.42f);
                var side = new Vector2(-dir.Y, dir.X) * wide * z;
                for (var b = 0; b < Bands; b++)
                {
                    float f0 = (float)b / Bands, f1 = (float)(b + 1) / Bands;
                    Vector2 p0 = from + dir * length * f0, p1 = from + dir * length * f1;
                    canvas.FillPolygon([p0 - side * f0, p0 + side * f0, p1 + side * f1, p1 - side * f1],
                        Color.Lerp(near, far, (f0 + f1) / 2));
                }
            }
            Additive(() =>
            {
                for (var pass = 0; pass < 2; pass++)
                {
                    // Pass 0 is a narrow core of width 2.5. Pass 1 widens with charge and, most of
                    // all, with blaze.
                    var wide = 2.5f + (pass == 0 ? 0f : 0.6f + 0.6f * h + 4f * blaze);
                    var inten = 0.16f + 0.2f * h + (pass == 0 ? 0.08f : 0.12f + 0.25f * hot);
                    var aC = Color.Lerp(lamp, white, hot) * inten;
                    var bC = Color.Lerp(lamp, white, 0.4f + 0.6f * hot) * inten * 0.6f;
                    FadingRay(feet, an, len, wide, aC, bC);
                    // The second ray points the opposite way, so the beacon throws a beam in both
                    // directions.
                    FadingRay(feet, an + MathF.PI, len, wide, aC, bC);
                }
                // a pwnage crown of light kept lit while the order holds
                if (hot > 0f)
                {
                    var p0 = feet - new Vector2(0, 26f * z);
                    var p1 = feet - new Vector2(11f * z, 21f * z);
                    var p2 = feet - new Vector2(16f * z, 11f * z);
                    canvas.Line(p0, p1, Canvas.WithOpacity(lamp, 0.22f * hot), Math.Max(1f, 2f * z));
                    canvas.Line(p0, p2, Canvas.WithOpacity(lamp, 0.22f * hot), Math.Max(1f, 2f * z));
                    var wob = (float)(Math.Sin(clock * 2.4 * Sway) * 3.5);
                    var at = feet + new Vector2(wob * z, -21f * z);
                    canvas.Image(Key("generic/fx_star", 0), at, (0.5f + 0.5f * hot) * z, 0,
                        Canvas.WithOpacity(white, 0.8f * hot), Origin01);
                    // The small star sits 55/45 of the way between the two crown arm ends.
                    var ap = p1 * 0.55f + p2 * 0.45f;
                    canvas.Image(Key("generic/fx_star", 0), ap, (0.3f + 0.4f * hot) * z, 0,
                        Canvas.WithOpacity(lamp, 0.5f * hot), Origin01);
                }
                if (blaze > 0f)
                {
                    canvas.SoftEllipse(feet, 11f * z, 4.2f * z, Canvas.WithOpacity(white, 0.55f * blaze));
                }
            });
        }
        else if (id == "aura_untouchable")
        {
            var cyan = new Color(150, 230, 255);
            var white = new Color(236, 250, 255);
            // a hit tarnishes the shell to white, then the cyan comes back over the tightening seconds
            var down = live ? Time - cosmeticHitAt : 99;
            // The tarnish window is never shorter than JonesSprays.
            var tarnish = (float)Math.Max(JonesSprays, CosmeticLook.TarnishSeconds);
            // reform stays 0 until down passes TentacleRise, then climbs linearly to 1 as down
            // reaches tarnish. From tarnish on it is 1 outright.
            var reform = down < tarnish ? (float)Math.Clamp((down - TentacleRise) / (tarnish - TentacleRise), 0, 1) : 1f;
            var wave = Burst(peak, 0.9);
            var centre = feet - new Vector2(0, 15f * z);
            var rx = 19f * z;
            var ry = 24f * z;
            // The shell is capped at full strength and starts at 0.35 with no charge. All of it is
            // scaled by reform.
            var form = Math.Min(1f, 0.35f + 0.65f * h) * reform;
            var per = Pieces(ChevronsPerRing);
            // Two slots per piece, so the first half of the circle takes one palette entry and the
            // second half the next.
            var cells = per * 2;
            Additive(() =>
            {
                var tarnished = Color.White;
                var palette = new[] { Color.Lerp(tarnished, white, reform),
                                  Color.Lerp(tarnished, cyan, reform),
                                  Color.Lerp(tarnished, new Color(150, 200, 255), reform) };
                // shell chevrons: each slot a point of the circle, four shades rolling around
                for (var i = 0; i < cells; i++)
                {
                    var a = 2 * Math.PI * i / cells;
                    var u = new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
                    var facing = Math.Cos(a);
                    // Facing is floored at 0, so cells on the far side keep 35% rather than
                    // vanishing. Opacity reaches zero only when form does, which happens while
                    // reform is still 0 after a hit.
                    var opacity = (0.15f + 0.13f * h) * form * (0.35f + 0.65f * (float)Math.Max(0, facing));
                    if (opacity <= 0f)
                    {
                        continue;
                    }
                    var cellPhase = (double)i / cells;
                    var lift = 0.7f + 0.5f * DualLift(clock * Sway, cellPhase, 1);
                    var at = centre + new Vector2(u.X * rx, u.Y * ry);
                    var tangent = new Vector2(-u.Y, u.X) * (2.4f * z * lift);
                    var outward = u * (3.1f * z * lift);
                    // the simulation shell has reach 1.0 and the alignment cylinder radius 0.4
                    // of an arena once; the ellipse centre reads at the body, so keep the floor
                    var tint = palette[DivFloor(i, per)];
                    canvas.FillPolygon([at - tangent, at + outward, at + tangent], Canvas.WithOpacity(tint, opacity));
                    if (reform < HeldHigh)
                    {
                        // a stress flash over recent hits fades before tightening reads as settled
                        canvas.FillPolygon([at - tangent, at + outward, at + tangent],
                            Canvas.WithOpacity(Color.White, 0.3f * (float)(1 - reform)));
                    }
                }
                // a pwnage burst through the hull the order points at
                if (wave > 0f)
                {
                    var front = Radial(ForwardSector);
                    var wall = centre + new Vector2(front.X * rx, front.Y * ry);
                    canvas.Line(wall - front * (4f * z), wall + front * (12f * z), Canvas.WithOpacity(cyan, 0.8f * wave), Math.Max(1f, 1.4f * z));
                    canvas.Line(wall - front * (4f * z), wall + front * (12f * z), Canvas.WithOpacity(white, 0.45f * wave), Math.Max(1f, 0.7f * z));
                }
            });
        }
        else if (id == "aura_geode")
        {
            // The loadout's nine crystals stand round the body with their tips dangling at the
            // feet; reach keeps their size but lets them go cyan and amethyst while a charge runs.
            // The order polishes the tips bright their breath beat through and pops the chime.
            var chime = Burst(peak, HeldHigh);
            var teal = new Color(90, 230, 200);
            var amethyst = new Color(176, 124, 240);
            var basalt = new Color(118, 110, 102);
            var granite = new Color(176, 168, 152);
            // The teal floor under the ring, brighter while the chime rings.
            void GeodeGlow(float ring) => canvas.SoftEllipse(feet, (18f + 6f * h) * z, (7.5f + 2.5f * h) * z,
                Canvas.WithOpacity(teal, 0.08f + 0.14f * h + CrispSquashMost * ring * FlashCap));
            // How far crystal i stands: one after another as h rises (at h 0.3 crystals 0 to 2 are
            // full, crystal 3 is at 0.6 and the rest are down); at full chain all of them.
            float CrispRamp(int i) => max ? 1f : Math.Clamp(h * 12f - i, 0f, 1f);
            // The tip of crystal i, higher as it stands and while the chime rings.
            Vector2 K_SideTip(int i, float open)
            {
                var dir = Radial(i);
                return feet + dir * 17f * z + new Vector2(dir.X * 1.2f * z, -(3f + 5f * open + i % 3) * z * (1f + 0.4f * chime));
            }
            // The standing tips twinkle; the chime rings out from the crystals and throws sparks up.
            void GeodeGleam()
            {
                for (var i = 0; i < 10; i++)
                {
                    var open = CrispRamp(i);
                    if (open <= 0f) continue;
                    var twinkle = 0.5f + 0.5f * (float)Math.Sin(clock * 3 + i * 1.7);
                    canvas.Glow(K_SideTip(i, open), (2.5f + 2f * chime) * z,
                        Canvas.WithOpacity(i % 2 == 0 ? teal : amethyst, (CrispSquashMost + 0.35f * twinkle * h + 0.6f * chime) * FlashCap));
                }
                // The radius is 17 at chime 1 and 31 at chime 0, so the ring widens as it fades.
                if (chime > 0f)
                {
                    EllipseRing(feet, (17f + 14f * (1f - chime)) * z, (7f + 6f * (1f - chime)) * z,
                        Canvas.WithOpacity(new Color(220, 255, 245), chime * FlashCap), Math.Max(1f, 1.6f * z));
                    var lift = (1f - chime) * 22f * z;
                    for (var i = 0; i < Pieces(10); i++)
                    {
                        var at = Around(feet, Math.Tau * i / 10, 17f * z, 7f * z);
                        at.Y -= lift;
                        Spark(at, Math.Max(1f, z), Canvas.WithOpacity(i % 2 == 0 ? teal : amethyst, chime));
                    }
                }
            }
            Additive(() => GeodeGlow(chime));
            for (var i = 0; i < 10; i++)
            {
                var u = Radial(i);
                var at = feet + u * 17f * z;
                // the loadout's dangle breath, held while a charge runs
                var breath = CrispRamp(i);
                var half = u * 2.4f * z * breath;
                var along = new Vector2(-u.Y, u.X) * 3.4f * z;
                // With breath at zero only the basalt base is drawn, and no crystal.
                if (breath > 0f)
                {
                    var crystal = i % 2 == 0 ? teal : amethyst;
                    var shade = Color.Lerp(crystal, Color.Black, 0.45f);
                    // a pointed tint stands in for the wide trace the renderer lacks
                    var tip = K_SideTip(i, breath);
                    canvas.FillPolygon([at + new Vector2(-1.8f * z, 0), tip, at + new Vector2(0, 1 * z)], shade);
                    canvas.FillPolygon([at + new Vector2(0, 1 * z), tip, at + new Vector2(1.8f * z, 0)], crystal);
                    canvas.Line(at + new Vector2(0, 1 * z), tip, Canvas.WithOpacity(Color.White, 0.6f), Math.Max(1f, 0.6f * z));
                }
                // cut to a quad: the lance took one palette, so each crystal wears one hue
                canvas.FillPolygon([at + half - along,
                              at + half - along * 0.4f - new Vector2(0, 1.6f * z),
                              at + half + along * 0.4f - new Vector2(0, 1.6f * z),
                              at + half + along], basalt);
                canvas.Line(at + half - along * 0.4f - new Vector2(0, 1.6f * z),
                         at + half + along * 0.4f - new Vector2(0, 1.6f * z), granite, Math.Max(1f, 0.7f * z));
            }
            Additive(() => GeodeGleam());
        }
        else if (id == "aura_midas")
        {
            // The gold floor under the whole arena with a pinned ring at the guide's edge. The
            // pull in the simulation is arena-wide and falls only to 0.4 at the far cell, but the
            // loadout's tint stops at the guide's reach: square it to the snapper's arena.
            var flood = Burst(peak, BackingOff);
            // While a live player moves, the outer ring and the tiles dim to 60%.
            var walk = live && Moving ? 0.6f : 1f;
            var r = (8f + 8f * h) * z;
            var step = 3.2f * z;
            var gold = new Color(255, 222, 110);
            var amber = new Color(214, 160, 54);
            Additive(() =>
            {
                for (var ring = 0; ring <= 1; ring++)
                {
                    var rr = r - ring * 7f * z;
                    // The inner ring sits 7z inside the outer one. A non-positive radius is
                    // skipped rather than drawn.
                    if (rr <= 0)
                    {
                        continue;
                    }
                    // Two passes: one ring for the finale's flood, and the continuous one from
                    // the first tick to the last second, low and steady.
                    var wash = (0.16f + 0.2f * h) * (ring == 0 ? walk : 1f) + 0.3f * flood * (ring == 0 ? 1f : FinaleIdleAfter);
                    EllipseRing(feet, rr, rr * 0.42f, Canvas.WithOpacity(amber, wash), Math.Max(1f, (1.3f + flood) * z));
                }
            });
            // The cell grid is sized to cover the radius. At h 0, r = 8z and step = 3.2z give
            // reach 3 and a 7×7 grid of 49 slots; at h 1 they give reach 6 and 169 slots.
            var reach = (int)(r / step) + 1;
            var span = 2 * reach + 1;
            for (var slot = 0; slot < span * span; slot++)
            {
                var dx = slot / span - reach;
                var dy = slot % span - reach;
                // A diamond lattice: (dx - dy, dx + dy) turns the grid 45 degrees, and the Y axis
                // is squashed by the same 0.42 the rings use.
                var mine = new Vector2((dx - dy) * step, (dx + dy) * step * 0.42f);
                // Undoing the 0.42 squash measures the distance in round space, so only cells
                // inside the r by 0.42r ellipse survive the test below.
                var along = mine.Y / 0.42f;
                var dist = MathF.Sqrt(mine.X * mine.X + along * along);
                if (dist > r)
                {
                    continue;
                }
                // Full strength out to 0.6 of the radius, then a linear fade to zero at the rim.
                var near = Math.Min(1f, (1f - dist / r) * 2.5f);
                // a phase per cell rolls the shimmer across as the flood washes
                var ripple = (float)Math.Max(0, Math.Cos((mine.X + mine.Y) / (8f * z) - clock * 3 * Sway));
                var at = feet + mine;
                var half = step * 0.38f;
                var hot = Color.Lerp(amber, gold, 0.4f + 0.6f * Math.Max(ripple, flood));
                // The flood term can push the sum past 1, hence the clamp when the colour is
                // built.
                var opacity = near * (0.6f + 0.35f * h) * walk + 0.3f * flood;
                canvas.FillPolygon([at + new Vector2(0, -half), at + new Vector2(step * 0.9f, 0),
                              at + new Vector2(0, half), at + new Vector2(-step * 0.9f, 0)],
                    Canvas.WithOpacity(hot, Math.Min(1f, opacity)));
            }
            if (flood > 0f)
            {
                Additive(() =>
                {
                    EllipseRing(feet, r, r * 0.42f, Canvas.WithOpacity(gold, flood * FinaleIdleAfter), Math.Max(1f, (1.6f + 2.5f * flood) * z));
                });
            }
        }
        else if (id == "aura_twotides")
        {
            // Two tracks standing round the body, opposite and slow, phase one half turn apart:
            // the qui-gon orbit sung twice. Direction tints the marks, the echo's warning colour
            // running where its companion walks its own side. A common worm apart both ways is the
            // opening period wakeup: the simulation swaps the tracks' crossing spread out for a
            // rare sparse worm apart, so there is no touch and no dive, just a clean worm.
            var r = (15f + 3f * h) * z;
            var spin = (float)(clock * (1 + HeldHigh * h)) * Sway;
            var crash = Burst(peak, 0.9);
            var steel = new Color(160, 190, 230);
            var coral = new Color(240, 110, 90);
            var foam = new Color(230, 245, 250);
            // One tide: a curl from a0 through 0.9 of a half turn the sign's way, swelling in its
            // middle and tapering at both ends, with foam at its tip.
            void K2(double a0, Color ink, int sign)
            {
                Vector2 lastIn = Vector2.Zero, lastOut = Vector2.Zero;
                // Seventeen points give sixteen quads; the first only seeds lastIn and lastOut.
                for (var e = 0; e <= 16; e++)
                {
                    var f = e / 16.0;
                    var angle = a0 + sign * f * Math.PI * 0.9;
                    var swell = (float)Math.Sin(f * Math.PI) * (2.4f + 2.2f * h) * z;
                    var dir = Around(Vector2.Zero, angle, 1f, 0.42f);
                    var outer = feet + dir * (r + swell);
                    var inner = feet + dir * (r - swell * 0.5f);
                    if (e > 0)
                    {
                        canvas.FillPolygon([lastIn, lastOut, outer, inner], Canvas.WithOpacity(ink, 0.5f + 0.4f * h));
                        canvas.Line(lastOut, outer, Canvas.WithOpacity(Color.Lerp(ink, foam, 0.6f), 0.5f + 0.4f * h), Math.Max(1f, 0.8f * z));
                    }
                    lastIn = inner;
                    lastOut = outer;
                }
                var tip = Around(feet, a0 + sign * Math.PI * 0.9, r, r * 0.42f);
                for (var m = 0; m < 3; m++)
                    Spark(tip + new Vector2((float)Math.Sin(clock * 7 + m * 2) * 2f * z, -m * 1.2f * z), Math.Max(1f, 0.9f * z), Canvas.WithOpacity(foam, 0.2f + 0.5f * h));
            }
            K2(spin, steel, 1);
            K2(-spin + Math.PI, coral, -1);
            if (crash > 0f)
            {
                // the turning point: a brief flash where the two worms would have met
                Additive(() =>
                {
                    var O = foam;
                    var front = Radial(ForwardSector);
                    canvas.Line(feet + front * (4f * z), feet + front * (14f * z), Canvas.WithOpacity(O, 0.8f * crash), Math.Max(1f, 1.2f * z));
                });
            }
        }
        else if (id == "burst_powder")
        {
            var scorch = new Color(40, 36, 40);
            var ember = new Color(255, 150, 60);
            var hot = new Color(255, 226, 120);
            var soot = new Color(150, 146, 150);
            var r = 16 * z;
            var deep = r * 0.42f;
            var blast = Burst(peak, 0.9);
            EllipseRing(feet, r, deep, Canvas.WithOpacity(scorch, 0.8f), Math.Max(1f, 2.2f * z));
            EllipseRing(feet, r, deep, Canvas.WithOpacity(new Color(96, 86, 78), 0.5f), Math.Max(1f, 0.8f * z));
            var pieces = Pieces(3 + (int)(3f * h));
            for (var k = 0; k < pieces; k++)
            {
                // Each puff runs a 0 to 1 lifecycle, rising and growing while it fades. The 0.29
                // offsets stagger the puffs.
                var to = (clock * 0.4 + k * 0.29) % 1;
                var at = Around(feet, k * 2.1 + clock * 0.2, r, deep);
                at.Y -= (float)to * 16f * z;
                canvas.SoftEllipse(at, (2.5f + 4f * (float)to) * z, (2f + 3f * (float)to) * z,
                    Canvas.WithOpacity(soot, (float)(0.2 * (1 - to)) * (0.5f + 0.5f * h)));
            }
            // Adding 0.99 makes max round 2h up instead of truncating it. At h 0.7 that is 2
            // sparks without max and 3 with it; at h 0.5 it is 2 either way.
            var sparks = 1 + (int)(2f * h + (max ? 0.99f : 0f));
            // Which way shock tail t flicks at this moment: four tails a quarter turn apart, turning.
            Vector2 InFlightphase(int t) => ScreenWay(Math.Tau * t / 4 + clock * 2.3 * Sway);
            Additive(() =>
            {
                var body = Color.Lerp(ember, hot, Burst(clock / 0.3, 0.95));
                for (var k = 0; k < sparks; k++)
                {
                    var to = (clock * 2.3 + k * 0.47) % 1;
                    var at = Around(feet, k * 6.9 + clock * 1.7, r, deep);
                    at.Y -= (float)to * 11f * z;
                    canvas.SoftEllipse(at, (3.6f + 2f * (float)to) * z, (2.8f + 1.6f * (float)to) * z,
                        Canvas.WithOpacity(body, (float)(0.8 * (1 - to)) * (0.55f + 0.45f * h)));
                }
                // The loadout's shock tails over the head the prime is owned by.
                if (max)
                {
                    for (var t = 0; t < 4; t++)
                    {
                        var u = InFlightphase(t);
                        var top = feet + new Vector2(u.X * 6f * z, (-22f + u.Y * 5f) * z);
                        // Abs keeps each tail hanging below its tip whichever way the phase
                        // points.
                        var bot = top + new Vector2(u.X * 2f, (float)Math.Abs(u.Y)) * 6f * z;
                        canvas.Line(bot, top, Canvas.WithOpacity(Color.White, 0.5f), Math.Max(1f, 0.7f * z));
                    }
                }
            });
            if (blast > 0f)
            {
                for (var k = 0; k < 8; k++)
                {
                    var a = 2 * Math.PI * k / 8;
                    // lift grows as the blast fades, so the soot ring drifts out 40% wider and 8z
                    // higher while thinning.
                    var lift = 1f - blast;
                    var grow = 1f + 0.4f * lift;
                    var at = Around(feet, a, r * grow, deep * grow);
                    at.Y -= lift * 8f * z;
                    canvas.SoftEllipse(at, (4f + 5f * lift) * z, (3f + 3f * lift) * z,
                        Canvas.WithOpacity(soot, 0.45f * blast));
                }
            }
        }
        else if (id == "burst_chord")
        {
            // Clamped to the eight stones drawn below, so a longer chain lights them all and a
            // negative one lights none.
            var lit = Math.Clamp(chain, 0, 8);
            var crown = Burst(peak, MostGrowth);
            var r = 18 * z;
            var gold = new Color(255, 214, 90);
            var sky = new Color(200, 190, 255);
            EllipseRing(feet, r, r * 0.42f, Canvas.WithOpacity(sky, CrispSquashMost + 0.2f * h), Math.Max(1f, 0.8f * z));
            EllipseRing(feet, r * 0.8f, r * 0.42f * 0.8f, Canvas.WithOpacity(sky, 0.18f + 0.15f * h), Math.Max(1f, 0.6f * z));
            Additive(() =>
            {
                for (var t = 0; t < 8; t++)
                {
                    // a giant flame over each of the stones in the chain
                    var body = t < lit ? 1f + 0.12f * h : 0.6f + 0.2f * h;
                    var at = feet + new Vector2(K_SideX(t) * 16f * z, K_SideY(t) * 1.8f * z);
                    canvas.Image(Key("burst_chord", 0), at, body * z, 0,
                        Canvas.WithOpacity(Color.Lerp(gold, Color.White, t < lit ? 0.3f : 0f), t < lit ? 1f : 0.5f), Origin01);
                }
            });
            // the loadout's crown, escaping upward right after the burst
            if (crown > 0f)
            {
                // As the crown fades it rises from 46z to 52z above the feet, and its arms grow by
                // up to 20%.
                var arc = feet - new Vector2(0, (46f + 6f * (1 - crown)) * z);
                var arm = z * (1 + 0.2f * (1 - crown));
                var stroke = Canvas.WithOpacity(gold, crown);
                canvas.Polygon(new[] { arc + new Vector2(-4f, 2f) * arm, arc + new Vector2(-4f, -2f) * arm,
                                 arc + new Vector2(-2, 0) * arm, arc + new Vector2(0, -3.5f) * arm,
                                 arc + new Vector2(2, 0) * arm, arc + new Vector2(4f, -2f) * arm,
                                 arc + new Vector2(4f, 2f) * arm }, stroke, Math.Max(1f, 1.2f * z));
                // The gold ring widens from r to r + 16z as the crown fades.
                var big = r + 16 * (1 - crown) * z;
                EllipseRing(feet, big, big * 0.42f, Canvas.WithOpacity(gold, crown), Math.Max(1f, 1.4f * z));
            }
        }
        else if (id == "burst_mend")
        {
            var green = new Color(126, 224, 138);
            var bit = new Color(200, 255, 208);
            var bloom = Burst(peak, 1);
            // The green floor and the body's glow, the floor brightening with the bloom.
            void MendGlow(Color ink, float open)
            {
                canvas.SoftEllipse(feet, (16f + 6f * h) * z, (6.5f + 2.5f * h) * z, Canvas.WithOpacity(ink, 0.1f + 0.12f * h + CrispSquashMost * open * FlashCap));
                canvas.Glow(body, (14f + 6f * h) * z, Canvas.WithOpacity(ink, 0.06f + 0.08f * h));
            }
            Additive(() => MendGlow(green, bloom));
            var stroke = Math.Max(1f, 0.9f * z);
            void K_clover(Vector2 at, float arm, Color ink) => PlusMark(at, arm, ink, stroke);
            var pieces = Pieces(3 + (int)(5f * h));
            for (var k = 0; k < pieces; k++)
            {
                // clovers rising perpetually around the body of the last burst
                var to = (clock * 0.45 + k * 0.37) % 1;
                // Each clover climbs from 2z below the feet to 28z above, looping once per cycle.
                // Offsets of 0.37 stagger the clovers.
                var at = feet + new Vector2((float)Math.Sin(k * 2.1 + clock * 0.5) * 15f * z, (2f - (float)to * 30f) * z);
                K_clover(at, (1.2f + 0.6f * (k % 2)) * z,
                    Canvas.WithOpacity(Color.Lerp(green, bit, (float)to), (float)Math.Sin(to * MathF.PI) * (0.5f + 0.4f * h)));
            }
            // while the order holds, a slow ring of suns turns at the bloom radius
            if (max)
            {
                for (var k = 0; k < 4; k++)
                {
                    // Four suns a quarter turn apart on an 18z by 7.5z ellipse.
                    var a = clock * 0.8 * Sway + k * Math.PI / 2;
                    var at = feet + new Vector2((float)Math.Cos(a) * 18f * z, (float)Math.Sin(a) * 7.5f * z);
                    K_clover(at, 1.8f * z, Canvas.WithOpacity(bit, 0.7f));
                }
            }
            if (bloom > 0f)
            {
                for (var k = 0; k < Pieces(10); k++)
                {
                    var a = 2 * Math.PI * k / 10;
                    var lift = 1f - bloom;
                    // This burst is centred on the body, unlike the other effects here, and
                    // spreads out from 8z to 38z as the bloom fades.
                    var at = body + new Vector2((float)Math.Cos(a), (float)Math.Sin(a) * 0.6f) * (8f + 30f * lift) * z;
                    K_clover(at, 2f * z, Canvas.WithOpacity(bit, bloom));
                }
            }
        }
        else if (id == "burst_blink")
        {
            // The loadout's hooded figure: one of the player's own frames, leaning with the dash.
            var key = canvas.FrameKey(PlayerPrefix(true), 0, BodyView("player/", playerDrawnFacing));
            if (canvas.Has(key))
            {
                var art = canvas.Texture(key);
                // The origin is the bottom centre of the frame in pixels, so every copy stands on
                // its anchor point.
                var figure = new Vector2(art.Width / 2f, art.Height);
                var violet = new Color(190, 160, 255);
                var bite = Burst(peak, HeldHigh);
                // afterimages of where the body came from, back along the row
                if (live && echoCount > 2)
                {
                    // Because samples are taken two apart, only half the stored history is usable,
                    // and charge caps the count further. For example, echoCount 9 and h 0.5 give
                    // min(4, 1 + 1) = 2 afterimages.
                    var echoed = Math.Min((echoCount - 1) / 2, 1 + (int)(3f * h));
                    for (var back = echoed; back >= 1; back--)
                    {
                        // C# % keeps the sign of the dividend, so adding Length and taking % again
                        // folds a negative offset back into range. Stepping by back * 2 reads
                        // every other stored entry.
                        var sample = echoes[(((echoAt - 1 - back * 2) % echoes.Length) + echoes.Length) % echoes.Length];
                        var standing = canvas.FrameKey(PlayerPrefix(true), 0, BodyView("player/", sample.Item2));
                        var stepped = sample.Item1 - tracked.Player;
                        // Skips an entry whose frame is missing or that lies within 4 units of the
                        // player (squared length 16), where the copy would sit on the body.
                        if (!canvas.Has(standing) || stepped.LengthSquared <= 16)
                        {
                            continue;
                        }
                        // Older copies fade. With echoed 3, back 1 keeps 0.75 of the opacity and
                        // back 3 keeps 0.25.
                        canvas.Image(standing, World(sample.Item1), z, 0,
                            Canvas.WithOpacity(violet, 0.34f * (1 - (float)back / (echoed + 1)) * (0.5f + 0.5f * h)), figure);
                    }
                }
                if (max)
                {
                    // the loadout's double blink out and back while charged
                    var shimmer = (float)Math.Sin(clock * 2.4 * Sway) * 5 * z;
                    canvas.Image(key, feet + new Vector2(shimmer, 0), z, 0, Canvas.WithOpacity(violet, 0.16f), figure);
                }
                if (bite > 0f)
                {
                    for (var k = 0; k < 4; k++)
                    {
                        // The four copies sit on the diagonals, starting at π/4.
                        var a = MathF.PI * 2 * k / 4 + MathF.PI / 4;
                        var at = Around(Vector2.Zero, a, 1f, 0.6f);
                        // The copies spread from 4z to 20z out from the feet as bite fades.
                        canvas.Image(key, feet + at * (4f + 16f * (1f - bite)) * z, z, 0,
                            Canvas.WithOpacity(violet, 0.4f * bite * FlashCap), figure);
                    }
                }
            }
        }
        else if (id == "burst_stasis")
        {
            var ice = new Color(190, 232, 255);
            var white = new Color(240, 250, 255);
            var snap = Burst(peak, 0.9);
            // The loadout's ring grows with the charge and turns cyan: the standing danger you walked into.
            var power = 0.4f + 0.6f * h;
            // Radii scale from 40% of full size at h 0 to full size at h 1.
            var r1 = 12 * z * power;
            var r2 = 20 * z * power;
            Additive(() =>
            {
                var crystal = Color.Lerp(ice, white, 0.4f + 0.6f * h);
                var wake = snap;
                for (var k = 0; k < 3; k++)
                {
                    var a = MathF.PI * 2 * k / 3;
                    var at = feet + new Vector2((float)Math.Cos(a), (float)Math.Sin(a) * 0.45f) * r1;
                    canvas.Image(Key("burst_pull", 0), at, 1, a, Canvas.WithOpacity(crystal, 0.55f + 0.3f * h), new Vector2(0.5f, 0.18f));
                }
                if (wake > 0f)
                {
                    // the corners snapping to the centre: the held three's cue, colour turned
                    for (var k = 0; k < 6; k++)
                    {
                        // Six corners at 60 degree steps. Each line reaches 45% of the way to the
                        // centre at full wake.
                        var from = Around(feet, k * MathF.PI / 3, r2, r2 * 0.42f);
                        canvas.Line(from, from + (feet - from) * (0.45f * wake), Canvas.WithOpacity(white, 0.8f * wake), Math.Max(1f, 1.8f * z));
                    }
                }
            });
        }
        else if (id == "burst_echo")
        {
            var ink = new Color(110, 224, 255);
            var boom = Burst(peak, 1);
            var beat = clock * (MostGrowth + BackingOff * h) * Sway;
            Additive(() =>
            {
                var wave = Color.Lerp(ink, Color.White, boom);
                for (var k = 0; k < 2; k++)
                {
                    // The cry's ripple at the echo's one radius: one tone, tempo and reach coloured.
                    var phase = (beat + k * 0.5) % 1;
                    canvas.SoftEllipse(feet, (10f + 16f * (float)phase + 8f * boom) * z, (4.2f + 6.7f * (float)phase + 3.4f * boom) * z,
                        Canvas.WithOpacity(wave, (float)(0.6 * (1 - phase) * (0.5f + 0.5f * h))));
                }
            });
        }
        else if (id == "burst_bulwark")
        {
            var amber = new Color(232, 184, 106);
            var smoke = new Color(150, 140, 130);
            var granite = new Color(104, 96, 88);
            var fling = Burst(peak, 1);
            var pieces = Pieces(3 + (int)(3f * h));
            var carried = (float)(clock * (1 + BackingOff * h)) * Sway;
            // hug is sin((1 - fling)π), which is 0 when the fling starts and again when it ends
            // and peaks at fling 0.5. The ring therefore swells by up to 16z and settles back.
            var hug = fling > 0f ? (float)Math.Sin((1 - fling) * MathF.PI) : 0f;
            var rr = (16f + 3f * h + 16f * hug) * z;
            for (var k = 0; k < pieces; k++)
            {
                // Pieces are spaced evenly around the ring and all advance together with carried.
                var angle = carried + k * MathF.PI * 2 / pieces;
                var at = Around(feet, angle, rr, rr * 0.42f);
                var lift = at - new Vector2(0, (3f + 1.5f * (float)Math.Sin(clock * 2 + k)) * z);
                var tangent = Around(Vector2.Zero, clock * 2 + k, 1f, 1f) * 2.2f * z;
                PoolShadow(at, 2f * z, 0.8f * z, 0.2f);
                canvas.FillPolygon([lift - tangent, lift - new Vector2(-tangent.Y, tangent.X) * 0.7f,
                              lift + tangent, lift + new Vector2(-tangent.Y, tangent.X) * 0.7f],
                    k % 2 == 0 ? smoke : granite);
                canvas.Line(lift - tangent, lift - new Vector2(-tangent.Y, tangent.X) * 0.7f,
                    new Color(196, 186, 170), Math.Max(1f, 0.6f * z));
            }
            // wall smoke: a knock builds the barrier thicker and fouler, and a fling boils it out
            if (max || fling > 0f)
            {
                Additive(() =>
                {
                    for (var k = 0; k < pieces; k++)
                    {
                        var to = (clock * 1.4 - k * 0.3) % 1;
                        var at = Around(feet, carried + k * MathF.PI * 2 / pieces, rr, rr * 0.42f)
                            - new Vector2(0, (float)to * 14f * z);
                        canvas.SoftEllipse(at, (3f + 3f * (float)to) * z, (2.2f + 2.6f * (float)to) * z,
                            Canvas.WithOpacity(amber, (float)((max ? 0.4 : 0.25) * (1 - to)) + 0.3f * fling));
                    }
                });
            }
        }
    }

    /// <summary>How much of the flood the inner midas ring and the last gold ring keep.</summary>
    const float FinaleIdleAfter = 0.5f;

    /// <summary>The sector of the ring facing the viewer: with the 0.2 offset <see cref="Radial"/> turns
    /// by, sector 2 points almost straight down the screen.</summary>
    const int ForwardSector = 2;

    /// <summary>The origin fx art turns about: none given, so the picture's centre lands on the point.</summary>
    static readonly Vector2? Origin01 = null;

    /// <summary>Which way sector i of ten round the feet lies, on the ground's flattened ellipse.</summary>
    static Vector2 Radial(int i) => Around(Vector2.Zero, Math.Tau * i / 10 + 0.2, 1f, 0.42f);

    /// <summary>A swell in [0, 1] rolling round a ring: at time t the point at phase (a share of the
    /// turn) rises and falls, waves times round the ring.</summary>
    static float DualLift(double t, double phase, int waves) => (float)(0.5 + 0.5 * Math.Sin(Math.Tau * (t - phase * waves)));

    /// <summary>Integer division rounded down, so negative counts fall to the lower slot too.</summary>
    static int DivFloor(int i, int per) => (int)Math.Floor(i / (double)per);

    /// <summary>Stone t of eight across the front of the feet, from -1 on the left to 1 on the right.</summary>
    static float K_SideX(int t) => (t - 3.5f) / 3.5f;

    /// <summary>How far stone t sits forward: the middle stones most, the end stones on the feet's line.</summary>
    static float K_SideY(int t) => 1f - K_SideX(t) * K_SideX(t);

    /// <summary>The key of frame i of an fx sheet, in its down view.</summary>
    string Key(string stem, int i) => canvas.FrameKey(stem, i, "down");
}
