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

    /// <summary>
    /// The seal at <paramref name="at"/>, <paramref name="point"/> pixels from its middle to its rim: a
    /// disc in <paramref name="ink"/> (the Omen's by default) with an open eye cut into it in
    /// <paramref name="cut"/> (the background by default), and the pupil left in ink.
    /// </summary>
    public static void Draw(Canvas canvas, Vector2 at, float point, float opacity = 1, Color? ink = null, Color? cut = null)
    {
        Color face = Canvas.WithOpacity(ink ?? OmenInk, opacity);
        Color hole = Canvas.WithOpacity(cut ?? Canvas.Bg, opacity);
        Span<Vector2> points = stackalloc Vector2[33];
        canvas.FillPolygon(points[..Arc(points, 0, at, 0, point, 0, Math.Tau, 32)], face);

        // Each lid is an arc of a circle centred off the eye's middle, by lift, through the two
        // corners at ±0.72 point: 0.9 point wide circles leave an eye 0.36 point from middle to lid.
        float lidRadius = point * 0.9f, lift = point * 0.54f;
        double corner = Math.Asin(lift / lidRadius);
        int n = Arc(points, 0, at, lift, lidRadius, Math.PI + corner, Math.PI - 2 * corner, 15);
        n = Arc(points, n, at, -lift, lidRadius, corner, Math.PI - 2 * corner, 15);
        canvas.FillPolygon(points[..n], hole);

        canvas.FillPolygon(points[..Arc(points, 0, at, 0, point * 0.2f, 0, Math.Tau, 16)], face);
    }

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
