/*
 * Draws the frost aura and the short-lived burst effects for the arena renderer. Each nested class
 * holds the numbers for one effect, and its Draw method paints onto the renderer's canvas in a
 * fixed order of layers. Most burst classes share one BurstScope, which carries the position, the
 * direction, the size and a progress value u that drives growth and fading. Opacity is built as a
 * product of scope factors, and most glows are also multiplied by FlashCap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// A hexagonal frost mark around a Pad's feet: it grows with aura.h, and while snap is above
    /// zero it also throws shards outward.
    /// </summary>
    private sealed class FrostAura
    {
        public float outer;
        public Color ice;
        public float snap;
        public float inner;
        public Color white;
        public Pad aura;

        /// <summary>
        /// Layers go from back to front: soft ground ellipse, inner hexagon, outer hexagon once
        /// grown, spokes, tip snowflakes, then snap shards.
        /// </summary>
        internal void Draw()
        {
            // The ellipse is flattened to 0.46 of its width so it reads as lying on the floor, and
            // it brightens as both h and snap rise.
            aura.view.canvas.SoftEllipse(aura.feet, outer * 1.1f, outer * 0.46f, Canvas.WithOpacity(ice, 0.08f + 0.1f * aura.h + CrispSquashMost * snap * aura.view.FlashCap));
            var outerRing = new Vector2[6];
            var innerRing = new Vector2[6];
            for (var i = 0; i < 6; i++)
            {
                outerRing[i] = aura.Corner(outer, i);
                innerRing[i] = aura.Corner(inner, i);
            }
            var edge = Color.Lerp(ice, white, snap);
            var spoke = Canvas.WithOpacity(ice, CrispSquashMost + CrispSquashMost * aura.h);
            // Past h = 0.3 the outer ring appears, with opacity (h - 0.3) * 1.2 clamped to 1. For
            // example, h = 0.8 gives 0.6, and full strength comes near h = 1.13.
            var grown = aura.h > 0.3f;
            // Spokes and snowflakes attach to the outer corners only once grown, so they never
            // point at a ring that is not drawn.
            var tips = grown ? outerRing : innerRing;
            aura.view.canvas.Polygon(innerRing, Canvas.WithOpacity(edge, 0.5f + 0.3f * aura.h), Math.Max(1f, aura.z));
            if (grown)
            {
                aura.view.canvas.Polygon(outerRing, Canvas.WithOpacity(edge, Math.Min(1f, (aura.h - 0.3f) * 1.2f)), Math.Max(1f, 0.9f * aura.z));
            }
            foreach (var tip in tips)
            {
                aura.view.canvas.Line(aura.feet, tip, spoke, Math.Max(1f, 0.6f * aura.z));
            }
            for (var i = 0; i < 6; i++)
            {
                // Clamping the sine at zero leaves each tip dark for part of its cycle, and the i
                // * BurstEnds phase keeps the six tips from pulsing together.
                var twinkle = Math.Max(0f, (float)Math.Sin(aura.clock * 3d + i * BurstEnds));
                // Snowflakes are drawn at 60% opacity unless aura.max is set.
                aura.view.Snowflake(tips[i], (1f + 0.8f * twinkle) * aura.z, 2, aura.clock * 0.5 + i, Canvas.WithOpacity(white, (0.3f + 0.5f * twinkle) * (aura.max ? 1f : 0.6f)));
            }
            if (snap > 0f)
            {
                // Angles stay at twelfths of a turn whatever Pieces returns, so a smaller count
                // leaves part of the circle empty rather than spreading pieces out.
                for (var n = 0; n < aura.view.Pieces(12); n++)
                {
                    var angle = 2 * Math.PI * n / 12d;
                    // As snap falls toward zero, rise nears 1 and the shards move out and up while
                    // they fade. For example, snap = 0.5 puts them 7z past outer, lifted 5z, at
                    // half opacity.
                    var rise = 1f - snap;
                    // The vertical part is squashed to 0.42, which roughly matches the ground
                    // ellipse.
                    var dir = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle) * 0.42f);
                    var at = aura.feet + dir * (outer + 14f * rise * aura.z) - new Vector2(0f, rise * 10f * aura.z);
                    aura.view.canvas.Line(at, at + dir * 3f * aura.z, Canvas.WithOpacity(white, snap), Math.Max(1f, aura.z));
                }
            }
        }
    }

    /// <summary>
    /// Shared burst state read by the effect classes below; a and k multiply every opacity they
    /// set, and z scales line widths and offsets.
    /// </summary>
    private sealed class BurstScope
    {
        public ArenaRenderer renderer;
        public Vector2 p;
        public float a;
        public float k;
        public float z;
        public Vector2 dir;
        public float size;
        public float u;
        public bool peak;
        public int chain;

        /// <summary>
        /// Five rays fan from -0.64 to +0.64 rad around dir. Each starts at 0.15 size and reaches
        /// full size once u hits 0.5. Each chain step moves the hue by 0.1.
        /// </summary>
        internal void DrawPrism()
        {
            for (var i = 0; i < 5; i++)
            {
                var ray = Rotate(dir, (i - 2) * 0.32f);
                renderer.canvas.Line(p + ray * size * 0.15f, p + ray * size * (0.3f + 0.7f * (float)Measures.Smoothstep(0d, 0.5, u)), Canvas.WithOpacity(Hue(i / 5d + chain * 0.1), a * k), Math.Max(1f, 1.3f * z));
            }
            if (peak)
            {
                renderer.canvas.Circle(p, size * 0.8f * u, Canvas.WithOpacity(Hue(u), a * k * renderer.FlashCap), Math.Max(1f, z));
            }
        }
    }

    private sealed class StarBurst
    {
        public float s;
        public Color gold;
        public Color pale;
        public BurstScope scope;

        /// <summary>
        /// A gold glow sits behind a pale cross of half-length s. Three sparks, at -1.1, 0 and +1.1
        /// rad from dir, travel out to 0.9 * size * u. A ring is added only on peak.
        /// </summary>
        internal void Draw()
        {
            scope.renderer.canvas.Glow(scope.p, s * 1.2f, Canvas.WithOpacity(gold, 0.35f * scope.a * scope.k * scope.renderer.FlashCap));
            var width = Math.Max(1f, 1.1f * scope.z);
            scope.renderer.canvas.Line(scope.p - new Vector2(s, 0f), scope.p + new Vector2(s, 0f), Canvas.WithOpacity(pale, scope.a * scope.k), width);
            scope.renderer.canvas.Line(scope.p - new Vector2(0f, s), scope.p + new Vector2(0f, s), Canvas.WithOpacity(pale, scope.a * scope.k), width);
            for (var i = 0; i < 3; i++)
            {
                scope.renderer.Spark(scope.p + Rotate(scope.dir, (i - 1) * 1.1f) * scope.size * 0.9f * scope.u, Math.Max(1f, 1.1f * scope.z), Canvas.WithOpacity(gold, scope.a * scope.k));
            }
            if (scope.peak)
            {
                scope.renderer.canvas.Circle(scope.p, scope.size * scope.u, Canvas.WithOpacity(gold, scope.a * scope.k * scope.renderer.FlashCap), Math.Max(1f, 1.2f * scope.z));
            }
        }
    }

    private sealed class VoidBurst
    {
        public float pinch;
        public Color deep;
        public float burst;
        public Color lit;
        public BurstScope scope;

        /// <summary>
        /// Two phases split at u = 0.35. Before it, a dark core is drawn, with sparks held at 0.6 *
        /// size * pinch. After it, sparks fly to 0.7 * size * burst and fade as 1 - burst.
        /// </summary>
        internal void Draw()
        {
            if (scope.u < 0.35f)
            {
                scope.renderer.canvas.Glow(scope.p, scope.size * 0.5f * pinch, Canvas.WithOpacity(deep, 0.5f * scope.a));
                scope.renderer.canvas.Ellipse(scope.p, scope.size * 0.12f * pinch, scope.size * 0.12f * pinch, Canvas.WithOpacity(new Color(20, 8, 40), scope.a));
            }
            for (var i = 0; i < 5; i++)
            {
                // The five directions sit a fifth of a turn apart, and the whole set is turned by
                // chain radians.
                var dir = Around(Vector2.Zero, 2 * Math.PI * i / 5d + scope.chain, 1f, 1f);
                scope.renderer.Spark(scope.u < 0.35f ? scope.p + dir * scope.size * 0.6f * pinch : scope.p + dir * scope.size * 0.7f * burst, Math.Max(1f, 1.2f * scope.z), Canvas.WithOpacity(lit, scope.a * (scope.u < 0.35f ? 0.8f : 1f - burst)));
            }
        }
    }

    private sealed class TealFlash
    {
        public Color teal;
        public BurstScope scope;

        internal void Draw()
        {
            // Opacity falls linearly with u and reaches zero at u = 0.3. For example, u = 0.15
            // gives 0.2 * a * FlashCap.
            scope.renderer.canvas.Glow(scope.p, scope.size * 0.4f, Canvas.WithOpacity(teal, 0.4f * scope.a * (1f - scope.u / 0.3f) * scope.renderer.FlashCap));
        }
    }

    private sealed class FrostFlash
    {
        public float s;
        public BurstScope scope;

        internal void Draw()
        {
            scope.renderer.canvas.Glow(scope.p, s * 1.5f, Canvas.WithOpacity(new Color(170, 215, 255), 0.3f * scope.a * scope.renderer.FlashCap));
        }
    }

    private sealed class ChordBurst
    {
        public Color ink;
        public Color cyan;
        public Color magenta;
        public BurstScope scope;

        /// <summary>
        /// An expanding flattened ring with five vertical bars over it, shaded from cyan to
        /// magenta.
        /// </summary>
        internal void Draw()
        {
            // The ring starts at 0.3 size and adds up to 0.9 size as u climbs to JonesSprays.
            var radius = scope.size * (0.3f + 0.9f * (float)Measures.Smoothstep(0d, JonesSprays, scope.u));
            scope.renderer.EllipseRing(scope.p, radius, radius * 0.6f, Canvas.WithOpacity(ink, scope.a * scope.k), Math.Max(1f, 1.6f * scope.z * scope.k + 0.5f));
            for (var i = 0; i < 5; i++)
            {
                // Bars are spaced 2.4z apart and centred on p, from -4.8z to +4.8z. They grow
                // upward from 2z below p.
                var x = (i - 2) * 2.4f * scope.z;
                // The sine of i * GoldWhole + chain gives each bar its own height, and a different
                // chain gives a different pattern.
                var height = (float)(Math.Abs(Math.Sin(i * GoldWhole + scope.chain)) * WardenSinks + BeardDamping) * scope.k * scope.size * 0.6f;
                scope.renderer.canvas.Line(scope.p + new Vector2(x, 2f * scope.z), scope.p + new Vector2(x, 2f * scope.z - height), Canvas.WithOpacity(Color.Lerp(cyan, magenta, i / 4f), scope.a * scope.k), Math.Max(1f, 1.6f * scope.z));
            }
        }
    }

    private sealed class GoldFlash
    {
        public Color gold;
        public BurstScope scope;

        internal void Draw()
        {
            // Opacity falls like the teal flash but reaches zero at u = 0.35 instead of 0.3.
            scope.renderer.canvas.Glow(scope.p, scope.size * 0.45f, Canvas.WithOpacity(gold, 0.45f * scope.a * (1f - scope.u / 0.35f) * scope.renderer.FlashCap));
        }
    }

    private sealed class LampFlare
    {
        public Color white;
        public Color lamp;
        public BurstScope scope;

        internal void Draw()
        {
            // Reach rises and falls as a half sine over u in [0, 0.625]. It peaks at 0.5 * size
            // when u = 0.3125 and stays zero after that.
            var reach = scope.size * 0.5f * (float)Math.Sin(Math.Min(1f, scope.u * 1.6f) * Math.PI);
            var width = Math.Max(1f, scope.z);
            // The horizontal arm is 1.6 times the vertical one, which stretches the flare
            // sideways.
            scope.renderer.canvas.Line(scope.p - new Vector2(reach * 1.6f, 0f), scope.p + new Vector2(reach * 1.6f, 0f), Canvas.WithOpacity(white, scope.a * scope.k), width);
            scope.renderer.canvas.Line(scope.p - new Vector2(0f, reach), scope.p + new Vector2(0f, reach), Canvas.WithOpacity(white, scope.a * scope.k), width);
            scope.renderer.canvas.Glow(scope.p, reach * 1.4f, Canvas.WithOpacity(lamp, 0.45f * scope.a * scope.k * scope.renderer.FlashCap));
            // A thin wedge of size length points along dir, spanning 0.18 rad to either side.
            scope.renderer.canvas.FillPolygon([
                scope.p,
                scope.p + Rotate(scope.dir, 0.18f) * scope.size,
                scope.p + Rotate(scope.dir, -0.18f) * scope.size
            ], Canvas.WithOpacity(lamp, CrispSquashMost * scope.a * scope.k));
        }
    }

    private sealed class OrbitArc
    {
        public Vector2 centre;
        public float rx;
        public float ry;
        public double an;
        public Color cyan;
        public BurstScope scope;

        internal void Draw()
        {
            for (var i = 0; i < 2; i++)
            {
                // The second arc is wider by CrispSquashMost on each side, 5% larger in radius and
                // half as opaque. Both widen as u grows.
                float spread = 0.35f + 0.5f * scope.u + i * CrispSquashMost;
                scope.renderer.EllipseArc(centre, rx * (1f + 0.05f * i), ry * (1f + 0.05f * i), an - spread, an + spread, Canvas.WithOpacity(Color.Lerp(cyan, Color.White, 0.4f), scope.a * scope.k * (i == 0 ? 1f : 0.5f)), Math.Max(1f, 1.4f * scope.z));
            }
            // The head sits on the ellipse at angle an, which is the middle of both arcs.
            var head = centre + new Vector2((float)Math.Cos(an) * rx, (float)Math.Sin(an) * ry);
            // The head hexagon grows from 2z to 5z as u goes from 0 to 1.
            scope.renderer.Hexagon(head, (2f + 3f * scope.u) * scope.z, Canvas.WithOpacity(Color.White, scope.a * scope.k), Math.Max(1f, 0.8f * scope.z));
            scope.renderer.canvas.Glow(head, 6f * scope.z, Canvas.WithOpacity(cyan, 0.4f * scope.a * scope.k * scope.renderer.FlashCap));
        }
    }

    private sealed partial class SignatureMarks
    {
        public string Set;
        public Color Accent;
        public int Every;
        public string Id;
        public ArenaRenderer Renderer;
        public List<(Vector2 P, float Age, float Max, int Seed)> Marks;
        public Vector2 Feet;
        public float Alpha;
        public float Z;
        public bool Flourish;
        public int Omens;

        /// <summary>
        /// With Set empty, ink is returned unchanged; otherwise it is blended halfway toward
        /// Accent.
        /// </summary>
        internal Color Identity(Color ink) => Set == "" ? ink : Color.Lerp(ink, Accent, 0.5f);
    }
}
