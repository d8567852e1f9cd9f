/*
 * Draws the lasting floor marks left by twirl dodges, the scarf ribbon wrapped round the body,
 * shop preview figures of each move, and the pet's echo of the live dodge. DrawTwirlFloor walks
 * twirlMarks each frame and picks a drawing by each mark's Kind string, handing the grab swirl and
 * the sink pool to helpers that the preview path reuses. The live scarf and the preview both draw
 * the ribbon in two calls, the back half before the body and the front half after it. SetPetEcho
 * reads the shared dodge state and writes the petEcho fields for later drawing.
 */
using System;
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    /// <summary>Draws the twirl marks left on the floor: grab's swirl, dust puffs, prints, sink's
    ///  pool, drips, the scarf's wind flecks and spreading rings.</summary>
    private void DrawTwirlFloor(Simulation s)
    {
        if (twirlMarks.Count == 0)
            return;

        // A CosmeticDim at or below zero hides every floor mark; dim scales the dust, print, drip
        // and pool opacities, while cap (FlashCap times dim) scales the wind and ring opacities.
        float dim = CosmeticDim;
        if (dim <= 0f)
            return;
        float z = (float)Zoom;
        float cap = FlashCap * dim;
        // Dot size never drops below one pixel: at Zoom 0.5 it is 1.2 × 0.5 = 0.6, raised to 1.
        float px = Math.Max(1f, 1.2f * z);

        var moves = feel.Moves;
        // The swirl, pool and wind are drawn at the player's current feet rather than at the
        // mark's own spot, so they follow the player.
        var feet = World(s.Player);
        foreach (var mark in twirlMarks)
        {
            // Each kind divides this age by its own duration to get its progress p.
            double age = Time - mark.Born;
            var at = World(mark.At);
            int side = mark.Side;
            string kind = mark.Kind;

            if (kind == "swirl")
            {
                // Grab's arc, swept round the player's feet.
                DrawGrabSwirl(feet, age / moves.Seconds("twirl_grab"), side, mark.Peak, z, px, cap);
                continue;
            }

            if (kind == "dust" || kind == "puff" || kind == "settle")
            {
                // Marks past their progress are skipped here but stay in twirlMarks.
                double p = age / moves.MarkSeconds;
                if (p > 1)
                    continue;
                // Puffs spread up and outward, growing as they fade.
                bool degraded = kind == "dust";
                // Dust asks Pieces for four bursts; puff and settle ask for two.
                int bursts = Pieces(degraded ? 4 : 2);
                for (int i = 0; i < bursts; i++)
                {
                    // Angles sit evenly across a half-turn; with two bursts they are π/4 and 3π/4,
                    // and the negated cosine and sine send one up-left and one up-right.
                    double angle = Math.PI * (i + 0.5) / bursts;
                    var offset = new Vector2((float)(-Math.Cos(angle) * (3 + 9 * p)) * z, (float)(-Math.Sin(angle) * 3 * p - 2 * p) * z);
                    // The radius grows from 2.5 to 5.5 times zoom over the mark, and each ellipse
                    // is 0.7 as tall as it is wide.
                    float rad = (float)(2.5 + 3 * p) * z;
                    canvas.SoftEllipse(at + offset, rad, rad * 0.7f, Canvas.WithOpacity(TwirlDust, (float)(FloatBreath * (1 - p)) * dim));
                }
                continue;
            }

            if (kind == "print" || kind == "print2")
            {
                // One print, or a pair side by side for the double.
                double p = age / moves.MarkSeconds;
                if (p > 1)
                    continue;
                var ink = Canvas.WithOpacity(TwirlInk(TwirlChalk), (float)(0.55 * (1 - p)) * dim);
                // print2 runs the loop for print = -1 and 1, giving two pads 3 × zoom either side
                // of the mark; a single print runs only print = 0.
                int print = kind == "print2" ? -1 : 0;
                for (; print <= (kind == "print2" ? 1 : 0); print += 2)
                {
                    var pad = at + new Vector2(print * 3 * z, 0f);
                    Dot(pad, px * 1.6f, ink);
                    Dot(pad + new Vector2(-1.2f * z, -1.8f * z), px, ink);
                    Dot(pad + new Vector2(1.2f * z, -1.8f * z), px, ink);
                }
                continue;
            }

            if (kind == "pool")
            {
                // Sink's stain, drawn at the feet.
                DrawInkPool(feet, age / moves.Seconds("twirl_sink"), z, px, dim, cap);
                continue;
            }

            if (kind == "drip")
            {
                // Drops flung up and out, falling back as they spread.
                double p = age / moves.MarkSeconds;
                if (p > 1)
                    continue;
                int drops = Pieces(4);
                for (int i = 0; i < drops; i++)
                {
                    // Spreads drops symmetrically about the mark; four drops give offsets -6, -2,
                    // 2 and 6.
                    double jx = (i - (drops - 1) / 2.0) * 4;
                    // The height follows a sine arch that returns to zero once p × BurstEnds
                    // reaches 1 and then stays there; odd drops peak at 9 instead of 7 before the
                    // TwirlTone scale.
                    double drop = Math.Sin(Math.PI * Math.Min(1, p * BurstEnds)) * (7 + 2 * (i % 2)) * TwirlTone;
                    var pos = at + new Vector2((float)(jx * (JonesSprays + JonesSprays * p)) * z, (float)(-drop) * z);
                    Dot(pos, px * 1.3f, Canvas.WithOpacity(InkPool, (float)(HeldHigh * (1 - p)) * dim));
                }
                continue;
            }

            if (kind == "wind")
            {
                double p = age / moves.Seconds("twirl_scarf");
                // Head angle and fade both take p clamped to 1.
                if (p > 1.15)
                    continue;
                double head = ScarfHead(Math.Min(1, p), side);
                double fade = Math.Sin(Math.Min(1, p) * Math.PI);
                var ink = Canvas.WithOpacity(ScarfColours().Item1, (float)(TentacleRise * fade) * cap);
                int flecks = Pieces(3);
                // Each fleck leaves four trailing dots, each a further FitEase radians back
                // against the turn, with opacity 1, 0.75, 0.5 and 0.25.
                for (int k = 0; k < flecks; k++)
                    for (int step = 0; step < 4; step++)
                        Dot(Around(feet, head + 2 * Math.PI * k / flecks - side * step * FitEase, 17f * z, 6.5f * z), px, ink * (1f - step / 4f));
                continue;
            }

            // Any kind not matched above draws nothing.
            if (kind != "ring")
                continue;

            // The ring spreads out and fades; a peak mark echoes it once, a beat behind.
            int rings = mark.Peak ? 2 : 1;
            for (int echo = 0; echo < rings; echo++)
            {
                // The echo ring starts FitEase later, so a negative p means it has not begun.
                double p = (age - echo * FitEase) / moves.MarkSeconds;
                if (p < 0 || p > 1)
                    continue;
                // The radius grows from 9 to 23 times zoom, and the ring is flattened to 0.38 of
                // its width.
                float radius = (float)(9 + 14 * p) * z;
                int pieces = Pieces((int)(20 * TwirlTone + 0.5));
                var ink = Canvas.WithOpacity(TwirlInk(TwirlChalk), (float)(0.5 * (1 - p)) * cap);
                for (int i = 0; i < pieces; i++)
                    Dot(Around(at, 2 * Math.PI * i / pieces, radius, radius * 0.38f), px, ink);
            }
        }
    }

    /// <summary>Grab's swirl round the feet: the arc sweeps out and then fades, with flecks rising
    ///  along it.</summary>
    private void DrawGrabSwirl(Vector2 feet, double u, int side, bool peak, float z, float px, float cap)
    {
        if (u > 1.35)
            return;
        // The sweep finishes when u reaches WardenSinks; eased is an ease-out, so p = 0.5 gives
        // 0.75 of the reach.
        double p = Math.Min(1, u / WardenSinks);
        double eased = 1 - (1 - p) * (1 - p);
        // Full strength holds until the sweep ends, then falls linearly and reaches zero 0.65
        // later in u.
        double fade = u < WardenSinks ? 1 : Math.Max(0, 1 - (u - WardenSinks) / 0.65);
        double reach = (peak ? Math.PI * 2 : Math.PI * 1.64) * eased;
        // The sweep runs in the -side direction from a start angle mirrored by side.
        double start = side < 0 ? Math.PI * 0.85 : Math.PI * 0.15;
        double tail = peak ? Math.PI * 2 : 2.4;

        int flecks = Pieces((int)((peak ? 8 : 4) * TwirlTone + 0.5));
        var ink = TwirlInk(SwirlGold);
        float width = Math.Max(1f, 1.1f * z);
        float across = 22f * z;
        float deep = 8f * z;
        Additive(() =>
        {
            // The visible arc is at most tail radians long, so a non-peak swirl never shows more
            // than 2.4 radians even when its reach is 1.64π.
            double tailFrom = Math.Min(reach, tail);
            const int Steps = 28;
            for (int step = 0; step < Steps; step++)
            {
                double start01 = step / (double)Steps;
                double end01 = (step + 1) / (double)Steps;
                // Step 0 begins at the swept head; opacity 0.9 × end01 rises from 0.9/28 at that
                // end to 0.9 at the far end.
                double from = start - side * (reach - start01 * tailFrom);
                double to = start - side * (reach - end01 * tailFrom);
                canvas.Line(Around(feet, from, across, deep), Around(feet, to, across, deep), Canvas.WithOpacity(ink, (float)(0.9 * end01 * fade) * cap), width);
            }
            for (int k = 0; k < flecks; k++)
            {
                double angle = start - side * reach * (k + 0.5) / flecks;
                // Flecks rise with u at 6, 9 or 12 per unit, cycling by k % 3, and fade in over
                // the first quarter of u through Min(1, u * 4).
                double rise = u * (6 + 3 * (k % 3));
                var pos = Around(feet, angle, 24f * z, 9f * z) - new Vector2(0f, (float)rise * z);
                Dot(pos, px * 1.4f, Canvas.WithOpacity(ink, (float)(WardenSinks * fade * Math.Min(1, u * 4)) * cap));
            }
        });
    }

    /// <summary>Sink's stain: spreads, holds, then shrinks away, with a rim of dots rippling out
    ///  during the first half.</summary>
    private void DrawInkPool(Vector2 feet, double u, float z, float px, float dim, float cap)
    {
        if (u > BackingOff)
            return;
        // The spread rises to 1 by BeardDamping, holds until 0.62, then shrinks over the last
        // 0.38; u = 0.81 gives 0.19 / 0.38 = 0.5, and the clamp keeps any u past 1 at zero.
        double from = Math.Clamp(u < BeardDamping ? u / BeardDamping : u < 0.62 ? 1 : (1 - u) / 0.38, 0, 1);
        // The stain widens from 12 to 16 times zoom and grows in height from 4.5 to 6.
        float width = (float)(12 + 4 * from) * z;
        float height = (float)(4.5 + 1.5 * from) * z;
        canvas.Ellipse(feet, width, height, Canvas.WithOpacity(InkPool, (float)(JonesSprays * from) * dim));
        if (u < 0.5)
        {
            double p = u / 0.5;
            int pieces = Pieces((int)(16 * TwirlTone + 0.5));
            var rim = Canvas.WithOpacity(TwirlInk(InkRim), (float)(JonesSprays * (1 - p)) * cap);
            for (int i = 0; i < pieces; i++)
            {
                double angle = 2 * Math.PI * i / pieces;
                // Rim dots ride the pool's own ellipse, pushed out by 6 × p sideways and
                // GangwayPause × p vertically as they fade.
                Dot(feet + new Vector2((float)Math.Cos(angle) * (width + (float)(6 * p) * z), (float)Math.Sin(angle) * (height + (float)(GangwayPause * p) * z)), px, rim);
            }
        }
    }

    private (Color, Color) ScarfColours()
    {
        // An empty garb or garb_tiny uses the player's own scarf marks; any other garb uses its
        // own.
        string mark = Outfit.Garb is "" or "garb_tiny" ? "player#scarf" : "garb/" + Outfit.Garb + "#scarf";
        var pair = canvas.Marks(mark);
        // Each mark entry is read as an RGB triple, and fewer than two entries fall back to the
        // fixed pair.
        return pair.Count >= 2
            ? (new Color(pair[0][0], pair[0][1], pair[0][2]), new Color(pair[1][0], pair[1][1], pair[1][2]))
            : (new Color(232, 166, 78), new Color(168, 112, 42));
    }

    /// <summary>The scarf's head angle: still until a tenth of the move, one full eased turn by 0.85.</summary>
    private static double ScarfHead(double p, int side)
    {
        // shown is 0 until p = 0.1 and 1 from p = 0.85; p = 0.475 gives shown 0.5, an eased 0.75
        // turn, so the result is -side × 1.5π.
        double shown = Math.Clamp((p - 0.1) / 0.75, 0, 1);
        return -side * Math.PI * 2 * (1 - (1 - shown) * (1 - shown));
    }

    /// <summary>Draws the scarf's wrap round the body while the scarf dodge runs, in pink when hit.</summary>
    private void DrawScarfRibbon(Vector2 feet, Vector2 stretch, bool front, bool hit)
    {
        if (!dodge.Active || dodge.Move != "twirl_scarf")
            return;
        var colours = hit ? (new Color(255, 208, 216), new Color(240, 160, 184)) : ScarfColours();
        ScarfRibbon(feet, stretch, front, dodge.Progress, dodge.Side, (float)Zoom, colours);
    }

    private void ScarfRibbon(Vector2 feet, Vector2 stretch, bool front, double p, int side, float z, (Color, Color) colours)
    {
        double head = ScarfHead(p, side);
        double drawn = Math.Abs(head);
        float width = Math.Max(1.5f, 2.6f * z);
        var neck = feet + new Vector2(0f, -19.5f * z * stretch.Y);
        Vector2 At(double a) => neck + new Vector2((float)Math.Cos(a) * 15f * z * stretch.X, (float)Math.Sin(a) * 5f * z);
        var (inner, outer) = colours;
        // The ribbon stays opaque to p = 0.85, then fades linearly; p = 0.925 gives 0.5.
        float fade = p >= 1 ? 0f : p <= 0.85 ? 1f : (float)((1 - p) / 0.15);
        const int Whole = 20;
        for (int step = 0; step < Whole; step++)
        {
            // Segments are 0.13 radians each, up to 20 (2.6 radians); nothing is drawn until the
            // head has turned past 0.08, since step 0 ends at 0.13.
            double near = step * 0.13;
            double far = (step + 1) * 0.13;
            if (far > drawn + 0.05)
                break;
            // Segments trail back from the head toward the start angle.
            double from = head + side * near;
            double to = head + side * far;
            // Only segments whose midpoint sine matches front are drawn, so the two calls together
            // draw each segment once.
            if (Math.Sin((from + to) / 2) > 0 == front)
                canvas.Line(At(from), At(to), Canvas.WithOpacity(step % 4 == 3 ? outer : inner, fade * (1f - 0.5f * step / Whole)), width * (1f - 0.45f * step / Whole));
        }
    }

    // ---- Twirl previews ----

    /// <summary>Draws one move's figure as a preview at a given time into the move: its pose, its
    ///  floor trace, and the scarf's wrap behind and in front of the body.</summary>
    public void DrawTwirlFigure(string move, Vector2 feet, float pixel, double since, int side = 1, bool shadow = true)
    {
        // A fresh DodgeReaction is used, so previews never touch the live dodge; a negative since
        // leaves it untriggered and skips the floor trace.
        var clocked = new DodgeReaction();
        clocked.Wear(move, feel.Moves);
        clocked.Reset(feel.Twirl);
        if (since >= 0)
        {
            clocked.Trigger(side < 0 ? -1 : 1, false);
            clocked.Update(since);
        }

        string view = PreviewView(clocked.Views);
        var pose = clocked.PoseFor("down") ?? TwirlPose.Standing;
        var stretch = new Vector2((float)(clocked.Width * pose.Width), (float)pose.Height);
        // A pose's own facing overrides the preview view.
        if (pose.Facing != "")
            view = pose.Facing;
        string art = canvas.FrameKey("player/walk", 0, view);
        // The pose's frame is used only when the canvas has it, and a negative lean picks the
        // left-facing frame.
        if (pose.Frame != "")
        {
            string framed = canvas.FrameKey("player/" + pose.Frame, pose.FrameIndex, pose.Lean < 0 ? "left" : "right");
            if (canvas.Has(framed))
                art = framed;
        }
        // With no texture nothing is drawn, floor trace included.
        var pic = canvas.Has(art) ? canvas.Texture(art) : null;
        if (pic == null)
            return;
        float z = pixel;
        float px = Math.Max(1f, 1.2f * z);
        double seconds = feel.Moves.Seconds(clocked.Move);
        double u = since / seconds;
        // The preview swirl is never a peak and draws with a cap of 1.
        if (since >= 0 && clocked.Move == "twirl_grab")
            DrawGrabSwirl(feet, u, side, false, z, px, 1f);
        if (since >= 0 && clocked.Move == "twirl_sink")
            DrawInkPool(feet, u, z, px, 1f, 1f);
        if (shadow)
            canvas.Ellipse(feet, 13f * z, 5f * z, PlayerShadow);
        // The body slides sideways by the pose and lifts by the reaction's Lift.
        var at = feet + new Vector2((float)pose.Slide * z, -(float)clocked.Lift * z);
        bool behind = clocked.Active && clocked.Move == "twirl_scarf";
        // Previews ignore the outfit and use the player's plain scarf colours.
        var scarfInk = PlainScarf();
        if (behind)
            ScarfRibbon(at, stretch, false, clocked.Progress, clocked.Side, z, scarfInk);
        var anchor = canvas.Feet(art);
        if (pose.Sunk > 0)
        {
            // A sunk pose crops rows off the sprite's bottom and raises the origin to match, so it
            // sinks into the floor; anchor.Y 30 with Sunk 4 cuts 12 and draws the top 18 rows, and
            // at least 3 rows always remain.
            int cut = Math.Min((int)anchor.Y - 3, pose.Sunk * 3);
            canvas.ImagePart(art, at, z, 0f, Color.White, new Vector2(anchor.X, anchor.Y - cut), stretch, new Rectangle(0, 0, pic.Width, (int)anchor.Y - cut), SpriteEffects.None);
        }
        else if (pose.Transformed)
        {
            // A transformed pose turns the sprite by Quarter quarter-turns about its centre,
            // offsetting the position so the feet stay put; odd quarters swap in half the width
            // for the vertical offset.
            var half = new Vector2(pic.Width, pic.Height) / 2f;
            var spin = (half - anchor) * z * stretch;
            bool swapped = pose.Quarter % 2 == 1;
            var z2 = swapped ? at + new Vector2(spin.X, -pic.Width * z * stretch.X / 2f) : at + spin;
            canvas.ImagePart(art, z2, z, pose.Quarter * (float)(System.Math.PI / 2), Color.White, half, stretch, null, pose.Mirror ? SpriteEffects.FlipVertically : SpriteEffects.None);
        }
        else
        {
            canvas.ImagePart(art, at, z, 0f, Color.White, anchor, stretch, null, SpriteEffects.None);
        }

        // The scarf's front half goes over the body.
        if (behind)
            ScarfRibbon(at, stretch, true, clocked.Progress, clocked.Side, z, scarfInk);
    }

    private (Color, Color) PlainScarf()
    {
        var pair = canvas.Marks("player#scarf");
        return pair.Count >= 2
            ? (new Color(pair[0][0], pair[0][1], pair[0][2]), new Color(pair[1][0], pair[1][1], pair[1][2]))
            : (new Color(232, 166, 78), new Color(168, 112, 42));
    }

    /// <summary>One of the shop's twirl items playing its move in place as its icon, on the real
    ///  move clock; its rank staggers the start so neighbouring icons don't move in step.</summary>
    private void DrawTwirlIcon(string id, Vector2 centre, double clock)
    {
        // Rank staggers the clock by 0.27 each, and an id missing from the catalogue counts as
        // rank 0.
        double phase = clock + (DralaLin.Core.ShopCatalog.Find(id)?.Rank ?? 0) * 0.27;
        // The turn's direction alternates from one period to the next.
        int side = (int)System.Math.Floor(phase / GapGuideLife) % 2 == 0 ? 1 : -1;
        // Each period opens with since below zero for TentacleRise, showing the still figure
        // before the move plays.
        DrawTwirlFigure(id, centre + new Vector2(0, 15), 0.8f, phase % GapGuideLife - TentacleRise, side);
    }

    private void SetPetEcho()
    {
        // Cleared every call, so no echo is drawn without a dodge or during twirl_classic.
        petEcho = false;
        if (!dodge.Active || dodge.Move == "twirl_classic")
            return;

        // The echo lags the dodge by EyeLeft, and span arches from 0 up to 1 and back to 0.
        double p = Math.Clamp(dodge.Progress - EyeLeft, 0, 1);
        double span = Math.Sin(Math.PI * p);
        // The pet echoes the player's move, its offsets scaled by the twirl tone.
        float tone = (float)TwirlTone;
        // Moves not listed still echo, with zero offset and no spin.
        petEchoOffset = Vector2.Zero;
        petEchoSpin = 0;
        switch (dodge.Move)
        {
            case "twirl_grab":
                petEchoOffset = new Vector2(0, (float)(4 * span) * tone);
                break;
            case "twirl_flip":
                petEchoOffset = new Vector2(0, (float)(-8 * span) * tone);
                break;
            case "twirl_wheel":
                // The wheel eases out to one full turn in the dodge's direction and is not scaled
                // by tone.
                petEchoSpin = (float)(dodge.Side * Math.PI * 2 * (1 - (1 - p) * (1 - p)));
                break;
            case "twirl_sink":
                petEchoOffset = new Vector2(0, (float)(3 * span) * tone);
                break;
            case "twirl_scarf":
                // The scarf echo sways left and right through one full sine cycle.
                petEchoOffset = new Vector2((float)(dodge.Side * 4 * Math.Sin(Math.PI * 2 * p)) * tone, 0);
                break;
        }

        petEcho = true;
    }
}
