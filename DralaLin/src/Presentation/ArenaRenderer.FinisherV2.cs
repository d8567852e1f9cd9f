using System;
using DralaLin.Core;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>
    /// The whole winning minute, except the freeze-frame at the bell, which the timeline is still enjoying
    /// in darkness: the dying arena eases to its centre and its members, and as the reel runs the frame
    /// closes on the dead. Without a death to look at it is the steady widening again.
    /// </summary>
    public (Vec Camera, double Zoom) WinCamera(Simulation fight, Vec camera, double zoom)
    {
        // The camera passes through unchanged unless this exact fight is tracked and the cinema
        // clock has started.
        if (!ReferenceEquals(tracked, fight) || cinema < 0)
            return (camera, zoom);
        var account = ShowOf<IDeath>(fight);
        var reel = account.Reel;
        var (arena, radius, height) = ArenaBox(fight);
        // Min only ever zooms out to fit the arena; it never zooms in past the current zoom.
        var outZoom = Math.Min(zoom, FitZoom(radius, height));
        // With no reel, emptying stays 0, so the camera never drifts to the arena centre and only
        // the closing blend acts.
        var emptying = reel > 0 ? Measures.Smoothstep(0, BackingOff, cinema) : 0.0;
        var closing = Measures.Smoothstep(reel, reel + ClosingIn, cinema);
        // The 45-unit lift is rotated by -Rotation so it stays screen-up however the arena is
        // turned. DeathSubject uses the same offset, and the two must stay in step.
        var close = account.DeathSpot(this, fight) + new Vec(0, -45).Rotate(-Rotation);
        var wide = reel > 0 ? outZoom : zoom;
        var tight = reel > 0 ? outZoom * CloseAfterReel : zoom * CloseWithoutReel;
        // Zoom is blended in log space, so each step scales by the same ratio. Going from 2 to
        // 0.5, halfway gives 1 (the geometric mean), not 1.25 as a straight blend would.
        var zoomLog = Math.Log(zoom);
        zoomLog += (Math.Log(wide) - zoomLog) * emptying;
        // Closing is applied after emptying, so once it reaches 1 the tight zoom wins whatever the
        // widening reached.
        zoomLog += (Math.Log(tight) - zoomLog) * closing;
        // The camera heads for the arena centre first and then toward the death spot, so the
        // close-up overrides the wide framing as closing runs.
        return (camera.Lerp(arena, emptying).Lerp(close, closing), Math.Exp(zoomLog));
    }

    /// <summary>
    /// The play's own floor-space point the winning minute is aimed at once a reel has begun, lifted to the
    /// middle of whatever is standing, or whatever we were watching: the player already stopped if the game
    /// ran its own out, the creamy spot once a floor took over, the dead place once a death did. Null if the
    /// reel is not the thing in hand, so the goodbye is aimed at the arena as it was left.
    /// </summary>
    public Vec? DeathSubject(Simulation fight)
    {
        if (!ReferenceEquals(tracked, fight) || cinema < 0)
            return null;
        return ShowOf<IDeath>(fight).DeathSpot(this, fight) + new Vec(0, -45).Rotate(-Rotation);
    }

    /// <summary>
    /// Starts the floor's two clocks over, so a replay of the same fight opens the same half second as it
    /// did the first time: the made-up music under the winning minute, the sparks off the rims, the bang of
    /// each new girder, and which of them is answered together. Without it the second showing drew on from
    /// wherever the first one left the sequences.
    /// </summary>
    public void RestartClocks()
    {
        Time = 0;
        fxTime = 0;
        // Fixed seeds give a fresh generator with the same sequence on every replay. Reusing the
        // old instance would carry on from where the last showing stopped.
        fx = new Random(7);
        stepFx = new Random(11);
    }

    private bool FinisherV2 => anim.On("finisher_v2");
    /// <summary>
    /// Both the field effect and the practice ward time themselves by this, so flipping the switch
    /// mid-effect rescales u.
    /// </summary>
    private double FinisherLife => FinisherV2 ? CosmeticLook.FinisherSeconds2 : CosmeticLook.FinisherSeconds;

    /// <summary>
    /// An unlisted id falls back to white.
    /// </summary>
    private static Microsoft.Xna.Framework.Color FinisherTint(string id) => id switch
    {
        "finisher_broadside" => new(255, 190, 90),
        "finisher_faultline" => new(90, 240, 215),
        "finisher_supernova" => new(255, 120, 110),
        "finisher_decree" => new(240, 200, 90),
        "finisher_mast" => new(230, 220, 196),
        "finisher_soulfire" => new(170, 110, 255),
        "finisher_thousand" => new(200, 230, 255),
        "finisher_wire" => new(255, 214, 120),
        _ => Microsoft.Xna.Framework.Color.White
    };
    /// <summary>
    /// The trigger worded on them really happening, once, in the field, inside the body it was aimed at.
    /// If the target is out of view, the ward draws where they are now AND on the rim along the way, so a
    /// glow reaching in from the edge is what the player gets to see.
    /// </summary>
    private void DrawWorldFinisher(float z)
    {
        // Returns when there is no finisher, or when it does not deconstruct into four parts.
        if (finisherFx is not var (fid, spot, radius, began)) return;
        float u = (float)((Time - began) / FinisherLife);
        // u is the effect's progress from 0 to 1. Outside that range it has not begun or is
        // already over.
        if (u < 0 || u > 1) return;
        var centre = World(spot);
        float r = (float)(radius * Zoom);
        DrawFinisher(fid, centre, r, z, u, WardColor);
        // The off-screen half: only when it is off-screen, so a body in view keeps the full size it always
        // had. The ward sits on the side it comes from, scaled down and nudged in to the view frame.
        float scale = (float)CosmeticLook.FinisherEdgeScale;
        if (scale <= 0) return;
        var view = new Microsoft.Xna.Framework.Vector2(ViewWidth, ViewHeight);
        // A centre counts as on-screen only if it sits at least 0.3·r inside every edge. With
        // r=100, a centre at x=25 gets the edge marker.
        if (centre.X > r * 0.3f && centre.Y > r * 0.3f && centre.X < view.X - r * 0.3f
            && centre.Y < view.Y - r * 0.3f) return;
        // The marker radius is capped at 40·z before scaling. The inset keeps the whole shrunk
        // ward, plus a 14·z gap, inside the view.
        float rim = Math.Min(r, 40f * z) * scale, inset = rim + 14 * z;
        var middle = ViewCenter;
        var dir = centre - middle;
        // A near-zero direction is dropped here, because Normalize below would give NaN.
        if (dir.LengthSquared() < 1f) return;
        // tx and ty are the fractions of dir needed to reach the inset vertical and horizontal
        // lines. A zero component gives MaxValue so the other axis decides. Example: width 800,
        // middle x 400, inset 50, centre x 1200 gives tx = 350/800 = 0.4375.
        float tx = dir.X == 0 ? float.MaxValue : ((dir.X > 0 ? view.X - inset : inset) - middle.X) / dir.X;
        float ty = dir.Y == 0 ? float.MaxValue : ((dir.Y > 0 ? view.Y - inset : inset) - middle.Y) / dir.Y;
        // The smaller fraction is the first edge hit. Clamping to [0,1] keeps the marker no
        // further out than the ward itself.
        var rim2 = middle + dir * Math.Clamp(Math.Min(tx, ty), 0f, 1f);
        DrawFinisher(fid, rim2, rim, z * scale, u, WardColor);
        // The way around: a short wedge past the ward's edge, the colour it was thrown in, pointing PAST
        // the ward's centre (away from the player), never back at the player.
        var travel = Microsoft.Xna.Framework.Vector2.Normalize(dir);
        var across = new Microsoft.Xna.Framework.Vector2(-travel.Y, travel.X);
        // The tip sits beyond the marker along travel, so the wedge points outward toward the real
        // ward.
        var tip = rim2 + travel * (rim + 10 * z);
        // The wedge fades out with the effect.
        var wedge = Canvas.WithOpacity(FinisherTint(fid), 0.85f * (1f - u));
        canvas.FillPolygon([
            tip, tip - travel * (7 * z) + across * (4.5f * z), tip - travel * (7 * z) - across * (4.5f * z)
        ], wedge);
    }

    /// <summary>
    /// The practice ward beside the player: a faint breathing ring while nothing is playing, the chosen
    /// finisher while it runs, and the ring fading back in after it.
    /// </summary>
    public void DrawPracticeWard(Simulation s, Microsoft.Xna.Framework.Matrix transform, string finisher, double sinceBreak)
    {
        if (finisher == "") return;
        // Both the batch End and the restored transform sit in finally, so the caller's transform
        // comes back even if drawing throws. The early return above skips Begin, so there is
        // nothing to close there.
        var saved = drawTransform;
        drawTransform = transform;
        canvas.Begin(transform, false);
        try
        {
            float z = (float)Zoom;
            // The offset is scaled by zoom, so the ward keeps the same place beside the player on
            // screen at any zoom.
            var centre = World(s.Player) + new Microsoft.Xna.Framework.Vector2(54 * z, -34 * z);
            float r = 20 * z;
            double life = FinisherLife;
            // The idle ring shows before any break (negative sinceBreak) and once life plus
            // FloatBreath has passed. A negative value draws it at full strength.
            if (sinceBreak < 0 || sinceBreak > life + FloatBreath)
            {
                float back = sinceBreak < 0 ? 1 : (float)Math.Clamp((sinceBreak - life) / FloatBreath, 0, 1);
                canvas.Circle(centre, r, Canvas.WithOpacity(WardColor,
                    (0.45f + 0.1f * (float)Math.Sin(Time * 3)) * back), Math.Max(1, 1.5f * z));
                canvas.Circle(centre, r * 0.82f, Canvas.WithOpacity(WardColor, 0.18f * back), Math.Max(1, 0.8f * z));
                return;
            }
            // Past life but within FloatBreath of it, neither branch draws anything.
            if (sinceBreak <= life)
                DrawFinisher(finisher, centre, r, z * 0.8f, (float)(sinceBreak / life), WardColor);
        }
        finally
        {
            canvas.End();
            drawTransform = saved;
        }
    }

    private void FinisherOpening(string id, Microsoft.Xna.Framework.Vector2 centre, float r, float z, float u)
    {
        var tint = FinisherTint(id);
        // The crackle rolling out as they gather, ahead of the marks on the ground
        if (u < 0.7f)
        {
            // rr eases out as 1-(1-t)². At ring 0.5 it is already 0.75, so the crackle spreads
            // fast and then slows.
            float ring = u / 0.7f, rr = 1 - (1 - ring) * (1 - ring);
            canvas.Circle(centre, r * (1 + 1.1f * rr), Canvas.WithOpacity(tint, 0.6f * (1 - ring)),
                Math.Max(1, (3.5f - 2 * ring) * z));
            canvas.Circle(centre, r * (1 + 0.8f * rr), Canvas.WithOpacity(Microsoft.Xna.Framework.Color.Lerp(tint,
                Microsoft.Xna.Framework.Color.White, 0.5f), 0.3f * (1 - ring)), Math.Max(1, 1.2f * z));
        }
        // The flash lasts only the first 15%, growing from 0.9r to 1.7r while it fades.
        if (u < 0.15f)
            Additive(() => canvas.Glow(centre, r * (0.9f + 0.8f * u / 0.15f),
                Canvas.WithOpacity(Microsoft.Xna.Framework.Color.Lerp(tint, Microsoft.Xna.Framework.Color.White, 0.6f),
                    0.45f * (1 - u / 0.15f) * FlashCap)));
    }

    private void FinisherExtras(string id, Microsoft.Xna.Framework.Vector2 centre, float r, float z, float u)
    {
        float fade = 1 - u;
        switch (id)
        {
            case "finisher_broadside":
                // The shots climbing off the floor a cannon at a time, as the rail column falls
                for (int i = 0; i < 8; i++)
                {
                    // Each of the 8 shots starts 0.05 after the last and flies for 0.5 of u. Shot
                    // 7 runs from 0.40 to 0.90.
                    float k = (u - 0.05f - i * 0.05f) / 0.5f;
                    if (k is < 0 or > 1) continue;
                    var bearing = ScreenWay(Math.Tau * i / 8 - Math.PI / 2); float arc = (float)Math.Abs(Math.Sin(k * Math.PI * 1.5)) * 10f * z * (1 - k);
                    var at = centre + bearing * (r + k * r * 1.3f) - new Microsoft.Xna.Framework.Vector2(0, arc);
                    // The shadow stays on the ground point while the ball is lifted by arc, which
                    // is what shows the height.
                    canvas.SoftEllipse(centre + bearing * (r + k * r * 1.3f), 2.2f * z, 1 * z,
                        Canvas.WithOpacity(Microsoft.Xna.Framework.Color.Black, CrispSquashMost * (1 - k)));
                    canvas.Ellipse(at, 2 * z, 2 * z,
                        Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(36, 32, 36), 1 - k * 0.6f));
                    canvas.Ellipse(at - new Microsoft.Xna.Framework.Vector2(0.6f * z, 0.6f * z), 0.6f * z, 0.6f * z,
                        Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(Motes, 140, 130), 1 - k));
                }
                // The cinders that settle after the falling band reaches the floor
                if (u > 0.4f)
                    for (int i = 0; i < Pieces(10); i++)
                    {
                        float k = (u - 0.4f) / 0.6f;
                        var at = centre + ScreenWay(i * 2.4) * r * (0.6f + 0.6f * (float)CosHash(i, 9))
                            + new Microsoft.Xna.Framework.Vector2((float)Math.Sin(k * 6 + i) * 3 * z, k * 18 * z * Sway);
                        Spark(at, Math.Max(1, 1 * z),
                            Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(255, Motes, 60), 1 - k));
                    }
                break;
            case "finisher_faultline":
                // Crystal spines standing up around the ring, firing out from them
                int spires = Pieces(6);
                for (int i = 0; i < spires; i++)
                {
                    // Spires rise one after another, 0.03 of u apart.
                    float k = Math.Clamp((u - 0.18f - i * 0.03f) / CrispSquashMost, 0f, 1f);
                    if (k <= 0) continue;
                    float sink = u > 0.75f ? (u - 0.75f) / CrispSquashMost : 0f;
                    double a = Math.Tau * i / spires + FloatBreath;
                    var at = centre + ScreenWay(a + (CosHash(i, 4) - 0.5) * 0.5) * r * 1.55f;
                    float tall = (6 + 4 * (float)CosHash(i, 5)) * z * k * (1 - sink);
                    float half = 2.2f * z * (1 - sink * 0.5f);
                    var crystal = i % 2 == 0 ? new Microsoft.Xna.Framework.Color(90, 230, 200) : new Microsoft.Xna.Framework.Color(176, 124, 240);
                    // The left half is darkened and the right half drawn in full colour, sharing
                    // the apex, which gives a lit face.
                    canvas.FillPolygon([at + new Microsoft.Xna.Framework.Vector2(-half, 0), at - new Microsoft.Xna.Framework.Vector2(0, tall),
                        at + new Microsoft.Xna.Framework.Vector2(half, 0)], Canvas.WithOpacity(
                            Microsoft.Xna.Framework.Color.Lerp(crystal, Microsoft.Xna.Framework.Color.Black, 0.35f), 1 - sink));
                    canvas.FillPolygon([at, at - new Microsoft.Xna.Framework.Vector2(0, tall), at + new Microsoft.Xna.Framework.Vector2(half, 0)],
                        Canvas.WithOpacity(crystal, 1 - sink));
                    // The tip glow shows only once a spire is fully up and before it is half sunk.
                    if (k >= 1f && sink < 0.5f)
                        Additive(() => canvas.Glow(at - new Microsoft.Xna.Framework.Vector2(0, tall), 3 * z,
                            Canvas.WithOpacity(crystal, 0.6f * (1 - sink * 2) * FlashCap)));
                }
                break;
            case "finisher_supernova":
                // The star's rays driven out long, after the shared flare
                if (u < 0.5f)
                    Additive(() =>
                    {
                        float a = u / 0.5f;
                        for (int i = 0; i < 12; i++)
                        {
                            var bv = ScreenWay(Math.Tau * i / 12 + 0.13);
                            // Even rays are full length and odd rays reach 70%.
                            float far = r * (0.6f + 1.6f * a) * (i % 2 == 0 ? 1 : 0.7f);
                            canvas.Line(centre + bv * r * 0.3f, centre + bv * far,
                                Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(255, 220, 200), 0.7f * (1 - a) * FlashCap),
                                Math.Max(1, 1.6f * z));
                        }
                    });
                // The embers that fall back while it holds
                if (u > 0.2f)
                    for (int i = 0; i < Pieces(16); i++)
                    {
                        float k = (u - 0.2f) / 0.8f;
                        var at = centre + ScreenWay(CosHash(i, 1) * Math.Tau) * r * (0.4f + 1.6f * (float)CosHash(i, 2));
                        // Negative sine is clamped to 0, so each ember is dark for half of its
                        // cycle.
                        float fall = (float)Math.Max(0, Math.Sin(k * 9 + i * 1.7));
                        Star(at, (1 + 1.6f * fall) * z,
                            Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(255, 240, 220), (1 - k) * fall));
                    }
                break;
            case "finisher_decree":
                // The second disc, then the slash that drops with it, now cutting the rim for pieces
                if (u > 0.08f && u < 0.6f)
                    Additive(() =>
                    {
                        float k = (u - 0.08f) / 0.52f;
                        for (int i = 0; i < 10; i++)
                        {
                            var d = ScreenWay(Math.Tau * i / 10 - Math.PI / 2);
                            canvas.FillPolygon([centre + d * r * 0.7f + new Microsoft.Xna.Framework.Vector2(-d.Y, d.X) * 2f * z,
                                centre + d * r * (1.1f + 0.9f * k),
                                centre + d * r * 0.7f - new Microsoft.Xna.Framework.Vector2(-d.Y, d.X) * 2f * z],
                                Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(255, 220, 120), 0.35f * (1 - k)
                                    * FlashCap));
                        }
                    });
                if (u > 0.3f)
                    for (int i = 0; i < Pieces(10); i++)
                    {
                        float k = (u - 0.3f) / 0.7f;
                        var at = centre + ScreenWay(Math.Tau * i / 10) * r * 0.9f
                            - new Microsoft.Xna.Framework.Vector2(0, k * r * 0.8f * Sway);
                        Spark(at, Math.Max(1, 1.2f * z), Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(255, 230, Motes),
                            1 - k));
                    }
                break;
            case "finisher_mast":
                // The ropes going down around the ring, swinging loose as they fall
                if (u >= 0.6f) break;
                for (int k = 0; k < 2; k++)
                {
                    float drop = u / 0.6f;
                    double root = k == 0 ? -0.9 : Math.PI + 0.9;
                    var anchor = centre + ScreenWay(root) * r * 0.8f;
                    var last = anchor;
                    // There are eight segments, each drawn from the previous point. The along²
                    // term makes the sag grow toward the free end.
                    for (int j = 1; j <= 8; j++)
                    {
                        float along = j / 8f;
                        double bend = root + (k == 0 ? -1 : 1) * (along * BackingOff
                            + Math.Sin(drop * 10 + along * 4) * 0.5 * (1 - drop));
                        var next = anchor + ScreenWay(bend) * along * r * (0.6f + 0.8f * drop)
                            + new Microsoft.Xna.Framework.Vector2(0, along * along * drop * 20 * z);
                        canvas.Line(last, next, Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(200, 170, 120), 1 - drop),
                            Math.Max(1, 1.4f * z));
                        last = next;
                    }
                }
                break;
            case "finisher_soulfire":
                // Wisps lifting off the foes in the field
                for (int i = 0; i < Pieces(6); i++)
                {
                    float k = Math.Clamp((u - 0.15f - i * 0.06f) / 0.7f, 0f, 1f);
                    // A wisp is skipped at both ends of its span, where sin(kπ) would be zero
                    // anyway.
                    if (k <= 0 || k >= 1) continue;
                    double a = Math.Tau * i / 6 + k * 3;
                    var at = centre + ScreenWay(a) * r * (0.9f - 0.4f * k)
                        - new Microsoft.Xna.Framework.Vector2(0, k * r * 1.4f * Sway);
                    float life = (float)Math.Sin(k * Math.PI);
                    Additive(() => canvas.Glow(at, 5 * z,
                        Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(190, Motes, 255), 0.5f * life)));
                    canvas.Ellipse(at, 2.2f * z, 2.8f * z,
                        Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(226, 210, 255), 0.8f * life));
                    canvas.Ellipse(at + new Microsoft.Xna.Framework.Vector2(-0.8f * z, -0.4f * z), 0.45f * z, 0.6f * z,
                        Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(40, 20, 60), life));
                    canvas.Ellipse(at + new Microsoft.Xna.Framework.Vector2(0.8f * z, -0.4f * z), 0.45f * z, 0.6f * z,
                        Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(40, 20, 60), life));
                }
                break;
            case "finisher_thousand":
                // The bloom rings before the streams fan out
                if (u < 0.55f)
                {
                    float b = u / 0.55f;
                    Additive(() =>
                    {
                        for (int i = 0; i < LaneStart; i++)
                        {
                            double a = Math.Tau * i / 24;
                            canvas.Arc(centre, r * (1 + 1.2f * b), a, a + Math.PI / 12,
                                Canvas.WithOpacity(Hue(i / 24.0), 0.6f * (1 - b) * FlashCap),
                                Math.Max(1, 1.6f * z));
                        }
                    });
                }
                // The needles settling down on the finish
                int flecks = Pieces(40);
                for (int i = 0; i < Pieces(8); i++)
                {
                    // Math.Max keeps the modulo from throwing when Pieces returns 0.
                    int idx = (i * 5) % Math.Max(1, flecks);
                    var d = ScreenWay(Math.Tau * idx / flecks + CosHash(idx, 1));
                    float far = 0.6f + 0.8f * (float)CosHash(idx, 2);
                    var at = centre + d * (r * 0.8f + u * r * 1.8f * far);
                    float twinkle = (float)Math.Max(0, Math.Sin(u * 14 + i * UnravelGone));
                    if (twinkle > 0.6f)
                        Star(at, (1 + 2 * twinkle) * z, Canvas.WithOpacity(Microsoft.Xna.Framework.Color.White, fade * twinkle));
                }
                break;
            case "finisher_wire":
                // Three staggered tears once the wall has healed over them
                var ribbon = new Microsoft.Xna.Framework.Color(255, 236, 180);
                float thick = Math.Max(1, 1.2f * z);
                for (int rip = 0; rip < 3; rip++)
                {
                    // The tears start at u 0.62, 0.69 and 0.76 and expand over 0.3 each. The
                    // effect ends at u=1, so the last one stops at k=0.8.
                    float k = (u - 0.62f - rip * 0.07f) / 0.3f;
                    if (k is < 0 or > 1) continue;
                    canvas.Circle(centre, r + r * 0.8f * k, Canvas.WithOpacity(ribbon, 0.7f * (1 - k)), thick);
                }
                break;
        }
    }


    /// <summary>The moonlight's three bodies (Tunables), or a flat floor where the cross is swapped out.</summary>
    private bool QuarryFloor => anim.On("quarry_floor_v2");
    /// <summary>The stone fractured into masonry pieces and blocks, on its own switch (Tunables).</summary>
    private bool QuarryPixels => anim.On("quarry_floor_v3");
    /// <summary>The first game's draw cluttered the deck with twelve black bolts at each gun (Tunables);
    /// the v2 floor is the cannons unloaded — mundane ammo chute, soft iron casings, a bunt rail.</summary>
    private bool ShipGuns => anim.On("ship_guns_v2");
    /// <summary>The starsea body read as glossy vector discs flying through open space; the v2 floor is
    /// the painted sea of shards (Tunables).</summary>
    private bool StarseaFloor => anim.On("starsea_floor_v2");
    /// <summary>
    /// The v3 stone needs both quarry switches. The v3 switch alone changes nothing.
    /// </summary>
    private string FloorShown(string floor) => floor switch
    {
        "floor/colossus" when QuarryFloor => QuarryPixels ? "floor/colossus3" : "floor/colossus2",
        "floor/void" when StarseaFloor => "floor/void2",
        _ => floor
    };
    /// <summary>Only the fractured stone floor, and only once it is drawn at full size or larger.</summary>
    private static bool FloorInPixels(string floor, float scale) =>
        floor == "floor/colossus3" && scale >= 1f;

    /// <summary>
    /// The starsea floor with its body under it now (v2, on the switch above): the big sheen disc turns
    /// slowly against the arena, and the shard frames step with the float's breath, or cross-fade into
    /// each other where the soft twinkle is switched on.
    /// </summary>
    private void StarseaFloorLife()
    {
        // The rim is drawn even when the floor animation is off or another floor is showing.
        DrawStarseaRim();
        if (!StarseaFloor || !Budget.MovingScenery || stage.Floor != "floor/void")
            return;
        // Scale maps the texture's width onto FloorSize, then applies zoom. Example: FloorSize
        // 2000, width 1000, zoom 0.5 gives scale 1.
        float scale = (float)(stage.FloorSize / canvas.Texture("floor/void2").Width * Zoom), z = (float)Zoom;
        // The sheen turns once every 300/AmbientScale seconds, against the clock, on top of the
        // arena rotation.
        float a = (float)(Rotation - Time * AmbientScale * Math.Tau / 300);
        canvas.Image("floor/void2/sheen", World(default), scale, a);
        double beat = Time * AmbientScale / FloatBreath;
        // The frame index is wrapped into Twinkles' range so it can never run off the array.
        int now = (int)Measures.Mod(Math.Floor(beat), Twinkles.Length);
        var center = World(default);
        var tilt = (float)Rotation;
        if (!anim.On("starsea_soft_twinkle"))
        {
            canvas.Image(Twinkles[now], center, scale, tilt);
            return;
        }
        // Blend eases from 0 to 1 across each beat, and the two frames' opacities always sum to 1.
        float blend = (float)(0.5 - 0.5 * Math.Cos(Math.PI * Measures.Mod(beat, 1)));
        canvas.Image(Twinkles[now], center, scale, tilt,
            Canvas.WithOpacity(Microsoft.Xna.Framework.Color.White, 1 - blend));
        // The frame after the last wraps back to the first.
        canvas.Image(Twinkles[(now + 1) % Twinkles.Length], center, scale, tilt,
            Canvas.WithOpacity(Microsoft.Xna.Framework.Color.White, blend));
    }


    private static DralaLin.Core.LayerLookTuning LayerLook => DralaLin.Core.Tunables.Current.LayerLook;
    public static Microsoft.Xna.Framework.Color ShellColor => Rgb(LayerLook.ShellColor);
    public static Microsoft.Xna.Framework.Color CoreColor => Rgb(LayerLook.CoreColor);

    /// <summary>Subscribes to (or leaves) the fight's layer events, so every beat below drives through
    /// ArenaRenderer's own hooks.</summary>
    private void HookLayers(Simulation fight, bool on)
    {
        if (fight is null) return;
        // Calling with true twice adds each handler twice, and every cue then fires twice.
        // Subscribe and unsubscribe in pairs on the same fight.
        if (on)
        {
            fight.ShellShattered += OnShellBroken;
            fight.WardGlanced += OnGlance;
            fight.WardMended += OnMend;
            fight.ArtUsed += OnArt;
            fight.ShotRebounded += OnRebound;
        }
        else
        {
            fight.ShellShattered -= OnShellBroken;
            fight.WardGlanced -= OnGlance;
            fight.WardMended -= OnMend;
            fight.ArtUsed -= OnArt;
            fight.ShotRebounded -= OnRebound;
        }
    }

    /// <summary>The art meter's cue: a sound at the moment the charge turns full, nothing else.</summary>
    private void NoteArtMeter(Simulation fight)
    {
        bool full = fight.ArtFull;
        // Only the rising edge plays the sound. Staying full keeps it quiet, and emptying then
        // refilling plays it again.
        if (full && !artWasFull) AudioEvent("art-ready", fight.Player);
        artWasFull = full;
    }

    /// <summary>Every timeline zeroes when a fight begins, so a stale mark can't flash a ring across the new one.</summary>
    private void ForgetLayers()
    {
        artWasFull = false;
        // -100 places every mark well before the clock's zero, which RestartClocks resets to.
        shellBrokeAt = glancedAt = mendedAt = crescendoAt = -100;
        shellBrokeResult = -1;
        quieted.Clear();
        sparks.Clear();
        recallStreak = (default(Vec), default(Vec), -100d);
    }

    /// <summary>
    /// The shell gives way as a burst: a ring in the shell colour rolls out from the ward, the falling
    /// share starts over and the break is heard.
    /// </summary>
    private void OnShellBroken(ShellBreak broke)
    {
        var fight = wardTracked;
        shellBrokeAt = Time;
        // The result count at the moment of the break is kept, and -1 means no break has been
        // recorded.
        shellBrokeResult = fight.Results.Count;
        // The falling share restarts from full on every break.
        fallingShare = 1;
        RingOut(WardCentre(fight), ShellRadius(fight) * BurstEnds, TentacleRise, ShellColor);
        AudioEvent("ward-shell-break", WardCentre(fight));
    }

    /// <summary>The wrong layer struck: a small ring in the glance colour and one dull sound. Quieter than
    /// a burst; it is an invitation, not a shatter.</summary>
    private void OnGlance(WardGlance glance)
    {
        glancedAt = Time;
        glanceNeeds = glance.Needs;
        RingOut(WardCentre(wardTracked), LayerLook.KnotSize * GangwayPause, 0.25, Rgb(LayerLook.GlanceColor));
        AudioEvent("ward-glance", WardCentre(wardTracked));
    }

    /// <summary>One step across the instant the array re-forms — the flash and chime it deserves.</summary>
    private void OnMend(WardMend mend)
    {
        mendedAt = Time;
        mendedShell = mend.Shell;
        AudioEvent("ward-mend", WardCentre(wardTracked));
    }
}
