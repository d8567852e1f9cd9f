using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Presentation.Art;
using DralaLin.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

/// <summary>The game: a coast wakes, the pirates move in, and one Aura answers.</summary>
public sealed partial class ArenaGame : Game
{
    /// <summary>Entrances and exits share one shape (Shapes.StepBackandForth).</summary>
    private static float Ease(double t) => (float)Measures.Smoothstep(t);

    /// <summary>Unmoved 0..1 facts about a tile, chosen once and never drawn twice, so a
    /// redraw alters only the transition being played (and only while one is playing).</summary>
    private static float Hash(int seed, int salt) => (float)Scatter.Fraction(seed, salt);

    /// <summary>The running transition's two faces by look. A check, not a lookup, because the
    /// look can change mid-run (Settings.Background offers "wake") and the cover must follow.</summary>
    private Cover Running => transition switch
    {
        "menu" => MenuCover,
        "fade" => FallCover,
        "triumph" => GoldCover,
        _ => EntryCovers.GetValueOrDefault(coverLook, EntryCovers["cove"]),
    };

    // AURA's own wipes (portable/studies/DIRECTIONS.md): each swaps its pair of colours, never
    // layers another one, worked in whole 20px tiles like the scene's own windup marks (a
    // lower-resolution field of the same colours reads as laggy, not styled).
    /// <summary>From the left edge. (col, row, cols, rows) -&gt; 0 at the edge the sweep starts,
    /// 1 at the far edge; larger values of the same shape follow it.</summary>
    private static float SweepFromLeft(int col, int row, int cols, int rows) =>
        (col + row * 0.35f) / (cols + rows * 0.35f);

    /// <summary>From the top. Row is the whole key, with a little break so the line is not
    /// machined.</summary>
    private static float FallFromTop(int col, int row, int cols, int rows) =>
        0.7f * row / rows + 0.3f * Hash(col, 101);

    /// <summary>Expanding from the middle, not equal rings but equal measured distance,
    /// corrected for the window's shape.</summary>
    private static float RingsFromMiddle(int col, int row, int cols, int rows)
    {
        // Both axes are centred on the middle. y is scaled by rows/cols so one unit is one column
        // width either way, which keeps the rings round on a wide window.
        var x = (col + 0.5f) / cols - 0.5f;
        var y = ((row + 0.5f) / rows - 0.5f) * rows / cols;
        // Dividing by 0.62 sets where the value reaches 1. On a 40x20 grid the corner tile sits
        // about 0.542 out and gives 0.875, and anything past 0.62 clamps to 1.
        return Math.Min(1f, MathF.Sqrt(x * x + y * y) / 0.62f);
    }

    /// <summary>The swell in lines, every fourth row, edges blunted where the water
    /// breaks (2*sin(0.3c), the same break the tide wears).</summary>
    private static bool SwellLines(int col, int row, float turn) =>
        (row + (int)MathF.Round(2 * MathF.Sin(col * 0.3f))) % 4 == 0;

    /// <summary>Up out of the ground, broken the way the scene's own tide is broken: the
    /// bottom rows first, the line wavering with the same break.</summary>
    private static float RisingTide(int col, int row, int cols, int rows)
    {
        float wobble = 2 * MathF.Sin(col * 0.3f);
        // The bottom row starts at (2 + wobble) / (rows + 4), and the wobble runs from -2 to 2.
        // With rows = 30 and no wobble that is 2/34, about 0.06. The top row stays below (rows +
        // 3) / (rows + 4), so the clamp only trims the wobble.
        return Math.Clamp((rows - 1 - row + 2 + wobble) / (rows + 4), 0, 1);
    }

    /// <summary>Up the wall in broken courses.</summary>
    private static float StoneCourses(int col, int row, int cols, int rows)
    {
        // Blocks are four tiles wide, and odd rows shift by two tiles, so the courses are
        // staggered like brickwork. Every tile in one block shares a single Hash.
        var course = (col + (row % 2) * 2) / 4;
        return 0.8f * (rows - 1 - row) / rows + 0.2f * Hash(course, row + 200);
    }

    /// <summary>Pushes out from six seeded stars: the tiles nearest a star turn first.</summary>
    private static float FromStars(int col, int row, int cols, int rows) =>
        Math.Min(1, StarDistance(col, row, cols, rows) / 18);

    /// <summary>
    /// The distance is in tiles, to the nearest of six stars. The stars are seeded from Hash, so
    /// they sit in the same places on every run.
    /// </summary>
    private static float StarDistance(int col, int row, int cols, int rows)
    {
        float best = float.MaxValue;
        for (var star = 0; star < 6; star++)
        {
            var dx = col - Hash(star, 201) * cols;
            var dy = row - Hash(star, 202) * rows;
            best = Math.Min(best, MathF.Sqrt(dx * dx + dy * dy));
        }
        return best;
    }

    /// <summary>A diagonal sweep with every other tile held back, so the front crosses
    /// as a checker.</summary>
    private static float GildedChecker(int col, int row, int cols, int rows) =>
        0.8f * (col + row) / (cols + rows) + 0.2f * ((col + row) % 2);

    /// <summary>In from both sides, the middle the last to be reached, its line wandering
    /// every two rows.</summary>
    private static float FromBothSides(int col, int row, int cols, int rows)
    {
        // The middle line shifts by up to ±2 columns, and each pair of rows shares one shift
        // because row/2 is the seed.
        var middle = cols / 2f + (Hash(row / 2, 301) - 0.5f) * 4;
        // The edge columns come out near 0 and the wandering middle comes out 1, so the sides turn
        // first.
        return Math.Clamp(1 - Math.Abs(col + 0.5f - middle) / (cols / 2f), 0, 1);
    }

    /// <summary>From the top with a spread speed, so the piece runs long.</summary>
    private static float Drips(int col, int row, int cols, int rows) =>
        Math.Min(1, row / (rows * DripSpeed(col)));

    /// <summary>
    /// The pace is between 0.55 and 1.0. In Drips, a column at 0.55 reaches 1 at 55% of its height,
    /// and every row below that clamps and turns together.
    /// </summary>
    private static float DripSpeed(int col) => 0.55f + 0.45f * Hash(col, 401);

    /// <summary>Drips over the whole run: each column's pace is set against the slowest
    /// column, whose last row is the last to turn.</summary>
    private static float DripsToTheEnd(int col, int row, int cols, int rows)
    {
        // The slowest pace is found by scanning every column again for each tile.
        var slowest = float.MaxValue;
        for (var column = 0; column < cols; column++)
        {
            slowest = Math.Min(slowest, DripSpeed(column));
        }
        // The slowest column's ratio is exactly 1, so its last row lands on 1 and every other
        // column finishes earlier. With paces 0.55 and 1.0, the fast column's last row turns at
        // 0.55. Max(1, rows - 1) keeps a one-row grid from dividing by zero.
        return (float)row / Math.Max(1, rows - 1) * slowest / DripSpeed(col);
    }

    /// <summary>The colour of the moving boundary, softened toward the middle under reduced
    /// flash or a soft edge.</summary>
    private Color MovingEdge(Cover cover) =>
        settings.ReducedFlash || SoftEdge ? Color.Lerp(cover.Middle, cover.Edge, 0.4f) : cover.Edge;

    /// <summary>From the far corner toward the lamp, in the same distance reading the rings
    /// use, the tiles by the lamp the last to take it.</summary>
    private static float AwayFromTheLamp(int col, int row, int cols, int rows)
    {
        // The lamp sits 0.86 of the way across and 0.3 of the way down, and y is scaled the same
        // way RingsFromMiddle scales it.
        var x = (col + 0.5f) / cols - 0.86f;
        var y = ((row + 0.5f) / rows - 0.3f) * rows / cols;
        // Tiles near the lamp come out close to 1, so they turn last. Tiles more than 0.95 away
        // clamp to 0.
        return Math.Clamp(1 - MathF.Sqrt(x * x + y * y) / 0.95f, 0, 1);
    }

    /// <summary>An ordered 4x4 dither, a quarter of it seeded per tile so a pattern this
    /// small cannot stay square.</summary>
    private static float Dither(int col, int row, int cols, int rows)
        => 0.75f * DitherRank(col, row) / 15 + 0.25f * Hash(col * 97 + row, 501);

    /// <summary>A tile's position in the order above, anchored to the tile so the lines run
    /// through every piece alike.</summary>
    private static int DitherRank(int col, int row)
    {
        // The low two bits only, so the pattern repeats every four tiles across and down.
        var x = col & 3;
        var y = row & 3;
        var threshold = x ^ y;
        // The bits of x^y are interleaved with the bits of y. The map from (x, y) to the rank is
        // one to one, so each cell of a 4x4 block gets a distinct rank from 0 to 15.
        return (threshold & 1) << 3 | (y & 1) << 2 | (threshold >> 1 & 1) << 1 | y >> 1;
    }

    private void DrawTransition()
    {
        // An empty transition means no cover is running, so nothing is drawn.
        if (transition == "")
        {
            return;
        }
        // coverTime is the length of the coming-in phase and seen is the length of the leaving
        // phase. coverClock runs across both.
        var (coverTime, seen) = CoverTimes;
        var cover = Running;
        var labelled = coverLabel != "";
        // A repeat is the page's own words returning over its own find, so the words hand over
        // at the rising edge (portable/studies/text-cutover.cs) rather than cross-fade in the black.
        var labelReturns = labelled && coverRepeat;
        float tilesIn, tilesOut = 0, textIn = 0, textOut = 0;
        if (coverClock < coverTime)
        {
            var k = coverClock / coverTime;
            // With a label, the tiles finish arriving by 70% of the in-phase, which leaves the
            // rest for the banner.
            tilesIn = Soft(labelled ? k / 0.7 : k);
            if (labelled)
            {
                // The plate opens between k = 0.7 and k = 0.82.
                textIn = Soft((k - 0.7) / 0.12);
            }
            if (labelled)
            {
                // On a repeat the letters appear all at once at k = 0.76. Otherwise they type in
                // between 0.76 and 0.96.
                textOut = labelReturns ? (k >= 0.76 ? 1 : 0) : (float)Math.Clamp((k - 0.76) / 0.2, 0, 1);
            }
        }
        else
        {
            var g = (coverClock - coverTime) / seen;
            tilesIn = 1;
            // Under a first-time label, the tiles hold for 0.2 of the leaving phase before they
            // go.
            tilesOut = Soft(labelled && !labelReturns ? (g - 0.2) / MentorGreetingDelay : g);
            if (coverWipe && WipePace)
            {
                tilesOut = (float)Math.Clamp(g, 0, 1); // marks on a card fade (Reveal); a wipe reads as being wiped
            }
            if (labelled)
            {
                // The banner folds shut over 0.2 of the leaving phase, or over 0.5 on a repeat.
                // textOut stays at 1 so the whole label is shown while it folds.
                var fold = 1 - Soft(g / (labelReturns ? 0.5 : 0.2));
                textIn = fold;
                textOut = 1;
            }
        }
        var area = HudArea;
        canvas.Begin(uiMatrix);
        if (coverWipe)
        {
            // During the in-phase tilesOut is 0, so the wipe shows the whole snapshot until the
            // leaving phase begins.
            DrawWipe(area, cover, tilesOut); // one wavefront: each tile holds a shot of the page in it until the front takes it
        }
        else
        {
            DrawTiles(area, cover, tilesIn, tilesOut);
        }
        // Sparks fly only while the triumph cover is coming in.
        if (transition == "triumph" && coverClock < coverTime)
        {
            DrawSparks(area, cover, (float)(coverClock / coverTime));
        }
        if (labelled && textIn > 0)
        {
            // Open from nothing, grow to full, type in, fold back to nothing.
            DrawBanner(area, cover, textIn, textOut, coverClock >= coverTime);
        }
        canvas.End();
    }

    /// <summary>How much of a tile a wavefront has reached, where the tile sits at
    /// <paramref name="turn"/> on the sweep and the run ends one <paramref name="edge"/>
    /// later, so the turning line is short and the picture holds whole while it crosses.</summary>
    private static float TileShare(float front, float turn, float edge = 0.24f) =>
        Math.Clamp((front * (1 + edge) - turn) / edge, 0, 1);

    /// <summary>The even-tempo order's own turns: each tile's seeded key (hand down, no pattern
    /// naming it) with a seeded unbias, sorted, then ranks spread evenly over [0, 1] with ties
    /// sharing the middle of their run so a draw of equal tiles stays one fill, every rank used
    /// exactly once.</summary>
    private static float[] EvenTurns(Cover cover, int cols, int rows)
    {
        // Tables are cached per cover and grid size, so a window resize builds a new one.
        if (evenTurns.TryGetValue((cover, cols, rows), out var cached))
        {
            return cached;
        }
        var tiles = cols * rows;
        var order = new float[tiles];
        for (var tile = 0; tile < tiles; tile++)
        {
            order[tile] = cover.EvenOrder(tile % cols, tile / cols, cols, rows);
        }

        // The tile index breaks ties, which keeps the order the same from run to run.
        var sorted = Enumerable.Range(0, tiles).OrderBy(tile => order[tile]).ThenBy(tile => tile).ToArray();
        var turns = new float[tiles];
        var start = 0;
        while (start < tiles)
        {
            var end = start;
            // Keys have to match exactly to count as a tie.
            while (end + 1 < tiles && order[sorted[end + 1]] == order[sorted[start]])
            {
                end++;
            }
            // A tied run takes the midpoint of its ranks. With 5 tiles, ranks 1 and 2 both get 1.5
            // / 4 = 0.375. A single tile gets 0 rather than dividing by zero.
            var turn = tiles > 1 ? (start + end) / 2f / (tiles - 1) : 0;
            for (var i = start; i <= end; i++)
            {
                turns[sorted[i]] = turn;
            }
            start = end + 1;
        }
        return evenTurns[(cover, cols, rows)] = turns;
    }

    /// <summary>
    /// The cover's square tiles, rounded a shade and eased: full squares with no gaps, each
    /// one's size and colour keyed off the same <see cref="TileShare"/> (portable/studies/SPEC.md:
    /// the front is as soft as one tile). The shading, once a wavefront has <i>passed</i> a
    /// tile, is that tile's continuing colour rather than noise: a seeded per-tile pick against
    /// the cover's own shade, and a bar position in those tiles (Swell.lines) so the surge is a
    /// moving texture even while its hue is held once turned; containers with no shading pass
    /// none and keep a plain solid.
    /// </summary>
    private void DrawTiles(Rectangle area, Cover cover, float tilesIn, float tilesOut)
    {
        // This is ceiling division, so a part tile at the right or bottom edge is still covered.
        // With 20-pixel tiles, a width of 1030 gives 52 columns.
        var cols = (area.Width + TileSize - 1) / TileSize;
        var rows = (area.Height + TileSize - 1) / TileSize;
        var edge = MovingEdge(cover);
        var even = EvenSweep && cover.EvenOrder != null ? EvenTurns(cover, cols, rows) : null;
        for (var tile = 0; tile < cols * rows; tile++)
        {
            var col = tile % cols;
            var row = tile / cols;
            var turn = even != null ? even[tile] : cover.Turn(col, row, cols, rows);
            // The arriving share minus the leaving share. While tilesOut is 0 this is just the
            // arriving share.
            var overall = TileShare(tilesIn, turn, Edge) - TileShare(tilesOut, turn, Edge);
            if (overall <= 0)
            {
                continue;
            }
            // The size is rounded to an even number of pixels so the inset splits into two whole
            // halves.
            var size = 2 * (int)MathF.Round(overall * TileSize / 2);
            if (size <= 0)
            {
                continue;
            }
            var inset = (TileSize - size) / 2;
            // A tile still growing or shrinking takes the middle colour once mostly there and the
            // moving edge before that; a whole tile takes its shade or its fill.
            var tone = size < TileSize ? overall > 0.6f ? cover.Middle : edge : cover.Shaded?.Invoke(col, row, turn) == true ? cover.Shade : cover.Fill;
            canvas.Rect(new Rectangle(
                area.X + col * TileSize + inset,
                area.Y + row * TileSize + inset,
                size, size), tone);
        }
    }

    /// <summary>
    /// AURA's wipe (portable/studies/DIRECTIONS.md: sweep/fall/rings, whole 20px tiles, colours
    /// only): each tile shows a frozen shot of the page until the wavefront reaches it, then
    /// the tile tightens out to nothing, each from its own share of the front, drawn in the
    /// moving edge's colour early in its turn and the <paramref name="cover"/>'s middle colour
    /// after.
    /// </summary>
    private void DrawWipe(Rectangle area, Cover cover, float front)
    {
        // With no snapshot, the wipe draws nothing at all, not even tiles.
        if (coverSnapshot == null)
        {
            return; // portable/studies/snapshot.cs: no live frame means nothing to wipe over
        }
        var cols = (area.Width + TileSize - 1) / TileSize;
        var rows = (area.Height + TileSize - 1) / TileSize;
        var edge = MovingEdge(cover);
        // WipePace widens the turning band to 0.48 of the run, so each tile takes longer to shrink
        // away.
        var sharp = WipePace ? 0.48f : Edge;
        for (var tile = 0; tile < cols * rows; tile++)
        {
            var col = tile % cols;
            var row = tile / cols;
            var rect = new Rectangle(
                area.X + col * TileSize,
                area.Y + row * TileSize,
                TileSize, TileSize);
            // While the front is 0, every tile's share is 0 and the page shows whole.
            var overall = TileShare(front, cover.Turn(col, row, cols, rows), sharp);
            if (overall <= 0)
            {
                // The source rectangle is in device pixels because the snapshot is screen-sized,
                // while the destination is under uiMatrix.
                canvas.Batch.Draw(coverSnapshot, rect, PixelsOf(rect), Color.White);
                continue;
            }
            // Unlike the cover tiles, a wipe tile shrinks as its share grows.
            var size = 2 * (int)MathF.Round((1 - overall) * TileSize / 2);
            if (size <= 0)
            {
                continue;
            }
            var inset = (TileSize - size) / 2;
            canvas.Rect(new Rectangle(rect.X + inset, rect.Y + inset, size, size),
                overall < 0.4f ? edge : cover.Middle);
        }
    }

    /// <summary>A canvas rect's device pixels at the transform now in force, so the snapshot
    /// copies still cover the canvas whatever scale the UI is drawn at.</summary>
    private Rectangle PixelsOf(Rectangle box)
    {
        var top = Vector2.Transform(new Vector2(box.Left, box.Top), uiMatrix);
        var bottom = Vector2.Transform(new Vector2(box.Right, box.Bottom), uiMatrix);
        // Each corner is rounded separately and the size is taken as their difference, so
        // neighbouring tiles share an exact edge. At a scale of 1.5, the span 20..40 becomes
        // 30..60.
        var x = (int)MathF.Round(top.X);
        var y = (int)MathF.Round(top.Y);
        return new Rectangle(x, y, (int)MathF.Round(bottom.X) - x, (int)MathF.Round(bottom.Y) - y);
    }

    /// <summary>Copies the finished frame into the cover's snapshot, remade when the screen's
    /// size has changed.</summary>
    private void TakeCoverSnapshot()
    {
        // The request is cleared before the copy.
        snapshotWanted = false;
        // The target is rebuilt only when the screen size changes, and the old one is disposed
        // first.
        if (coverSnapshot == null || coverSnapshot.Bounds.Size != screen.Bounds.Size)
        {
            coverSnapshot?.Dispose();
            coverSnapshot = new RenderTarget2D(GraphicsDevice, screen.Width, screen.Height);
        }
        GraphicsDevice.SetRenderTarget(coverSnapshot);
        CopyOnto(screen, coverSnapshot.Bounds);
    }

    /// <summary>AURA's own triumph close: sparks flung out from the middle, each seeded, as
    /// 4 or 6 px squares fading in two steps.</summary>
    private void DrawSparks(Rectangle area, Cover cover, float share)
    {
        var origin = area.Center.ToVector2();
        // Under a calm triumph fewer sparks fly, and each takes the cover's middle colour
        // for the second half of its flight.
        var calm = CalmTriumph;
        // A calm triumph flies 28 sparks. Otherwise the count is RosterTileHeight.
        for (var spark = 0; spark < (calm ? 28 : RosterTileHeight); spark++)
        {
            // Sparks are born between 0 and 0.35 of the run and each lives 0.5. The last one is
            // gone by 0.85, before the cover finishes arriving.
            var birth = Hash(spark, 601) * 0.35f;
            var t = (share - birth) / 0.5f;
            if (t <= 0 || t >= 1)
            {
                continue;
            }
            var angle = Hash(spark, 602) * MathF.Tau;
            // Each spark's final distance is between 120 and 540, reached along the Soft curve.
            var distance = (120 + 420 * Hash(spark, 603)) * Soft(t);
            var pos = origin + distance * new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            var size = 4 + 2 * (spark % 2);
            // Opacity steps from 1 to 0.6 at half of the spark's life, then to 0.3 at 0.8.
            var opacity = t < 0.5 ? 1 : t < 0.8 ? 0.6f : 0.3f;
            var colour = calm && t >= 0.5f ? cover.Middle : cover.Edge;
            canvas.Rect(new Rectangle((int)pos.X, (int)pos.Y, size, size), Canvas.WithOpacity(colour, opacity));
        }
    }

    /// <summary>The page's own label on the cover's middle: a plate with a rule above and
    /// below, the label typed into it left to right over a drop shadow.
    /// <paramref name="open"/> widens the plate from the centre; <paramref name="typed"/> is
    /// the share of letters shown. <paramref name="folding"/>: the plate keeps its full width
    /// and its height closes with <paramref name="open"/>.
    /// </summary>
    private void DrawBanner(Rectangle area, Cover cover, float open, float typed, bool folding)
    {
        // While opening, the height stays at 92 and the width grows. While folding, the width
        // stays full and the height closes.
        var width = folding ? area.Width : (int)(area.Width * open);
        var height = folding ? (int)(92 * open) : 92;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        var plate = new Rectangle(area.Center.X - width / 2, area.Center.Y - height / 2, width, height);
        canvas.Rect(plate, cover.Middle);
        // The rules sit 4 pixels clear of the plate: the top rule spans y-6 to y-4, and the bottom
        // one starts at Bottom+4.
        canvas.Rect(new Rectangle(plate.X, plate.Y - 6, plate.Width, 2), cover.Edge); // the page's own gap
        canvas.Rect(new Rectangle(plate.X, plate.Bottom + 4, plate.Width, 2), cover.Edge);
        // Text is skipped below 55.2 pixels of height, which is 60% of the plate.
        if (height < 92 * 0.6f)
        {
            return; // too small to type into
        }
        // The whole label is measured, not just the typed part, so its position stays fixed while
        // the letters appear.
        var measured = canvas.Measure(coverLabel, HandArrows, true);
        // Ceiling makes any typed share above 0 show at least one letter. Ten letters at 0.01
        // still shows one.
        var letters = (int)Math.Ceiling(coverLabel.Length * typed);
        if (letters <= 0)
        {
            return;
        }
        var x = (int)(area.Center.X - measured.X / 2);
        var y = (int)(area.Center.Y - measured.Y / 2);
        // the label over its own embossed drop shadow
        var shown = coverLabel[..Math.Min(letters, coverLabel.Length)];
        // The shadow is drawn first, 3 pixels down and right, in the cover's Fill.
        Text(shown, x + 3, y + 3, HandArrows, cover.Fill, bold: true);
        Text(shown, x, y, HandArrows, cover.Edge, bold: true);
    }

    /// <summary>Whether the page transitions ease. Motion toggle on, and not in a quiescent
    /// pose (a still must capture the full state, portable/studies/AURA-MOTION.md): while those
    /// are off, Eased draws at once, identical to before.</summary>
    private bool PageEases => renderer.Anim.On("page_eases") && !StillPose;

    /// <summary>The page change's entrance as AURA's standing ease (StepBackandForth): content
    /// fades in eased while rising a shade of its own distance.
    /// <paramref name="still"/> is drawn first (the page's backdrop: the scene is a constant
    /// backdrop, only the content moves), then <paramref name="moving"/> at the ease's current
    /// stage. The key a page passes is stable while only its contents change; a change of key
    /// (a different page, or the same page again a quarter-second or more on) starts the beat
    /// over.</summary>
    private void Eased(string key, Action still, Action moving)
    {
        var stage = 1f;
        if (PageEases)
        {
            // A new key, or a gap of more than 0.25 s since the last draw, restarts the entrance.
            // Coming back to the same page therefore plays it again.
            if (key != easedPage || uiTime - easedDrawnAt > 0.25)
            {
                easedPage = key;
                easedAt = uiTime;
            }
            easedDrawnAt = uiTime;
            stage = Ease((uiTime - easedAt) / PageEaseSeconds);
        }
        // Once the entrance has finished, the page draws with no change to opacity or the batch.
        if (stage >= 1)
        {
            still?.Invoke();
            moving();
            return;
        }
        var opacity = canvas.Opacity;
        // Opacity multiplies, so an already faded canvas fades further rather than being
        // overridden.
        canvas.Opacity = opacity * stage;
        try
        {
            still?.Invoke();
            // The translation is applied after the UI transform, so 6 UI units are converted to
            // device pixels through M22 and rounded to whole pixels.
            var rise = settings.ReduceMotion ? 0 : MathF.Round(6 * (1 - stage) * uiMatrix.M22);
            if (rise == 0)
            {
                moving();
                return;
            }
            var resting = uiMatrix;
            // The batch has to end before the transform can change. The finally block puts the
            // resting matrix back even if the page's draw throws.
            canvas.End();
            uiMatrix = resting * Matrix.CreateTranslation(0, rise, 0);
            canvas.Begin(uiMatrix);
            try
            {
                moving();
            }
            finally
            {
                canvas.End();
                uiMatrix = resting;
                canvas.Begin(uiMatrix);
            }
        }
        finally
        {
            canvas.Opacity = opacity;
        }
    }

    private void DrawPageOver(float dim = 0)
    {
        // Pages compose over the battle (portable/studies/AURA.md, same rule as the menu's list
        // sheets); forms and records draw over their plain page backdrop.
        if (page is "options" or "shop" or "glimmer")
        {
            // The glimmer opens from the shop's own tab, so it shares the shop's key: a key of
            // its own would start the shop's eased entrance over. One backdrop per page,
            // whatever the page that brought it.
            this.Eased(this.page == "glimmer" ? "shop" : this.page, () => this.DrawScene(dim), DrawPage);
            return;
        }
        DrawScene(dim);
        DrawPage();
    }

    /// <summary>The scene a page stands on: it is already on screen under the UI, so only its
    /// veil is drawn, <paramref name="dim"/> of the background's colour (0 leaves it bare).</summary>
    private void DrawScene(float dim) => canvas.Rect(HudArea, Canvas.WithOpacity(Canvas.Bg, dim));

    /// <summary>Pose the cover at a given <paramref name="moment"/> of its run for a still:
    /// a wipe takes the fraction of its single phase, otherwise 0..1 is the cover coming in
    /// and 1..2 is it leaving (portable/studies/AURA-MOTION.md: the pose selector).</summary>
    private void PoseTransition(string kind, string look, string label, double moment)
    {
        transition = kind;
        coverLook = look;
        coverLabel = label;
        coverRepeat = false;
        // Only the menu transition wipes, and only under CoverPolish. Setting snapshotWanted
        // alongside it requests the frame to wipe over.
        coverWipe = snapshotWanted = kind == "menu" && CoverPolish;
        var (time, seen) = CoverTimes;
        // With moment = 1.5, time = 0.6 and seen = 0.8, the clock is 0.6 + 0.4 = 1.0. A wipe uses
        // moment % 1, so a moment of 1 poses its start.
        coverClock = coverWipe ? moment % 1 * seen
            : moment < 1 ? moment * time : time + (moment - 1) * seen;
        coverSwapped = coverWipe || moment >= 1;
    }

    // While TryingOn: the look on wear instead of the ones in progress, for the run about to start
    // and the battle it plays; ownership and settings are untouched (they are not ours to change).
    private bool TryingOn => tryOnLook != null;

    private void BeginTryOn()
    {
        if (tryOnLook == null)
        {
            return;
        }
        resultReveal = 0;
        FinishName();
        runTutorial = false;
        runChallenge = false;
        runTempo = 1;
        runPlayer = settings.Player;
        runId = "";
        // The run is marked saved and given an empty id, which matches the invalid notice.
        saved = true;
        invalid = "Trying on a look: this run is not saved.";
        notice = "";
        report = null;
        sim = new Simulation(catalog, settings.Encounter, RunRulesFor(false, false), 27, 0, settings.Stats, true, true);
        // The renderer wears the look on trial. EndTryOn puts the owned outfit back.
        renderer.Outfit = tryOnLook;
        state = "playing";
        page = "setup";
        resultDetail = "";
        rotation = 0;
        accumulator = 0;
        curseUnlocked = false;
        trophyEarned = "";
        runAchievements = AchievementGains.None;
        audio?.Track(sim);
        // The old page's hit areas would otherwise stay clickable.
        buttons.Clear();
        coach.Restart();
        hudEditing = false;
        hudDragging = "";
        tracker.Stop();
    }

    /// <summary>Ends a try-on and returns to the page it began from, with the worn set restored.</summary>
    private void EndTryOn()
    {
        tryOnLook = null;
        renderer.Outfit = outfit;
        page = "shop";
        buttons.Clear();
        // Focus is reset because the button list it pointed into is now empty.
        keyboardFocus = -1;
    }

    private string RunTitle => runTutorial ? "Lighthouse Cove" : sim.Encounter.Name;

    private string RunArena => runTutorial ? "LIGHTHOUSE COVE" : sim.Encounter.Arena;

    // The tutorial is a lesson, not an encounter: the unit reports itself as practice
    // when that option is on (portable/studies/FLIP.md).
    private string RunAuraUnit => runTutorial && renderer.Anim.On("practice_aura") ? "PRACTICE AURA" : "AURA";

    private void StartTutorial() => RequestRun(true);

    private void StartCaptainChallenge()
    {
        settings.Encounter = "pirate";
        settings.Mode = "challenge";
        StartRun();
    }

    private void ReloadProgress()
    {
        (progress, var noteText) = ReadProgress();

        if (noteText != null)
        {
            notice = "Could not read player progress: " + noteText;
        }
        // The outfit is refreshed before the curse check, so cursed players get it too.
        RefreshOutfit();
        // portable/studies/SPEC.md UNDEAD MODE: without the curse, nothing may stay set to the
        // undead encounter, its menu background or its soundtrack.
        if (progress.Cursed)
        {
            return;
        }
        if (settings.Encounter == "undead")
        {
            settings.Encounter = "pirate";
            settings.Phase = 0;
            // The simulation is rebuilt only on the menu, so a battle already running keeps its
            // own.
            if (state == "menu")
            {
                sim = new Simulation(catalog, "pirate", null, 27, 0, null, false, false);
            }
        }
        if (settings.MenuBackground == "undead")
        {
            settings.MenuBackground = "";
        }
        if (settings.MenuSoundtrack == "undead")
        {
            settings.MenuSoundtrack = "";
        }
    }

    /// <summary>Read progress without throwing, so a bad save cannot stop the game from starting.</summary>
    private (PlayerProgress Progress, string Error) ReadProgress()
    {
        try
        {
            return (store.Progress(settings.Player), null);
        }
        catch (Exception error)
        {
            return (new PlayerProgress(false, false, 0, 0, null, 0, PlayerKind.New), error.Message);
        }
    }

    private void RememberTutorial()
    {
        try
        {
            store.MarkTutorialSeen(runPlayer);
            // Progress is read again so the in-memory copy shows the tutorial as seen. If marking
            // fails, the old copy stays.
            progress = store.Progress(runPlayer);
        }
        catch (Exception error)
        {
            notice = "Tutorial preference could not be saved: " + error.Message;
        }
    }

    /// <summary>portable/studies/SPEC.md UNDEAD MODE's own end (portable/studies/FLIP.md:
    /// Summon Undead): start the boss.</summary>
    private void SummonUndead()
    {
        FinishName();
        // FinishName runs even when the summon is refused.
        if (!progress.Cursed)
        {
            return;
        }
        settings.Encounter = "undead";
        settings.Phase = 0;
        sim = new Simulation(catalog, "undead", null, 27, 0, null, false, false);
        // Settings are saved before the run starts, so the undead choice persists.
        SaveSettings();
        StartRun();
    }

    private void FeedCoach()
    {
        coach.Follow = settings.Follow;
        coach.Rotation = rotation;
        coach.Zoom = settings.Follow ? settings.Zoom : settings.OverviewZoom;
    }

    /// <summary>Where the camera looks during the tutorial: a modest lean toward the point the
    /// lesson is about, never past it. The pirate is four lanes away; following it would
    /// carry our own ship off the characters the lesson is teaching (measured: the night_tide
    /// shot came back with the sea where the crew and the Wren should be, portable/studies/FLIP.md).</summary>
    private Vec TutorialLean(Vec focus)
    {
        // The camera leans 42% of the way toward the focus, capped at 240. A focus 1000 away gives
        // 420, which becomes 240.
        var offset = (focus - sim.Player) * 0.42;
        if (offset.Length > 240)
        {
            offset = offset.Normalized * 240;
        }
        return sim.Player + offset;
    }

    /// <summary>portable/studies/SPEC.md C4 as a whole-chime: new Lights since the last frame, one
    /// chime, not one per Light, since resonance is capped and so is the chime.</summary>
    private void ChimeLights()
    {
        if (coach.LightsCaught < lightsChimed)
        {
            // A count lower than the last one means the lesson started over.
            lightsChimed = 0; // lesson restart
        }
        if (coach.LightsCaught <= lightsChimed)
        {
            return;
        }
        // Catching several Lights in one frame still plays one chime. Going from 0 to 3 plays one.
        lightsChimed = coach.LightsCaught;
        audio?.PlayNew(settings, "wren-light", "resonance");
    }

    /// <summary>The lesson's own touch controls (portable/studies/FLIP.md).</summary>
    private void DrawTutorialButtons()
    {
        var showing = runTutorial && state == "playing" && page == "setup" && !hudEditing;
        if (!showing)
        {
            return;
        }

        if (!renderer.SpeechNext.IsEmpty)
        {
            Button("NEXT / ENTER", UiFromArena(renderer.SpeechNext), coach.NextLine, false, false, true, CapSize, CardTeal, null);
        }
        if (!renderer.SpeechTry.IsEmpty)
        {
            Button("LET ME TRY", UiFromArena(renderer.SpeechTry), coach.LetMeTry, false, false, true, CapSize, CardTeal, null);
        }
    }

    /// <summary>An arena rect in UI space: the letterboxed view only offsets it, the full
    /// arena is scaled back through the UI transform, the way the tutorial's own tracker
    /// points are.</summary>
    private Rectangle UiFromArena(Rectangle area)
    {
        var a = ArenaPointToUi(new Vector2(area.Left, area.Top));
        var b = ArenaPointToUi(new Vector2(area.Right, area.Bottom));
        // Width and height are at least 1, so even a tiny speech rectangle can be pressed.
        var width = Math.Max(1, (int)(b.X - a.X));
        var height = Math.Max(1, (int)(b.Y - a.Y));
        return new Rectangle((int)a.X, (int)a.Y, width, height);
    }

    private Vector2 ArenaPointToUi(Vector2 point)
    {
        if (!FullArena)
        {
            // When the arena is not full, the view is only offset by a fixed 24, 110.
            return point + new Vector2(24f, 110f);
        }
        var scale = new Vector2(screen.Width / renderer.ViewWidth, screen.Height / renderer.ViewHeight);
        // The point is scaled to screen pixels, then taken back through the inverse UI transform
        // into UI space.
        return Vector2.Transform(point * scale, Matrix.Invert(uiMatrix));
    }

    /// <summary>
    /// The smoke profile turns motion off unless study frames are being captured.
    /// </summary>
    private bool UiMotion => renderer.Anim.On("ui_motion") && (!smoke || studyFrames);

    private static double BackOut(double x)
    {
        x = Math.Clamp(x, 0, 1);
        var shifted = x - 1;
        // The curve goes from 0 at x = 0 to 1 at x = 1 and overshoots in between: at 0.8 it is
        // about 1.062. That overshoot briefly lifts the toast 1 pixel above its place.
        return 1 + 3.2 * shifted * shifted * shifted + 2.2 * shifted * shifted;
    }

    /// <summary>Motion (portable/studies/AURA-MOTION.md, Step 2): where and how far the dip on the
    /// pressed card currently is, 0 when nothing is pressed.</summary>
    private int PressDip(Rectangle rect)
    {
        if (!UiMotion || rect != pressedRect)
        {
            return 0;
        }
        var age = uiTime - pressedAt;
        // The card dips 2 pixels for the first 60 ms, then 1 pixel until 130 ms. A negative age
        // means the press time is ahead of the UI clock and is treated as no press.
        if (age >= 0 && age < 0.06)
        {
            return 2; // down
        }
        return age >= 0 && age < 0.13 ? 1 : 0; // back
    }

    /// <summary>The switch's own knob, sliding rather than jumping (standing rhythm, Motion box).</summary>
    private int KnobX(Rectangle rect, bool value, Rectangle track)
    {
        var target = value ? track.Right - 19 : track.X + 3;
        if (!UiMotion || rect != pressedRect)
        {
            return target;
        }
        var age = uiTime - pressedAt;
        if (age < 0 || age >= 0.12)
        {
            return target;
        }
        // The knob starts from the opposite end, because value already holds the new state.
        var from = value ? track.X + 3 : track.Right - 19;
        return (int)Math.Round((double)(from + (target - from) * Ease(age / 0.12)));
    }

    /// <summary>The result's own headline count (the permissions list's count-up, held to 700 ms:
    /// ease-out is one cube of what is left to show).</summary>
    private long CountUp(long total)
    {
        if (!UiMotion)
        {
            return total;
        }
        // The count waits for the page's entrance to finish, then runs for 0.7 s. Halfway through
        // it shows 87.5% of the total.
        var k = Math.Clamp((resultReveal - PageEaseSeconds) / 0.7, 0, 1);
        var left = 1 - k;
        return (long)Math.Round(total * (1 - left * left * left));
    }

    /// <summary>How far the toast still sits below its place: a back-out settle over its
    /// first 0.42 s with motion on, otherwise following <paramref name="t"/>.</summary>
    private int ToastDrop(float t)
    {
        if (UiMotion && toastAge < 0.42)
        {
            return (int)Math.Round((1 - BackOut(toastAge / 0.42)) * 16);
        }
        return (int)((1 - Ease(t)) * 16);
    }

    /// <summary>The toast icon swelling once, by 16 % at most, from 0.2 s to 0.5 s after it
    /// shows.</summary>
    private int ToastIconSize(int size)
    {
        if (!renderer.Anim.On("beats") || smoke)
        {
            return size;
        }
        var k = (toastAge - 0.2) / 0.3;
        // The swell peaks at 0.35 s. A size of 25 reaches 29.
        return k <= 0 || k >= 1 ? size : (int)Math.Round(size * (1 + 0.16 * Math.Sin(k * Math.PI)));
    }

    /// <summary>How far the sheet's rows have risen off it by now, 0 on the instant profile.</summary>
    private float ShopHop()
    {
        if (!UiMotion)
        {
            return 0;
        }
        var age = uiTime - shopBrowsedAt;
        // The rows rise to a peak of 7 pixels at 0.12 s and are back down at 0.24 s.
        return age < 0 || age >= 0.24 ? 0 : (float)Math.Round(Math.Sin(age / 0.24 * Math.PI) * 7);
    }

    /// <summary>Starts the board's own in-ramps when something it could show has changed.</summary>
    private void BoardShown()
    {
        var key = $"{boardBoss}|{boardView}|{boardRuleset}|{listPage}|{boardTab}";
        // This uses the same 0.25 s gap rule as Eased, so a board shown again after leaving ramps
        // in afresh.
        if (key != boardShownKey || uiTime - boardDrawnAt > 0.25)
        {
            boardShownKey = key;
            boardShownAt = uiTime;
        }
        boardDrawnAt = uiTime;
    }

    /// <summary>One row's own in-ramp, 180 ms, each row 40 ms behind the one above;
    /// off, every row stands at once.</summary>
    private float BoardRowIn(int row) => UiMotion ? Ease((uiTime - boardShownAt - row * 0.04) / 0.18) : 1;

    /// <summary>The ward's marks on the battle's bar: bright dots below it across the share
    /// already marked, faint ones for the rest; once the ward is broken, the bar past the cut
    /// is striped and a small wedge marks the cut.</summary>
    private void WardMarks(Rectangle bar)
    {
        if (!sim.WardOn || bar.Width <= 0)
        {
            return;
        }
        var ward = ArenaRenderer.WardColor;
        var marked = (int)Math.Round(bar.Width * sim.WardShare);
        var mark = Canvas.WithOpacity(ward, 0.7f + 0.3f * (float)renderer.WardFlash);
        var hand = Canvas.WithOpacity(ward, 0.2f);
        // The dots are 2 pixels wide every 4 pixels. x + 2 <= Width keeps the last dot from
        // hanging past the bar.
        for (var x = 0; x + 2 <= bar.Width; x += 4)
        {
            canvas.Rect(new Rectangle(bar.X + x, bar.Bottom + 2, 2, 2), x < marked ? mark : hand);
        }
        if (!sim.WardBroken)
        {
            return;
        }

        var cut = (int)Math.Round(bar.Width * Math.Clamp(sim.PhaseEndsAt / sim.PhaseLength, 0, 1));
        var dim = Canvas.WithOpacity(ward, 0.45f);
        for (var x = cut; x < bar.Width; x += 4)
        {
            // Min keeps the last stripe inside the bar.
            canvas.Rect(new Rectangle(bar.X + x, bar.Y, Math.Min(2, bar.Width - x), bar.Height), dim);
        }
        for (var sink = 0; sink < 4; sink++)
        {
            // The wedge is built from rows 7, 5, 3 and 1 pixels wide, centred on the cut and
            // narrowing toward the bar.
            canvas.Rect(new Rectangle(bar.X + cut - 3 + sink, bar.Y - 5 + sink, 7 - 2 * sink, 1), ward);
        }
    }

    private bool Hovered((Rectangle Bounds, Action Action, string Label) b) => b.Bounds.Contains(mouse);

    private void Ink(string text, int y, int size, Color tone, bool bold, ref int room)
    {
        if (bold)
        {
            // One size down at a time for a heading that runs long.
            int[] ladder = [TileSize, 17, 15, 13];
            foreach (var shrunk in ladder)
            {
                // Sizes larger than the one asked for are skipped. If none fits, the size is
                // unchanged and FitHudLine fits the text.
                if (shrunk <= size && canvas.Measure(text, shrunk, true).X <= room)
                {
                    size = shrunk;
                    break;
                }
            }
        }
        Text(FitHudLine(text, room, size, bold), CapSize, y, size, tone, bold);
    }
}
