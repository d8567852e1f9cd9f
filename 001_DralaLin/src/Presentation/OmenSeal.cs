using DralaLin.Core;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

/// <summary>
/// The Omen's seal: its inks and the shapes it is drawn from.
/// </summary>
public static class OmenSeal
{
    /// <summary>The Omen's ink.</summary>
    public static readonly Color OmenInk = new(196, 146, 255);

    /// <summary>Mercy's ink.</summary>
    public static readonly Color MercyInk = new(126, 214, 232);

    /// <summary>Points along an arc (radians from→from+sweep), written into <paramref name="points"/> from <paramref name="at"/>.</summary>
    private static int Arc(Span<Vector2> points, int at, Vector2 center, float lift, float radius,
        double from, double sweep, int steps)
    {
        // Writes steps + 1 points with both ends included, so points needs room from at through at
        // + steps. The returned index is where the next shape continues.
        for (int i = 0; i <= steps; i++)
        {
            double angle = from + sweep * i / steps;
            float x = (float)Math.Cos(angle) * radius;
            float y = lift + (float)Math.Sin(angle) * radius;
            points[at++] = center + new Vector2(x, y);
        }
        return at;
    }
}
