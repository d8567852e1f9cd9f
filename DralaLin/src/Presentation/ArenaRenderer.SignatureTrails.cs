/*
 * Draws a combatant's trail marks, one per entry in Marks, in the style named by Id. Each mark
 * gets a heading toward the mark after it, or toward Feet for the last one, plus a perpendicular
 * to that heading. Its opacity comes from Alpha, the mark's age and its max value. One switch
 * branch then draws the mark through the renderer's canvas, Star and Spark helpers.
 * Renderer.TrailV2 changes the thinning, the fade curve and some styles. Z scales every size, Sway
 * scales drift, Time drives animation, and each mark's seed picks its variant.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using DralaLin.Core;
using Microsoft.Xna.Framework.Graphics;
using static DralaLin.Presentation.Canvas;
using M = Microsoft.Xna.Framework;
using V2 = Microsoft.Xna.Framework.Vector2;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    private sealed partial class SignatureMarks
    {
        /// <summary>Draws the combatant's signature trail marks.</summary>
        internal void DrawSignature()
        {
            // Walks the marks in stored order. Some styles (storm reach, constellation links) read
            // Marks by index, so they depend on this order.
            for (int i = 0; i < Marks.Count; i++)
            {
                // Thins the trail when Every > 1. TrailV2 keeps marks whose seed is a multiple of
                // Every, so a kept mark stays kept as the list shifts. The legacy path counts back
                // from the last index. With Count 10 and Every 3, it keeps i = 9, 6, 3 and 0.
                // Storm is exempt because its bolts join each mark to the next one.
                if (Every > 1 && Id != "trail_storm" && (this.Renderer.TrailV2 ? (Marks[i].Seed % Every) != 0 : ((Marks.Count - 1 - i) % Every != 0))) continue;
                var (mp, age, max, seed) = Marks[i];
                // Only the last mark links to Feet. Every other mark points to its successor.
                V2 next = i + 1 < Marks.Count ? Marks[i + 1].P : Feet;
                // If the two points are within 0.1 of each other (squared length 0.01),
                // normalizing would be unstable. The heading then falls back to straight up, (0,
                // -1).
                V2 dir = next - mp; dir = dir.LengthSquared() > 0.01f ? V2.Normalize(dir) : new V2(0, -1);
                V2 perp = new(-dir.Y, dir.X);
                // At age 0.5 the TrailV2 curve gives 0.75 × 0.825 ≈ 0.62, against 0.5 on the
                // linear path. Both reach 0 at age 1.
                float lifeOut = this.Renderer.TrailV2 ? (1 - age * age) * (1 - age * 0.35f) : 1 - age;     // V2: an early cubic fade
                // Combines the combatant's Alpha, the fade and a boost from max. Each style then
                // multiplies this again and sometimes clamps it to 1.
                float a = Alpha * lifeOut * (0.75f + CrispSquashMost * max);

                // An Id that matches no case draws nothing for any mark.
                switch (Id)
                {
                    case "trail_skywake":
                        M.Color spec = Identity(new M.Color(238, 242, 250)), dawn = Identity(new M.Color(196, 214, 240));
                        float puff = (2.6f + 1.8f * max) * Z * (1 + age * 0.6f);
                        // Even seeds drift to one side of the path and odd seeds to the other. The
                        // drift grows linearly with age.
                        float wind = ((seed % 2 == 0) ? 1 : -1) * age * 4f * Z * this.Renderer.Sway;
                        this.Renderer.canvas.Ellipse(mp + perp * wind, puff, puff * 0.65f, WithOpacity(M.Color.Lerp(spec, dawn, age), a * 0.8f));
                        this.Renderer.canvas.SoftEllipse(mp + perp * wind, puff * 1.8f, puff * 1.2f, WithOpacity(M.Color.Lerp(spec, dawn, age), a * 0.6f));
                        this.Renderer.canvas.Ellipse(mp - perp * wind * 0.6f - dir * (2 * Z), puff * 0.6f, puff * 0.45f, WithOpacity(dawn, a * 0.7f));
                        // A mark whose max reaches 0.99 also gets a thin line to the next point.
                        // Its colour depends on Set.
                        if (max >= 0.99f) this.Renderer.canvas.Line(mp, next, WithOpacity(Set == "corsair" ? new M.Color(210, 60, 50) : new M.Color(230, 190, 90), a), Math.Max(1, 0.8f * Z));
                        break;
                    case "trail_grit":
                        this.Renderer.canvas.SoftEllipse(mp, (3f + 5f * age) * Z, (1.5f + 2f * age) * Z, WithOpacity(Identity(new M.Color(Motes, 140, 128)), a * 0.6f));
                        // Math.Min(1, age * 2) clamps the sine's input at π once age reaches 0.5.
                        // The hop therefore rises and falls within the first half of the mark's
                        // life and is zero afterwards. At age 0.25 it is 1 × 3 × 0.75 = 2.25 × Z ×
                        // Sway.
                        float hop = (float)System.Math.Sin(Math.Min(1f, age * 2) * Math.PI) * 3f * Z * (1 - age) * this.Renderer.Sway;
                        // For non-negative seeds, seed % 3 - 1 puts the mote at -1, 0 or +1 steps
                        // of 3Z across the path.
                        V2 mote = mp + perp * ((seed % 3 - 1) * 3 * Z) - new V2(0, hop);
                        float rs = (1f + 0.5f * max) * Z;
                        // The seed % 8 test runs first, so every eighth seed gets teal even though
                        // it is also even. Other seeds alternate between two greys by parity.
                        M.Color cc = seed % 8 == 0 ? new M.Color(63, 208, 192) : seed % 2 == 0 ? new M.Color(112, 106, 98) : new M.Color(138, 130, 120);
                        this.Renderer.canvas.FillPolygon(new V2[] { mote + new V2(-rs, 0), mote + new V2(0, -rs * 0.8f), mote + new V2(rs, 0), mote + new V2(0, rs * 0.6f) }, WithOpacity(cc, Math.Min(1f, a * 2)));
                        // The flourish slash shows only while age < 0.35. Its opacity falls
                        // linearly to zero at that age.
                        if (Flourish && age < 0.35f) this.Renderer.canvas.Line(mp - perp * 3 * Z, mp + perp * 2 * Z + dir * Z, WithOpacity(new M.Color(90, 240, 215), a * 1.4f * (1 - age / 0.35f)), Math.Max(1, 0.8f * Z));
                        break;
                    case "trail_stardust":
                        M.Color sd = Identity(M.Color.Lerp(new M.Color(Motes, 110, 255), new M.Color(255, Motes, 80), max));
                        for (int s = 0; s < 2; s++)
                        {
                            // Each mark emits two motes. The lateral slot (seed * 7 + s * 3) % 5 -
                            // 2 falls in -2..2 for non-negative seeds. The rise factor is 0.6 for
                            // s = 0 and 1.2 for s = 1, so the second mote climbs twice as fast.
                            V2 so = mp + perp * ((seed * 7 + s * 3) % 5 - 2) * 1.5f * Z - new V2(0, age * 14f * Z * this.Renderer.Sway * (s + 1) * 0.6f);
                            if (Flourish) this.Renderer.Star(so, (1.2f + 1.4f * (1 - age)) * Z, WithOpacity(sd, a));
                            else this.Renderer.canvas.Ellipse(so, (0.7f + 0.5f * max) * Z, (0.7f + 0.5f * max) * Z, WithOpacity(sd, a));
                        }

                        break;
                    case "trail_coins":
                        M.Color ring = Identity(new M.Color(240, 200, 90)), bevel = new(180, 130, 40);
                        V2 co = mp + new V2(0, age * 2 * Z);
                        if (Flourish)
                        {
                            this.Renderer.canvas.Polygon(new V2[] { co + new V2(-2 * Z, 1 * Z), co + new V2(-2 * Z, -1.5f * Z), co + new V2(-1 * Z, -0.3f * Z), co + new V2(0, -2 * Z), co + new V2(1 * Z, -0.3f * Z), co + new V2(2 * Z, -1.5f * Z), co + new V2(2 * Z, 1 * Z) }, WithOpacity(ring, Math.Min(1f, a * 1.6f)), Math.Max(1, 0.7f * Z));
                        }
                        else
                        {
                            // The absolute cosine makes the coin's width swing between 0.35Z and
                            // 1.95Z. This reads as spinning, and the seed offsets each coin's
                            // phase.
                            float squash = Math.Abs((float)System.Math.Cos(this.Renderer.Time * 8 * this.Renderer.Sway + seed)) * 1.6f * Z + 0.35f * Z;
                            this.Renderer.canvas.Ellipse(co, squash + 0.3f * Z, 1.7f * Z, WithOpacity(bevel, Math.Min(1f, a * 1.6f)));
                            this.Renderer.canvas.Ellipse(co, squash, 1.4f * Z, WithOpacity(ring, Math.Min(1f, a * 1.6f)));
                            // The glint appears only while age is between 0.2 and 0.3.
                            if (age > 0.2f && age < 0.3f) this.Renderer.Spark(co - new V2(0, Z), Math.Max(1, 1.1f * Z), WithOpacity(new M.Color(255, 246, 210), a));
                        }

                        break;
                    case "trail_soulfire":
                        float rise = 1 - age;
                        V2 fp = mp + perp * ((seed % 2 == 0 ? 1 : -1) * 2.5f * Z);
                        // Both flame height and flame width scale with rise = 1 - age. The flame
                        // shrinks to a point as the mark expires.
                        float fh = (5f + 3f * max) * Z * rise, fw = 2.2f * Z * rise;
                        float waver = (float)System.Math.Sin(this.Renderer.Time * 5 + seed) * 1.2f * Z * this.Renderer.Sway;
                        this.Renderer.canvas.FillPolygon(new V2[] { fp + new V2(-fw, 0), fp + new V2(-fw * 0.7f + waver * 0.4f, -fh * 0.45f), fp + new V2(waver, -fh), fp + new V2(fw * 0.7f + waver * 0.4f, -fh * 0.45f), fp + new V2(fw, 0) }, WithOpacity(Identity(new M.Color(170, 110, 255)), a));
                        float core = fw * 0.45f;
                        this.Renderer.canvas.FillPolygon(new V2[] { new V2(fp.X - core, fp.Y), fp + new V2(waver, -fh) * 0.6f, new V2(fp.X + core, fp.Y) }, WithOpacity(new M.Color(220, 190, 255), a * 0.8f));
                        break;
                    case "trail_chalk":
                        // dry runs from 0 at age 0 to 1 at age 0.5. It drives both the colour
                        // blend and the glow.
                        float dry = (float)DralaLin.Core.Measures.Smoothstep(0.0, 0.5, age);
                        M.Color line = M.Color.Lerp(new M.Color(255, 214, 120), Identity(new M.Color(230, 228, 216)), dry);
                        // Even seeds draw a 2.8Z dash along the heading. Odd seeds draw a dot.
                        if (seed % 2 == 0) this.Renderer.canvas.Line(mp - dir * 1.4f * Z, mp + dir * 1.4f * Z, WithOpacity(line, a), Math.Max(1, 1.1f * Z));
                        else this.Renderer.canvas.Ellipse(mp, 0.9f * Z, 0.9f * Z, WithOpacity(line, a));
                        // The warm glow fades as dry grows and is skipped once dry reaches 1.
                        if (dry < 1) this.Renderer.canvas.Glow(mp, 3 * Z, WithOpacity(new M.Color(255, 200, 110), a * 0.6f * (1 - dry)));
                        break;
                    case "trail_omen":
                        // Under TrailV2, every mark gets a soft smudge first.
                        if (this.Renderer.TrailV2) this.Renderer.canvas.SoftEllipse(mp, (2.6f * Z), 1.2f * Z, WithOpacity(new M.Color(Motes, 132, 176), a * 0.5f));
                        // Under TrailV2, odd seeds stop after the smudge. Even seeds always reach
                        // the X branch, because the dot test below requires TrailV2 to be off.
                        if (this.Renderer.TrailV2 && seed % 2 == 1) break;
                        // On the legacy path, a dark dot replaces the X when Omens is 0 or the
                        // seed is odd.
                        if (!this.Renderer.TrailV2 && (Omens == 0 || seed % 2 == 1)) this.Renderer.canvas.Ellipse(mp, 0.8f * Z, 0.8f * Z, WithOpacity(new M.Color(40, 30, 50), a * 1.4f));
                        else
                        {
                            // Omens picks both the X's hue and how strongly its alpha is boosted,
                            // capped at 1.
                            M.Color wax = WithOpacity(Identity(Omens == 0 ? new M.Color(196, 176, 226) : new M.Color(255, 90, 74)), Math.Min(1, a * (Omens == 0 ? 1.1f : 1.5f)));
                            float r = 2f * Z;
                            this.Renderer.canvas.Line(mp + new V2(0, -r), mp + new V2(0, r), wax, Math.Max(1, 0.7f * Z));
                            // For seed 3, rot is 1. Because rot is odd, the first tick starts at
                            // -0.2r, and because rot < 4 it points right. Because rot % 3 ≠ 0, the
                            // second tick ends at +0.8r.
                            int rot = seed * 5 % 7;                        // hand-drawn X: two ticks at an odd angle
                            this.Renderer.canvas.Line(mp + new V2(0, -r * (rot % 2 == 0 ? 1 : 0.2f)), mp + new V2(r * (rot < 4 ? 1 : -1), -r * 0.2f), wax, Math.Max(1, 0.7f * Z));
                            this.Renderer.canvas.Line(mp + new V2(0, r * 0.3f), mp + new V2(-r * (rot % 3 == 0 ? 1 : -1) * 0.8f, r), wax, Math.Max(1, 0.7f * Z));
                        }

                        break;
                    case "trail_storm":
                        // reach is how many marks, counted back from the end, carry bolts. It is 3
                        // at max 0 and Count at max 1. With Count 11 and max 0.5, reach is 3 + 4 =
                        // 7, so indices 4 through 10 draw.
                        int reach = 3 + (int)(max * Math.Max(0, Marks.Count - 3));
                        if (Marks.Count - 1 - i >= reach) break;
                        // Truncating Time to an integer holds each bolt shape steady until the
                        // step ticks over. The step rate is 10 per unit of Time under TrailV2 and
                        // 20 otherwise.
                        int rj = (int)(this.Renderer.Time * (this.Renderer.TrailV2 ? 10 : 20));                   // V2: slower jitter
                        // The hash of seed and step moves the bolt's kink sideways off the
                        // midpoint. It scales by 6 × Z × Sway, so a Sway of 0 draws a straight
                        // segment.
                        float rj0 = (float)(CosHash(seed, rj) - 0.5) * 6 * Z * this.Renderer.Sway;
                        V2 rj1 = (mp + next) / 2 + perp * rj0;
                        M.Color jolt = WithOpacity(Identity(new M.Color(190, 220, 255)), a);
                        float jw = Math.Max(1, 0.9f * Z);
                        this.Renderer.canvas.Line(mp, rj1, jolt, jw);
                        this.Renderer.canvas.Line(rj1, next, jolt, jw);
                        // When (seed + rj) % 5 is 0, a short fork leaves the kink on the side it
                        // already bends toward.
                        if ((seed + rj) % 5 == 0) this.Renderer.canvas.Line(rj1, rj1 + perp * (rj0 > 0 ? 4 : -4) * Z + dir * 2 * Z, WithOpacity(jolt, a * 0.7f), Math.Max(1, 0.6f * Z));
                        break;
                    case "look_tinysteps":
                        V2 pawP = mp + perp * ((seed % 2 == 0 ? 1 : -1) * 1.8f * Z);
                        M.Color shade = Identity(new M.Color(196, 180, Motes));
                        this.Renderer.canvas.Ellipse(pawP, 1.5f * Z, 1f * Z, WithOpacity(new M.Color(214, 198, 168), Math.Min(1, a * 1.1f)));
                        this.Renderer.canvas.Ellipse(pawP + new V2(0, 0.4f * Z), 1f * Z, 0.6f * Z, WithOpacity(new M.Color(90, 74, 60), Math.Min(1, a * 1.2f)));
                        // A dust puff shows for ages below 0.3. It grows while fading to zero at
                        // 0.3.
                        if (age < 0.3f) this.Renderer.canvas.SoftEllipse(pawP, (2f + 7f * age) * Z, (1.2f + 3.5f * age) * Z, WithOpacity(shade, a * 0.8f * (1 - age / 0.3f)));
                        break;
                    case "look_foam":
                        // Odd seeds draw nothing, so foam appears on alternate seeds only.
                        if (seed % 2 == 1) break;
                        M.Color keyline = Identity(new M.Color(200, 250, 240));
                        float arc = (2.2f + 1.2f * max) * Z * (1 + 0.5f * age);
                        V2 ring0 = mp + dir * arc * 0.4f;
                        // The arc is centred on the heading angle and spans BackingOff on either
                        // side of it.
                        this.Renderer.canvas.Arc(ring0, arc, System.Math.Atan2(dir.Y, dir.X) - BackingOff, System.Math.Atan2(dir.Y, dir.X) + BackingOff, WithOpacity(keyline, a), Math.Max(1, 0.9f * Z));
                        this.Renderer.canvas.SoftEllipse(mp, arc * 1.2f, arc * 0.6f, WithOpacity(new M.Color(90, 200, 190), a * 0.35f));
                        for (int foam = 0; foam < 2; foam++)
                        {
                            // Each bubble's phase cycles twice over the mark's life, and the two
                            // bubbles sit half a cycle apart. At age 0.3 the phases are 0.6 and
                            // 0.1. A bubble is hidden while its phase is above 0.8.
                            float np = (age * 2f + foam * 0.5f) % 1f;
                            if (np > 0.8f) continue;
                            V2 pop = mp + perp * ((foam * 2 - 1) * 2.2f * Z) - new V2(0, np * 3f * Z * this.Renderer.Sway);
                            this.Renderer.canvas.Circle(pop, (0.5f + 0.7f * np) * Z, WithOpacity(keyline, a * (1 - np)), Math.Max(1, 0.5f * Z));
                        }

                        break;
                    case "look_constellation":
                        // Only seeds divisible by 3 become stars.
                        if (seed % 3 != 0) break;
                        float glint = (float)(JonesSprays + FloatBreath * Math.Sin(this.Renderer.Time * 5 + seed * 1.7));
                        M.Color bright = Identity(new M.Color(255, 244, 196));
                        this.Renderer.Star(mp, (1.4f + 1.2f * (1 - age)) * Z * glint, WithOpacity(bright, a));
                        this.Renderer.canvas.Glow(mp, 3 * Z, WithOpacity(new M.Color(140, Motes, 255), a * 0.5f));
                        // The star links to the first later mark that is also a star, then stops.
                        // Each star draws at most one link, and the last star draws none.
                        for (int ny = i + 1; ny < Marks.Count; ny++)
                            if (Marks[ny].Seed % 3 == 0) { this.Renderer.canvas.Line(mp, Marks[ny].P, WithOpacity(new M.Color(Motes, 160, 255), a * 0.45f), Math.Max(1, 0.5f * Z)); break; }
                        break;
                    case "look_embers":
                        // The colour reaches its darkest end at age 0.625, where age × 1.6 hits 1.
                        M.Color burn = M.Color.Lerp(new M.Color(255, 190, 90), new M.Color(Motes, 40, 20), Math.Min(1, age * 1.6f));
                        this.Renderer.canvas.Ellipse(mp + perp * ((seed % 2 == 0 ? 1 : -1) * 1.6f * Z), 1.4f * Z, 0.9f * Z, WithOpacity(burn, a));
                        this.Renderer.canvas.Glow(mp, 2.6f * Z, WithOpacity(new M.Color(255, 110, 40), a * 0.5f * (1 - age)));
                        // Even seeds throw a spark during the first half of life. fly rescales
                        // that half to 0..1 for height and fade.
                        if (age < 0.5f && seed % 2 == 0)
                        {
                            float fly = age / 0.5f;
                            this.Renderer.Spark(mp - new V2((float)System.Math.Sin(seed + this.Renderer.Time * 3) * 1.5f * Z, fly * 10f * Z * this.Renderer.Sway), Math.Max(1, 0.9f * Z), WithOpacity(new M.Color(255, 200, 110), a * (1 - fly)));
                        }

                        break;
                    case "look_ash":
                        this.Renderer.canvas.SoftEllipse(mp, 2.4f * Z, 1.2f * Z, WithOpacity(Identity(new M.Color(170, 164, 156)), a * 0.55f));
                        for (int kt = 0; kt < 2; kt++)
                        {
                            // Each flake swings across the path on a sine of seed, index and age.
                            // Its y grows by 5Z over the mark's life, and the second flake sits
                            // 1.5Z right and 1Z lower.
                            V2 flake = mp + perp * ((float)System.Math.Sin(seed * BurstEnds + kt * 2 + age * 4f) * 3.5f * Z * this.Renderer.Sway) + new V2(kt * 1.5f * Z, (-4f + age * 5f + kt) * Z);
                            // Rect takes an integer rectangle, so positions truncate. Width and
                            // height never drop below 1.
                            this.Renderer.canvas.Rect(new M.Rectangle((int)flake.X, (int)flake.Y, (int)Math.Max(1, 1.8f * Z), (int)Math.Max(1, 1.1f * Z)), WithOpacity(Identity(kt == 0 ? new M.Color(226, 220, 210) : new M.Color(Motes, 144, 138)), a));
                        }

                        break;
                    case "look_goldleaf":
                        // The sign of free decides which face of the leaf shows, and its magnitude
                        // sets the leaf's width.
                        float free = (float)System.Math.Cos(this.Renderer.Time * 6 * this.Renderer.Sway + seed);
                        V2 leaf = mp + perp * ((float)System.Math.Sin(seed + age * 3) * 3 * Z) - new V2(0, (1 - age) * 2.5f * Z);
                        M.Color gold = Identity(new M.Color(250, 214, 100));
                        // The width factor is floored at 0.35, so the leaf never collapses to a
                        // line when edge-on.
                        float wide = Math.Max(0.35f, Math.Abs(free)) * 2.1f * Z, tall = 1.6f * Z;
                        this.Renderer.canvas.SoftEllipse(leaf, 3f * Z, tall, WithOpacity(new M.Color(255, 200, 80), a * 0.35f));
                        this.Renderer.canvas.FillPolygon(new V2[] { new V2(leaf.X - wide, leaf.Y), new V2(leaf.X, leaf.Y - tall), new V2(leaf.X + wide, leaf.Y), new V2(leaf.X, leaf.Y + tall) }, WithOpacity(free > 0 ? gold : new M.Color(196, Motes, 44), Math.Min(1, a * 1.5f)));
                        // A spark flashes only when the leaf is nearly face-on, with |free| above
                        // 0.97.
                        if (Math.Abs(free) > 0.97f) this.Renderer.Spark(leaf, Math.Max(1, 1f * Z), WithOpacity(new M.Color(255, 248, 220), a));
                        break;
                    case "look_petals":
                        // blow is scaled to 2.3Z and wide2 is its perpendicular at 0.6 of that
                        // length. The four points form a diamond that turns with seed and age.
                        V2 blow = Around(V2.Zero, seed * 0.9 + age * 3f * this.Renderer.Sway, 1, 1) * 2.3f * Z;
                        V2 wide2 = new V2(-blow.Y, blow.X) * 0.6f;
                        // seed % 4 - 1.5 spreads non-negative seeds over four lanes, from -1.5 to
                        // +1.5 steps of 1.4Z.
                        V2 petal = mp + perp * ((seed % 4 - 1.5f) * 1.4f * Z);
                        M.Color pink = Identity(seed % 4 == 0 ? new M.Color(255, 170, 180) : new M.Color(232, 96, 120));
                        this.Renderer.canvas.FillPolygon(new V2[] { petal - blow, petal + wide2, petal + blow, petal - wide2 }, WithOpacity(pink, Math.Min(1, a * 1.4f)));
                        break;
                    case "look_brine":
                        V2 wakeP = mp + perp * ((seed % 2 == 0 ? 1 : -1) * 1.6f * Z);
                        this.Renderer.canvas.Ellipse(wakeP, 1.4f * Z, 0.9f * Z, WithOpacity(new M.Color(30, 80, 76), Math.Min(1, a * 1.3f)));
                        for (int br = 0; br < 2; br++)
                        {
                            // Each bubble loops three times over the mark's life. The br term and
                            // a seed-based offset of 0.13 per seed stagger the bubbles.
                            float bp = (float)((age * 3f + br * 0.5 + seed * 0.13) % 1);
                            V2 bub = wakeP + new V2((br * 2 - 1) * 1.2f * Z, -bp * 2.5f * Z * this.Renderer.Sway);
                            this.Renderer.canvas.Ellipse(bub, 0.45f * Z, 0.45f * Z, WithOpacity(Identity(new M.Color(190, 250, 230)), a * (1 - bp)));
                        }

                        // Every fifth seed adds a small rectangle 2Z to the right of the wake.
                        if (seed % 5 == 0) this.Renderer.canvas.Rect(new M.Rectangle((int)(wakeP.X + 2 * Z), (int)wakeP.Y, (int)Math.Max(1, 1.2f * Z), (int)Math.Max(1, Z)), WithOpacity(new M.Color(232, 112, 90), a));
                        break;
                }
            }
        }
    }
}
