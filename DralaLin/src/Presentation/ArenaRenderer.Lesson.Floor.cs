using System;
using System.Linq;
using DralaLin.Core;
using DralaLin.Services;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>Everything the lesson chalks onto the floor: safe lanes, affliction
    /// patches, the lamp path and its trail, the stand ring, tally lamps, and the
    /// chalked keys.</summary>
    private void DrawLessonFloor(Simulation s)
    {
        var lesson = Lesson;
        if (lesson.SafeBand is { } band) DrawGreenLane(band.Item1, band.Item2);
        if (lesson.Patch is { } patch) DrawAfflictionPatch(patch.Item1, patch.Item2, patch.Item3);
        DrawCueFloor(s);
        DrawRailGuns(lesson);
        int next = lesson.NextLight;
        // The trail to the next lamp shows only while there is no stand goal; a negative NextLight
        // means no lamp is waiting.
        if (next >= 0 && lesson.Goal == null) DrawLightTrail(s.Player, lesson.Path[next], TutorialCoach.LightReach);
        // PathLit is read by the same index as Path, so the two must stay the same length.
        for (int i = 0; i < lesson.Path.Count; i++) DrawChalkLight(lesson.Path[i], lesson.PathLit[i], i, i == next);
        if (lesson.Goal is { } goal)
        {
            if (lesson.Trail) DrawLightTrail(s.Player, goal, lesson.GoalRadius);
            DrawStandRing(goal, lesson.GoalRadius);
        }
        if (lesson.SweetSpots) DrawSkimStrips(s);
        if (lesson.ResonanceLamps) LightResonanceLamps(s.DodgeChain);
        // Lamps from index Tally up to the goal are drawn unlit.
        for (int i = 0; i < lesson.TallyGoal; i++) DrawStoneLamp(TallyLampAt(lesson, i), i < lesson.Tally, 0.8f);
        if (lesson.GrazeRing) DrawCloseDodgeReach(s);
        if (lesson.HitboxHighlight) DrawHitboxOutline(s);
        DrawAfflictionMark(s);
        foreach (var (key, where, onPlayer) in lesson.Glyphs)
        {
            // A glyph on the player is offset from the player's screen spot by zoom-scaled units,
            // so it follows the player; otherwise the glyph is placed at a world position.
            var screen = onPlayer ? World(s.Player) + new Vector2((float)where.X, (float)where.Y) * (float)Zoom : World(where);
            DrawChalkedKey(key, screen);
        }
    }

    /// <summary>
    /// A row centred on TallyAt, 34 units apart: a goal of 5 gives offsets -68, -34, 0, 34, 68, and
    /// a goal of 4 gives -51, -17, 17, 51.
    /// </summary>
    private static Vec TallyLampAt(TutorialCoach lesson, int index) => lesson.TallyAt + new Vec(34 * (index - (lesson.TallyGoal - 1) / 2.0), 0);

    /// <summary>Resonance's chain lamps sit in one row at a fixed height - a
    /// pattern read, not a measurement, so they spread by index.</summary>
    private static Vec ResonanceLampAt(int index) => new(-110 - 55 * index, -130);

    private void DrawGreenLane(double top, double bottom)
    {
        // The lane always spans x from -520 to 520, whatever the band's height.
        var lane = new[] { new Vec(-520, top), new Vec(520, top), new Vec(520, bottom), new Vec(-520, bottom) };
        // Opacity breathes between 0.10 and 0.22.
        FillWorld(lane, Canvas.WithOpacity(ChalkGreen, 0.16f + 0.06f * (float)Math.Sin(Time * 4)));
        GreenDashes(top);
        GreenDashes(bottom);
        // Chevrons march along the middle of the lane.
        double mid = (top + bottom) / 2, reach = Math.Min(18, (bottom - top) / 4);
        var bar = Canvas.WithOpacity(ChalkGreen, 0.6f);
        // The offset slides 60 units a second and wraps every 90, so the chevron pattern repeats
        // every 1.5 seconds. Each chevron's arms are at most 18 units, or a quarter of the lane's
        // height if that is less.
        double walk = Measures.Mod(Time * 60, 90);
        for (int segment = 0; -520 + walk + 90 * segment < 520; segment++)
        {
            double x = -520 + walk + 90 * segment;
            var centre = new Vec(x + 8, mid);
            foreach (int side in Sides)
                Line(new Vec(x - 8, mid + side * reach), centre, bar, 2);
        }
    }

    /// <summary>A row of green chalk dashes along one edge of the lane.</summary>
    private void GreenDashes(double y)
    {
        var dash = Canvas.WithOpacity(ChalkGreen, 0.9f);
        double fat = Math.Max(2, 3 * Zoom);
        // 1040 units over 26 dashes makes a 40-unit span: a 24-unit dash and a 16-unit gap.
        const int count = 26, span = 520 * 2 / count;
        for (int i = 0; i < count; i++)
        {
            double x = i * span - 520;
            Line(new Vec(x, y), new Vec(x + 24, y), dash, fat);
        }
    }

    /// <summary>An affliction patch: a pulsing disc in the condition's own colour,
    /// a fainter wider one, a turning dashed rim, and ten motes rising from it.</summary>
    private void DrawAfflictionPatch(Vec centre, double reach, string status)
    {
        var chalk = AfflictionTone(status);
        Circle(centre, reach, Canvas.WithOpacity(chalk, 0.22f + 0.06f * (float)Math.Sin(Time * 3)));
        Circle(centre, reach * WardenSinks, Canvas.WithOpacity(chalk, 0.2f));
        DashedRing(World(centre), (float)(reach * Zoom), Canvas.WithOpacity(chalk, 0.9f), Time * 0.5, 2);
        // Ten motes, a pure function of time, circle slowly and rise, fading as
        // they climb.
        int speck = Fleck(3);
        for (int i = 0; i < 10; i++)
        {
            // i * 37 % 10 visits each of 0..9 exactly once, so every mote gets its own radius
            // step.
            double dropped = BurstFrom + 0.07 * (i * 37 % 10);
            // The height wraps back to the floor at ShotsReach, and the mote's opacity falls
            // linearly to zero on the way up.
            double rise = Measures.Mod(Time * 20 + i * 13, ShotsReach);
            var spot = World(centre + Vec.Direction(System.Math.PI * 2 * i / 10 + Time * JonesSprays) * (reach * dropped));
            spot.Y -= (float)(rise * Zoom);
            canvas.Rect(new Rectangle((int)spot.X, (int)spot.Y, speck, speck),
                     Canvas.WithOpacity(chalk, (float)(1 - rise / ShotsReach)));
        }
    }

    /// <summary>A lamp on the path: a gold glow once lit; until then a breathing
    /// chalk ring around a cold flame, with a call over the one to light next.</summary>
    private void DrawChalkLight(Vec spot, bool lit, int index, bool upNext)
    {
        var at = World(spot);
        float z = ZoomF;
        float ring = 14 * z;
        if (lit)
        {
            Additive(() => canvas.Glow(at, 2.4f * ring, Canvas.WithOpacity(LampFlame, 0.55f)));
            canvas.Circle(at, 0.8f * ring, Canvas.Gold);
            canvas.Circle(at, 0.4f * ring, Color.White);
            return;
        }
        // Each later lamp breathes a little out of step with the one before;
        // the flame inside waits, unlit.
        float breath = 0.5f + 0.5f * Swing(4, -0.6 * index);
        // breath runs from 0 to 1, so the fill's opacity runs from 0.15 to 0.3.
        Spot(at, ring, Chalk, 0.15f * (1 + breath));
        canvas.Circle(at, ring, Canvas.WithOpacity(Chalk, 0.85f), System.Math.Max(1.5f, 2 * z));
        SmallFlame(at, 6 * z, 3.5f * z, 2 * z, Canvas.WithOpacity(LampShade, 0.9f));
        canvas.Circle(at, 2, Chalk);
        if (upNext) DrawNextLightCall(at, ring, z);
    }

    /// <summary>A small flame, point up, drawn as one triangle.</summary>
    private void SmallFlame(Vector2 at, float tall, float half, float under, Color tone)
    {
        Triangle(at - tall * Vector2.UnitY, at + new Vector2(half, under), at + new Vector2(-half, under), tone);
    }

    /// <summary>The lamp to light next: a green ring that blinks, a ping travelling
    /// outward, a pulsing glow, and a bobbing arrow pointing down at it.</summary>
    private void DrawNextLightCall(Vector2 at, float ring, float z)
    {
        float blink = 0.5f + 0.5f * Swing(8, 0);
        canvas.Circle(at, ring + 2 * z, Canvas.WithOpacity(ChalkGreen, 0.55f + 0.45f * blink), System.Math.Max(2, 3 * z));
        Ping(at, ring, 30 * z, Time * BackingOff, ChalkGreen, 0.85f);
        // A soft glow pulses with the blink.
        Additive(() => canvas.Glow(at, 2.2f * ring, Canvas.WithOpacity(ChalkGreen, CrispSquashMost + 0.2f * blink)));
        // The absolute swing makes the arrow bounce upward off the ring rather than dipping into
        // it.
        var tip = at - new Vector2(0, ring + 8 * z * (1 + System.Math.Abs(Swing(EyeWinks, 0))));
        Triangle(tip, tip + new Vector2(-9, -11) * z, tip + new Vector2(9, -11) * z, ChalkGreen);
        // The shaft sits above the head, so the arrow points down at the lamp.
        var shaft = new Rectangle((int)(tip.X - 3 * z), (int)(tip.Y - 22 * z), System.Math.Max(2, (int)(6 * z)), (int)(12 * z));
        canvas.Rect(shaft, ChalkGreen);
    }

    private void Ping(Vector2 at, float from, float travel, double clock, Color tone, float strength)
    {
        // One ping per unit of clock: the ring grows outward and fades to nothing, then restarts.
        float u = (float)Measures.Mod(clock, 1);
        canvas.Circle(at, from + travel * u, Canvas.WithOpacity(tone, strength * (1 - u)), 2);
    }

    /// <summary>A dotted chalk trail from one point toward another, stopping short
    /// of it; the dots flow forward so the direction reads as motion.</summary>
    private void DrawLightTrail(Vec from, Vec to, double stopShort)
    {
        var along = to - from;
        // The trail stops short of the target, and anything under 20 units is skipped; this also
        // returns before a zero-length vector is normalised.
        double length = along.Length - stopShort;
        if (length < 20) return;
        var way = along.Normalized;
        int speck = Fleck(3);
        // A dot every 32 units, fading in over a shot's reach from either end.
        for (double at = 16 + Measures.Mod(Time * 70, 32); at < length; at += 32)
        {
            // Dots fade in over ShotsReach from each end, so short trails never reach full
            // strength.
            float shown = (float)System.Math.Clamp(System.Math.Min(at, length - at) / ShotsReach, 0, 1);
            var spot = World(from + way * at);
            Additive(() => canvas.Glow(spot, (float)(8 * Zoom), Canvas.WithOpacity(ChalkGreen, 0.5f * shown)));
            canvas.Rect(new Rectangle((int)spot.X - speck / 2, (int)spot.Y - speck / 2, speck, speck), Canvas.WithOpacity(Chalk, shown));
        }
    }

    /// <summary>A spot to go and stand on: a breathing green ring with four
    /// arrowheads turning around it, pointing in.</summary>
    private void DrawStandRing(Vec spot, double reach)
    {
        var at = World(spot);
        float ring = (float)reach * ZoomF;
        float breath = 0.5f + 0.5f * Swing(4, 0);
        Spot(at, ring, ChalkGreen, 0.12f + 0.1f * breath);
        canvas.Circle(at, ring, ChalkGreen, System.Math.Max(2, 3 * ZoomF));
        // Four arrowheads a quarter turn apart orbit at 0.5 radians a second; the tip is nearest
        // the ring and the tail is outward, so they point in.
        foreach (var turn in new[] { 0.0, 0.25, 0.5, 0.75 })
        {
            var dir = ScreenWay(Time * 0.5 + System.Math.PI * 2 * turn);
            var tip = at + dir * (ring + 4 + 6 * breath);
            var tail = tip + dir * 12;
            var wing = 7 * new Vector2(-dir.Y, dir.X);
            Triangle(tip, tail + wing, tail - wing, ChalkGreen);
        }
    }
}
