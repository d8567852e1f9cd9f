using System;
using DralaLin.Core;
using DralaLin.Services;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>Tallies rising over each newly lit lamp, and motes climbing to the
    /// lighthouse lamp.</summary>
    private void DrawLessonSky()
    {
        foreach (var (at, since, words) in countFloats)
        {
            // The age as a fraction of its lifetime; anything outside 0..1 is not drawn.
            double u = (Time - since) / BackingOff;
            if (u is < 0 or > 1) continue;
            // Fades slowly at first, then faster: at halfway the opacity is still 0.75.
            float a = (float)(1 - u * u);
            // Rises from 18 to 54 world units above the lamp over its lifetime.
            var screen = World(at) - new Vector2(0, (float)((18 + 36 * u) * Zoom));
            DroppedText(words, screen, ChevronsPerRing, new Vector2(1, 1.5f),
                Canvas.WithOpacity(Canvas.Bg, 0.85f * a), Canvas.WithOpacity(LampFlame, a));
        }
        var aim = LanternTop;
        foreach (var (from, since, size) in climbingMotes)
        {
            // Staggered motes carry future start times, so u stays negative and they stay hidden
            // until their turn.
            double u = (Time - since) / GapGuideLife;
            if (u is < 0 or > 1) continue;
            // Rise, and gather toward the lamp as they go.
            float v = (float)Measures.Smoothstep(u);
            float w = 1 - v;
            var fromScreen = World(from);
            // The curve's control point sits halfway between start and lamp, lifted 120 screen
            // pixels, so each mote arcs upward.
            var bowed = (fromScreen + aim) / 2 - new Vector2(0, 120);
            // A quadratic Bezier: v = 0 gives the start and v = 1 lands exactly on the lantern.
            var at = w * w * fromScreen + 2 * w * v * bowed + v * v * aim;
            Additive(() => canvas.Glow(at, size * 5, Canvas.WithOpacity(LampFlame, 0.7f)));
            canvas.Rect(new Rectangle((int)(at.X - size / 2), (int)(at.Y - size / 2), (int)size, (int)size), Color.White);
        }
    }

    /// <summary>Text with a backing: the under colour offset by the drop, then the
    /// ink on top.</summary>
    private void DroppedText(string words, Vector2 at, int size, Vector2 drop, Color under, Color ink)
    {
        canvas.Text(words, at + drop, size, under, true, true);
        canvas.Text(words, at, size, ink, true, true);
    }

    /// <summary>The practice gun and Wren, with the farther one drawn first.</summary>
    private void DrawLessonActors()
    {
        var lesson = Lesson;
        // The one higher on screen is farther away, so it is drawn first and the nearer one
        // overlaps it.
        bool gunInFront = World(TutorialCoach.GunAt).Y < World(lesson.Wren).Y;
        if (gunInFront) DrawPracticeGun(lesson);
        DrawWren(lesson);
        if (!gunInFront) DrawPracticeGun(lesson);
    }

    /// <summary>How many frames a state has, straight from the atlas - the renderer
    /// never hard-codes a frame count it did not get from the art.</summary>
    private int FramesOf(string state) => Math.Max(1, canvas.FrameCount(canvas.Join("wren", state)));

    /// <summary>Which pose Wren shows now, and the frame of it.</summary>
    private (string Pose, int Cel) WrenPoseNow(TutorialCoach lesson)
    {
        if (wrenStepping)
        {
            // Walking wins over any gesture - the frame follows a stride clock fed
            // by the distance she has covered.
            return ("walk", (int)wrenStride % FramesOf("walk"));
        }

        // The gesture clock restarts only when the gesture changes; the same gesture set again
        // keeps its clock, so a finished one-shot stays finished.
        if (lesson.WrenGesture != wrenGesture)
        {
            wrenGesture = lesson.WrenGesture;
            wrenGestureFrom = Time;
        }
        double held = Time - wrenGestureFrom;
        // At 5 fps, 1.3 seconds held gives frame 6, wrapped by the state's frame count.
        int Cycle(string state, double fps) => (int)(held * fps) % FramesOf(state);

        // "point", "cheer" and "wave" are one-shots - they play, then the idle
        // holds her, and one arrival never reruns the shot.
        if (wrenGesture == "point" && held < GapGuideLife) return ("point", held < 0.15 ? 0 : 1);
        if (wrenGesture == "cheer" && held < BackingOff) return ("cheer", Cycle("cheer", 5));
        if (wrenGesture == "wave" && held < GapGuideLife) return ("wave", Cycle("wave", 5));
        // The pipe is a hold, not a one-shot.
        if (wrenGesture == "pipe") return ("pipe", Cycle("pipe", 3));

        int ready = FramesOf("idle");
        // Either way the idle runs at three frames per second.
        int pose = anim.On("boss_idle_rhythm") ? AnimationMotion.IdleFrame(anim.RhythmOf("wren"), Time, ready, 3) : (int)(Time * 3) % ready;
        return ("idle", pose);
    }

    private void DrawWren(TutorialCoach lesson)
    {
        var (pose, cel) = WrenPoseNow(lesson);

        var (drawPose, drawCel) = WrenReact((pose, cel));
        var faces = wrenFaces;
        var toward = wrenPointTo - lesson.Wren;
        // Only a point drawn over idle turns her toward the target; the length check keeps a
        // near-zero vector from being normalised.
        if (pose == "idle" && drawPose == "point" && toward.LengthSquared > 1) faces = toward.Normalized;

        // The shadow goes down first so the sprite covers it.
        canvas.Ellipse(World(lesson.Wren), 17 * ZoomF, 6 * ZoomF, Canvas.WithOpacity(new(20, 40, 50), 0.32f));
        Sprite(canvas.Join("wren", drawPose), drawCel, lesson.Wren, faces, 2);
    }

    /// <summary>The practice gun: a pixel-art basket on the sand, the cannon over
    /// it, and a glowing, sparking fuse while it charges.</summary>
    private void DrawPracticeGun(TutorialCoach lesson)
    {
        var gun = TutorialCoach.GunAt;
        // Unit vector along the barrel; the cannon sits ahead of the pivot along it and the fuse
        // sits behind.
        var at = Vec.Direction(lesson.CannonAngle);
        float z = ZoomF;

        // The basket is drawn straight, never rotated.
        var basketAt = World(gun + new Vec(60, 16));
        var basket = canvas.Texture("gun/basket");
        GroundShadow(basketAt, 16 * z, 5 * z, CrispSquashMost);
        // Anchored at the bottom centre, four pixels up, so the basket stands on its spot.
        canvas.Image("gun/basket", basketAt, z, 0f, origin: new Vector2(basket.Width / 2f, basket.Height - 4));

        DrawCannon(gun + at * 22, at, lesson.CannonFired, "gun");

        // A negative charge means it is not charging: no fuse glow and no sparks.
        if (lesson.CannonCharge < 0) return;
        float build = (float)lesson.CannonCharge;
        var fuse = World(gun - at * 18) - new Vector2(0, 4 * z);
        Additive(() => canvas.Glow(fuse, (6 + 10 * build) * z, Canvas.WithOpacity(LampFlame, 0.3f + 0.5f * build)));
        // For example, a half charge gives 4 sparks and a glow radius of 11 times the zoom.
        int sparks = 2 + (int)(4 * build);
        int spec = Fleck(2);
        for (int i = 0; i < sparks; i++)
        {
            // Sparks are 2.4 radians apart and the whole spray turns 9 radians a second.
            var dir = ScreenWay(Time * 9 + i * 2.4);
            var spark = fuse + dir * ((3 + 5 * build + 2 * Swing(23, i)) * z);
            canvas.Rect(new Rectangle((int)spark.X, (int)spark.Y, spec, spec),
                     i % 2 == 0 ? Color.White : LampFlame);
        }
    }

    /// <summary>The cove's dressing: the lighthouse, then the gulls.</summary>
    private void DrawCoveDressing(Simulation s)
    {
        // Outside the lesson the lighthouse is always fully lit.
        DrawLighthouse(Teaching ? lampGlow : 1);
        DrawGulls();
    }

    /// <summary>The cove's striped lighthouse on its patch of shore. The lamp glass
    /// brightens with how lit it is, and a sweeping beam shows once it is lit at all.</summary>
    private void DrawLighthouse(double lit)
    {
        var at = World(LighthouseFoot);
        float z = ZoomF;
        float glow = (float)Math.Clamp(lit, 0, 1);
        int band = 26, tiers = 6;
        float half = 40 * z, bandH = band * z;
        GroundShadow(at + new Vector2(10, 6) * z, half * 1.15f, 14 * z, CrispSquashMost);
        for (int t = 0; t < tiers; t++)
        {
            var wide = 40 - 3 * t;
            // The extra pixel of height covers gaps left where the band edges round down to whole
            // pixels.
            var tier = new Rectangle((int)(at.X - wide * z / 2), (int)(at.Y - (t + 1) * bandH), (int)(wide * z), (int)bandH + 1);
            canvas.Rect(tier, t % 2 == 0 ? TowerWhite : TowerRed);
            // Only the width changes, so the shadow strip hugs the left edge; it is never narrower
            // than two pixels.
            tier.Width = (int)Math.Max(2, wide * z * 0.22f);
            canvas.Rect(tier, Color.Black * 0.12f); // the round shadow side
        }
        // The same 170-unit lift as LanternTop; the two must match or the motes miss the lamp
        // drawn here.
        var lamp = at - new Vector2(0, 170 * z);
        canvas.Rect(Block(lamp, -14, -14, 28, 20, z), new Color(60, 64, 70));
        canvas.Rect(Block(lamp, -9, -10, 18, 12, z), Color.Lerp(new Color(70, 76, 84), LampLit, CrispSquashMost + 0.75f * glow)); // the glass, lit from within
        if (!Budget.Glows || glow <= 0.01f) return; // the switched-off lamp has nothing to shine yet
        var angle = Time * WardenSinks;
        // The vertical part is squashed to 0.45, so the sweep traces a flattened ellipse.
        var beam = new Vector2((float)Math.Cos(angle), 0.45f * (float)Math.Sin(angle));
        Additive(() => ShineBeam(lamp, beam, glow, z));
    }

    private void ShineBeam(Vector2 lamp, Vector2 beam, float glow, float z)
    {
        canvas.Glow(lamp, (16 + 24 * glow) * z, Canvas.WithOpacity(LampLit, 0.6f * glow));
        // Perpendicular to the beam; it sets the beam's half-width at the tip to 120 units.
        var along = new Vector2(-beam.Y, beam.X) * 120 * z;
        var tip = lamp + beam * 700 * z;
        Triangle(lamp, tip + along, tip - along, Canvas.WithOpacity(new Color(255, 240, 190), 0.08f * glow));
    }

    /// <summary>
    /// Offsets and size are in unzoomed units around p and scale with zoom.
    /// </summary>
    private static Rectangle Block(Vector2 p, float dx, float dy, float wide, float tall, float z)
        => new((int)(p.X + dx * z), (int)(p.Y + dy * z), (int)(wide * z), (int)(tall * z));

    /// <summary>The cove's gulls: a few flying loops seen from above, and the
    /// swimmers on the water.</summary>
    private void DrawGulls()
    {
        // The flying loops show only where moving scenery is allowed, and fewer of
        // them as the budget sheds; the swimmers always show.
        if (Budget.MovingScenery)
        for (int i = 0; i < Budget.Shed(GullLoops.Length); i++) DrawFlyingGull(i);
        for (int i = 0; i < SwimmingGulls.Length; i++) DrawSwimmingGull(i);
    }

    private void DrawFlyingGull(int i)
    {
        var (radiusX, radiusY, speed, start) = GullLoops[i];
        double angle = start + Time * speed;
        // A slow vertical bob of up to 22 units rides on the elliptical loop.
        var at = GullLoopCentre + new Vec(Math.Cos(angle) * radiusX, Math.Sin(angle) * radiusY + Math.Sin(Time * TentacleRise + i) * 22);
        // The heading: the loop's tangent, flipped for a counter-clockwise turn.
        var heading = new Vec(-Math.Sin(angle) * radiusX, Math.Cos(angle) * radiusY) * Math.Sign(speed);

        // One unit of stroke is one flap-and-glide run; the 0.29 offset per gull keeps them out of
        // step.
        double stroke = Time / FinaleLead + i * 0.29;
        int loop = (int)Math.Floor(stroke);
        // The fraction within this run: 0.1 gives frame 2, 0.25 gives frame 1, and 0.6 glides on
        // frame 0.
        double phase = stroke - loop;
        // The first half of each run beats through frames one to three twice;
        // the second half glides on frame zero.
        int beat = phase < 0.5 ? 1 + (int)(phase / 0.5 * 6) % 3 : 0;
        // The int.MinValue sentinel lets the first run be recorded silently. After that, a new run
        // cries only when this run's fraction for this gull falls below EyeLeft.
        if (loop != gullRun[i])
        {
            if (gullRun[i] != int.MinValue && Art.Scatter.Fraction(loop, 8100 + i) < EyeLeft) AudioEvent("cove-gull", at);
            gullRun[i] = loop;
        }
        var pose = "gull/fly/" + beat.ToString();
        var face = (float)(Math.Atan2(heading.Y, heading.X) + Rotation);
        float gz = (float)Zoom;
        // The shadow is drawn first, offset down and to the side, so the gull reads as airborne.
        canvas.Image(pose, World(at + new Vec(55, 75)), gz, face, Canvas.WithOpacity(new Color(8, 40, 52), 0.22f));
        canvas.Image(pose, World(at), gz, face);
    }

    private void DrawSwimmingGull(int i)
    {
        // Gulls bobbing on the water with a slow sideways drift, over a faint
        // pale ring.
        double drift = Math.Sin(Time * 0.23 + i * 1.7) * 12;
        // A bob of at most 1.5 units, tied to a different clock than the drift.
        double bob = Math.Sin(Time * BackingOff + i * 2.3) * 1.5;
        var at = World(SwimmingGulls[i] + new Vec(drift, 0));
        float z = (float)Zoom;
        canvas.Ellipse(at + new Vector2(0, 2) * z, 11 * z, 3 * z, Canvas.WithOpacity(Color.White, 0.28f));
        var gull = canvas.Texture("gull/swim");
        // Anchored at the bottom, four pixels up, so the gull sits on its pale ring.
        canvas.Image("gull/swim", at + new Vector2(0, (float)bob) * z, z, 0f, origin: new Vector2(gull.Width * 0.5f, gull.Height - 4));
    }
}
