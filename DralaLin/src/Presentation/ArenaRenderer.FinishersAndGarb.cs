/*
 * Draws the arena renderer's short-lived effects onto the shared canvas. These are finisher bursts
 * chosen by a string id, small per-set emblems, garb effects round a character's feet, and the
 * choice of animation frame for familiars. Finishers and emblems are driven by a normalised
 * progress u, which runs from 0 to 1. Mist, drips, sparkles and familiars fold a running clock
 * into repeating cycles with a modulo. Glowing layers are wrapped in Additive calls, and pinned
 * sparkles map sprite mark pixels through bodyMap. The nebula's ordered mark paths are cached in
 * sparklePaths so they are sorted only once per mark set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using DralaLin.Core;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Draws one frame of a finisher at progress u, at centre with ring radius r and zoom z. When
    /// FinisherV2 is set, FinisherOpening runs first and FinisherExtras runs last. Between those
    /// hooks come a shared accent ring and the id-specific layers. An unknown id draws only the
    /// shared ring and the hooks.
    /// </summary>
    void DrawFinisher(string id, Vector2 centre, float r, float z, float u, Color accent)
    {
        // Progress outside 0 to 1 draws nothing, so callers can pass an unclamped age.
        if (u < 0f || u > 1f) return;
        // k fades linearly from 1 at the start to 0 at the end and is reused as the opacity of
        // several finishers.
        float k = 1f - u;
        if (FinisherV2) FinisherOpening(id, centre, r, z, u);
        // Shared opening ring: it grows 40% wider over the finisher while its opacity falls to
        // zero when u reaches CrispSquashMost, so it is gone well before most bursts end.
        if (u < CrispSquashMost)
        {
            canvas.Circle(centre, r * (1f + 0.4f * u), Canvas.WithOpacity(accent, 0.8f * (1f - u / CrispSquashMost)), Math.Max(1f, 3f * z));
            Additive(() => canvas.Glow(centre, r * (1f + 0.4f * u), Canvas.WithOpacity(accent, 0.3f * (1f - u / CrispSquashMost))));
        }
        switch (id)
        {
            case "finisher_broadside": // eight shots fire in sequence round the ring
                for (int i = 0; i < 8; i++)
                {
                    // Shot angles start at minus half pi and step an eighth of a turn per shot.
                    Vector2 to = ScreenWay(2 * Math.PI * i / 8 - Math.PI / 2);
                    // Each shot starts 0.05 after the previous one and lasts 0.15. For example,
                    // shot 3 at u = 0.2 gives a = (0.2 - 0.15) / 0.15 = 0.33. Shot 7 runs from
                    // 0.35 to 0.5.
                    float a = (u - i * 0.05f) / 0.15f;
                    if (a < 0f || a >= 1f) continue;
                    Vector2 at = centre + to * r;
                    Additive(() =>
                    {
                        canvas.Ellipse(at, (2.5f + 2f * (1f - a)) * z, (2.5f + 2f * (1f - a)) * z, Canvas.WithOpacity(new Color(255, 226, 150), (1f - a) * FlashCap));
                    });
                    // The flash is drawn both inside Additive and plainly, so it shows as a solid
                    // dot with a glow over it.
                    canvas.Ellipse(at, (2.5f + 2f * (1f - a)) * z, (2.5f + 2f * (1f - a)) * z, Canvas.WithOpacity(new Color(255, 226, 150), (1f - a) * FlashCap));
                    canvas.Line(at, centre + to * (r + 16f * z * (1f - a)), Canvas.WithOpacity(new Color(255, 230, 160), (1f - a) * FlashCap), Math.Max(1f, 2.2f * z));
                }
                if (u > 0.35f) // the volley burst
                {
                    // bu remaps the rest of the finisher after the last shot starts, 0.35 to 1,
                    // onto 0 to 1. The smoke puffs swell and drift outward while fading.
                    float bu = (u - 0.35f) / 0.65f;
                    int count = Pieces(8);
                    for (int i = 0; i < count; i++)
                    {
                        // An extra 0.2 radian offset places the puffs between the shot positions
                        // rather than on them.
                        Vector2 to = ScreenWay(2 * Math.PI * i / count - Math.PI / 2 + 0.2);
                        canvas.SoftEllipse(centre + to * r * (1f + 0.3f * bu), (9f + 10f * bu) * z, (6f + 6f * bu) * z, Canvas.WithOpacity(new Color(165, 165, 170), 0.7f * (1f - bu)));
                        Spark(centre + to * (r + bu * 14f * z), Math.Max(1f, 1.1f * z), Canvas.WithOpacity(new Color(220, 60, 50), 1f - bu));
                    }
                }
                break;
            case "finisher_faultline": // the divider cracks; runes fire down it
                {
                    // t grows the cracks fully by u = 0.3. glow holds at 1 until 0.6 and then
                    // falls linearly to 0 at u = 1.
                    float t = Math.Min(1f, u / 0.3f), glow = u < 0.6f ? 1f : (1f - u) / 0.4f;
                    int count = Pieces(6);
                    for (int i = 0; i < count; i++)
                    {
                        double ang = 2 * Math.PI * i / count + 0.4;
                        Vector2 dir = ScreenWay(ang), prev = centre + dir * r * 0.6f;
                        // Each crack has up to four segments, each r/4 long, starting at 0.6r.
                        // Segment s appears once t reaches s/4; for example, u = 0.15 gives t =
                        // 0.5 and shows segments 1 and 2. The 0.01 slack lets the last segment
                        // appear when t lands just short of 1.
                        for (int s = 1; s <= 4 && s / 4f <= t + 0.01f; s++)
                        {
                            // wob bends each joint by (CosHash - 0.5) * 0.5 radians. It is keyed
                            // on crack and segment, so the shape is the same every frame.
                            double wob = (CosHash(i, s) - 0.5) * 0.5;
                            Vector2 next = centre + ScreenWay(ang + wob) * (r * 0.6f + r * s / 4f);
                            // A wide dark line is drawn under a thin teal one to give each crack
                            // an outline.
                            canvas.Line(prev, next, Canvas.WithOpacity(new Color(40, 36, 40), glow), Math.Max(1f, 3.5f * z));
                            canvas.Line(prev, next, Canvas.WithOpacity(new Color(90, 240, 215), glow), Math.Max(1f, 1.6f * z));
                            prev = next;
                        }
                    }
                    if (u < 0.6f) Additive(() => canvas.Ellipse(centre, r * 0.8f, r * 0.8f, Canvas.WithOpacity(new Color(120, 230, 210), 0.25f * glow)));
                    break;
                }
            case "finisher_supernova": // ramp, white flash, red and gold rings
                {
                    // e = u(2 - u) eases out: the rings expand fast and then slow, with e = 0.75
                    // already at u = 0.5.
                    float e = u * (2f - u);
                    // The white core reaches full size by u = 0.15. The same core and rings are
                    // drawn once additively and once plainly, for a solid shape with bloom.
                    Additive(() => { canvas.Ellipse(centre, (1f + 2.5f * Math.Min(1f, u / 0.15f)) * z, (1f + 2.5f * Math.Min(1f, u / 0.15f)) * z, Canvas.WithOpacity(new Color(255, 248, 236), k)); canvas.Circle(centre, r * (0.5f + 1.3f * e), Canvas.WithOpacity(new Color(255, 90, 80), k), Math.Max(1f, 3.5f * z)); canvas.Circle(centre, r * (0.45f + 1.1f * e), Canvas.WithOpacity(new Color(255, 170, 120), 0.6f * k), Math.Max(1f, 1.5f * z)); });
                    canvas.Ellipse(centre, (1f + 2.5f * Math.Min(1f, u / 0.15f)) * z, (1f + 2.5f * Math.Min(1f, u / 0.15f)) * z, Canvas.WithOpacity(new Color(255, 248, 236), k));
                    canvas.Circle(centre, r * (0.5f + 1.3f * e), Canvas.WithOpacity(new Color(255, 90, 80), k), Math.Max(1f, 3.5f * z));
                    canvas.Circle(centre, r * (0.45f + 1.1f * e), Canvas.WithOpacity(new Color(255, 170, 120), 0.6f * k), Math.Max(1f, 1.5f * z));
                    break;
                }
            case "finisher_decree": // the curse-mark gavel from the heavens
                {
                    // drop starts the mark at 1.8 times its size and settles it to 1.0 by u =
                    // 0.15, which reads as a slam down.
                    float drop = 1.8f - 0.8f * (float)Measures.Smoothstep(0d, 0.15, u);
                    // Opacity holds until halfway and then fades linearly to zero.
                    float a = u < 0.5f ? 1f : (1f - u) / 0.5f;
                    canvas.Ellipse(centre, r * 0.6f * drop, r * 0.6f * drop, Canvas.WithOpacity(new Color(120, 60, 110), 0.3f * a));
                    canvas.Circle(centre, r * 0.7f * drop, Canvas.WithOpacity(new Color(240, 200, 90), a), Math.Max(1f, 3f * z));
                    canvas.Ellipse(centre, 3f * z, 3f * z, Canvas.WithOpacity(new Color(190, 40, 50), a));
                    if (u > 0.12f)
                    {
                        float b = (u - 0.12f) / 0.88f;
                        int count = Pieces(10);
                        for (int i = 0; i < count; i++)
                        {
                            Vector2 f = ScreenWay(2 * Math.PI * i / count + 0.3);
                            // The fragments fly outward with b and also sink by b² * 30z, so they
                            // curve downward like falling debris.
                            Vector2 at = centre + f * (r * 0.5f + b * r * 1.2f) + new Vector2(0f, b * b * 30f * z);
                            // The width follows |cos| on a per-piece phase, so each fragment
                            // appears to flip edge-on as it falls.
                            float shrink = Math.Abs((float)Math.Cos(b * 12f + i)) * 2f * z + 0.4f * z;
                            canvas.Ellipse(at, shrink * 1.4f, 2.8f * z, Canvas.WithOpacity(new Color(180, 130, 40), 1f - b));
                            canvas.Ellipse(at, shrink * 1.2f, 2.4f * z, Canvas.WithOpacity(new Color(240, 200, 90), 1f - b));
                        }
                    }
                    break;
                }
            case "finisher_mast": // the wreckage tumbles clear
                {
                    int n = Pieces(12);
                    for (int i = 0; i < n; i++)
                    {
                        Vector2 dir = ScreenWay(2 * Math.PI * i / n + 0.1);
                        // rr gives each plank a fixed speed factor between 0.7 and 1.3 of the
                        // base, assuming CosHash stays within 0 to 1.
                        float rr = 0.7f + 0.6f * (float)CosHash(i, 3);
                        Vector2 p = centre + dir * (r + u * r * 1.4f * rr) + new Vector2(0f, u * u * 24f * z);
                        // Even and odd planks spin in opposite directions as u grows. Every third
                        // plank uses the lighter wood colour.
                        Vector2 axis = Rotate(dir, u * 8f * (i % 2 == 0 ? 1 : -1));
                        Vector2 half = axis * 7f * z;
                        canvas.Line(p - half * 0.5f, p + half * 0.5f, Canvas.WithOpacity(i % 3 == 0 ? new Color(190, 140, 90) : new Color(150, 100, 60), k), Math.Max(1f, 2.5f * z));
                    }
                    // A four-point cloth shape drifts up and to the right, with a sine bob and
                    // tilt layered on its path.
                    Vector2 f2 = centre + new Vector2(r * 0.3f + u * 14f * z, -r * 0.4f - u * 20f * z + (float)Math.Sin(u * 12f) * 3f * z);
                    float tilt = (float)Math.Sin(u * 16f) * 2f * z;
                    canvas.FillPolygon(new[] { f2, f2 + new Vector2(10f * z, tilt), f2 + new Vector2(8f * z, 8f * z + tilt), f2 + new Vector2(-2f * z, 6f * z) }, Canvas.WithOpacity(new Color(230, 220, 196), 0.9f * k));
                    break;
                }
            case "finisher_soulfire": // spirits rise from the holds
                {
                    int flames = Pieces(10);
                    // Soulfire uses the same flying-shard geometry as finisher_thousand, but with
                    // fewer pieces and all inside Additive. Each piece gets its hue from its index
                    // fraction.
                    Additive(() =>
                    {
                        for (int i = 0; i < flames; i++)
                        {
                            Vector2 dir = ScreenWay(2 * Math.PI * i / flames + CosHash(i, 1));
                            float rr = 0.6f + 0.8f * (float)CosHash(i, 2);
                            Vector2 p = centre + dir * (r * 0.8f + u * r * 1.8f * rr);
                            Vector2 axis = Rotate(dir, u * 10f * rr) * 3.4f * z;
                            Vector2 side = new Vector2(-axis.Y, axis.X) * 0.5f;
                            canvas.FillPolygon(new[] { p + axis, p + side, p - axis * 0.6f }, Canvas.WithOpacity(Hue(i / (double)flames), k));
                        }
                    });
                    break;
                }
            case "finisher_thousand": // the needle storm
                {
                    // These are non-additive needles. Each one's angle jitter and speed come from
                    // CosHash on its index, so the storm is the same on every replay.
                    int n = Pieces(40);
                    for (int i = 0; i < n; i++)
                    {
                        Vector2 dir = ScreenWay(2 * Math.PI * i / n + CosHash(i, 1));
                        float rr = 0.6f + 0.8f * (float)CosHash(i, 2);
                        Vector2 p = centre + dir * (r * 0.8f + u * r * 1.8f * rr);
                        Vector2 axis = Rotate(dir, u * 10f * rr) * 3.4f * z;
                        Vector2 side = new Vector2(-axis.Y, axis.X) * 0.5f;
                        canvas.FillPolygon(new[] { p + axis, p + side, p - axis * 0.6f }, Canvas.WithOpacity(Hue(i / (double)n), k));
                    }
                    break;
                }
            case "finisher_wire": // the suture: a ring binds, then it comes apart
                {
                    Color gold = new Color(236, 230, 214);
                    // s eases from 0 to 1 over the first 60% and drives the sweeping hand.
                    float s = (float)Measures.Smoothstep(0, 0.6, u);
                    if (u < 0.62f)
                    {
                        Color knot = Canvas.WithOpacity(gold, 0.85f), halo = Canvas.WithOpacity(gold, 0.8f);
                        canvas.Circle(centre, r, knot, Math.Max(1f, 2.5f * z));
                        for (int i = 0; i < 12; i++)
                        { Vector2 dir = ScreenWay(2 * Math.PI * i / 12); canvas.Line(centre + dir * r * 0.86f, centre + dir * r, halo, Math.Max(1f, 1f * z)); }
                        // The hand starts straight up (minus half pi) and stops at 98.5% of a full
                        // turn, short of closing the circle.
                        Vector2 head = ScreenWay(-Math.PI / 2 + 2 * Math.PI * 0.985 * s);
                        canvas.Line(centre, centre + head * r * 0.85f, Canvas.WithOpacity(new Color(255, 214, 120), 1f), Math.Max(1f, 2.6f * z));
                    }
                    else
                    {
                        // After 0.62 the ring breaks: age runs from 0 to 1 over the remaining
                        // 0.38.
                        float age = (u - 0.62f) / 0.38f;
                        for (int g = 0; g < 12; g++)
                        {
                            // There are 12 arcs at 30-degree starts, each spanning 24 degrees
                            // (2π/15), which leaves gaps. Each arc slides out along the direction
                            // of its 30-degree slot's midpoint, up to 0.6r, while fading.
                            double th = 2 * Math.PI * g / 12, mid = th + Math.PI / 12;
                            Vector2 dir = ScreenWay(mid);
                            canvas.Arc(centre + dir * age * r * 0.6f, r, th, th + 2 * Math.PI / 15, Canvas.WithOpacity(gold, 0.8f * (1f - age)), Math.Max(1f, 1.5f * z));
                        }
                    }
                    break;
                }
        }
        if (FinisherV2) FinisherExtras(id, centre, r, z, u);
    }

    void Emblem(string set, Vector2 at, float z, float u)
    {
        // Opacity fades with 1 - u and flickers by ±30% through the fast sine. It is capped by
        // FlashCap, so once u reaches 1 the result is at or below zero and nothing is drawn.
        float a = (float)((1 - u) * (0.7 + 0.3 * Math.Sin(u * 40))) * FlashCap;
        if (a <= 0f) return;
        // The emblem rises by up to 4z over its life, scaled by Sway.
        at -= new Vector2(0f, u * 4f * z * Sway);
        Color ink = Canvas.WithOpacity(SetAccent(set), a);
        float th = Math.Max(1f, z);
        switch (set)
        {
            case "corsair":
                canvas.Line(at + new Vector2(-3 * z, 4 * z), at + new Vector2(-3 * z, -4 * z), Canvas.WithOpacity(new Color(200, 170, 120), a), th);
                canvas.Rect(new Rectangle((int)(at.X - 2 * z), (int)(at.Y - 4 * z), (int)(6 * z), (int)(4 * z)), Canvas.WithOpacity(new Color(20, 16, 24), a));
                canvas.Ellipse(at + new Vector2(1 * z, -2 * z), 0.9f * z, 0.9f * z, Canvas.WithOpacity(new Color(236, 230, 214), a));
                break;
            case "stoneheart":
                canvas.FillPolygon(new[] { at + new Vector2(0, -4 * z), at + new Vector2(2 * z, 0), at + new Vector2(0, 3 * z), at + new Vector2(-2 * z, 0) }, ink);
                break;
            case "starsea":
                Star(at, 4 * z, ink);
                break;
            case "tides":
                canvas.Line(at + new Vector2(-3 * z, -3 * z), at + new Vector2(3 * z, 3 * z), Canvas.WithOpacity(new Color(160, 190, 230), a), th);
                canvas.Line(at + new Vector2(3 * z, -3 * z), at + new Vector2(-3 * z, 3 * z), Canvas.WithOpacity(new Color(240, 110, 90), a), th);
                break;
            case "soulfire":
                canvas.FillPolygon(new[] { at + new Vector2(-2 * z, 2 * z), at + new Vector2(0, -4 * z), at + new Vector2(2 * z, 2 * z) }, ink);
                break;
            case "lantern":
                float half = 1.5f * z;
                canvas.Rect(new Rectangle((int)(at.X - half), (int)(at.Y - 2 * z), (int)(2 * half), (int)(4 * z)), ink);
                canvas.Glow(at, 4 * z, Canvas.WithOpacity(new Color(255, 214, 120), 0.4f * a));
                break;
            case "omens":
                for (int i = 0; i < 7; i++)
                {
                    double t = 2 * Math.PI * i / 7;
                    canvas.Ellipse(at + new Vector2((float)Math.Cos(t), (float)Math.Sin(t) * 0.6f) * 4f * z, 0.8f * z, 0.8f * z, ink);
                }
                break;
            case "hallowed":
                canvas.Ellipse(at, 3 * z, 2.4f * z, Canvas.WithOpacity(new Color(232, 122, 42), a));
                canvas.Line(at - new Vector2(0, 2.4f * z), at - new Vector2(0, 3.6f * z), Canvas.WithOpacity(new Color(74, 122, 42), a), th);
                break;
            default:
                // Any set not listed, including "crown", gets a seven-point outline. Crown is
                // drawn in gold; the rest use their set accent.
                Color c = set == "crown" ? Canvas.WithOpacity(new Color(255, 214, 90), a) : ink;
                canvas.Polygon(new[] { at + new Vector2(-3 * z, 2 * z), at + new Vector2(-3 * z, -2 * z), at + new Vector2(-1.5f * z, 0), at + new Vector2(0, -3 * z), at + new Vector2(1.5f * z, 0), at + new Vector2(3 * z, -2 * z), at + new Vector2(3 * z, 2 * z) }, c, th);
                break;
        }
    }

    /// <summary>Low mist drifting round the feet, thicker with heat.</summary>
    void ShroudMist(Vector2 feet, float z, double clock, float heat)
    {
        // Pieces(3) sets the wisp count and is evaluated again on each loop test.
        for (int i = 0; i < Pieces(3); i++)
        {
            // Each wisp cycles every 1/0.15 clock units, a third of a cycle apart from the next.
            // Its opacity follows sin(uπ), so it fades in and out at the ends of each cycle.
            double u = ((clock * 0.15) + i * 0.33) % 1.0;
            // The wisp rises from 1z below the feet to 2z above them while swaying sideways. Heat
            // (0 upward) makes it wider, taller and more opaque.
            Vector2 at = feet + new Vector2((float)(Math.Sin(clock * 0.4 + i * 2.1) * 10 * z) * Sway, (float)(1 - u * 3) * z);
            canvas.SoftEllipse(at, (11 + 4 * heat) * z, (3.5f + 1.5f * heat) * z, Canvas.WithOpacity(new Color(168, 176, 188), (0.1f + 0.06f * heat) * (float)Math.Sin(u * Math.PI)));
        }
    }

    /// <summary>Two drops fall beside the feet, each for half of its cycle.</summary>
    void CoralDrips(Vector2 feet, float z, double clock)
    {
        for (int d = 0; d < 2; d++)
        {
            // The two drops are half a cycle apart. Each is visible only in the first half of its
            // cycle, so at most one drop falls at a time.
            double u = ((clock * 0.7) + d * 0.5) % 1.0;
            if (u > 0.5) continue;
            // fall runs from 0 to 1 across the visible half: the drop moves from 5z above the feet
            // down to the feet and fades out.
            float fall = (float)(u / 0.5);
            Vector2 at = feet + new Vector2((d == 0 ? -6 : 5) * z, (-5 + fall * 5) * z);
            canvas.Ellipse(at, 0.6f * z, 0.8f * z, Canvas.WithOpacity(new Color(127, 200, 176), 0.6f * (1f - fall)));
        }
    }

    /// <summary>Garb that sparkles: with pins the shimmer travels with the body;
    /// otherwise the star twinkles over its own sprite and the nebula lifts a
    /// mote above the feet and settles it back down.</summary>
    void GarbSparkle(string garb, Vector2 feet, float zoom, double clock, Vector2? stretch = null, string facing = "down", float baseZoom = 0f)
    {
        // The pinned path is used only when a stretch is supplied and the garb_pins animation flag
        // is on. It uses baseZoom when positive and zoom otherwise.
        if (stretch is Vector2 s && anim.On("garb_pins"))
        {
            PinnedSparkle(garb, feet, baseZoom > 0f ? baseZoom : zoom, s, facing, clock);
            return;
        }
        if (garb == "garb_star") { StarTwinkle(feet, zoom, clock); return; }
        if (garb != "garb_nebula") return;
        // The free nebula mote crosses from 7 zoom left to 7 zoom right every 1/0.18 clock units.
        // It arcs from 14 up to 20 zoom above the feet and back, with opacity peaking mid-path.
        double u = clock * 0.18 % 1.0;
        Vector2 at = feet + new Vector2((float)((u - 0.5) * 14 * zoom), -(float)((14 + Math.Sin(u * Math.PI) * 6) * zoom));
        float a = (float)Math.Sin(u * Math.PI);
        Additive(() =>
        {
            canvas.Glow(at, 2.5f * zoom, Canvas.WithOpacity(new Color(255, 242, 200), 0.35f * a));
            canvas.Rect(new Rectangle((int)at.X, (int)at.Y, (int)Math.Max(1, zoom), (int)Math.Max(1, zoom)), Canvas.WithOpacity(new Color(255, 242, 200), a));
        });
    }

    /// <summary>Sparkles pinned to the garb's marked pixels: the star twinkles on its
    /// star marks, and the nebula's mote walks the cloak marks in order.</summary>
    void PinnedSparkle(string garb, Vector2 feet, float zoom, Vector2 stretch, string facing, double clock)
    {
        // Only the star and nebula garbs have pinned sparkles; every other garb returns here.
        if (garb != "garb_star" && garb != "garb_nebula") return;
        string set = canvas.Join(canvas.Join("garb", garb), facing);
        // facing is remapped through BodyView before the mark set name is rebuilt, so the first
        // name built above is replaced.
        facing = BodyView("garb/", facing);
        set = canvas.Join(canvas.Join("garb", garb), facing);
        Vector2 origin = canvas.Feet(canvas.FrameKey(canvas.Join(canvas.Join("garb", garb), "walk"), 0, facing));
        // When bodyMarks is set, its mark set and sprite feet replace the garb's own, so marks
        // line up with the body sprite in use.
        if (bodyMarks != "") { set = bodyMarks; origin = canvas.Feet(bodyMarksSprite); }
        Func<Vector2, Vector2> map = bodyMap;
        // Converts a mark pixel to screen space. It measures the pixel from the sprite's feet
        // origin, scales by zoom and stretch, passes the result through bodyMap, and adds the
        // on-screen feet position.
        Vector2 P(int[] p)
        {
            Vector2 v = new Vector2((p[0] - origin.X) * zoom * stretch.X, (p[1] - origin.Y) * zoom * stretch.Y);
            return feet + map(v);
        }
        // Sparkle pixel size is 3 zoom times the smaller stretch axis, with a minimum of one pixel
        // when drawn.
        float px = 3f * zoom * Math.Min(stretch.X, stretch.Y);
        if (garb == "garb_star")
        {
            IReadOnlyList<int[]> marks = canvas.Marks(set + "#stars");
            Color ink = new Color(255, 246, 200);
            for (int i = 0; i < marks.Count; i++)
            {
                // Each star mark twinkles during only 35% of its cycle, with a phase step of 0.37
                // per mark. Its brightness rises and falls as a half sine over that window.
                double u = (clock * 0.55 + i * 0.37) % 1.0;
                if (u > 0.35) continue;
                float a = (float)Math.Sin(u / 0.35 * Math.PI);
                Vector2 pt = P(marks[i]);
                // A NaN from the mapping skips the mark.
                if (float.IsNaN(pt.X)) continue;
                Additive(() =>
                {
                    canvas.Glow(pt, 2.5f * zoom, Canvas.WithOpacity(ink, 0.35f * a));
                    canvas.Rect(new Rectangle((int)pt.X, (int)pt.Y, (int)Math.Max(1, px), (int)Math.Max(1, px)), Canvas.WithOpacity(ink, a));
                });
            }
            return;
        }
        if (!sparklePaths.TryGetValue(set, out var path))
        {
            // Cloak marks are sorted by row and then snake across rows: x rises on even rows and
            // falls on odd rows. The mote's walk therefore never jumps back across the cloak. The
            // result is cached per mark set.
            path = canvas.Marks(set + "#cloak").OrderBy(m => m[1]).ThenBy(m => m[1] % 2 == 0 ? m[0] : -m[0]).ToList();
            sparklePaths[set] = path;
        }
        if (path.Count == 0) return;
        // The mote advances four marks per clock unit over a cycle of Count + 6 steps, and the 6
        // extra steps are an idle gap. n is the distance to the nearer end. For example, with 10
        // marks and t = 8.7, n = min(9.2, 1.3) = 1.3.
        double t = clock * 4.0 % (path.Count + 6), n = Math.Min(t + 0.5, path.Count - t);
        int i2 = (int)t;
        if (i2 >= path.Count) return;
        // fade = n / 2.5, capped at 1, dims the mote near both ends of the path. In the example,
        // fade is 0.52 at mark 8.
        float fade = (float)Math.Min(1.0, n / 2.5);
        Vector2 q = P(path[i2]);
        var star = new Color(255, 242, 200);
        if (float.IsNaN(q.X)) return;
        Additive(() =>
        {
            canvas.Glow(q, 2.5f * zoom * fade, Canvas.WithOpacity(star, 0.4f * fade));
            canvas.Rect(new Rectangle((int)q.X, (int)q.Y, (int)Math.Max(1, px), (int)Math.Max(1, px)), Canvas.WithOpacity(star, fade));
        });
    }
    // --- Familiars -------------------------------------------------

    // The parrot and the skull react to a retreat; the gull flaps on a four-beat;
    // the bat rests on its third frame when allowed.
    int FamiliarFrame(string id, int frames, double clock, double rate, double peak)
    {
        // A peak from 0 up to (but not including) 0.5 counts as a retreat; a negative peak never
        // does.
        bool retreat = peak >= 0 && peak < 0.5;
        // The bat holds frame 2 only when resting, when it has more than two frames, and when
        // FamiliarMotion is off. Otherwise it alternates frames 0 and 1 at rate.
        if (id == "fam_bat") return familiarResting && frames > 2 && !FamiliarMotion ? 2 : (int)(clock * rate) % 2;
        // The parrot switches to frame 2 on retreat. The skull flickers between 0 and 1 as peak
        // crosses each sixteenth, and otherwise stays at 0. The gull holds frame 0 for one beat of
        // four. Other ids cycle through all frames, which needs frames above zero.
        return id switch
        {
            "fam_parrot" => retreat ? 2 : (int)(clock * rate) % 2,
            "fam_skull" => retreat ? (int)(peak * 16) % 2 : 0,
            "fam_gull" => (clock * rate % 4) < 1 ? 0 : 1,
            _ => (int)(clock * rate) % frames
        };
    }

    /// <summary>
    /// Cubic smoothstep, 3u² - 2u³, which eases in and out over 0 to 1. For example, Smooth(0.25) =
    /// 0.156 and Smooth(0.5) = 0.5.
    /// </summary>
    static float Smooth(float u) { return u * u * (3 - 2 * u); }
}
