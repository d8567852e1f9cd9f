using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

/// <summary>
/// A little pixel-art page drawn onto a <see cref="Canvas"/>.
///
/// The figure is drawn here, in cells of ink, and blown up at the end: runs of one ink in a
/// row become one Canvas line, and empty cells cost nothing at all.  The page keeps, for every
/// row, the leftmost and rightmost cell it has touched, so clearing, outlining and drawing only
/// visit the cells that were used.
/// </summary>
public sealed class PixelGrid
{
    private readonly int originX;
    private readonly int originY;
    private readonly int columns;
    private readonly int rows;
    private readonly Color[] pixels;

    /// <summary>Where the outline may be walked to from: set only by solid, visible ink.</summary>
    private readonly bool[] silhouette;

    private readonly int[] first;   // leftmost cell each row has touched (== columns if the row is empty)
    private readonly int[] last;    // rightmost cell each row has touched (== -1 if it is)
    private int topRow;             // first row touched (== rows if none)
    private int bottomRow;          // last row touched (== -1 if none)

    /// <param name="x">Where the page starts, in virtual pixels.</param>
    /// <param name="y">Its top, in virtual pixels.</param>
    public PixelGrid(int x, int y, int wide, int tall)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(wide);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tall);
        (originX, originY) = (x, y);
        (columns, rows) = (wide, tall);
        // Checked, so an oversized page throws rather than allocating a wrapped, too-small array.
        pixels = new Color[checked(wide * tall)];
        silhouette = new bool[pixels.Length];
        first = new int[tall];
        last = new int[tall];
        // Empty-row sentinels let Set widen spans with plain Min and Max. They also make every row
        // loop run zero times on an empty page.
        Array.Fill(first, wide);
        Array.Fill(last, -1);
        topRow = tall;
        bottomRow = -1;
    }

    /// <summary>
    /// A cell's index into the page, or -1 if it is off it.
    ///
    /// Unsigned: a negative column or row wraps to a huge one, so each axis is a single comparison.
    /// </summary>
    private int Address(int x, int y)
    {
        int column = x - originX, row = y - originY;
        return (uint)column >= columns || (uint)row >= rows
            ? -1
            : row * columns + column;
    }

    /// <summary>Whether a figure's own ink is there (edges and the like do not count).</summary>
    public bool IsBody(int x, int y)
    {
        int at = Address(x, y);
        return at >= 0 && silhouette[at];
    }

    /// <summary>What ink is there (transparent beyond the page).</summary>
    public Color At(int x, int y)
    {
        int at = Address(x, y);
        return at < 0 ? Color.Transparent : pixels[at];
    }

    /// <summary>
    /// Ink one cell, widening the touched span of its row.  Cells off the page are ignored.
    /// </summary>
    public void Set(int x, int y, Color ink, bool solid = true)
    {
        int at = Address(x, y);
        if (at < 0)
        {
            return;
        }
        int row = y - originY, column = x - originX;
        pixels[at] = ink;
        if (solid && ink.A != 0)
        {
            silhouette[at] = true;
        }
        // The span widens even for transparent ink, so Clear and Draw still visit such cells.
        first[row] = Math.Min(first[row], column);
        last[row] = Math.Max(last[row], column);
        topRow = Math.Min(topRow, row);
        bottomRow = Math.Max(bottomRow, row);
    }

    /// <summary>
    /// Clear every cell back to nothing.
    ///
    /// Only the rows <see cref="topRow"/>..<see cref="bottomRow"/> ever held ink, so that is
    /// all that is erased — span by span, since each row only touched its first..last cells.
    /// </summary>
    public void Clear()
    {
        for (int row = topRow; row <= bottomRow; row++)
        {
            // Rows between topRow and bottomRow may never have been touched; their sentinels give
            // a negative count and are skipped.
            int count = last[row] - first[row] + 1;
            if (count > 0)
            {
                int at = row * columns + first[row];
                pixels.AsSpan(at, count).Clear();
                silhouette.AsSpan(at, count).Clear();
                // Restore the empty sentinels so the next Set starts its span afresh.
                first[row] = columns;
                last[row] = -1;
            }
        }
        topRow = rows;
        bottomRow = -1;
    }

    /// <summary>
    /// The cell a coordinate falls in, and the first cell at or past it.
    /// </summary>
    private static int Below(float v) => (int)MathF.Floor(v);

    private static int Above(float v) => (int)MathF.Ceiling(v);

    /// <summary>
    /// Ink the cell a point falls in.
    ///
    /// <paramref name="solid"/> is whether the ink counts as the figure's body for <see cref="Outline"/>.
    /// </summary>
    public void Plot(Vector2 spot, Color ink, bool solid = true)
    {
        // Floor, not truncation: -0.5 falls in cell -1, not cell 0.
        int column = Below(spot.X), row = Below(spot.Y);
        Set(column, row, ink, solid);
    }

    /// <summary>
    /// A filled circle of cells whose centres lie within <paramref name="radius"/>.
    ///
    /// <paramref name="sparse"/> above one thins the disc (see <see cref="Kept"/>) and skips the
    /// centre cell; a negative or non-finite radius draws only that centre.
    /// </summary>
    public void Disc(Vector2 p, float radius, Color ink, bool solid = true, int sparse = 1)
    {
        bool full = sparse <= 1;
        if (full)
        {
            Plot(p, ink, solid);
        }
        if (!float.IsFinite(radius) || radius < 0)
        {
            return;
        }
        // Clamped to the page, so a circle drawn off one end of it costs nothing.
        int left = Math.Max(originX, Below(p.X - radius)),
            right = Math.Min(originX + columns - 1, Above(p.X + radius));
        int top = Math.Max(originY, Below(p.Y - radius)),
            bottom = Math.Min(originY + rows - 1, Above(p.Y + radius));
        // Cells are tested by their centres. Radius 1 at (10.5, 10.5) inks the centre cell and its
        // four side neighbours; the diagonals lie √2 away and are left out.
        float r2 = radius * radius;
        for (int row = top; row <= bottom; row++)
        {
            float v = row + 0.5f - p.Y;
            for (int column = left; column <= right; column++)
            {
                float h = column + 0.5f - p.X;
                if (h * h + v * v > r2)
                {
                    continue;
                }
                // Kept is tested on page coordinates, so a thinned pattern stays fixed to the page
                // wherever the disc sits.
                if (Kept(column, row, sparse))
                {
                    Set(column, row, ink, solid);
                }
            }
        }
    }

    /// <summary>
    /// Which cells a thinned disc keeps: 2 keeps a checkerboard, 4 or more one cell in four,
    /// anything else every cell.
    /// </summary>
    private static bool Kept(int x, int y, int sparse) => sparse switch
    {
        2 => (x + y & 1) == 0,
        >= 4 => ((x | y) & 1) == 0,
        _ => true,
    };

    /// <summary>A line of cells, one step per cell along its longer axis.</summary>
    public void Line(Vector2 from, Vector2 to, Color ink, bool solid = true)
    {
        Vector2 delta = to - from;
        float span = MathF.Max(MathF.Abs(delta.X), MathF.Abs(delta.Y));
        // At least one step, so a zero-length line still plots its point and t never divides by
        // zero. Ceiling keeps samples at most one cell apart: (0,0) to (3,1) gives 3 steps and 4
        // points.
        int steps = Math.Max(1, Above(span));
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (float)steps;
            Plot(from + delta * t, ink, solid);
        }
    }

    /// <summary>
    /// A dark rim around everything drawn as body: every empty neighbour of a body cell is inked.
    /// </summary>
    public void Outline(Color edge)
    {
        void Border(int x, int y)
        {
            if (!IsBody(x, y))
            {
                // The rim is inked non-solid, so it never becomes body. Running Outline again
                // therefore adds no second ring.
                Set(x, y, edge, solid: false);
            }
        }
        for (int row = topRow; row <= bottomRow; row++)
        {
            // The span is copied before the walk, so rim cells added to this row's ends are not
            // revisited. They are not body anyway.
            int from = first[row], to = last[row];
            int beneath = row * columns;
            for (int column = from; column <= to; column++)
            {
                if (!silhouette[beneath + column])
                {
                    continue;
                }
                int x = originX + column, y = originY + row;
                Border(x - 1, y);
                Border(x + 1, y);
                Border(x, y - 1);
                Border(x, y + 1);
            }
        }
    }

    /// <summary>
    /// Each run of one ink along a row is one <see cref="Canvas.Line"/>, scaled by the cell size.
    /// </summary>
    public void Draw(Canvas canvas, Vector2 at, float size)
    {
        for (int row = topRow; row <= bottomRow; row++)
        {
            int from = first[row], to = last[row];
            int beneath = row * columns;
            // Runs are drawn through the middle of their row of cells.
            float y = at.Y + (originY + row + .5f) * size;
            while (from <= to)
            {
                Color ink = pixels[beneath + from];
                int begin = from++;
                // from stops one past the run, so the line reaches the right edge of its last
                // cell. Cells 2 to 4 at size 3 span x 6 to 15.
                while (from <= to && pixels[beneath + from] == ink)
                {
                    from++;
                }
                // Transparent gaps inside a row's span are walked as runs but never drawn.
                if (ink.A != 0)
                {
                    canvas.Line(new Vector2(at.X + (originX + begin) * size, y),
                        new Vector2(at.X + (originX + from) * size, y),
                        ink, size);
                }
            }
        }
    }
}
